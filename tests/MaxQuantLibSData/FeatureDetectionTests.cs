using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MsLib.Data.Features;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantLibSData
{
    public class FeatureDetectionTests
    {
        /// <summary>A profile Gaussian is centroided at its centre, with its apex intensity and its FWHM.</summary>
        [Fact]
        public void ProfilePeakIsCentroidedAtGaussianCentre()
        {
            const double center = 500.2371, sigma = 0.004, height = 1e6;
            List<double> m = new List<double>();
            List<double> y = new List<double>();
            for (int i = -12; i <= 12; i++)
            {
                double x = 500.2 + i * 0.0031 + 0.0352;
                m.Add(x);
                y.Add(height * Math.Exp(-(x - center) * (x - center) / (2 * sigma * sigma)));
            }
            CentroidList c = PeakDetection.DetectPeaksSimple(new Spectrum(m.ToArray(), y.ToArray()), CentroidPosition.Gaussian, 0);
            Assert.Equal(1, c.Count);
            Assert.Equal(center, c.mzCentroid[0], 6);
            Assert.Equal(2.3548 * sigma, c.fwhm[0], 3);
            Assert.True(c.PeakIntensity[0] > 0.9 * height);
        }

        /// <summary>
        /// An isotope chain is followed with the spacing of its charge; a peak that rises again
        /// after the pattern has fallen (more than the valley factor) starts a new pattern.
        /// </summary>
        [Fact]
        public void IsotopeChainFollowsChargeSpacingAndStopsAtValley()
        {
            double mono = 600.3;
            double step = MolUtil.isotopePatternDiff / 2;
            double[] masses = { mono, mono + step, mono + 2 * step, mono + 3 * step, mono + 0.33 };
            double[] intens = { 100, 80, 30, 90, 50 };
            double[][] corr = new double[masses.Length][];
            for (int i = 0; i < corr.Length; i++)
            {
                corr[i] = new double[i];
                for (int j = 0; j < i; j++)
                {
                    corr[i][j] = 0.9;
                }
            }
            int[] chain = Deisotoping.GetMatches(2, 0, 0.6, corr, masses, intens, 1.3, 10, true, MolUtil.isotopePatternDiff, false);
            Assert.Equal(new[] { 0, 1, 2 }, chain);
            int[] charge1 = Deisotoping.GetMatches(1, 0, 0.6, corr, masses, intens, 1.3, 10, true, MolUtil.isotopePatternDiff, false);
            Assert.Equal(new[] { 0, 2 }, charge1);
        }


        /// <summary>
        /// The cluster intensity is the averagine pattern scaled to the measured isotopes and
        /// summed over all of its isotopes, so a missing monoisotopic peak is counted too.
        /// </summary>
        [Fact]
        public void ClusterIntensityExtrapolatesMissingIsotopes()
        {
            double mass = 1500;
            double[] theor = MolUtil.GetAverageIsotopePattern(mass, false)[1];
            double total = 0;
            foreach (double t in theor)
            {
                total += t;
            }
            float intensity = Deisotoping.CalcIntensity(mass, new[] { 3000 * theor[1], 3000 * theor[2] }, new[] { 1, 2 });
            Assert.Equal(3000 * total, intensity, 1);
        }

        /// <summary>
        /// Two label states whose patterns and profiles agree up to a factor vectorize to
        /// parallel vectors: cosine 1 and the factor as ratio.
        /// </summary>
        [Fact]
        public void LabelStatesWithSameShapeGiveCosineOneAndTheirRatio()
        {
            double[][] masses = { new[] { 1000.0, 1001.003 }, new[] { 1008.014, 1009.017 } };
            double[][][] profiles =
            {
                new[] { new[] { 10.0, 30, 10 }, new[] { 6.0, 18, 6 } },
                new[] { new[] { 20.0, 60, 20 }, new[] { 12.0, 36, 12 } }
            };
            int[][][] scans = { new[] { new[] { 5, 6, 7 }, new[] { 5, 6, 7 } }, new[] { new[] { 5, 6, 7 }, new[] { 5, 6, 7 } } };
            double[][][] diff = { new[] { new[] { 8.014 }, new[] { 1.0 } }, new[] { new[] { 0.0 }, new[] { 1.0 } } };
            var v = RatioCalculation.Vectorize(masses, profiles, scans, 2, diff, new[] { 0, 0 });
            Assert.Equal(1.0, RatioCalculation.Cosine(v[0], v[1]), 9);
            Assert.Equal(2.0, RatioCalculation.Ratio(v[0], v[1]), 9);
        }

        /// <summary>
        /// The per-scan mass correction (measured error in ppm, subtracted) changes the centres
        /// but not the size of a peak record, so the file positions of the peak index stay valid.
        /// </summary>
        [Fact]
        public void ScanCorrectionKeepsRecordSize()
        {
            Peak p = new Peak(new[] { 500.0, 500.001 }, new[] { 499.99, 499.99 }, new[] { 500.01, 500.01 },
                new[] { 1.0, 1.0 }, new[] { 1.0, 1.0 }, new[] { 0, 1 }, new byte[2], new[] { 0.01, 0.01 }, new bool[2]);
            MemoryStream before = new MemoryStream();
            p.Write(new BinaryWriter(before));
            p.CorrectMasses(new[] { 10.0, -4.0 }, true, BaseLibS.Ms.IntensityDetermination.Apex);
            MemoryStream after = new MemoryStream();
            p.Write(new BinaryWriter(after));
            Assert.Equal(before.Length, after.Length);
            after.Position = 0;
            Peak back = new Peak(new BinaryReader(after));
            Assert.Equal(500.0 * (1 - 10e-6), back.GetCalibCenterMz(0), 9);
            Assert.Equal(500.001 * (1 + 4e-6), back.GetCalibCenterMz(1), 9);
            Assert.Equal(500.0, back.GetCenterMz(0), 9);
        }

        /// <summary>A peak list with no multiplets in memory writes a multiplet file that reads back empty.</summary>
        [Fact]
        public void PeakListWithoutMultipletsWritesAnEmptyMultipletFile()
        {
            string basePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            new PeakListLayer(basePath).WriteMultiplets();
            Assert.Empty(new PeakListLayer(basePath).Multiplets);
        }

        private class ThreeScans : IRawLayer
        {
            public int Count => 3;
            public bool HasProfile(int index) => false;
            public double GetTime(int index) => index;
            public double[] GetTimeSpan(int index) => new[] { index - 0.4, index + 0.4 };
            public Spectrum GetSpectrum(int index, bool readCentroids) =>
                index == 1 ? new Spectrum(new[] { 500.1, 500.7 }, new[] { 10.0, 4.0 }) : new Spectrum(new double[0], new double[0]);
        }

        /// <summary>
        /// The heat-map grid holds per time row and m/z column the highest intensity of the scans
        /// reaching into the row; blur spreads a value to neighbouring m/z columns.
        /// </summary>
        [Fact]
        public void GridCellsHoldTheHighestIntensity()
        {
            double[,] v = MsUtil.GetValuesOnGrid(new ThreeScans(), null, 0, 1, 3, 500, 0.5, 3, 0, false, false, true);
            Assert.Equal(10.0, v[1, 0]);
            Assert.Equal(4.0, v[1, 1]);
            Assert.Equal(10.0, v[0, 0]);
            Assert.Equal(0.0, v[2, 0]);
            Assert.Equal(0.0, v[1, 2]);
            double[,] blurred = MsUtil.GetValuesOnGrid(new ThreeScans(), null, 0, 1, 3, 500, 0.5, 3, 1, false, false, true);
            Assert.Equal(10.0, blurred[1, 1]);
            Assert.Equal(4.0, blurred[1, 2]);
        }
    }
}
