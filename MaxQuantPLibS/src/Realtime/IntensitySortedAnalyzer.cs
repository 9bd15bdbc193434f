/*
 * Picks the next precursors to sequence by merging two pools of not-yet-sequenced candidates,
 * SILAC clusters and isotope clusters. Each pool is reduced to its best peaks and sorted by
 * intensity, then the two are merged like sorted lists, taking the stronger head at each step
 * until topx peaks are chosen. Clusters whose peaks were taken are marked sequenced so later calls
 * skip them.
 */
using BaseLibS.Num;
using MaxQuantLibS.Realtime;
using System.Collections.Generic;

namespace MaxQuantPLibS.Realtime {
    public class IntensitySortedAnalyzer : RealTimeAnalyzer {
        public IntensitySortedAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2) { }

        protected override RealTimePeak[] SequencingLogic(int topx) {
            RealTimeSilacCluster[] silac = GetUnsequencedSilacClusters();
            // Best peaks of silac clusters
            RealTimePeak[] silacBestPeaks = GetBestPeaks(silac, out RealTimeSilacCluster[] silacSortedByLastScan);
            // Sort both arrays by intensity (best first)
            SortCandidates(ref silacSortedByLastScan, ref silacBestPeaks);
            // intens of best peaks
            double[] silIntens = new double[silacBestPeaks.Length];
            for (int i = 0; i < silIntens.Length; i++) silIntens[i] = silacBestPeaks[i].LastIntensity;
            // Same for isotope clusters
            RealTimeIsotopeCluster[] iso = GetUnsequencedIsotopeClusters();
            // Best peaks of isotope clusters
            RealTimePeak[] isoBestPeaks = GetBestPeaks(iso, out RealTimeIsotopeCluster[] isoSortedByLastScan);
            // Sort both arrays by intensity (best first)
            SortCandidates(ref isoSortedByLastScan, ref isoBestPeaks);
            double[] isoIntens = new double[isoBestPeaks.Length];
            for (int i = 0; i < isoIntens.Length; i++) isoIntens[i] = isoBestPeaks[i].LastIntensity;
            int countSilac = 0;
            int countIso = 0;
            var silIndices = new List<int>();
            var isoIndices = new List<int>();
            // Two-way merge on LastIntensity. An exhausted pool reports -1, so the other pool
            // wins, and a tie goes to the isotope pool. Both index lists grow by one each step,
            // with -1 in the unused slot. Example: silac 10, 5 and isotope 8 with topx 2 give
            // silac 0, then isotope 0, leaving both counts at 1.
            while (countSilac < silacBestPeaks.Length || countIso < isoBestPeaks.Length) {
                double silIntensity = -1;
                double isoIntensity = -1;
                if (countSilac < silacBestPeaks.Length) silIntensity = silIntens[countSilac];
                if (countIso < isoBestPeaks.Length) isoIntensity = isoIntens[countIso];
                if (silIntensity > isoIntensity) {
                    silIndices.Add(countSilac);
                    isoIndices.Add(-1);
                    countSilac++;
                } else {
                    isoIndices.Add(countIso);
                    silIndices.Add(-1);
                    countIso++;
                }
                // The check runs after adding, so one candidate is taken even when topx is zero or
                // less, provided any exist.
                if (silIndices.Count >= topx) break;
            }
            // countSilac and countIso are the number of picks from each pool, so only that many
            // clusters are kept for marking.
            silacSortedByLastScan = ArrayUtils.SubArray(silacSortedByLastScan, countSilac);
            SetSequenced(silacSortedByLastScan);
            isoSortedByLastScan = ArrayUtils.SubArray(isoSortedByLastScan, countIso);
            SetSequenced(isoSortedByLastScan);
            
            RealTimePeak[] currentlySequenced = new RealTimePeak[silIndices.Count];
            // Restores pick order: a non-negative silac index means that step chose a silac peak,
            // otherwise the isotope index at the same position applies.
            for (int j = 0; j < currentlySequenced.Length; j++)
                currentlySequenced[j] = silIndices[j] >= 0
                    ? silacBestPeaks[silIndices[j]]
                    : isoBestPeaks[isoIndices[j]];

            return currentlySequenced;
        }
    }
}
