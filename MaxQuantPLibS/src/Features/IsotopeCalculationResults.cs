using System.IO;
using BaseLibS.Util;

namespace MaxQuantPLibS.Features {
    /// <summary>
    /// Deuterium estimates of one run, one row per MS/MS index (sorted ascending): the estimate
    /// from the M+1 minus M mass difference and the one from the M+1/M intensity ratio.
    /// </summary>
    public class IsotopeCalculationResults {
        private readonly string filePath;
        private int[] msmsIndices = new int[0];
        private double[] deutMass = new double[0];
        private double[] deutRatio = new double[0];

        public IsotopeCalculationResults(string filePath) {
            this.filePath = filePath;
        }

        public void Set(int[] msmsIndices, double[] deutMass, double[] deutRatio) {
            this.msmsIndices = msmsIndices;
            this.deutMass = deutMass;
            this.deutRatio = deutRatio;
        }

        public int Count => msmsIndices.Length;

        /// <summary>
        /// The MS/MS index and the two estimates of row i.
        /// </summary>
        public void GetAt(int i, out int msmsIndex, out double fromMass, out double fromRatio) {
            msmsIndex = msmsIndices[i];
            fromMass = deutMass[i];
            fromRatio = deutRatio[i];
        }

        /// <summary>
        /// Reads what Write wrote; a missing file (no isotope calculation for the run) leaves the
        /// results empty.
        /// </summary>
        public void Read() {
            if (!File.Exists(filePath)) {
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath)) {
                int n = reader.ReadInt32();
                msmsIndices = new int[n];
                deutMass = new double[n];
                deutRatio = new double[n];
                for (int i = 0; i < n; i++) {
                    msmsIndices[i] = reader.ReadInt32();
                    deutMass[i] = reader.ReadDouble();
                    deutRatio[i] = reader.ReadDouble();
                }
            }
        }

        /// <summary>
        /// Layout: row count, then per row the MS/MS index and the two estimates.
        /// </summary>
        public void Write() {
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath)) {
                writer.Write(msmsIndices.Length);
                for (int i = 0; i < msmsIndices.Length; i++) {
                    writer.Write(msmsIndices[i]);
                    writer.Write(deutMass[i]);
                    writer.Write(deutRatio[i]);
                }
            }
        }
    }
}
