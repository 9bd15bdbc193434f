/*
 * Gathers database peptides, including single and paired crosslinked variants, into a dictionary
 * keyed by mass, sequence(s) and link counts, spilling each 4,000,000-entry chunk to a mass-sorted
 * temp file. Finish2 flushes the last chunk; Finish merges the temp files pairwise in rounds
 * through JoinTmpPeptideFiles until one remains, copies it to the final peptide file and builds a
 * sparse offset index of at most 10,000,000 entries. Write saves that index and Init loads it;
 * GetPeptide, PositionAt and GetPeptides seek to a nearby indexed record and read forward, while
 * Reset, Next and HasNext walk records in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Decoy;
using MsLib.Util;
using MsLib.Work;

namespace MsLib.Data.Peptide
{
    public partial class PeptideSet : IDisposable
    {
        /// <summary>
        /// Dictionary size that triggers a spill to a temp file.
        /// </summary>
        private const int maxTmpEntries = 4000000;
        /// <summary>
        /// Cap on index entries; above it only about every EntriesPerBin-th record gets a stored
        /// offset.
        /// </summary>
        private const int maxIndexLength = 10000000;

        /// <summary>
        /// filePointers[k] is the byte offset in the peptide file of record number entryIndex[k];
        /// entryIndex is ascending.
        /// </summary>
        private long[] filePointers;
        private long[] entryIndex;
        private readonly string folderName;

        public BinaryReader dataReader;
        public long Count { get; private set; }
        public int EntriesPerBin { get; private set; }
        /// <summary>
        /// Counts records returned by Next; it is separate from the byte offset exposed by Position
        /// and is not moved by PositionAt.
        /// </summary>
        public long position;
        private BinaryReader shortDataReader;
        private readonly int? taskIndex;

        internal List<string> tempFileNames = new List<string>();
        /// <summary>
        /// Holds the current chunk; through the internal Add path a repeated key merges protein
        /// details into the existing entry.
        /// </summary>
        private Dictionary<PeptideSetKey, DatabasePeptidePair> peptides = new Dictionary<PeptideSetKey, DatabasePeptidePair>();

        public PeptideSet(string folderName)
        {
            this.folderName = folderName;
            taskIndex = null;
        
        }

        public PeptideSet(string folderName, int taskIndex)
        {
            this.folderName = folderName;
            this.taskIndex = taskIndex;
        }


        /// <summary>
        /// Reads the layout Write produces: Count (long), EntriesPerBin (int), index length (int),
        /// then offset/record-number pairs of longs. Indexed reads need this, or a Finish in the
        /// same instance, first.
        /// </summary>
        public void Init()
        {
            var br = FileUtils.GetBinaryReader(IndexFile);
            Count = br.ReadInt64();
            EntriesPerBin = br.ReadInt32();

            var nIndices = br.ReadInt32();
            filePointers = new long[nIndices];
            entryIndex = new long[nIndices];

            for (var i = 0; i < nIndices; i++)
            {
                filePointers[i] = br.ReadInt64();
                entryIndex[i] = br.ReadInt64();
            }
            br.Close();
        }

        private string PeptideFile
        {
            get { return Path.Combine(folderName, Suffix.peptides); }
        }

        private string ShortPeptideFile
        {
            get { return Path.Combine(folderName, Suffix.peptidesShort); }
        }

        private string IndexFile
        {
            get { return Path.Combine(folderName, Suffix.peptidesInd); }
        }

        private string StatFile
        {
            get { return Path.Combine(folderName, Suffix.peptidesStat); }
        }

        private string TmpIndexFile
        {
            get { return Path.Combine(folderName, Suffix.peptidesIndTmp); }
        }
        private string TmpPeptidesPath
        {
            get
            {
                // Temp names are tmpPeptides plus the current temp file count, with the task index
                // and an underscore inserted when set; e.g. task 3 with two listed files gives
                // tmpPeptides3_2.
                var tmp = "tmpPeptides";
                if (taskIndex != null)
                    tmp += taskIndex + "_";
                tmp += tempFileNames.Count;
                return Path.Combine(folderName, tmp);
            }

        }

        /// <summary>
        /// Writes a tab-separated key/value table whose only row is the record count.
        /// </summary>
        public void WriteStatistics()
        {
            var sw = new StreamWriter(StatFile);
            sw.WriteLine("Key\tValue");
            sw.WriteLine("Number of entries\t" + Count);
            sw.Close();
        }

        /// <summary>
        /// Field order and widths must match what Init reads back.
        /// </summary>
        public void Write()
        {
            var fw = FileUtils.GetBinaryWriter(IndexFile);
            fw.Write(Count); // long
            fw.Write(EntriesPerBin);
            fw.Write(filePointers.Length);
            for (var i = 0; i < filePointers.Length; i++)
            {
                fw.Write(filePointers[i]);
                fw.Write(entryIndex[i]);
            }
            fw.Close();
        }


        internal void Add(string sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated,
            string baseSequence, bool decoy, double nterm, double cterm, Dictionary<char, double> masses, DecoyStrategy decoyStrategy,
            bool proteogenomic)
        {
            // The decoy transform runs before the peptide is built, so its mass, fixed
            // modifications and dictionary key all use the transformed sequence.
            if (decoy && decoyStrategy != null)
                sequence = decoyStrategy.ProcessPeptide(sequence);

            var p = new DatabasePeptide(sequence, proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
            p.ApplyFixedModifications(nterm, cterm, masses, sequence);

            Add(p, sequence, proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
        }


        private void Add(DatabasePeptide p, string sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence, bool proteogenomic)
        {
            // The spill check precedes the lookup, so a peptide seen again after a spill becomes a
            // fresh entry in the next chunk rather than merging with the one already written.
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();

            var key = new PeptideSetKey(p.MonoisotopicMass, sequence);

            // Same mass and sequence means the same peptide from another protein: only the protein
            // details are added to the stored peptide.
            if (peptides.ContainsKey(key))
                peptides[key].Peptide1.AddProtein(proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
            else
            {
                var pair = new DatabasePeptidePair(p);
                peptides.Add(key, pair);
            }
        }


        public void Add(DatabasePeptide p)
        {
            // Unlike the internal Add, a repeated key is not merged: Dictionary.Add throws
            // ArgumentException.
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();

            var key = new PeptideSetKey(p.MonoisotopicMass, p.Sequence);

            var pair = new DatabasePeptidePair(p);
            peptides.Add(key, pair);
        }



        /// <summary>
        /// Each saturated link uses two of the peptide's nBinds sites and each unsaturated link
        /// one. Example: nBinds 3, saturated limit 1, unsaturated limit 2 gives (i, j) = (0,1),
        /// (0,2), (1,0), (1,1), four entries keyed by shifted mass and link counts.
        /// </summary>
        public void AddCrosslinkSingle(DatabasePeptide p1, CrossLinker linker, int crosslinkMaxMonoUnsaturated, int crosslinkMaxMonoSaturated,
                                                     HashSet<char> specs)
        {
            // Checked once per call, so one call can push the chunk past maxTmpEntries by all the
            // combinations it adds; the same holds in AddCrosslinkPair.
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();

            var nBinds = GetNumBinds(specs, p1, linker.ProteinNterm, linker.ProteinCterm);
            if (nBinds == 0)
                return;

            var maxSaturated = Math.Min(nBinds / 2, crosslinkMaxMonoSaturated);

            for (var i = 0; i <= maxSaturated; i++)
            {
                var maxUnsaturated = Math.Min(nBinds - 2 * i, crosslinkMaxMonoUnsaturated);
                for (var j = 0; j <= maxUnsaturated; j++)
                {
                    // Zero links would be the plain peptide, so that combination is skipped.
                    if (i == 0 && j == 0)
                        continue;

                    var linkMass = linker.SaturatedMass * i + linker.UnsaturatedMass * j;

                    var pair = new DatabasePeptidePair(p1)
                    {
                        SaturatedLinkCount = (ushort)i,
                        UnsaturatedLinkCount = (ushort)j,
                        LinkMass = linkMass
                    };

                    var mass = p1.MonoisotopicMass + linkMass;
                    var key = new PeptideSetKey(mass, p1.Sequence, null, pair.SaturatedLinkCount, pair.UnsaturatedLinkCount);
                    peptides.Add(key, pair);
                }
            }
        }

        public void AddCrosslinkPair(DatabasePeptide p1, DatabasePeptide p2, CrossLinker linker, int crosslinkMaxDiUnsaturated,
                                                    int crosslinkMaxDiSaturated, HashSet<char> specs)
        {
            if (peptides.Count >= maxTmpEntries)
                DumpTempFile();

            var nBinds1 = GetNumBinds(specs, p1, linker.ProteinNterm, linker.ProteinCterm);
            var nBinds2 = GetNumBinds(specs, p2, linker.ProteinNterm, linker.ProteinCterm);
            // Used only as a gate: it is zero when either peptide has no site or the saturated
            // limit is zero, and then nothing is added.
            var nBinds = Math.Min(Math.Min(nBinds1, nBinds2), crosslinkMaxDiSaturated);

            if (nBinds == 0)
                return;

            var totalBinds = nBinds1 + nBinds2;
            var maxSaturated = Math.Min(totalBinds / 2, crosslinkMaxDiSaturated);

            // Starts at one, so every pair entry has at least one saturated link; sites are pooled
            // over both peptides. Example: 1 and 2 sites, limits 2 saturated and 1 unsaturated:
            // total 3, i runs to 1, numUns 1, giving (1,0) and (1,1).
            for (var i = 1; i <= maxSaturated; i++)
            {
                var numUns = totalBinds - 2 * i;

                var maxUnsaturated = Math.Min(numUns, crosslinkMaxDiUnsaturated);
                for (var j = 0; j <= maxUnsaturated; j++)
                {
                    var linkMass = linker.SaturatedMass * i + linker.UnsaturatedMass * j;

                    var pair = new DatabasePeptidePair(p1, p2)
                    {
                        SaturatedLinkCount = (ushort)i,
                        UnsaturatedLinkCount = (ushort)j,
                        LinkMass = linkMass
                    };

                    var mass = p1.MonoisotopicMass + p2.MonoisotopicMass + linkMass;
                    // PeptideSetKey treats the two sequences as an unordered pair, so p1 and p2
                    // swapped give an equal key, and Dictionary.Add throws on it.
                    var key = new PeptideSetKey(mass, p1.Sequence, p2.Sequence, pair.SaturatedLinkCount,
                        pair.UnsaturatedLinkCount);
                    peptides.Add(key, pair);
                }
            }
        }

        /// <summary>
        /// Counts residues whose letter is in specs, plus one per protein terminus the linker
        /// allows and the peptide sits at. Example: "AKKR" with specs {K}, at a protein N-terminus
        /// with proteinNterm true, gives 3.
        /// </summary>
        private static int GetNumBinds(ICollection<char> specs, DatabasePeptide p1, bool proteinNterm, bool proteinCterm)
        {
            var nBinds = 0;

            foreach (var c in p1.Sequence)
                if (specs.Contains(c))
                    nBinds++;

            if (proteinNterm && p1.IsProteinNterm)
                nBinds += 1;
            if (proteinCterm && p1.IsProteinCterm)
                nBinds += 1;

            return nBinds;
        }

        internal DatabasePeptidePair GetPeptide(long index)
        {
            if (dataReader == null)
                dataReader = FileUtils.GetBinaryReader(PeptideFile);

            // Seeks to the indexed record entryIndex[fileIndex] and reads past the records between
            // it and index, so that record must not lie after index. Example: entryIndex 0, 2, 5,
            // 7, ... and index 6 seek to record 5, skip one and return record 6.
            var fileIndex = ArrayUtils.FloorIndex(entryIndex, index);

            dataReader.BaseStream.Seek(filePointers[fileIndex], SeekOrigin.Begin);
            
            var nLines = (int)(index - entryIndex[fileIndex]);
            for (var i = 0; i < nLines; i++)
                DatabasePeptidePair.Read(dataReader);
            
            return DatabasePeptidePair.Read(dataReader);
        }


        public void PositionAt(long index)
        {
            if (dataReader == null)
                dataReader = FileUtils.GetBinaryReader(PeptideFile);

            // Leaves dataReader at the start of record index without reading it; the counter used
            // by Next is not changed.
            var fileIndex = ArrayUtils.FloorIndex(entryIndex, index);

            dataReader.BaseStream.Seek(filePointers[fileIndex], SeekOrigin.Begin);

            var nLines = (int)(index - entryIndex[fileIndex]);
            for (var i = 0; i < nLines; i++)
                DatabasePeptidePair.Read(dataReader);
        }

        /// <summary>
        /// indices must be non-empty and strictly ascending: the reader only moves forward, and a
        /// repeated index is never matched again, so slots from it onward stay null.
        /// </summary>
        internal DatabasePeptidePair[] GetPeptides(long[] indices)
        {
            if (dataReader == null)
                dataReader = FileUtils.GetBinaryReader(PeptideFile);

            var peptides = new DatabasePeptidePair[indices.Length];
            
            var indIndex = 0;
            DatabasePeptidePair p;
            // lastInd is the record number the next Read returns; a record is stored only when it
            // equals the next wanted index.
            var lastInd = indices[0];
            PositionAt(indices[0]);

            while ((p = DatabasePeptidePair.Read(dataReader)) != null)
            {
                var index = indices[indIndex];
                if (index == lastInd)
                {
                    peptides[indIndex] = p;
                    indIndex++;
                }
                if (indIndex == indices.Length)
                    break;

                // Large gaps reseek through the index instead of reading every record in between;
                // the cut-off is max(50, 3 * EntriesPerBin). Example: EntriesPerBin 2 gives 50, so
                // a jump from 100 to 160 reseeks, while 100 to 130 reads through 29 unwanted
                // records.
                if (indices[indIndex] - indices[indIndex - 1] > Math.Max(50, 3 * EntriesPerBin))
                {
                    lastInd = indices[indIndex];
                    PositionAt(indices[indIndex]);
                }
                else
                    lastInd++;
            }

            return peptides;
        }

        private void DumpTempFile()
        {
            var sortedKeys = peptides.Keys.ToArray();
            // Sorting by PeptideSetKey.CompareTo (mass, then sequences, then link counts) writes
            // each temp file in ascending mass.
            Array.Sort(sortedKeys);
            var tmpPeptidesPath = TmpPeptidesPath;
            tempFileNames.Add(tmpPeptidesPath);

            var bw = FileUtils.GetBinaryWriter(tmpPeptidesPath);

            foreach (var key in sortedKeys)
            {
                var peptide = peptides[key];
                peptide.SortProteinIndices();
                peptide.Write(bw);
            }
            bw.Close();

            peptides.Clear();
            GC.Collect();
        }

        /// <summary>
        /// Finish2 must run first so the last chunk is on disk; throws unless the merge leaves
        /// exactly one temp file, which includes the case where nothing was added.
        /// </summary>
        public void Finish(int nCores, string infoFolder, bool externalCalculations)
        {
            ReduceTmpFiles(nCores, infoFolder, externalCalculations);

            var nTmpFiles = tempFileNames.Count;
            if (nTmpFiles != 1)
                throw new Exception("Tmp files are not reduced.");

            var br = FileUtils.GetBinaryReader(tempFileNames[0]);
            var peptide = DatabasePeptidePair.Read(br);

            var bw = FileUtils.GetBinaryWriter(PeptideFile);
            var fw = FileUtils.GetBinaryWriter(TmpIndexFile);

            var baseStream = bw.BaseStream;

            do
            {
                var p = peptide;
                // Each record's start offset in the final file goes to the temp index file as one
                // long, in record order; Count is derived by counting the copied records.
                fw.Write(baseStream.Position);
                p.Write(bw);
                Count++;

                peptide = DatabasePeptidePair.Read(br);
            } while (peptide != null);

            bw.Close();
            fw.Close();
            br.Close();

            File.Delete(tempFileNames[0]);

            tempFileNames = null;

            // Up to maxIndexLength records, every record is indexed; beyond that the index is
            // capped and its entries are spaced evenly.
            var nIndices = (int)Math.Min(Count, maxIndexLength);
            filePointers = new long[nIndices];
            entryIndex = new long[nIndices];

            //Not using mem stream because of max length of mem stream is 2^31;
            var fr = FileUtils.GetBinaryReader(TmpIndexFile);

            if (nIndices == Count)
            {
                EntriesPerBin = 1;
                for (var i = 0; i < nIndices; i++)
                {
                    var pointer = fr.ReadInt64();
                    filePointers[i] = pointer;
                    entryIndex[i] = i;
                }
            }
            else
            {
                // Example: Count 25,000,000 gives EntriesPerBin 2 and entryIndex[i] = 2.5i rounded
                // down: 0, 2, 5, 7, 10, ...
                EntriesPerBin = (int)(Count / nIndices);

                // Starting at -1 makes the first pass read one offset (record 0); each later pass
                // reads entryIndex[i] - prev offsets and keeps the last, which is record
                // entryIndex[i]'s. E.g. for entries 0 then 2 it reads one offset, then two more,
                // keeping record 2's.
                long prevEntryIndex = -1;
                for (var i = 0; i < nIndices; i++)
                {
                    entryIndex[i] = (Count * i) / nIndices;

                    long pointer = long.MaxValue;
                    for (var j = 0; j < entryIndex[i] - prevEntryIndex; j++)
                        pointer = fr.ReadInt64();

                    filePointers[i] = pointer;
                    prevEntryIndex = entryIndex[i];
                }
            }
            fr.Close();

            File.Delete(TmpIndexFile);

        }

        /// <summary>
        /// Flushes the remaining chunk and drops the dictionary, so every Add must come before it.
        /// </summary>
        public void Finish2()
        {
            if (peptides.Count > 0)
                DumpTempFile();

            peptides = null;
        }

        private void ReduceTmpFiles(int nCores, string infoFolder, bool externalCalculations)
        {
            // Each round joins files in pairs until one is left.
            while (tempFileNames.Count > 1)
            {
                var indices = PeptideUtil.GetSmallestFiles(nCores, tempFileNames);
                var contentLength = indices.Length / 2;
                var firstSet = new string[contentLength];
                var secondSet = new string[contentLength];
                // Pairs come from both ends of the returned index list: [a, b, c, d] gives (a, d)
                // and (b, c); with an odd count the middle file waits for a later round.
                for (var i = 0; i < contentLength; i++)
                {
                    firstSet[i] = tempFileNames[indices[i]];
                    secondSet[i] = tempFileNames[indices[indices.Length - i - 1]];
                }

                var wd = new JoinTmpPeptideFiles(infoFolder, folderName, firstSet, secondSet, externalCalculations);
                wd.Start();

                // Only the second name of each pair is removed, so the first name stands for the
                // joined result in later rounds and in Finish.
                foreach (var s in secondSet)
                    tempFileNames.Remove(s);
            }
        }

        /// <summary>
        /// Removes only those final output files that exist; temp files are not touched.
        /// </summary>
        public void DeleteFiles()
        {
            if (File.Exists(PeptideFile))
                File.Delete(PeptideFile);
            if (File.Exists(ShortPeptideFile))
                File.Delete(ShortPeptideFile);
            if (File.Exists(IndexFile))
                File.Delete(IndexFile);
            if (File.Exists(StatFile))
                File.Delete(StatFile);
        }

        /// <summary>
        /// Opens or rewinds the peptide file and resets the record counter, so Next starts from the
        /// first record.
        /// </summary>
        public void Reset()
        {
            if (dataReader == null)
                dataReader = FileUtils.GetBinaryReader(PeptideFile);
            else
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            position = 0;
        }


        public DatabasePeptidePair Next()
        {
            // Stops by record count rather than end of stream; dataReader must already be open,
            // e.g. via Reset.
            if (position >= Count)
                return null;
            position++;
            return DatabasePeptidePair.Read(dataReader);
        }

        /// <summary>
        /// Raw byte offset of the stream; setting it leaves the record counter used by Next and
        /// HasNext unchanged.
        /// </summary>
        public long Position
        {
            get {
                return dataReader.BaseStream.Position;
            }
            set {
                dataReader.BaseStream.Position = value;
            }
        }

        public bool HasNext()
        {
            return position < Count;
        }

        public void Dispose()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (shortDataReader != null)
            {
                shortDataReader.Close();
                shortDataReader = null;
            }

            filePointers = null;
            entryIndex = null;

            if (tempFileNames != null)
            {
                tempFileNames.Clear();
                tempFileNames = null;
            }

            if (peptides != null)
            {
                peptides.Clear();
                peptides = null;
            }
        }
    }

    /// <summary>
    /// Identity of a set entry: mass, one or two sequences and link counts. The two sequences form
    /// an unordered pair, so (A, B) and (B, A) compare, equal and hash alike.
    /// </summary>
    public class PeptideSetKey : IComparable<PeptideSetKey>
    {
        private readonly double mass;
        private readonly string sequence1;
        private readonly string sequence2;
        private readonly ushort saturatedLinkCount;
        private readonly ushort unsaturatedLinkCount;

        public PeptideSetKey(double mass, string sequence1)
        {
            this.mass = mass;
            this.sequence1 = sequence1;
        }

        private string SequenceMin
        {
            // Chooses the smaller sequence by invariant-culture comparison; with no second
            // sequence both Min and Max are sequence1.
            get { return sequence2 == null ? sequence1 : (string.Compare(sequence1, sequence2, StringComparison.InvariantCulture) < 0 ? sequence1 : sequence2); }
        }

        private string SequenceMax
        {
            get { return sequence2 == null ? sequence1 : (string.Compare(sequence1, sequence2, StringComparison.InvariantCulture) > 0 ? sequence1 : sequence2); }
        }

        public PeptideSetKey(double mass, string sequence1, string sequence2, ushort saturatedLinkCount, ushort unsaturatedLinkCount)
        {
            this.mass = mass;
            this.sequence1 = sequence1;
            this.sequence2 = sequence2;
            this.saturatedLinkCount = saturatedLinkCount;
            this.unsaturatedLinkCount = unsaturatedLinkCount;
        }

        public int CompareTo(PeptideSetKey other)
        {
            // Mass is compared exactly, so keys whose masses differ by any rounding are distinct.
            if (mass != other.mass)
                return mass.CompareTo(other.mass);

            if (!Equals(SequenceMin, other.SequenceMin))
                return string.CompareOrdinal(SequenceMin, other.SequenceMin);

            // A single-peptide key sorts before a pair key with the same mass and smaller
            // sequence.
            if ((sequence2 != null) && (other.sequence2 == null)) return 1;
            if ((sequence2 == null) && (other.sequence2 != null)) return -1;
            if (((sequence2 != null) && (other.sequence2 != null)) && !Equals(SequenceMax, other.SequenceMax))
                return string.CompareOrdinal(SequenceMax, other.SequenceMax);

            if (saturatedLinkCount != other.saturatedLinkCount)
                return saturatedLinkCount.CompareTo(other.saturatedLinkCount);
            
            return unsaturatedLinkCount.CompareTo(other.unsaturatedLinkCount);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Only an object of exactly type PeptideSetKey can be equal; subclasses never are.
            return obj.GetType() == typeof(PeptideSetKey) && Equals((PeptideSetKey)obj);
        }

        public bool Equals(PeptideSetKey other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;

            if (mass != other.mass)
                return false;

            if (!SequenceMin.Equals(other.SequenceMin))
                return false;

            if ((sequence2 != null) && (other.sequence2 == null)) return false;
            if ((sequence2 == null) && (other.sequence2 != null)) return false;

            if (((sequence2 != null) && (other.sequence2 != null)) && !SequenceMax.Equals(other.SequenceMax))
                return false;

            return saturatedLinkCount == other.saturatedLinkCount && unsaturatedLinkCount == other.unsaturatedLinkCount;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = mass.GetHashCode();
                hashCode = (hashCode * 397) ^ SequenceMin.GetHashCode();
                // Zero link counts and an absent second sequence are left out, so a plain key
                // hashes only mass and sequence; equal keys have identical fields, so the hash
                // stays consistent with Equals.
                if (sequence2 != null)
                    hashCode = (hashCode * 397) ^ SequenceMax.GetHashCode();
                if (saturatedLinkCount != 0)
                    hashCode = (hashCode * 397) ^ saturatedLinkCount.GetHashCode();
                if (unsaturatedLinkCount != 0)
                    hashCode = (hashCode * 397) ^ unsaturatedLinkCount.GetHashCode();

                return hashCode;
            }
        }
    }
}
