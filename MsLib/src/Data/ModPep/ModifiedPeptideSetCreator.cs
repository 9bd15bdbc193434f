/*
 * Buffers peptide index, mass and modification hash triples in three parallel lists. Each time
 * 40,000,000 entries accumulate, and once more on Finish, it orders the chunk by mass and writes
 * one file per 4-unit mass bin present. Every bin file name is recorded under its bin number, so
 * WriteFileNamesMassBins can list, per bin, all chunk files holding it. Call Add repeatedly, then
 * Finish, then WriteFileNamesMassBins.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Util;

namespace MsLib.Data.ModPep
{
    public class ModifiedPeptideSetCreator
    {
        public List<string> tempFileNames = new List<string>();
        private readonly string tempPrefix;
        private readonly string folderName;
        internal const int massBinSize = 4;
        /// <summary>
        /// Maps a mass bin number (floor of mass / massBinSize) to every bin file written for it
        /// across all chunks, in write order.
        /// </summary>
        private Dictionary<int, List<string>> tempFileNamesBins = new Dictionary<int, List<string>>();

        private const int maxChunkSize = 40000000;

        /// <summary>
        /// ind, m and hash are parallel: position k of each belongs to the same added peptide, and
        /// they are cleared together after each dump.
        /// </summary>
        private List<long> ind = new List<long>();
        private List<double> m = new List<double>();
        private List<int> hash = new List<int>();

        public ModifiedPeptideSetCreator(string folderName, string tempPrefix)
        {
            this.folderName = folderName;
            this.tempPrefix = tempPrefix;
        }

        public void Add(DatabaseModifiedPeptidePair pep)
        {
            // The check runs before adding, so a chunk holds at most maxChunkSize entries; the
            // entry that hits the limit starts the next chunk.
            if (ind.Count >= maxChunkSize)
                DumpTempFile();
            ind.Add(pep.peptideIndex);
            m.Add(pep.mass);
            hash.Add(pep.modHash);
        }


        private void DumpTempFile()
        {
            // o lists positions of m in mass order; bins are cut from it as contiguous runs, so
            // this ordering keeps each bin in one run.
            var o = ArrayUtils.Order(m);

            var filename = Path.Combine(folderName, tempPrefix + tempFileNames.Count);
            DumpTempFileBins(filename, o);

            ind.Clear();
            m.Clear();
            hash.Clear();
            System.GC.Collect();
        }


        private void DumpTempFileBins(string filename, IList<int> o)
        {
            tempFileNames.Add(filename);
            int[] bins, startInds;
            GetBins(filename, o, out bins, out startInds);

            for (var i = 0; i < bins.Length; i++)
            {
                var bin = bins[i];
                // The bin file name is the chunk name plus "bin" and the bin number, e.g. chunk
                // "p3" and bin 200 give "p3bin200".
                var binName = filename + "bin" + bin;

                if (!tempFileNamesBins.ContainsKey(bin))
                    tempFileNamesBins.Add(bin, new List<string>());
                tempFileNamesBins[bin].Add(binName);

                // startInds[i] to startInds[i + 1] bound bin i's run in o; the same o positions
                // select the matching ind, m and hash values, so the triples stay aligned.
                var inds = ArrayUtils.SubArray(o, startInds[i], startInds[i + 1]);
                var indsArray = ArrayUtils.SubArray(ind, inds);
                var mArray = ArrayUtils.SubArray(m, inds);
                var hashArray = ArrayUtils.SubArray(hash, inds);
                ModPepUtil.WriteBin(binName, indsArray, mArray, hashArray);
            }
        }

        private void GetBins(string filename, IList<int> o, out int[] bins, out int[] startInds)
        {
            var currentBin = -1;
            tempFileNames.Add(filename);

            var binList = new List<int>();
            var startIndicesList = new List<int>();

            for (var i = 0; i < m.Count; i++)
            {
                var mass = m[o[i]];
                // Example: sorted masses 801.2, 802.9, 805.1 give bins 200, 200, 201, so bins =
                // [200, 201] and startInds = [0, 2, 3]; the trailing m.Count closes the last run.
                var newBin = (int)System.Math.Floor(mass / massBinSize);
                if (newBin != currentBin)
                {
                    binList.Add(newBin);
                    startIndicesList.Add(i);
                }
                currentBin = newBin;
            }
            startIndicesList.Add(m.Count);

            bins = binList.ToArray();
            startInds = startIndicesList.ToArray();
        }



        public void Finish()
        {
            // Flushes only a non-empty remainder; the lists are then nulled, so Add must not be
            // called after Finish.
            if (m.Count > 0)
                DumpTempFile();
            m = null;
            ind = null;
            hash = null;
        }

        internal void WriteFileNamesMassBins(TextWriter nameWriter)
        {
            var binDictionary = tempFileNamesBins;

            // Plain text, one value per line: the bin count, then for each bin in ascending order
            // its number, its file count and the file names.
            nameWriter.WriteLine(binDictionary.Count);

            var keys = binDictionary.Keys.ToArray();
            System.Array.Sort(keys);
            foreach (var bin in keys)
            {
                nameWriter.WriteLine(bin);
                var names = binDictionary[bin];
                nameWriter.WriteLine(names.Count);
                foreach (var name in names)
                    nameWriter.WriteLine(name);
            }
        }

        public void Dispose()
        {
            if (tempFileNames != null)
            {
                tempFileNames.Clear();
                tempFileNames = null;
            }

            if (tempFileNamesBins != null)
            {
                tempFileNamesBins.Clear();
                tempFileNamesBins = null;
            }

            if (ind != null)
            {
                ind.Clear();
                ind = null;
            }
            if (m != null)
            {
                m.Clear();
                m = null;
            }
            if (hash != null)
            {
                hash.Clear();
                hash = null;
            }
        }
    }
}
