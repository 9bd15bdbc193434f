/*
 * Selects topx peaks for sequencing from three tiers: unsequenced SILAC clusters, then
 * GetUnsequencedIsotopeClustersInSilac, then GetUnsequencedIsotopeClusters. Its two isotope tiers
 * come in the reverse order from SilacIsotopeSilacAnalyzer. Every tier follows the same steps: it
 * takes the best peak per cluster, sorts clusters and peaks jointly, trims them to the slots still
 * open and records the kept clusters with SetSequenced. A tier is reached only if the tiers before
 * it left slots unfilled.
 */
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MaxQuantLibS.Realtime;

namespace MaxQuantPLibS.Realtime {
    public class SilacSilacIsotopeAnalyzer : RealTimeAnalyzer {
        public SilacSilacIsotopeAnalyzer(byte multiplicity, string[] labels1, string[] labels2) :
            base(multiplicity, labels1, labels2) { }

        protected override RealTimePeak[] SequencingLogic(int topx) {
            RealTimeSilacCluster[] unSeqSilacs = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] sortedSilacs;
            RealTimePeak[] silacpeaks = GetBestPeaks(unSeqSilacs, out sortedSilacs);
            RealTimeAnalyzer.SortCandidates(ref sortedSilacs, ref silacpeaks);
            sortedSilacs = ArrayUtils.SubArray(sortedSilacs, topx);
            silacpeaks = ArrayUtils.SubArray(silacpeaks, topx);
            SetSequenced(sortedSilacs);
            // The method returns SILAC peaks alone when they already fill every slot, which skips
            // both isotope queries.
            if (silacpeaks.Length == topx) return silacpeaks;

            RealTimeIsotopeCluster[] unSeqIsos = GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] sortedIsos;
            RealTimePeak[] isopeaks = GetBestPeaks(unSeqIsos, out sortedIsos);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos, ref isopeaks);
            // Example: topx 8 with 5 SILAC peaks leaves 3 slots here.
            int topNeeded = topx - silacpeaks.Length;
            sortedIsos = ArrayUtils.SubArray(sortedIsos, topNeeded);
            isopeaks = ArrayUtils.SubArray(isopeaks, topNeeded);
            SetSequenced(sortedIsos);
            // The third tier runs only if SILAC and in-SILAC isotope peaks together fall short of
            // topx.
            if (silacpeaks.Length + isopeaks.Length == topx) return ArrayUtils.Concat(silacpeaks, isopeaks);

            RealTimeIsotopeCluster[] unSeqIsos2 = GetUnsequencedIsotopeClusters();
            RealTimeIsotopeCluster[] sortedIsos2;
            RealTimePeak[] isopeaks2 = GetBestPeaks(unSeqIsos2, out sortedIsos2);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos2, ref isopeaks2);
            // Example: topx 8, 5 SILAC peaks and 1 in-SILAC isotope peak leave 8 - 5 - 1 = 2
            // slots.
            topNeeded = topx - silacpeaks.Length - isopeaks.Length;
            sortedIsos2 = ArrayUtils.SubArray(sortedIsos2, topNeeded);
            isopeaks2 = ArrayUtils.SubArray(isopeaks2, topNeeded);
            SetSequenced(sortedIsos2);
            // Peaks are returned in tier order, with SILAC first, in-SILAC isotope second and the
            // other isotope clusters last.
            return ArrayUtils.Concat(ArrayUtils.Concat(silacpeaks, isopeaks), isopeaks2);
        }
    }
}
