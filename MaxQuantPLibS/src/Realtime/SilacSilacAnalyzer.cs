/*
 * Selects topx peaks for sequencing, first from unsequenced SILAC clusters and then from
 * GetUnsequencedIsotopeClustersInSilac for the remaining slots. Each tier pairs clusters with
 * their best peaks, sorts both together, trims them to the open slots and passes the kept clusters
 * to SetSequenced before the next tier is queried.
 */
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MaxQuantLibS.Realtime;

namespace MaxQuantPLibS.Realtime {
    public class SilacSilacAnalyzer : RealTimeAnalyzer {
        public SilacSilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2) :
            base(multiplicity, labels1, labels2) { }

        protected override RealTimePeak[] SequencingLogic(int topx) {
            RealTimeSilacCluster[] unSeqSilacs = GetUnsequencedSilacClusters();
            RealTimeIsotopeCluster[] sortedSilacs;
            RealTimePeak[] silacpeaks = GetBestPeaks(unSeqSilacs, out sortedSilacs);
            RealTimeAnalyzer.SortCandidates(ref sortedSilacs, ref silacpeaks);
            // Clusters and peaks are trimmed with the same count so they stay index-aligned after
            // SortCandidates.
            sortedSilacs = ArrayUtils.SubArray(sortedSilacs, topx);
            silacpeaks = ArrayUtils.SubArray(silacpeaks, topx);
            SetSequenced(sortedSilacs);
            if (silacpeaks.Length == topx) return silacpeaks;

            RealTimeIsotopeCluster[] unSeqIsos = GetUnsequencedIsotopeClustersInSilac();
            RealTimeIsotopeCluster[] sortedIsos;
            RealTimePeak[] isopeaks = GetBestPeaks(unSeqIsos, out sortedIsos);
            RealTimeAnalyzer.SortCandidates(ref sortedIsos, ref isopeaks);
            // Example: topx 5 with 3 SILAC peaks leaves 2 slots for the second tier.
            int topNeeded = topx - silacpeaks.Length;
            sortedIsos = ArrayUtils.SubArray(sortedIsos, topNeeded);
            isopeaks = ArrayUtils.SubArray(isopeaks, topNeeded);
            SetSequenced(sortedIsos);
            // SILAC peaks come before isotope peaks in the returned array.
            return ArrayUtils.Concat(silacpeaks, isopeaks);
        }
    }
}
