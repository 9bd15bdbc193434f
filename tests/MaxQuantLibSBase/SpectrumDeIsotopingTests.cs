/*
 * Builds centroid lists from averagine isotope patterns and checks that SpectrumDeIsotoping finds
 * their charge and splits adjacent patterns. AddPattern appends peaks in input order, and Find
 * sorts them by m/z before clustering. The indices in the returned clusters, and in the
 * assertions, therefore refer to that sorted order.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantLibS.Spectrometry;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantLibSBase
{
    public class SpectrumDeIsotopingTests
    {
        private static void AddPattern(List<double> mz, List<double> intens, double mono, int charge, double scale, int count)
        {
            // mono is an m/z, so the neutral mass for the pattern is charge × (mono − proton); for
            // 750.4 at charge 2 that is about 1498.785.
            double mass = charge * (mono - Molecule.massProton);
            double[] pattern = MolUtil.GetAverageIsotopePattern(mass, true)[1];
            for (int k = 0; k < count; k++)
            {
                // Peaks sit one isotope spacing divided by the charge apart, and count must not
                // exceed the length of the pattern.
                mz.Add(mono + k * MolUtil.isotopePatternDiff / charge);
                intens.Add(scale * pattern[k]);
            }
        }

        private static List<int[]> Find(List<double> mz, List<double> intens, out byte[] charges)
        {
            int[] order = Enumerable.Range(0, mz.Count).OrderBy(i => mz[i]).ToArray();
            double[] masses = order.Select(i => mz[i]).ToArray();
            double[] intensities = order.Select(i => intens[i]).ToArray();
            // A tolerance of 10 ppm per peak, for example 0.0075 at m/z 750.
            double[] thresholds = masses.Select(m => 10 * m * 1e-6).ToArray();
            return new SpectrumDeIsotoping().FindIsotopeClusters(1, 4, 0.6, 1.2, out charges, masses, null, thresholds,
                intensities);
        }

        /// <summary>
        /// A doubly charged averagine pattern becomes one cluster of charge 2 (not a charge-1
        /// cluster of every second peak); an isolated peak stays alone.
        /// </summary>
        [Fact]
        public void FindsChargeOfIsotopePattern()
        {
            List<double> mz = new List<double>();
            List<double> intens = new List<double>();
            AddPattern(mz, intens, 750.4, 2, 1000, 4);
            // This peak is added last but sorts to index 0, which is why the pattern is expected
            // at indices 1 to 4.
            mz.Add(300.17);
            intens.Add(500);
            List<int[]> clusters = Find(mz, intens, out byte[] charges);
            Assert.Single(clusters);
            Assert.Equal(2, charges[0]);
            Assert.Equal(new[] {1, 2, 3, 4}, clusters[0]);
        }

        /// <summary>
        /// Two patterns at one isotope spacing are split at the valley where the intensity rises
        /// again by more than the valley factor.
        /// </summary>
        [Fact]
        public void SplitsOverlappingPatternsAtValley()
        {
            List<double> mz = new List<double>();
            List<double> intens = new List<double>();
            AddPattern(mz, intens, 500.25, 1, 1000, 3);
            // The second pattern's monoisotopic peak lands one spacing after the first pattern's
            // third peak. Its fivefold scale makes the rise there the valley that separates the
            // two clusters.
            AddPattern(mz, intens, 500.25 + 3 * MolUtil.isotopePatternDiff, 1, 5000, 3);
            List<int[]> clusters = Find(mz, intens, out byte[] charges);
            Assert.Equal(2, clusters.Count);
            Assert.Equal(new[] {0, 1, 2}, clusters[0]);
            Assert.Equal(new[] {3, 4, 5}, clusters[1]);
            Assert.All(charges, c => Assert.Equal(1, c));
        }
    }
}
