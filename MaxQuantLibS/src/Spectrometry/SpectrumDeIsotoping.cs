using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Util;

namespace MaxQuantLibS.Spectrometry {
    /// <summary>
    /// Finds isotope clusters in a centroided spectrum (e.g. an MS/MS spectrum): runs of peaks
    /// spaced by the averagine isotope distance divided by a charge whose intensities look like an
    /// averagine isotope pattern.
    /// </summary>
    public class SpectrumDeIsotoping {
        /// <summary>
        /// Returns the clusters as ascending peak indices (at least two each) and their charges in
        /// clusterCh. The masses must be ascending. Each peak that is not flagged and not yet in a
        /// cluster starts a search, in ascending m/z: for every charge from minCharge to maxCharge
        /// the next isotope is the free, unflagged peak nearest to the previous one plus
        /// MolUtil.isotopePatternDiff / charge, if it lies within that peak's threshold (absolute
        /// m/z). A run stops when an intensity rises above valleyFactor times the lowest intensity
        /// after a decrease, so that two overlapping patterns are split at their valley. A run is
        /// taken if the cosine of its intensities with the averagine pattern of its mass (best
        /// shift, NumUtils.Fit) is at least minCorrelation; of several charges the longest run
        /// wins, then the better fit.
        /// </summary>
        public List<int[]> FindIsotopeClusters(int minCharge, int maxCharge, double minCorrelation,
            double valleyFactor, out byte[] clusterCh, double[] masses, bool[] flagged, double[] thresholds,
            double[] intensities) {
            int n = masses.Length;
            bool[] used = new bool[n];
            List<int[]> clusters = new List<int[]>();
            List<byte> charges = new List<byte>();
            for (int i = 0; i < n; i++) {
                if (used[i] || IsFlagged(flagged, i)) {
                    continue;
                }
                int[] best = null;
                int bestCharge = 0;
                double bestCorr = double.NegativeInfinity;
                for (int charge = minCharge; charge <= maxCharge; charge++) {
                    int[] run = FollowIsotopes(i, charge, valleyFactor, masses, flagged, thresholds, intensities, used);
                    if (run.Length < 2) {
                        continue;
                    }
                    double mass = charge * (masses[i] - Molecule.massProton);
                    double[] pattern = MolUtil.GetAverageIsotopePattern(mass, true)[1];
                    double[] vals = new double[run.Length];
                    for (int k = 0; k < run.Length; k++) {
                        vals[k] = intensities[run[k]];
                    }
                    NumUtils.Fit(pattern, vals, out double corr);
                    if (double.IsNaN(corr) || corr < minCorrelation) {
                        continue;
                    }
                    if (best == null || run.Length > best.Length || run.Length == best.Length && corr > bestCorr) {
                        best = run;
                        bestCharge = charge;
                        bestCorr = corr;
                    }
                }
                if (best == null) {
                    continue;
                }
                foreach (int k in best) {
                    used[k] = true;
                }
                clusters.Add(best);
                charges.Add((byte) bestCharge);
            }
            clusterCh = charges.ToArray();
            return clusters;
        }

        private static int[] FollowIsotopes(int start, int charge, double valleyFactor, double[] masses, bool[] flagged,
            double[] thresholds, double[] intensities, bool[] used) {
            List<int> run = new List<int> {start};
            double lowest = intensities[start];
            bool descending = false;
            int last = start;
            while (true) {
                double target = masses[last] + MolUtil.isotopePatternDiff / charge;
                int next = FindPeak(target, masses, flagged, thresholds, used, last + 1);
                if (next < 0) {
                    break;
                }
                double intensity = intensities[next];
                if (descending && intensity > valleyFactor * lowest) {
                    break;
                }
                if (intensity < intensities[last]) {
                    descending = true;
                }
                lowest = Math.Min(lowest, intensity);
                if (!descending) {
                    lowest = intensity;
                }
                run.Add(next);
                last = next;
            }
            return run.ToArray();
        }

        /// <summary>The free, unflagged peak from index 'from' on nearest to target within its threshold, or -1.</summary>
        private static int FindPeak(double target, double[] masses, bool[] flagged, double[] thresholds, bool[] used,
            int from) {
            int best = -1;
            double bestDiff = double.MaxValue;
            for (int j = from; j < masses.Length; j++) {
                double diff = masses[j] - target;
                if (diff > thresholds[j]) {
                    break;
                }
                if (used[j] || IsFlagged(flagged, j) || Math.Abs(diff) > thresholds[j]) {
                    continue;
                }
                if (Math.Abs(diff) < bestDiff) {
                    best = j;
                    bestDiff = Math.Abs(diff);
                }
            }
            return best;
        }

        private static bool IsFlagged(bool[] flagged, int i) {
            return flagged != null && flagged[i];
        }
    }
}
