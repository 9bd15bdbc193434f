using System;
using System.Collections.Generic;
using MsLib.Util;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Makes the label states of a multiplet comparable point by point: each state's isotope
    /// peaks (neutral masses with their elution profiles) are convolved with the isotope
    /// distribution of the atoms the state lacks relative to the other (diffDistr), so that all
    /// states describe the same composition; the result is, per state, a sparse vector over
    /// (isotope bin, scan) whose entries can be correlated or compared in intensity.
    /// </summary>
    public static class RatioCalculation {
        /// <summary>
        /// peakMass[i][j], peakIntens[i][j] and peakInds[i][j] are mass, profile intensities and
        /// scan indices of member j of state i (null for an absent state); diffDistr[i] the
        /// distribution (masses, intensities) to convolve state i with; offsets[i] shifts the
        /// state's scans. Isotope bins count isotope spacings (1.00287 Da) from the lowest
        /// convolved mass of all states.
        /// </summary>
        public static Dictionary<Tuple<int, int>, double>[] Vectorize(double[][] peakMass, double[][][] peakIntens,
            int[][][] peakInds, int charge, double[][][] diffDistr, int[] offsets) {
            int n = peakMass.Length;
            double minMass = double.MaxValue;
            for (int i = 0; i < n; i++) {
                if (peakMass[i] == null || diffDistr[i] == null) {
                    continue;
                }
                foreach (double m in peakMass[i]) {
                    foreach (double d in diffDistr[i][0]) {
                        minMass = Math.Min(minMass, m + d);
                    }
                }
            }
            Dictionary<Tuple<int, int>, double>[] result = new Dictionary<Tuple<int, int>, double>[n];
            for (int i = 0; i < n; i++) {
                result[i] = new Dictionary<Tuple<int, int>, double>();
                if (peakMass[i] == null || diffDistr[i] == null) {
                    continue;
                }
                for (int j = 0; j < peakMass[i].Length; j++) {
                    for (int k = 0; k < diffDistr[i][0].Length; k++) {
                        double mass = peakMass[i][j] + diffDistr[i][0][k];
                        int bin = (int)Math.Round((mass - minMass) / MolUtil.isotopePatternDiff);
                        double w = diffDistr[i][1][k];
                        for (int s = 0; s < peakInds[i][j].Length; s++) {
                            Tuple<int, int> key = new Tuple<int, int>(bin, peakInds[i][j][s] + offsets[i]);
                            result[i].TryGetValue(key, out double v);
                            result[i][key] = v + w * peakIntens[i][j][s];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>Cosine of two sparse vectors (0 when one is empty).</summary>
        public static double Cosine(Dictionary<Tuple<int, int>, double> v1, Dictionary<Tuple<int, int>, double> v2) {
            double dot = 0, n1 = 0, n2 = 0;
            foreach (KeyValuePair<Tuple<int, int>, double> e in v1) {
                n1 += e.Value * e.Value;
                if (v2.TryGetValue(e.Key, out double w)) {
                    dot += e.Value * w;
                }
            }
            foreach (double w in v2.Values) {
                n2 += w * w;
            }
            return n1 > 0 && n2 > 0 ? dot / Math.Sqrt(n1 * n2) : 0;
        }

        /// <summary>
        /// Ratio of the second vector to the first: the least-squares slope through the origin
        /// over the entries both have (NaN without common entries).
        /// </summary>
        public static double Ratio(Dictionary<Tuple<int, int>, double> v1, Dictionary<Tuple<int, int>, double> v2) {
            double xy = 0, xx = 0;
            foreach (KeyValuePair<Tuple<int, int>, double> e in v1) {
                if (v2.TryGetValue(e.Key, out double w)) {
                    xy += e.Value * w;
                    xx += e.Value * e.Value;
                }
            }
            return xx > 0 ? xy / xx : double.NaN;
        }
    }
}
