/*
 * Rescales posterior error probabilities (PEPs) so that groups of entries with different
 * modification keys become comparable. The constructor counts the entries per key and pools groups
 * with fewer than minCounts entries. For each remaining group, and for the pool, it finds the PEP
 * at which the estimated false-to-true ratio first exceeds fdr, then divides every such limit by
 * the smallest one. CorrectPep divides a PEP by its group's relative limit and multiplies by that
 * of the largest group, putting it on the most populous key's scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using MsLib.Util;

namespace MaxQuantPLibS.Search {
    internal class PepCorrectionCombinedXl {
        internal const double fdr = 0.01;
        private const int minCounts = 10;
        /// <summary>
        /// After construction these are ratios to the smallest limit, so the smallest becomes 1.
        /// </summary>
        private readonly Dictionary<Tuple<short, short>, double> pepLimits;
        /// <summary>
        /// The key with the most entries; ties keep the first key enumerated. It is null when there
        /// are no entries.
        /// </summary>
        private readonly Tuple<short, short> largest;
        private CrosslinkIdentificationType type;

        /// <summary>
        /// peps, correct, halfdecoy and modificationKeys are parallel lists, each indexed by entry.
        /// </summary>
        internal PepCorrectionCombinedXl(IList<double> peps, IList<bool> correct, IList<bool> halfdecoy, IList<Tuple<short, short>> modificationKeys, CrosslinkIdentificationType type) {
            this.type = type;
            var modCounts = CalcMods(modificationKeys);
            var toBeMerged = GetToBeMerged(modCounts);
            pepLimits = new Dictionary<Tuple<short, short>, double>();
            foreach (var modificationKey in modCounts.Keys) {
                if (toBeMerged.Contains(modificationKey)) {
                    continue;
                }
                pepLimits[modificationKey] = CalcLimit(peps, correct, halfdecoy, modificationKeys, modificationKey);
            }
            if (toBeMerged.Count > 0) {
                var mergedLimit = CalcLimitMerged(peps, correct, halfdecoy, modificationKeys, toBeMerged);
                foreach (Tuple<short, short> key in toBeMerged) {
                    pepLimits[key] = mergedLimit;
                }
            }
            // With no entries, pepLimits stays empty and largest stays null; CorrectPep then
            // returns PEPs unchanged.
            if (pepLimits.Count == 0) {
                return;
            }
            var min = ArrayUtils.Min(pepLimits.Values.ToArray());
            var keys = pepLimits.Keys.ToArray();
            foreach (var key in keys) {
                pepLimits[key] /= min;
            }
            largest = GetLargestGroup(modCounts);
        }

        /// <summary>
        /// For example, limits A 0.02 and B 0.05 become A 1 and B 2.5; with A largest,
        /// CorrectPep(0.1, B) = 0.1 / 2.5 * 1 = 0.04. A key that was not seen in the constructor
        /// throws KeyNotFoundException.
        /// </summary>
        internal double CorrectPep(double pep, Tuple<short, short> key) {
            if (pepLimits == null || pepLimits.Count == 0 || double.IsInfinity(pep)) {
                return pep;
            }
            return pep / pepLimits[key] * pepLimits[largest];
        }

        private static Tuple<short, short> GetLargestGroup(Dictionary<Tuple<short, short>, int> modCounts) {
            int max = -1;
            Tuple<short, short> argMax = null;
            foreach (var modKey in modCounts.Keys) {
                int current = modCounts[modKey];
                // The strict greater-than comparison keeps the earliest key among equal counts.
                if (current <= max) {
                    continue;
                }
                max = current;
                argMax = modKey;
            }
            return argMax;
        }

        /// <summary>
        /// Example: counts A 50, B 4, C 3 and D 20 first give {B, C} with 7 entries. Since 7 is
        /// under 10, the smallest remaining group, D, is added, giving 27. If every group is small,
        /// all are pooled even when the total is under 10. With no small group, the smallest group
        /// alone forms the pool, which yields the same limit as computing it on its own.
        /// </summary>
        private static HashSet<Tuple<short, short>> GetToBeMerged(Dictionary<Tuple<short, short>, int> modCounts) {
            var toBeMerged = new HashSet<Tuple<short, short>>();
            foreach (var modificationKey in modCounts.Keys) {
                if (modCounts[modificationKey] < minCounts) {
                    toBeMerged.Add(modificationKey);
                }
            }
            int mergedCounts = 0;
            foreach (var modificationKey in toBeMerged) {
                mergedCounts += modCounts[modificationKey];
            }
            if (mergedCounts >= minCounts || modCounts.Count == toBeMerged.Count) {
                return toBeMerged;
            }
            int min = int.MaxValue;
            Tuple<short, short> argMin = null;
            foreach (var key in modCounts.Keys) {
                if (toBeMerged.Contains(key)) {
                    continue;
                }
                int currentCount = modCounts[key];
                if (currentCount >= min) {
                    continue;
                }
                min = currentCount;
                argMin = key;
            }
            if (argMin != null) {
                toBeMerged.Add(argMin);
            }
            return toBeMerged;
        }


        private static Dictionary<Tuple<short, short>, int> CalcMods(IEnumerable<Tuple<short, short>> modificationKeys) {
            Dictionary<Tuple<short, short>, int> modCounts = new Dictionary<Tuple<short, short>, int>();
            foreach (var key in modificationKeys) {
                if (!modCounts.ContainsKey(key)) {
                    modCounts.Add(key, 0);
                }
                modCounts[key]++;
            }
            return modCounts;
        }

        /// <summary>
        /// Selects the entries whose key equals i; Tuple equality compares the two shorts by value.
        /// </summary>
        private double CalcLimit(IList<double> peps, IList<bool> correct, IList<bool> halfdecoy, IList<Tuple<short, short>> keys, Tuple<short, short> i) {
            var _peps = new List<double>();
            var _correct = new List<bool>();
            var _halfdecoy = new List<bool>();
            for (int j = 0; j < peps.Count; j++) {
                if (keys[j].Equals(i)) {
                    _peps.Add(peps[j]);
                    _correct.Add(correct[j]);
                    _halfdecoy.Add(halfdecoy[j]);
                }
            }
            return CalcLimit(_peps.ToArray(), _correct.ToArray(), _halfdecoy.ToArray());
        }

        private double CalcLimitMerged(IList<double> peps, IList<bool> correct, IList<bool> halfdecoy, IList<Tuple<short, short>> modificationKeys, ICollection<Tuple<short, short>> toBeMerged) {
            var filteredPeps = new List<double>();
            var filteredCorrect = new List<bool>();
            var filteredHalfdecoy = new List<bool>();
            for (int j = 0; j < peps.Count; j++) {
                if (toBeMerged.Contains(modificationKeys[j])) {
                    filteredPeps.Add(peps[j]);
                    filteredCorrect.Add(correct[j]);
                    filteredHalfdecoy.Add(halfdecoy[j]);
                }
            }
            return CalcLimit(filteredPeps.ToArray(), filteredCorrect.ToArray(), filteredHalfdecoy.ToArray());
        }

        /// <summary>
        /// Sorts ascending by PEP and walks forward, counting correct entries (trueOld) and
        /// half-decoys (falseOld). The false estimate falseThis is every entry so far that is not
        /// correct. For example, with PEPs 0.001 (correct), 0.002 (correct) and 0.003 (not
        /// correct), the third step has 1 &gt; 2 * 0.01, so the result is 0.003 * (1 - 1e-6).
        /// </summary>
        private double CalcLimit(double[] peps, bool[] correct, bool[] halfdecoy) {
            int[] order = ArrayUtils.Order(peps);
            peps = ArrayUtils.SubArray(peps, order);
            correct = ArrayUtils.SubArray(correct, order);
            halfdecoy = ArrayUtils.SubArray(halfdecoy, order);
            int trueOld = 0;
            int falseOld = 0;
            for (int i = 0; i < peps.Length; i++) {
                if (correct[i]) {
                    trueOld++;
                }
                if (halfdecoy[i]) {
                    falseOld++;
                }
                int falseThis = i + 1 - trueOld;
                if (AndromedaEnhancementXl.DoesUseCrosslinkFdr) {
                    // With crosslink FDR on and this type, the false estimate becomes 2 * falseOld
                    // - falseThis. For example, falseThis 3 and falseOld 2 give halfDead 1 and a
                    // new falseThis of 1.
                    if (type == CrosslinkIdentificationType.IntraDeadOnePep1) {
                        int halfDead = falseThis - falseOld;
                        falseThis = falseOld - halfDead;
                    }
                }
                // Checks only at the last of a run of tied PEPs, so the cut never falls between
                // equal values.
                if (i == peps.Length - 1 || peps[i] != peps[i + 1]) {
                    if (falseThis > trueOld * fdr) {
                        // Shrinking by a relative 1e-6 puts the limit just below the first PEP
                        // that breaks the FDR.
                        return peps[i] * (1 - 0.000001);
                    }
                }
            }
            // If the FDR is never exceeded, the limit sits just above the largest PEP.
            return peps[peps.Length - 1] * (1 + 0.000001);
        }
    }
}
