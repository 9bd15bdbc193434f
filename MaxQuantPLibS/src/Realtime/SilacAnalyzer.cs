/*
 * Silac variant of the sequencing step: it takes unsequenced silac clusters and their best peaks
 * from the base analyzer, lets SortCandidates rank both, keeps at most topx of each, and marks the
 * kept clusters as sequenced before returning their peaks.
 */
using System;
using BaseLibS.Num;
using MaxQuantLibS.Realtime;

namespace MaxQuantPLibS.Realtime
{
    public class SilacAnalyzer : RealTimeAnalyzer
    {
        public SilacAnalyzer(byte multiplicity, string[] labels1, string[] labels2) : base(multiplicity, labels1, labels2)
        {}

        protected override RealTimePeak[] SequencingLogic(int topx)
        {
            var scsAll = GetUnsequencedSilacClusters();
            var pepsAll = GetBestPeaks(scsAll, out RealTimeSilacCluster[] scs);
            SortCandidates(ref scs, ref pepsAll);
            scs = ArrayUtils.SubArray(scs, Math.Min(topx, scs.Length));
            var peps = ArrayUtils.SubArray(pepsAll, Math.Min(topx, pepsAll.Length));
            SetSequenced(scs);
            return peps;
        }
    }
}
