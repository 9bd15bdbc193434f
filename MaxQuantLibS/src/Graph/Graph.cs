using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The peaks of a shown MS/MS spectrum and the m/z range shown of it. Without a range set the
    /// full range is shown: from 50 below the smallest peak m/z (not below 0) to 50 above the
    /// largest.
    /// </summary>
    public class Graph : IDisposable {
        private const double margin = 50;
        private double minMz = double.NaN;
        private double maxMz = double.NaN;

        public List<Ms2Peak> Peaks { get; } = new List<Ms2Peak>();
        public int Count => Peaks.Count;

        /// <summary>Measured m/z of the peaks in their current order.</summary>
        public IList<double> Masses => Peaks.Select(p => p.ExactMz).ToArray();

        public void AddPeak(double mz, double exactMz, float intensity, string group) {
            Peaks.Add(new Ms2Peak(Peaks.Count, mz, exactMz, intensity, group));
        }

        /// <summary>Orders the peaks by ascending m/z; peaks of equal m/z keep their order.</summary>
        public void Sort() {
            List<Ms2Peak> sorted = Peaks.OrderBy(p => p.Mz).ToList();
            Peaks.Clear();
            Peaks.AddRange(sorted);
        }

        /// <summary>Sets the shown m/z range; NaN bounds go back to the full range.</summary>
        public void SetMassRange(double min, double max) {
            minMz = min;
            maxMz = max;
        }

        /// <summary>Lower end of the shown m/z range; NaN without range and peaks.</summary>
        public double MinMz {
            get {
                if (!double.IsNaN(minMz)) {
                    return minMz;
                }
                return Count == 0 ? double.NaN : Math.Max(0, Peaks.Min(p => p.Mz) - margin);
            }
        }

        /// <summary>Upper end of the shown m/z range; NaN without range and peaks.</summary>
        public double MaxMz {
            get {
                if (!double.IsNaN(maxMz)) {
                    return maxMz;
                }
                return Count == 0 ? double.NaN : Peaks.Max(p => p.Mz) + margin;
            }
        }

        /// <summary>Largest intensity of the peaks in the shown m/z range; 0 if there are none.</summary>
        public double MaxIntensity {
            get {
                double min = MinMz;
                double max = MaxMz;
                double result = 0;
                foreach (Ms2Peak p in Peaks) {
                    if (p.Mz >= min && p.Mz <= max && p.Intensity > result) {
                        result = p.Intensity;
                    }
                }
                return result;
            }
        }

        public void Dispose() {
            foreach (Ms2Peak p in Peaks) {
                p.Annotations.Clear();
            }
            Peaks.Clear();
        }
    }
}
