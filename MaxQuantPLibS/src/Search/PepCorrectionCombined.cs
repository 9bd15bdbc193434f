/*
 * Rescales posterior error probabilities so that hits of different categories, each identified by
 * a five-part tuple key, become comparable under one FDR. The constructor counts entries per key
 * and pools keys that have few entries. For each key or pool it finds the PEP at which incorrect
 * entries first exceed fdr times the correct ones, then normalizes these limits so the smallest is
 * 1. CorrectPep maps a PEP from one key's scale onto the scale of the most frequent key. The three
 * input lists are parallel: peps[j], correct[j] and a[j] describe the same entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using MsLib.Search;

namespace MaxQuantPLibS.Search {
    public class PepCorrectionCombined {


        // false discovery rate applied per modification type
        public const double fdr = 0.01;
        /// <summary>
        /// Keys with fewer entries than this get their limit from a pooled set rather than from
        /// their own entries alone.
        /// </summary>
        private const int minCounts = 10;
        private readonly Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double> pepLimits;
        private readonly Tuple<ModificationKey, short, short, byte, bool> largest;

        public PepCorrectionCombined(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short, byte, bool>> a) {

            Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int> modCounts = CalcMods(a);
            var toBeMerged = GetToBeMerged(modCounts);
            // calc pep limits
            pepLimits = new Dictionary<Tuple<ModificationKey, short, short, byte, bool>, double>();
            // With no entries the limits stay empty and largest stays null, so CorrectPep returns
            // every PEP unchanged.
            if (modCounts.Count == 0) {
                return;
            }
            foreach (var kvp in modCounts) {
                var key = kvp.Key;
                if (!toBeMerged.Contains(key)) {
                    pepLimits[key] = CalcLimit(peps, correct, a, key);
                }
            }
            // Every key in the pool gets the same limit, computed over all of their entries
            // together.
            var merged = CalcLimitMerged(peps, correct, a, toBeMerged);
            foreach (var merg in toBeMerged) {
                pepLimits[merg] = merged;
            }
            // normalize s.t. the strictest type has factor 1
            var minC = ArrayUtils.Min(pepLimits.Values.ToArray());
            var keys = pepLimits.Keys.ToArray();
            foreach (var key in keys) {
                pepLimits[key] /= minC;
            }
            largest = GetLargestGroup(modCounts);
        }

        /// <summary>
        /// Divides by the key's normalized limit and multiplies by the largest group's. For
        /// example, with limits 1 for a and 4 for largest, a PEP of 0.02 becomes 0.08. The key must
        /// have been seen by the constructor, otherwise the dictionary lookup throws.
        /// </summary>
        public double CorrectPep(double pep, Tuple<ModificationKey, short, short, byte, bool> a) {
            if (pepLimits == null || pepLimits.Count == 0) {
                return pep;
            }
            return pep / pepLimits[a] * pepLimits[largest];
        }

        /// <summary>
        /// Picks the key with the highest count. On ties the first one enumerated wins, because
        /// only a strictly larger count replaces it.
        /// </summary>
        private static Tuple<ModificationKey, short, short, byte, bool> GetLargestGroup(Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int> modCounts) {
            int maxK = -1;
            Tuple<ModificationKey, short, short, byte, bool> maxModKey = null;
            foreach (Tuple<ModificationKey, short, short, byte, bool> modKey in modCounts.Keys) {
                if (modCounts[modKey] <= maxK) {
                    continue;
                }
                maxK = modCounts[modKey];
                maxModKey = modKey;
            }
            return maxModKey;
        }


        /// <summary>
        /// Collects keys with fewer than 10 entries. If these total at least 10, or are all the
        /// keys, that pool is final; otherwise the smallest remaining key is added. Example: counts
        /// A 3, B 4, C 50, D 20 give A and B a total of 7, so D joins. When no key is small the
        /// total is 0, so the smallest key alone forms the pool and gets the same limit it would
        /// get by itself.
        /// </summary>
        private static HashSet<Tuple<ModificationKey, short, short, byte, bool>> GetToBeMerged(Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int> modCounts) {
            var toBeMerged = new HashSet<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (Tuple<ModificationKey, short, short, byte, bool> modKey in modCounts.Keys) {
                if (modCounts[modKey] < minCounts) {
                    toBeMerged.Add(modKey);
                }
            }
            int nAll = 0;
            foreach (Tuple<ModificationKey, short, short, byte, bool> key in toBeMerged) {
                nAll += modCounts[key];
            }
            if (nAll >= minCounts) {
                return toBeMerged;
            }
            if (modCounts.Count == toBeMerged.Count) {
                return toBeMerged;
            }
            // merge smallest group with non-toBeMerged group
            int minNonMerged = int.MaxValue;
            Tuple<ModificationKey, short, short, byte, bool> nonMergedMin = null;
            foreach (Tuple<ModificationKey, short, short, byte, bool> key in modCounts.Keys) {
                if (toBeMerged.Contains(key)) {
                    continue;
                }
                int cnt = modCounts[key];
                if (cnt >= minNonMerged) {
                    continue;
                }
                minNonMerged = cnt;
                nonMergedMin = key;
            }
            if (nonMergedMin != null) {
                toBeMerged.Add(nonMergedMin);
            }
            return toBeMerged;
        }

        /// <summary>
        /// Counts entries per key using the tuples' componentwise equality.
        /// </summary>
        private static Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int> CalcMods(IEnumerable<Tuple<ModificationKey, short, short, byte, bool>> modificationKeys) {
            Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int> modCounts = new Dictionary<Tuple<ModificationKey, short, short, byte, bool>, int>();
            foreach (Tuple<ModificationKey, short, short, byte, bool> modKey in modificationKeys) {
                if (!modCounts.ContainsKey(modKey)) {
                    modCounts.Add(modKey, 0);
                }
                modCounts[modKey]++;
            }
            return modCounts;
        }

        private static double CalcLimit(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short, byte, bool>> a, Tuple<ModificationKey, short, short, byte, bool> i) {
            var pps = new List<double>();
            var cr = new List<bool>();
            for (int j = 0; j < peps.Count; j++) {
                if (!a[j].Equals(i)) {
                    continue;
                }
                pps.Add(peps[j]);
                cr.Add(correct[j]);
            }
            return CalcLimit(pps.ToArray(), cr.ToArray());
        }

        private static double CalcLimitMerged(IList<double> peps, IList<bool> correct, IList<Tuple<ModificationKey, short, short, byte, bool>> a, ICollection<Tuple<ModificationKey, short, short, byte, bool>> toBeMerged) {
            var pps = new List<double>();
            var cr = new List<bool>();
            for (int j = 0; j < peps.Count; j++) {
                if (!toBeMerged.Contains(a[j])) {
                    continue;
                }
                pps.Add(peps[j]);
                cr.Add(correct[j]);
            }
            return CalcLimit(pps.ToArray(), cr.ToArray());
        }

        /// <summary>
        /// Walks the entries sorted by PEP, counting correct and incorrect ones. It stops at the
        /// first PEP where incorrect exceeds fdr times correct and returns a value just below that
        /// PEP, so the PEP falls outside the limit. For example, after 100 correct entries and then
        /// 2 incorrect at 0.03, 2 &gt; 1.0 gives 0.03 × (1 − 1e-6).
        /// </summary>
        private static double CalcLimit(double[] peps, bool[] correct) {
            int[] ord = ArrayUtils.Order(peps);
            peps = ArrayUtils.SubArray(peps, ord);
            correct = ArrayUtils.SubArray(correct, ord);
            int correctCount = 0, incorrectCount = 0;
            for (int j = 0; j < peps.Length; j++) {
                if (correct[j]) {
                    correctCount++;
                } else {
                    incorrectCount++;
                }
                // A run of equal PEP values is evaluated only at its last entry, so a limit never
                // splits tied values.
                if (j != peps.Length - 1 && Math.Abs(peps[j] - peps[j + 1]) <= 0) {
                    continue;
                }
                if (!(incorrectCount > correctCount * fdr)) {
                    continue;
                }
                return peps[j] * (1 - 1e-6);
            }
            // If the ratio is never exceeded, the limit sits just above the largest PEP, so every
            // entry passes.
            return peps[peps.Length - 1] * (1 + 1e-6);
        }
    }
}
