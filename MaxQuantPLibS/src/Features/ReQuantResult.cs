/*
 * Holds per-index ratio and intensity arrays for one file on disk, stored in a binary layout and
 * loaded lazily. The full constructor stores the dictionaries it is given and writes them at once;
 * the one-argument constructor only records the path. Each getter calls Read the first time its
 * dictionary is null. Read fills both dictionaries together, so when the file is missing both stay
 * null and the getters return null. Dispose drops the loaded data so the next access re-reads the
 * file, and Add merges new entries in memory without writing them.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MaxQuantPLibS.Features
{
    public class ReQuantResult
    {
        /// <summary>
        /// Path shared by Write and Read, fixed at construction.
        /// </summary>
        private readonly string filename;
        /// <summary>
        /// Each value holds three arrays: slot 0 is read as ratios, slot 1 as normalized ratios and
        /// slot 2 as shifts kept as doubles. Null until supplied or read.
        /// </summary>
        private Dictionary<int, double[][]> ratioInfo;
        private Dictionary<int, double[]> intensityInfo;

        public ReQuantResult(string filename)
        {
            this.filename = filename;
        }

        public ReQuantResult(string filename, Dictionary<int, double[][]> ratioInfo, Dictionary<int, double[]> intensityInfo)
        {
            this.filename = filename;
            this.ratioInfo = ratioInfo;
            this.intensityInfo = intensityInfo;
            Write();
        }

        /// <summary>
        /// Returns null both when the file does not exist and when the index has no entry.
        /// </summary>
        public double[] GetIntensities(int index)
        {
            if (intensityInfo == null)
            {
                Read();
            }
            if (intensityInfo == null)
            {
                return null;
            }
            return intensityInfo.ContainsKey(index) ? intensityInfo[index] : null;
        }

        public double[] GetRatios(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][0] : null;
        }

        /// <summary>
        /// Shifts are kept as doubles in slot 2 and converted with ArrayUtils.ToInts on every call.
        /// </summary>
        public int[] GetShifts(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            return ratioInfo.ContainsKey(index) ? ArrayUtils.ToInts(ratioInfo[index][2]) : null;
        }

        public double[] GetNormalizedRatios(int index)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            if (ratioInfo == null)
            {
                return null;
            }
            return ratioInfo.ContainsKey(index) ? ratioInfo[index][1] : null;
        }

        /// <summary>
        /// Layout: the ratio count, then for each id the id and its three arrays; then the
        /// intensity count, then each id and its one array. Read must consume the fields in exactly
        /// this order. Both dictionaries must be non-null.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(ratioInfo.Count);
            foreach (int id in ratioInfo.Keys)
            {
                writer.Write(id);
                double[][] ds = ratioInfo[id];
                // Only the first three arrays of each entry are written, so each entry needs at
                // least three.
                for (int i = 0; i < 3; i++)
                {
                    FileUtils.Write(ds[i], writer);
                }
            }
            writer.Write(intensityInfo.Count);
            foreach (int id in intensityInfo.Keys)
            {
                writer.Write(id);
                double[] vals = intensityInfo[id];
                FileUtils.Write(vals, writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Replaces both dictionaries with new ones before reading, so entries merged by Add but
        /// never written are lost.
        /// </summary>
        public void Read()
        {
            if (!File.Exists(filename))
            {
                return;
            }
            ratioInfo = new Dictionary<int, double[][]>();
            intensityInfo = new Dictionary<int, double[]>();
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                int id = reader.ReadInt32();
                double[][] vals = new double[3][];
                for (int j = 0; j < 3; j++)
                {
                    vals[j] = FileUtils.ReadDoubleArray(reader);
                }
                // Dictionary.Add throws on a duplicate id, but Write takes its ids from dictionary
                // keys, so a file it produced has none.
                ratioInfo.Add(id, vals);
            }
            size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                int index = reader.ReadInt32();
                double[] vals = FileUtils.ReadDoubleArray(reader);
                intensityInfo.Add(index, vals);
            }
            reader.Close();
        }

        public bool ContainsIsotopeIndex(int id)
        {
            if (ratioInfo == null)
            {
                Read();
            }
            return ratioInfo != null && ratioInfo.ContainsKey(id);
        }

        /// <summary>
        /// After this, the next getter sees null and reloads from the file.
        /// </summary>
        public void Dispose()
        {
            if (ratioInfo != null)
            {
                ratioInfo.Clear();
                ratioInfo = null;
            }
            if (intensityInfo != null)
            {
                intensityInfo.Clear();
                intensityInfo = null;
            }
        }

        public void Add(Dictionary<int, double[][]> ratioInfoIn, Dictionary<int, double[]> intensityInfoIn)
        {
            // If the file does not exist, the merge starts from empty dictionaries.
            if (ratioInfo == null)
            {
                Read();
            }
            // Both dictionaries are created together because Read sets both or neither.
            if (ratioInfo == null)
            {
                ratioInfo = new Dictionary<int, double[][]>();
                intensityInfo = new Dictionary<int, double[]>();
            }
            // Entries already present win. For example, if id 5 was loaded from the file, the
            // value for id 5 in ratioInfoIn is ignored.
            foreach (KeyValuePair<int, double[][]> kvp in ratioInfoIn)
            {
                if (!ratioInfo.ContainsKey(kvp.Key))
                {
                    ratioInfo.Add(kvp.Key, kvp.Value);
                }
            }
            foreach (KeyValuePair<int, double[]> kvp in intensityInfoIn)
            {
                if (!intensityInfo.ContainsKey(kvp.Key))
                {
                    intensityInfo.Add(kvp.Key, kvp.Value);
                }
            }
        }
    }
}
