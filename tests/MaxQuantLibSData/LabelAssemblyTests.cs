/*
 * Tests Lys8 label combinations and the pairing of labelled isotope clusters into multiplets. The
 * first test queries LabelCombinations for mass shifts and atom counts. The second builds nine
 * synthetic peaks in three charge-2 clusters and passes LabelAssembly.CalcByCharge2 lambdas over
 * those arrays as cluster and peak accessors.
 */
using System;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantLibSData
{
    public class LabelAssemblyTests
    {
        /// <summary>Lys8 against unlabelled lysine: one labelled lysine adds 8.0142 Da (13C6 15N2).</summary>
        [Fact]
        public void LabelCombinationsGiveTheLabelMassDifferences()
        {
            var light = new LabelModification[0];
            var heavy = new LabelModification[] { new AminoAcidLabel("Lys8", "Cx(6) Nx(2) C(-6) N(-2)", 'K') };
            // With 2 passed here, MaxMassDiff comes out at two lysine shifts: 2 × 8.0142 =
            // 16.0284.
            var lc = new LabelCombinations(light, heavy, 2, new[] { 'K', 'R' });
            // Finds the partition counting 1 for the first residue and 0 for the second, in the
            // order of the 'K', 'R' array.
            int k1 = Array.FindIndex(Range(lc.PartitionCount), i => lc.GetPartition(i)[0] == 1 && lc.GetPartition(i)[1] == 0);
            Assert.Equal(8.0142, lc.GetMassDiff(k1), 4);
            Assert.Equal(16.0284, lc.MaxMassDiff, 4);
            // The label formula's Cx(6) and C(-6) show up as 6 Cx atoms in one difference and 6 C
            // atoms in the other.
            Assert.Equal(6, lc.CalcDiff2(new[] { 1, 0 }).CountAtoms("Cx"));
            Assert.Equal(6, lc.CalcDiff1(new[] { 1, 0 }).CountAtoms("C"));
        }

        /// <summary>
        /// Lists 0 to n-1 so that Array.FindIndex returns a partition index directly.
        /// </summary>
        private static int[] Range(int n)
        {
            int[] x = new int[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = i;
            }
            return x;
        }

        /// <summary>
        /// Of two clusters 8.0142 Da (one Lys8) heavier than a light cluster of the same charge,
        /// the co-eluting one becomes its partner in a doublet, the other (eluting elsewhere) does
        /// not.
        /// </summary>
        [Fact]
        public void CoelutingClusterAtLabelShiftIsPaired()
        {
            const int charge = 2;
            double lightMz = 650.3;
            // 650.3 + 8.0142 / 2 = 654.3071, one Lys8 shift at charge 2.
            double heavyMz = lightMz + 8.0142 / charge;
            double step = MolUtil.isotopePatternDiff / charge;
            // peaks 0-2: light isotopes, 3-5: co-eluting heavy, 6-8: heavy eluting later
            double[] centerMz = new double[9];
            double[] intensities = new double[9];
            double[] minTimes = new double[9];
            double[] maxTimes = new double[9];
            Peak[] peaks = new Peak[9];
            double[] pattern = { 1.0, 0.8, 0.35 };
            for (int c = 0; c < 3; c++)
            {
                double mz0 = c == 0 ? lightMz : heavyMz;
                // The third cluster spans scans 40 to 44 (times 4.0 to 4.4), with no overlap with
                // scans 10 to 14 of the others.
                int scan0 = c == 2 ? 40 : 10;
                for (int j = 0; j < 3; j++)
                {
                    int p = 3 * c + j;
                    centerMz[p] = mz0 + j * step;
                    // The co-eluting heavy cluster has the same shape at twice the scale, so it
                    // matches the light cluster up to a factor.
                    double scale = (c == 1 ? 2e6 : 1e6) * pattern[j];
                    // The profile weights sum to 0.2 + 0.7 + 1 + 0.6 + 0.15 = 2.65, which is why
                    // each intensity is set to 2.65 × scale.
                    double[] profile = { 0.2 * scale, 0.7 * scale, scale, 0.6 * scale, 0.15 * scale };
                    int[] scans = { scan0, scan0 + 1, scan0 + 2, scan0 + 3, scan0 + 4 };
                    double[] mz = { centerMz[p], centerMz[p], centerMz[p], centerMz[p], centerMz[p] };
                    peaks[p] = new Peak(mz, mz, mz, profile, profile, scans, new byte[5], new double[5], new bool[5]);
                    intensities[p] = 2.65 * scale;
                    minTimes[p] = scan0 * 0.1;
                    maxTimes[p] = (scan0 + 4) * 0.1;
                }
            }
            IsotopeCluster[] clusters =
            {
                new IsotopeCluster(new[] { 0, 1, 2 }, charge), new IsotopeCluster(new[] { 3, 4, 5 }, charge),
                new IsotopeCluster(new[] { 6, 7, 8 }, charge)
            };
            var lmods = new[] { new LabelModification[0], new LabelModification[] { new AminoAcidLabel("Lys8", "Cx(6) Nx(2) C(-6) N(-2)", 'K') } };
            var lc = new LabelCombinations(lmods[0], lmods[1], 3, new[] { 'K', 'R' });
            // All three clusters are listed in slot 1 and slot 0 is empty, with a 10 ppm matching
            // tolerance.
            Multiplet[] m = LabelAssembly.CalcByCharge2(1, lc, 0.55, 0.55, 1, i => clusters[i], i => peaks[i], centerMz,
                new[] { new int[0], new[] { 0, 1, 2 } }, minTimes, maxTimes, intensities,
                new Tolerance(10, Unit.Ppm), new double[2], lmods, new[] { 'K', 'R' }, false);
            Assert.Single(m);
            Assert.Equal(new[] { 0, 1 }, m[0].IsotopeClusterIndices);
            // One labelled K and no R in the pair, and the heavy member's mass difference equals
            // one Lys8 shift.
            Assert.Equal(new[] { 1, 0 }, m[0].AaCounts);
            Assert.Equal(8.0142, m[0].MassDiffs[1], 4);
        }
    }
}
