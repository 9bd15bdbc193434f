using System;
using System.Collections.Generic;

namespace MaxQuantLibS.Realtime {
    /// <summary>
    /// A peak followed over consecutive scans while the data come in: one centroid (m/z and
    /// intensity) per scan it was found in, with the state of the acquisition logic attached.
    /// </summary>
    public class RealTimePeak {
        private readonly List<int> scanIndices = new List<int>();
        private readonly List<double> mzs = new List<double>();
        private readonly List<double> intensities = new List<double>();

        public int IsotopeClusterIndex { get; set; } = -1;
        public int LabelIndex { get; set; } = -1;
        public bool Marked { get; set; }
        public bool Sequenced { get; set; }
        public int SequenceCount { get; set; }
        public int MsmsScanNumber { get; set; } = -1;
        public int MarkedMsmsScanNumber { get; set; } = -1;
        public int Uid { get; set; } = -1;

        /// <summary>Number of scans the peak was found in.</summary>
        public int Count => scanIndices.Count;
        public int FirstScanIndex => scanIndices[0];
        public int LastScanIndex => scanIndices[scanIndices.Count - 1];
        public double LastIntensity => intensities[intensities.Count - 1];
        public double LastMz => mzs[mzs.Count - 1];

        /// <summary>The highest intensity over the scans.</summary>
        public double Intensity {
            get {
                double max = 0;
                foreach (double x in intensities) {
                    max = Math.Max(max, x);
                }
                return max;
            }
        }

        /// <summary>Intensity-weighted mean m/z; the plain mean when all intensities are zero.</summary>
        public double CenterMass {
            get {
                double sum = 0, sumW = 0;
                for (int i = 0; i < mzs.Count; i++) {
                    sum += mzs[i] * intensities[i];
                    sumW += intensities[i];
                }
                if (sumW > 0) {
                    return sum / sumW;
                }
                double s = 0;
                foreach (double m in mzs) {
                    s += m;
                }
                return s / mzs.Count;
            }
        }

        /// <summary>
        /// Standard error of the center mass: the standard deviation of the m/z values divided
        /// by the square root of their number; 0 for a peak seen in a single scan.
        /// </summary>
        public double MzError {
            get {
                int n = mzs.Count;
                if (n < 2) {
                    return 0;
                }
                double mean = 0;
                foreach (double m in mzs) {
                    mean += m;
                }
                mean /= n;
                double ss = 0;
                foreach (double m in mzs) {
                    ss += (m - mean) * (m - mean);
                }
                return Math.Sqrt(ss / (n - 1)) / Math.Sqrt(n);
            }
        }

        /// <summary>
        /// Adds centroid centroidIndex of the centroid list of scan scanIndex to this peak and
        /// records the peak at that centroid. Refused (false) when the peak already has a centroid
        /// in that or a later scan.
        /// </summary>
        public bool Grow(int scanIndex, int centroidIndex, RealTimeCentroidList centroids) {
            if (scanIndices.Count > 0 && scanIndices[scanIndices.Count - 1] >= scanIndex) {
                return false;
            }
            scanIndices.Add(scanIndex);
            mzs.Add(centroids.MzCentroid[centroidIndex]);
            intensities.Add(centroids.Intensities[centroidIndex]);
            centroids.Peaks[centroidIndex] = this;
            return true;
        }

        public int[] GetScanIndices() => scanIndices.ToArray();
        public double[] GetIntensities() => intensities.ToArray();
        public double GetIntensity(int i) => intensities[i];
        public double[] GetMzs() => mzs.ToArray();

        /// <summary>
        /// The highest intensity, and in maxTime the time of its scan, looked up in times by scan
        /// index.
        /// </summary>
        public double GetMaxIntensity(List<double> times, out double maxTime) {
            int best = 0;
            for (int i = 1; i < intensities.Count; i++) {
                if (intensities[i] > intensities[best]) {
                    best = i;
                }
            }
            maxTime = times[scanIndices[best]];
            return intensities[best];
        }
    }
}
