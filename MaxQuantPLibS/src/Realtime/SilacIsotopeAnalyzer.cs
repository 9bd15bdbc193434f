/*
 * Picks up to topx precursor peaks for sequencing in two tiers: unsequenced SILAC clusters come
 * first, and unsequenced isotope clusters fill any slots left over. Each tier asks GetBestPeaks
 * for candidate peaks paired with their clusters. It then sorts both arrays together through
 * SortCandidates, trims them to the open slots, and passes the kept clusters to SetSequenced.
 */
using System;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MaxQuantLibS.Realtime;

namespace MaxQuantPLibS.Realtime {
    public class SilacIsotopeAnalyzer : RealTimeAnalyzer {
        public SilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2) { }

        /// <summary>
        /// topx is the number of peaks wanted, and the returned array lists SILAC peaks ahead of
        /// isotope peaks.
        /// </summary>
        protected override RealTimePeak[] SequencingLogic(int topx) {
            RealTimeSilacCluster[] unSeqSilacs = GetUnsequencedSilacClusters();
            RealTimeSilacCluster[] sortedSilacs;
            RealTimePeak[] silacpeaks = GetBestPeaks(unSeqSilacs, out sortedSilacs);
            RealTimeAnalyzer.SortCandidates(ref sortedSilacs, ref silacpeaks);
            // Both arrays are trimmed to the same count so each kept cluster stays at the same
            // index as its peak.
            sortedSilacs = ArrayUtils.SubArray(sortedSilacs, Math.Min(topx, sortedSilacs.Length));
            silacpeaks = ArrayUtils.SubArray(silacpeaks, Math.Min(topx, silacpeaks.Length));
            SetSequenced(sortedSilacs);
            // With topx 0 both trimmed arrays are empty, so this returns an empty array at once.
            if (silacpeaks.Length == topx) return silacpeaks;

            RealTimeIsotopeCluster[] unSeqIsos = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] sortedIsos;
            RealTimePeak[] isopeaks = GetBestPeaks(unSeqIsos, out sortedIsos);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos, ref isopeaks);
            // Example: topx 10 with 7 SILAC peaks kept leaves 3 slots for isotope clusters.
            int topNeeded = topx - silacpeaks.Length;
            sortedIsos = ArrayUtils.SubArray(sortedIsos, Math.Min(topNeeded, sortedIsos.Length));
            isopeaks = ArrayUtils.SubArray(isopeaks, Math.Min(topNeeded, isopeaks.Length));
            SetSequenced(sortedIsos);
            return ArrayUtils.Concat(silacpeaks, isopeaks);
        }
    }
}
