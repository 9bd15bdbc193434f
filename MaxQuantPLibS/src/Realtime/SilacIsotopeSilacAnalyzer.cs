/*
 * Selects up to topx peaks for sequencing from three tiers of unsequenced clusters: SILAC
 * clusters, then clusters from GetUnsequencedIsotopeClusters, then clusters from
 * GetUnsequencedIsotopeClustersInSilac. Each tier finds the best peaks per cluster, sorts them
 * jointly, trims them to the slots still open and calls SetSequenced on the kept clusters. The
 * method returns as soon as every slot is filled, so a later tier is queried only when the earlier
 * ones fall short.
 */
using System;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MaxQuantLibS.Realtime;

namespace MaxQuantPLibS.Realtime {
    public class SilacIsotopeSilacAnalyzer : RealTimeAnalyzer {
        public SilacIsotopeSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2) :
            base(multiplicity, labels1, labels2) { }

        protected override RealTimePeak[] SequencingLogic(int topx) {
            RealTimeSilacCluster[] unSeqSilacs = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] sortedSilacs;
            RealTimePeak[] silacpeaks = GetBestPeaks(unSeqSilacs, out sortedSilacs);
            // Sorting clusters and peaks in one call keeps index i of both arrays on the same
            // candidate, which the paired trims below rely on.
            RealTimeAnalyzer.SortCandidates(ref sortedSilacs, ref silacpeaks);
            sortedSilacs = ArrayUtils.SubArray(sortedSilacs, Math.Min(topx, sortedSilacs.Length));
            silacpeaks = ArrayUtils.SubArray(silacpeaks, Math.Min(topx, silacpeaks.Length));
            SetSequenced(sortedSilacs);
            // When SILAC peaks alone fill all topx slots, neither isotope query runs.
            if (silacpeaks.Length == topx) return silacpeaks;

            RealTimeIsotopeCluster[] unSeqIsos = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] sortedIsos;
            RealTimePeak[] isopeaks = GetBestPeaks(unSeqIsos, out sortedIsos);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos, ref isopeaks);
            int topNeeded = topx - silacpeaks.Length;
            sortedIsos = ArrayUtils.SubArray(sortedIsos, Math.Min(topNeeded, sortedIsos.Length));
            isopeaks = ArrayUtils.SubArray(isopeaks, Math.Min(topNeeded, isopeaks.Length));
            SetSequenced(sortedIsos);
            // Both counts are summed against topx because the isotope tier may also come up short.
            if (silacpeaks.Length + isopeaks.Length == topx) return ArrayUtils.Concat(silacpeaks, isopeaks);

            RealTimeIsotopeCluster[] unSeqIsos2 = GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] sortedIsos2;
            RealTimePeak[] isopeaks2 = GetBestPeaks(unSeqIsos2, out sortedIsos2);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos2, ref isopeaks2);
            // Example: topx 10 with 6 SILAC peaks and 2 isotope peaks leaves 10 - 6 - 2 = 2 slots
            // for this tier.
            topNeeded = topx - silacpeaks.Length - isopeaks.Length;
            sortedIsos2 = ArrayUtils.SubArray(sortedIsos2, Math.Min(topNeeded, sortedIsos2.Length));
            isopeaks2 = ArrayUtils.SubArray(isopeaks2, Math.Min(topNeeded, isopeaks2.Length));
            SetSequenced(sortedIsos2);
            // Result order follows the tiers: SILAC peaks, then isotope peaks, then peaks from the
            // in-SILAC isotope clusters.
            return ArrayUtils.Concat(ArrayUtils.Concat(silacpeaks, isopeaks), isopeaks2);
        }
    }
}
