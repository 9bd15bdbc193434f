/*
 * Keeps a large set of modified-peptide records spread over numbered data files and answers mass
 * queries through a coarse on-disk index. Finish builds that index once the temporary files exist:
 * it counts records, renames the files and keeps the first mass of every bin of binSize records.
 * Write saves the index and Init reloads it. Range queries map masses to bins, bins to a file and
 * byte offset, then read whole bins. Next and MoveToMass walk records in order, sharing the open
 * readers and fileIndex with the range queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using System.Linq;
using MsLib.Decoy;
namespace MsLib.Data.ModPep {
    public partial class ModifiedPeptideSet : IDisposable {
        /// <summary>
        /// Cap on the number of bins in masses; Finish widens binSize so the bin count stays at or
        /// below it.
        /// </summary>
        private const int maxIndexLength = 16000000;

        private BinaryReader[] dataReaders;
        /// <summary>
        /// First mass of every bin, concatenated over the files in file order, so an index into it
        /// is a global bin number.
        /// </summary>
        private double[] masses;
        private long[] counts;
        private long[] indexLengths;
        /// <summary>
        /// Global number of each file's first bin, a running sum of the per-file bin counts in
        /// indexLengths; for {3, 2} it is {0, 3}.
        /// </summary>
        private long[] indexLengthFloors;
        internal long Count { get; private set; }
        private long binSize;

        /// <summary>
        /// Global record number of the next record Next returns, counted across all files.
        /// </summary>
        private long position;
        private int fileIndex;

        private readonly string folderName;

        public ModifiedPeptideSet(string folderName) {
            this.folderName = folderName;
        }

        /// <summary>
        /// Reads the index in exactly the order Write stores it; a change to one must be mirrored
        /// in the other.
        /// </summary>
        public void Init() {
            var reader = FileUtils.GetBinaryReader(IndexFile);
            Count = reader.ReadInt64();
            binSize = reader.ReadInt64();
            counts = FileUtils.ReadInt64Array(reader);
            indexLengths = FileUtils.ReadInt64Array(reader);
            indexLengthFloors = FileUtils.ReadInt64Array(reader);
            masses = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        public void Write() {
            var writer = FileUtils.GetBinaryWriter(IndexFile);
            writer.Write(Count);
            writer.Write(binSize);
            FileUtils.Write(counts, writer);
            FileUtils.Write(indexLengths, writer);
            FileUtils.Write(indexLengthFloors, writer);
            FileUtils.Write(masses, writer);
            writer.Close();
        }

        private string GetPeptideFile(int ind) {
            return Path.Combine(folderName, "modPeptides" + ind);
        }

        private string IndexFile {
            get { return Path.Combine(folderName, "modPeptides.ind"); }
        }

        private string StatFile {
            get { return Path.Combine(folderName, "modPeptides.stat"); }
        }

        private long FilePosition {
            get {
                return dataReaders[fileIndex].BaseStream.Position;
            }
            set {
                dataReaders[fileIndex].BaseStream.Seek(value, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Collects up to maxEntries distinct peptide indices from a chain of ranges. The range
        /// found by a floor lookup of mass in minMasses is searched from mass upward, and every
        /// later range is searched in full. The local position is a stream offset, not the record
        /// counter. It and fileIndex are restored on return because GetPeptidesInBin moves both,
        /// which would otherwise derail a walk through Next. Results are sorted by index, not by
        /// mass.
        /// </summary>
        internal long[] GetPeptideIndices(int maxEntries, double[] minMasses, IList<double> maxMasses, double mass) {
            var indices = new HashSet<long>();
            int minInd = ArrayUtils.FloorIndex(minMasses, mass);
            long position = FilePosition;
            int fileIndex = this.fileIndex;
            for (int j = minInd; j < minMasses.Length; j++) {
                {
                    var pairs = GetPeptidesInRange(j == minInd ? mass : minMasses[j], maxMasses[j], maxEntries - indices.Count);
                    foreach (var pair in pairs) {
                        indices.Add(pair.peptideIndex);
                        if (indices.Count >= maxEntries) {
                            this.fileIndex = fileIndex;
                            FilePosition = position;
                            var retArr = indices.ToArray();
                            Array.Sort(retArr);
                            return retArr;
                        }
                    }
                }
            }
            this.fileIndex = fileIndex;
            FilePosition = position;
            var ret = indices.ToArray();
            Array.Sort(ret);
            return ret;
        }

        /// <summary>
        /// Writes the settings and record count as a tab-separated key/value table; Count must
        /// already be set by Finish or Init.
        /// </summary>
        public void WriteStatistics(string[] variableMods, string[] multiMods, string[][] labelMods, string folder, int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, string[] fixedMods, int nCores, string searchFolder, string infoFolder, string[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme) {
            StreamWriter writer = new StreamWriter(StatFile);
            writer.WriteLine("Key\tValue");
            writer.WriteLine("variableMods\t" + StringUtils.Concat(",", variableMods));
            writer.WriteLine("multiMods\t" + StringUtils.Concat(",", multiMods));
            writer.WriteLine("labelMods\t" + StringUtils.Concat(";", ",", labelMods));
            writer.WriteLine("folder\t" + folder);
            writer.WriteLine("maxMods\t" + maxMods);
            writer.WriteLine("maxPepMass\t" + maxPepMass);
            writer.WriteLine("hasAddtlVarMods\t" + hasAddtlVarMods);
            writer.WriteLine("addtlVarMods\t" + StringUtils.Concat(";", ",", addtlVarMods));
            writer.WriteLine("addtlVarModProteins\t" + StringUtils.Concat(";", ",", addtlVarModProteins));
            writer.WriteLine("fixedMods\t" + StringUtils.Concat(",", fixedMods));
            writer.WriteLine("nCores\t" + nCores);
            writer.WriteLine("searchFolder\t" + searchFolder);
            writer.WriteLine("infoFolder\t" + infoFolder);
            writer.WriteLine("fastaFiles\t" + StringUtils.Concat(",", fastaFiles));
            writer.WriteLine("decoyMode\t" + (decoyStrategy == null ? "" : "" + decoyStrategy.DecoyMode));
            writer.WriteLine("specialAas\t" + (decoyStrategy == null ? "" : decoyStrategy.SpecialAas));
            writer.WriteLine("includeContaminants\t" + includeContaminants);
            writer.WriteLine("enzyme\t" + StringUtils.Concat(",", enzymes));
            writer.WriteLine("enzymeMode\t" + enzymeMode);
            writer.WriteLine("maxMissedCleavages\t" + maxMissedCleavages);
            writer.WriteLine("minPepLenNoEnzyme\t" + minPepLenNoEnzyme);
            writer.WriteLine("maxPepLenNoEnzyme\t" + maxPepLenNoEnzyme);
            writer.WriteLine("Number of entries\t" + Count);
            writer.Close();
        }

        internal void DeleteFiles() {
            for (int i = 0; i < indexLengthFloors.Length; i++) {
                if (File.Exists(GetPeptideFile(i))) { File.Delete(GetPeptideFile(i)); }
            }
            if (File.Exists(IndexFile)) { File.Delete(IndexFile); }
            if (File.Exists(StatFile)) { File.Delete(StatFile); }
        }

        /// <summary>
        /// Reads one whole bin by global number. A floor lookup in indexLengthFloors picks the
        /// file, and subtraction gives the bin within it. The file's reader opens on first use, and
        /// fileIndex is left pointing at that file.
        /// </summary>
        private IEnumerable<DatabaseModifiedPeptidePair> GetPeptidesInBin(long index) {
            if (dataReaders == null) dataReaders = new BinaryReader[indexLengthFloors.Length];
            fileIndex = ArrayUtils.FloorIndex(indexLengthFloors, index);
            if (dataReaders[fileIndex] == null) dataReaders[fileIndex] = FileUtils.GetBinaryReader(GetPeptideFile(fileIndex));
            long si = index - indexLengthFloors[fileIndex];
            // Each bin holds binSize records except the last of a file; 7 records with binSize 3
            // give bins of 3, 3 and 7 - 3*2 = 1.
            long N = si < indexLengths[fileIndex] - 1 ? binSize : counts[fileIndex] - binSize * si;
            dataReaders[fileIndex].BaseStream.Seek(GetFilePointer(si), SeekOrigin.Begin);
            var retArr = new DatabaseModifiedPeptidePair[N];
            for (long i = 0; i < N; i++) {
                retArr[i] = DatabaseModifiedPeptidePair.Read(dataReaders[fileIndex]);
            }
            return retArr;
        }

        public DatabaseModifiedPeptidePair[] GetPeptidesInRange(double minMass, double maxMass) {
            return GetPeptidesInRange(minMass, maxMass, long.MaxValue);
        }

        internal DatabaseModifiedPeptidePair[] GetPeptidesInRange(double minMass, double maxMass, long maxNum) {
            // The floor bin of minMass is the first bin that can contain it. A mass below every
            // bin start gives -1 and is clamped to bin 0; for maxMass, -1 means no bin is read.
            int minInd = ArrayUtils.FloorIndex(masses, minMass); if (minInd == -1) { minInd = 0; }
            int maxInd = ArrayUtils.FloorIndex(masses, maxMass);
            var retList = new List<DatabaseModifiedPeptidePair>();
            for (int i = minInd; i <= maxInd; i++) {
                var pairs = GetPeptidesInBin(i);
                foreach (var pair in pairs) {
                    // Edge bins also hold records outside the range, so each record is filtered by
                    // its own mass.
                    if (pair.mass >= minMass && pair.mass <= maxMass) {
                        retList.Add(pair);
                    }
                }
                // Checked only after a whole bin, so the result can hold more than maxNum entries.
                if (retList.Count >= maxNum) {
                    break;
                }
            }
            return retList.ToArray();
        }

        /// <summary>
        /// Builds the index with temporary file i becoming data file i. A first pass copies each
        /// record's mass to a side file and counts records. A second pass keeps the first mass of
        /// each bin, then deletes the side files.
        /// </summary>
        public void Finish(int nCores, string infoFolder, bool externalCalculations, string[] tmpFileNames) {
            Count = 0;
            counts = new long[tmpFileNames.Length];
            var countFileNames = new string[tmpFileNames.Length];
            for (int i = 0; i < tmpFileNames.Length; i++) {
                countFileNames[i] = Path.Combine(folderName, "modPeptides.ind_tm" + i);
                var writer = FileUtils.GetBinaryWriter(countFileNames[i]);

                var reader = FileUtils.GetBinaryReader(tmpFileNames[i]);
                DatabaseModifiedPeptidePair pair = DatabaseModifiedPeptidePair.Read(reader);
                while (true) {
                    writer.Write(pair.mass);
                    Count++;
                    counts[i]++;
                    pair = DatabaseModifiedPeptidePair.Read(reader);
                    if (pair == null) { break; }
                }
                writer.Close();
                reader.Close();
                File.Move(tmpFileNames[i], GetPeptideFile(i));
            }
            // binSize is Count over N rounded up: 40,000,000 records give 39,999,999 / 16,000,000
            // + 1 = 3, while up to 16,000,000 records give 1.
            long N = (int)Math.Min(Count, maxIndexLength);
            binSize = (Count - 1) / N + 1;
            indexLengths = new long[tmpFileNames.Length];
            var maPrecMasses = new double[tmpFileNames.Length][];
            for (int i = 0; i < tmpFileNames.Length; i++) {
                // Bins per file, rounded up so a short last bin counts; 7 records with binSize 3
                // give 3 bins.
                indexLengths[i] = (counts[i] - 1) / binSize + 1;
                maPrecMasses[i] = new double[indexLengths[i]];
                var reader = FileUtils.GetBinaryReader(countFileNames[i]);
                if (binSize == 1) {
                    for (long j = 0; j < indexLengths[i]; j++) {
                        double val = reader.ReadDouble();
                        maPrecMasses[i][j] = val;
                    }
                } else {
                    // j = 0 reads one mass and each later j reads binSize more, so the kept value
                    // is the mass of record j * binSize, the first of bin j: with binSize 3,
                    // records 0, 3 and 6.
                    for (long j = 0; j < indexLengths[i]; j++) {
                        var val = double.NaN;
                        for (long k = 0; k < (j == 0 ? 1 : binSize); k++) {
                            val = reader.ReadDouble();
                        }
                        maPrecMasses[i][j] = val;
                    }
                }
                reader.Close();
                File.Delete(countFileNames[i]);
            }
            indexLengthFloors = new long[tmpFileNames.Length];
            for (int i = 1; i < tmpFileNames.Length; i++) {
                indexLengthFloors[i] = indexLengthFloors[i - 1] + indexLengths[i - 1];
            }
            masses = ArrayUtils.Concat(maPrecMasses);
        }

        /// <summary>
        /// Closes every open reader; bin reads reopen them lazily, but masses must be reloaded by
        /// Init before another mass lookup.
        /// </summary>
        public void Dispose() {
            if (dataReaders != null) {
                for (int i = 0; i < dataReaders.Length; i++) {
                    if (dataReaders[i] != null) {
                        dataReaders[i].Close();
                        dataReaders[i] = null;
                    }
                }
                dataReaders = null;
            }
            masses = null;
        }

        /// <summary>
        /// Byte offset of bin i within its file, treating every stored record as 20 bytes.
        /// </summary>
        private long GetFilePointer(long i) {
            return binSize * 20 * i;
        }

        internal void Reset() {
            if (dataReaders == null) dataReaders = new BinaryReader[counts.Length];
            if (dataReaders[0] == null)
                dataReaders[0] = FileUtils.GetBinaryReader(GetPeptideFile(0));
            else
                dataReaders[0].BaseStream.Seek(0, SeekOrigin.Begin);
            position = 0;
            fileIndex = 0;
        }

        /// <summary>
        /// Rewinds one file but zeroes position and fileIndex, so callers set both afterwards.
        /// </summary>
        private void Reset(int index) {
            if (dataReaders == null) dataReaders = new BinaryReader[counts.Length];
            if (dataReaders[index] == null)
                dataReaders[index] = FileUtils.GetBinaryReader(GetPeptideFile(index));
            else
                dataReaders[index].BaseStream.Seek(0, SeekOrigin.Begin);
            position = 0;
            fileIndex = 0;
        }

        /// <summary>
        /// Returns records in order across files, or null after Count records. p is saved first
        /// because Reset(index) zeroes position. A newly entered file is read from its start, which
        /// matches a walk arriving at its first record.
        /// </summary>
        internal DatabaseModifiedPeptidePair Next() {
            if (position >= Count) return null;
            long p = position;
            int index = GetFileIndex(p);
            if (index != fileIndex) {
                Reset(index);
                fileIndex = index;
            }
            position = p + 1;
            return DatabaseModifiedPeptidePair.Read(dataReaders[fileIndex]);
        }

        /// <summary>
        /// Maps a global record number to its file by subtracting each file's count in turn; with
        /// counts {5, 4}, record 6 gives file 1, and numbers past the end stay in the last file.
        /// </summary>
        private int GetFileIndex(long p) {
            int f = 0;
            while (f < counts.Length - 1 && p >= counts[f]) {
                p -= counts[f];
                f++;
            }
            return f;
        }

        internal bool HasNext() {
            return position < Count;
        }

        /// <summary>
        /// Advances the walk towards mass. It starts at the bin holding position and steps forward
        /// while bin starts are below mass. It then backs up one bin, since a bin starting below
        /// mass can still hold records at or above it.
        /// </summary>
        internal void MoveToMass(double mass) {
            // Current bin: records of earlier files are removed from position, the rest divided by
            // binSize, and the file's first global bin added.
            long i = indexLengthFloors[fileIndex] + (position - counts.Take(fileIndex).Sum()) / binSize;
            while (i < masses.Length - 1 && masses[i] < mass) {
                i++;
            }
            i--;
            if (i < 0) { i = 0; }
            int index = ArrayUtils.FloorIndex(indexLengthFloors, i);
            long si = i - indexLengthFloors[index];
            long start = counts.Take(index).Sum() + si * binSize;
            // In another file the reader is rewound and sought to the bin. In the same file it
            // seeks only when the bin start is over 100 records ahead; smaller gaps are read
            // through by Next, and the walk never moves back.
            if (index != fileIndex) {
                Reset(index);
                fileIndex = index;
                dataReaders[fileIndex].BaseStream.Seek(GetFilePointer(si), SeekOrigin.Begin);
                position = start;
            } else if (start > position && start - position > 100) {
                position = start;
                dataReaders[fileIndex].BaseStream.Seek(GetFilePointer(si), SeekOrigin.Begin);
            }
        }
    }
}
