using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantLibS.Data;
using MaxQuantLibS.Realtime;
using MaxQuantPLibS.Realtime;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantLibS
{
    public class RealTimeTests
    {
        /// <summary>
        /// A peak takes one centroid per scan and refuses a second one from the same scan; its
        /// center mass is intensity-weighted and its apex time is looked up by scan index.
        /// </summary>
        [Fact]
        public void PeakGrowsOncePerScan()
        {
            var scan0 = new RealTimeCentroidList(new[] { 500.0, 400.0 }, new[] { 100.0, 50.0 });
            var scan1 = new RealTimeCentroidList(new[] { 500.002 }, new[] { 300.0 });
            Assert.Equal(400.0, scan0.MzCentroid[0]);
            Assert.Equal(1, scan0.GetClosestIndex(499.9));
            var peak = new RealTimePeak();
            Assert.True(peak.Grow(0, 1, scan0));
            Assert.Same(peak, scan0.Peaks[1]);
            Assert.False(peak.Grow(0, 0, scan0));
            Assert.True(peak.Grow(1, 0, scan1));
            Assert.Equal(2, peak.Count);
            Assert.Equal((500.0 * 100 + 500.002 * 300) / 400, peak.CenterMass, 9);
            double max = peak.GetMaxIntensity(new List<double> { 10.0, 10.5 }, out double maxTime);
            Assert.Equal(300.0, max);
            Assert.Equal(10.5, maxTime);
            Assert.Equal(new[] { 0, 1 }, peak.GetScanIndices());
        }

        /// <summary>
        /// Linked nodes come out as connected clusters, each only once; unlinked nodes are in none.
        /// </summary>
        [Fact]
        public void NeighbourListYieldsConnectedClusters()
        {
            var nl = new NeighbourList();
            nl.Add(5, 3);
            nl.Add(3, 9);
            nl.Add(1, 2);
            Assert.True(nl.IsEmptyAt(4));
            Assert.Equal(new[] { 3, 5, 9 }, nl.GetClusterAt(9));
            Assert.True(nl.IsEmptyAt(5));
            Assert.Equal(new[] { new[] { 1, 2 } }, nl.GetAllClusters());
        }

        /// <summary>
        /// In a duplex run (unlabelled and Lys8) or a triplex run (unlabelled, Lys4 and Lys8) the
        /// labelled forms of a peptide with one lysine, co-eluting at charge 2, are offered as one
        /// labelled cluster with one labelled lysine, also by an analyzer that picks labelled pairs
        /// only, when they are fewer than its top N.
        /// </summary>
        [Theory]
        [InlineData(typeof(IntensitySortedAnalyzer), "Lys8")]
        [InlineData(typeof(IntensitySortedAnalyzer), "Lys4", "Lys8")]
        [InlineData(typeof(SilacAnalyzer), "Lys8")]
        public void AnalyzerGroupsTheLabelledFormsOfAPeptide(Type analyzerType, params string[] labels)
        {
            var analyzer = (RealTimeAnalyzer)Activator.CreateInstance(analyzerType, (byte)(labels.Length + 1), new[] { labels[0] }, labels.Skip(1).ToArray());
            double light = 700.35;
            double[] monos = new[] { light }.Concat(labels.Select(l => light + Tables.Modifications[l].DeltaMass / 2)).ToArray();
            double[] pattern = MolUtil.GetAverageIsotopePattern(2 * light - 2 * Molecule.massProton, false)[1];
            var candidates = new List<Candidate>();
            for (int scan = 0; scan < 9; scan++)
            {
                double elution = Math.Exp(-(scan - 4) * (scan - 4) / 4.0);
                double[,] spec = new double[2, 8 * monos.Length - 1];
                for (int i = 0; i < 4 * monos.Length; i++)
                {
                    spec[0, 2 * i] = monos[i / 4] + i % 4 * MolUtil.isotopePatternDiff / 2;
                    spec[1, 2 * i] = 1e7 * elution * pattern[i % 4];
                    if (i > 0)
                    {
                        spec[0, 2 * i - 1] = (spec[0, 2 * i - 2] + spec[0, 2 * i]) / 2;
                    }
                }
                candidates.AddRange(analyzer.Next(spec, scan * 0.05));
            }
            Assert.Contains(candidates, c => c.Charge == 2 && c.AaCounts != null && c.AaCounts.SequenceEqual(new[] { 1 }));
        }
    }
}
