using System;

namespace MaxQuantLibS.Realtime {
    /// <summary>
    /// The centroids of one scan, sorted by m/z, with the real-time peak each centroid has been
    /// assigned to (null while unassigned).
    /// </summary>
    public class RealTimeCentroidList : IDisposable {
        public double[] MzCentroid { get; private set; }
        public double[] Intensities { get; private set; }
        public RealTimePeak[] Peaks { get; private set; }

        public RealTimeCentroidList(double[] mz, double[] intensities) {
            int[] order = new int[mz.Length];
            for (int i = 0; i < order.Length; i++) {
                order[i] = i;
            }
            double[] keys = (double[])mz.Clone();
            Array.Sort(keys, order);
            MzCentroid = keys;
            Intensities = new double[mz.Length];
            for (int i = 0; i < order.Length; i++) {
                Intensities[i] = intensities[order[i]];
            }
            Peaks = new RealTimePeak[mz.Length];
        }

        /// <summary>The centroids found by peak detection in one scan.</summary>
        public RealTimeCentroidList(MaxQuantLibS.Data.CentroidList centroids) : this(centroids.mzCentroid,
            centroids.PeakIntensity) {
        }

        public int Count => MzCentroid.Length;

        /// <summary>Index of the centroid closest in m/z, or -1 when the list is empty.</summary>
        public int GetClosestIndex(double mz) {
            int n = MzCentroid.Length;
            if (n == 0) {
                return -1;
            }
            int ind = Array.BinarySearch(MzCentroid, mz);
            if (ind >= 0) {
                return ind;
            }
            ind = ~ind;
            if (ind == 0) {
                return 0;
            }
            if (ind == n) {
                return n - 1;
            }
            return mz - MzCentroid[ind - 1] <= MzCentroid[ind] - mz ? ind - 1 : ind;
        }

        public void Dispose() {
            MzCentroid = new double[0];
            Intensities = new double[0];
            Peaks = new RealTimePeak[0];
        }
    }
}
