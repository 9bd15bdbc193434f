/*
 * Matches the theoretical fragment m/z values of one peptide against a spectrum's list of observed
 * m/z values and keeps at most one annotation per observed peak. The constructor only stores its
 * inputs; Run does all the work and appends to Results, so a second Run without Clear appends a
 * second set. Run collects the fixed-modification data, asks the FragmentationType for query
 * masses and their parallel annotations, and sorts the observed masses while keeping their
 * original indices. For each query mass it then finds the nearest peak with ClosestIndex and
 * accepts the match only if the Tolerance does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using MaxQuantLibS.Graph;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Util;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// Expert annotation of an MS/MS spectrum: all fragment ions of the peptide that the
    /// fragmentation type produces (every series, all fragment charges up to the precursor charge,
    /// water, ammonia and modification-specific losses) are matched against the observed peaks.
    /// Each observed peak keeps at most one annotation: the closest match, where a fragment without
    /// loss wins over a loss fragment of the same peak. Results holds the kept annotations with
    /// their theoretical m/z, the index of the matched peak and the deviation.
    /// </summary>
    public class WorkingMemory
    {
        private readonly PeptideHit peptide;
        private readonly IList<double> observedMasses;
        private readonly FragmentationTypeEnum fragmentation;
        private readonly string sequence;
        /// <summary>
        /// The tolerance decides whether a match counts and also sets the unit of the stored
        /// deviation.
        /// </summary>
        private readonly Tolerance tolerance;

        public WorkingMemory(PeptideHit peptide, IList<double> observedMasses, MassAnalyzerEnum massAnalyzer,
            FragmentationTypeEnum fragmentation, string sequence, Tolerance tolerance)
        {
            this.peptide = peptide;
            this.observedMasses = observedMasses;
            MassAnalyzer = massAnalyzer;
            this.fragmentation = fragmentation;
            this.sequence = sequence;
            this.tolerance = tolerance;
        }

        public MassAnalyzerEnum MassAnalyzer { get; }
        public List<PeakAnnotation> Results { get; } = new List<PeakAnnotation>();

        public void Clear()
        {
            Results.Clear();
        }

        public void Run()
        {
            // Results stays unchanged when there is no sequence or no peak to match.
            if (string.IsNullOrEmpty(sequence) || observedMasses == null || observedMasses.Count == 0)
            {
                return;
            }
            Modification[] fixedMods = Tables.FromIndices(peptide.FixedMods.GetAllModifications());
            string[] fixedModNames = Modification.ToStrings(fixedMods);
            Dictionary<char, double> conflicting = MolUtil.GetConflictingModMasses(fixedModNames);
            // The keys are sorted so that conflictingAas and conflictingMasses form parallel
            // arrays in letter order.
            char[] conflictingAas = conflicting.Keys.ToArray();
            Array.Sort(conflictingAas);
            double[] conflictingMasses = conflictingAas.Select(c => conflicting[c]).ToArray();
            MolUtil.GetTerminalModifications(fixedModNames, out Modification ntermMod, out Modification ctermMod);
            // Without variable modifications, a new state of length sequence.Length + 1 is used.
            PeptideModificationState varMods = peptide.VarMods ?? new PeptideModificationState(sequence.Length + 1);
            FragmentationType type = FragmentationType.FromEnum(fragmentation);
            // The charge passed on is at least 1, even when the hit's charge is zero or negative.
            double[] theoretical = type.GetQueryMasses(sequence, null, null, null, null,
                new PeptideModificationInfo(peptide.FixedMods), varMods, Math.Max(1, peptide.Charge),
                out PeakAnnotation[] annotations, out short[] _, false, out short[] _, out short[] _, true, true,
                peptide.Charge > 1, true, true, true, conflictingMasses, conflictingAas, ntermMod, ctermMod,
                new Dictionary<ushort, Modification2>());
            // Observed peaks in ascending m/z, remembering their original indices.
            int[] order = Enumerable.Range(0, observedMasses.Count).OrderBy(i => observedMasses[i]).ToArray();
            // sorted[k] is the m/z of the original peak order[k]; e.g. observed {500, 200, 300}
            // gives order {1, 2, 0} and sorted {200, 300, 500}.
            double[] sorted = order.Select(i => observedMasses[i]).ToArray();
            Dictionary<int, PeakAnnotation> best = new Dictionary<int, PeakAnnotation>();
            Dictionary<int, double> bestDiff = new Dictionary<int, double>();
            // The loop stops at the shorter of the mass and annotation arrays, which are read
            // pairwise.
            for (int i = 0; i < theoretical.Length && i < annotations.Length; i++)
            {
                double mz = theoretical[i];
                int k = ClosestIndex(sorted, mz);
                // Only the nearest peak is tested; the query mass is skipped when there are no
                // peaks or the nearest one fails the tolerance.
                if (k < 0 || !tolerance.Matches(sorted[k], mz))
                {
                    continue;
                }
                int peak = order[k];
                double diff = Math.Abs(sorted[k] - mz);
                PeakAnnotation pa = annotations[i];
                if (best.TryGetValue(peak, out PeakAnnotation other))
                {
                    bool isLoss = pa is LossPeakAnnotation;
                    bool otherIsLoss = other is LossPeakAnnotation;
                    // A loss fragment never replaces a fragment without loss, a fragment without
                    // loss replaces a loss fragment whatever the distance, and a fragment of the
                    // same kind replaces the kept one only if strictly closer, so ties keep the
                    // first. E.g. a kept loss fragment at 0.002 is replaced by a fragment without
                    // loss at 0.005.
                    if (isLoss && !otherIsLoss || isLoss == otherIsLoss && diff >= bestDiff[peak])
                    {
                        continue;
                    }
                }
                // The annotation object returned by GetQueryMasses is filled in place.
                pa.Mz = mz;
                pa.PeakId = peak;
                pa.DeviationUnit = tolerance.Unit;
                // The deviation is signed, observed minus theoretical; in ppm, observed 500.001
                // against 500.000 gives 0.001 / 500 * 1e6 = 2.
                pa.Deviation = tolerance.Unit == Unit.Ppm ? (sorted[k] - mz) / mz * 1e6 : sorted[k] - mz;
                best[peak] = pa;
                bestDiff[peak] = diff;
            }
            // Results are ordered by the original peak index, not by m/z.
            Results.AddRange(best.OrderBy(p => p.Key).Select(p => p.Value));
        }

        /// <summary>
        /// Returns the index in the sorted array of the value nearest to the given one, or -1 for
        /// an empty array.
        /// </summary>
        private static int ClosestIndex(double[] sorted, double value)
        {
            if (sorted.Length == 0)
            {
                return -1;
            }
            int index = Array.BinarySearch(sorted, value);
            if (index >= 0)
            {
                return index;
            }
            // The complement of a negative BinarySearch result is the index of the first element
            // larger than the value.
            index = ~index;
            if (index == 0)
            {
                return 0;
            }
            if (index == sorted.Length)
            {
                return sorted.Length - 1;
            }
            // Ties go to the lower neighbour: with sorted {100, 102} and value 101, the insertion
            // point is 1 and both distances are 1, so 0 is returned.
            return value - sorted[index - 1] <= sorted[index] - value ? index - 1 : index;
        }
    }
}
