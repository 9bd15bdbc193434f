/*
 * Stores NeuCode intensity arrays under multiplet indices in two parallel lists that can be filled
 * through Add or from a binary file, written back to that file, and searched by multiplet index.
 */
using BaseLibS.Util;
using System.Collections.Generic;
using System.IO;

namespace MaxQuantPLibS.Matching {
    public class NeucodeQuantResult {
        private readonly string filename;
        private readonly List<int> multipletInds = new List<int>();
        private readonly List<double[]> intensities = new List<double[]>();

        public NeucodeQuantResult(string filename) {
            this.filename = filename;
        }

        public void Add(int scanNumber, double[] intens) {
            multipletInds.Add(scanNumber);
            intensities.Add(intens);
        }

        /// <summary>
        /// A missing file leaves the lists unchanged, and an existing file's entries are appended
        /// after any already held, stored as an Int32 count followed by an index and a double array
        /// for each entry.
        /// </summary>
        public void Read() {
            if (!File.Exists(filename)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int length = reader.ReadInt32();
            for (int i = 0; i < length; i++) {
                multipletInds.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadDoubleArray(reader));
            }
            reader.Close();
        }

        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(multipletInds.Count);
            for (int i = 0; i < multipletInds.Count; i++) {
                writer.Write(multipletInds[i]);
                FileUtils.Write(intensities[i], writer);
            }
            writer.Close();
        }

        public void Dispose() {
            multipletInds?.Clear();
            intensities?.Clear();
        }

        public double[] GetAt(int multipletInd) {
            // BinarySearch needs multipletInds in ascending order; null is returned when the index
            // is not stored.
            int i = multipletInds.BinarySearch(multipletInd);
            return i >= 0 ? intensities[i] : null;
        }
    }
}
