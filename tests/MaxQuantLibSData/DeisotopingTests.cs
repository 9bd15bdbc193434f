/*
 * Runs peak detection and deisotoping end to end on a synthetic profile run. SyntheticRun supplies
 * 20 scans, and PeakDetection.Detect writes the detected peaks to a temporary peak file. FileLayer
 * reads that file back as an IDeisotopingLayer, into which Deisotoping.FindIsotopeClusters stores
 * its clusters and by-charge ids through the layer's setters. The test then checks the single
 * charge-2 cluster and deletes every file sharing the random base name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Ms;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MsLib.Instrument;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests.MaxQuantLibSData
{
    public class DeisotopingTests
    {
        /// <summary>
        /// Fixed detection settings: ppm tolerances, valley factor 1.4, a time window and intensity
        /// threshold that let every scan and weak tail through, and at least 2 scans per peak.
        /// </summary>
        private class Params : BasicGroupParams
        {
            public override MsInstrument MsInstrument1 => MsInstruments.thermoOrbi;
            public override double CentroidMatchTol => 8;
            public override bool CentroidMatchTolInPpm => true;
            public override double CentroidHalfWidth => 35;
            public override bool CentroidHalfWidthInPpm => true;
            public override double ValleyFactor => 1.4;
            public override bool AdvancedPeakSplitting => false;
            public override bool CutPeaks => true;
            public override double MinTime => 0;
            public override double MaxTime => double.MaxValue;
            public override bool UseMs1Centroids => false;
            public override double IntensityThreshold => 0;
            public override BaseLibS.Ms.IntensityDetermination IntensityDetermination1 => BaseLibS.Ms.IntensityDetermination.Automatic;
            public override int GapScans => 1;
            public override int MinPeakLen => 2;
            public override int MaxCharge => 4;
        }

        /// <summary>
        /// Profile scans with one doubly charged peptide (averagine isotope pattern, Gaussian
        /// elution around scan 10) and an unrelated ion at m/z 801.0 (eluting around scan 4).
        /// </summary>
        private class SyntheticRun : IRawLayer
        {
            public const double monoMz = 800.40;
            /// <summary>
            /// The neutral mass for the pattern is (800.40 − 1.007276) × 2 ≈ 1598.785. The same
            /// pattern drives every scan and sets the expected cluster size.
            /// </summary>
            public readonly double[] pattern = MolUtil.GetAverageIsotopePattern((monoMz - 1.007276) * 2, true)[1];
            public int Count => 20;
            public bool HasProfile(int index) => true;
            /// <summary>
            /// Scans are 0.1 apart, so the peptide apex at scan 10 falls at time 1.0, the value the
            /// final assertion looks for.
            /// </summary>
            public double GetTime(int index) => index * 0.1;
            public double[] GetTimeSpan(int index) => new[] { index * 0.1 - 0.05, index * 0.1 + 0.05 };

            public Spectrum GetSpectrum(int index, bool readCentroids)
            {
                List<double> m = new List<double>();
                List<double> y = new List<double>();
                // Gaussian elution factor: 1 at scan 10 and exp(-2) ≈ 0.135 at scans 6 and 14. Far
                // from the apex, the heights drop below 1 and AddPeak emits nothing.
                double elution = Math.Exp(-(index - 10) * (index - 10) / 8.0);
                for (int k = 0; k < pattern.Length; k++)
                {
                    // Isotopes are half a spacing apart, as fits charge 2.
                    AddPeak(m, y, monoMz + k * MolUtil.isotopePatternDiff / 2, 1e6 * elution * pattern[k]);
                }
                // 801.0 lies 0.60 above the monoisotopic peak, between the isotopes at about
                // 800.90 and 801.40, and it peaks at scan 4 instead of 10.
                AddPeak(m, y, 801.0, 5e5 * Math.Exp(-(index - 4) * (index - 4) / 2.0));
                double[] mm = m.ToArray();
                double[] yy = y.ToArray();
                // The 801.0 points are appended after all isotope points, so m/z and intensity are
                // sorted together to give Spectrum ascending m/z.
                Array.Sort(mm, yy);
                return new Spectrum(mm, yy);
            }

            /// <summary>
            /// Writes 11 points 0.002 apart across ±0.01, with Gaussian sigma 0.004; heights below
            /// 1 add no points.
            /// </summary>
            private static void AddPeak(List<double> m, List<double> y, double center, double height)
            {
                if (height < 1)
                {
                    return;
                }
                for (int i = -5; i <= 5; i++)
                {
                    double x = center + i * 0.002;
                    m.Add(x);
                    y.Add(height * Math.Exp(-(x - center) * (x - center) / (2 * 0.004 * 0.004)));
                }
            }
        }

        /// <summary>The peaks of a peak file, as a deisotoping layer.</summary>
        private class FileLayer : IDeisotopingLayer
        {
            private readonly string path;
            private readonly long[] filePos;
            /// <summary>
            /// Starts empty, so IsotopeClusterCount is 0 until CreateIsotopeClusters runs.
            /// </summary>
            private IsotopeCluster[] clusters = new IsotopeCluster[0];
            public int[][] byCharge;

            public FileLayer(string path)
            {
                this.path = path;
                // Reads the index file (peak path plus "I") for centre m/z, intensities, time
                // ranges and the byte offset of each peak record.
                MsUtil.ReadData(out double[] cmz, out filePos, out double[] intens, out double[] minT, out double[] maxT,
                    path + "I", true, out _, out _);
                CenterMz = cmz;
                Intensities = intens;
                MinTimes = minT;
                MaxTimes = maxT;
            }

            public int Count => filePos.Length;
            public double[] CenterMz { get; set; }
            public double[] Intensities { get; set; }
            public double[] MinTimes { get; set; }
            public double[] MaxTimes { get; set; }
            public int[] IsotopeClusterIndices { get; set; }
            public int IsotopeClusterCount => clusters.Length;
            public IsotopeCluster GetIsotopeCluster(int i) => clusters[i];

            public Peak GetPeak(int i)
            {
                // Each call opens the peak file and seeks to that peak's record offset, so one
                // peak is read at a time.
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    r.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                    return new Peak(r);
                }
            }

            public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
            {
                // Replaces any earlier clusters; both lists are read at the same position i, so
                // they must have equal length.
                clusters = new IsotopeCluster[clusterInd.Count];
                for (int i = 0; i < clusters.Length; i++)
                {
                    clusters[i] = new IsotopeCluster(clusterInd[i], clusterCharges[i]);
                }
            }

            public void PrecalcIntensities()
            {
                // The loader reads the requested peaks from file into a dictionary keyed by peak
                // index; Dictionary.Add throws if an index repeats.
                Deisotoping.PrecalcIntensities(clusters.Length, GetIsotopeCluster, Intensities, inds =>
                {
                    var result = new Dictionary<int, GenericPeak>();
                    foreach (int i in inds)
                    {
                        result.Add(i, GetPeak(i));
                    }
                    return result;
                });
            }

            /// <summary>
            /// Ignores the charge bounds and returns whatever was last stored.
            /// </summary>
            public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge) => byCharge;
            public void SetIsoClusterIdsByCharge(int[][] value) => byCharge = value;
        }

        /// <summary>
        /// Peak detection follows each isotope over the scans; deisotoping groups the isotope
        /// peaks of the peptide into one cluster of charge 2 starting at the monoisotopic peak,
        /// and leaves the unrelated ion (other elution, other spacing) out.
        /// </summary>
        [Fact]
        public void IsotopePeaksOfAPeptideFormOneClusterOfItsCharge()
        {
            // A unique base name keeps runs apart; the finally block deletes every file starting
            // with it, including the files deisotoping writes.
            string basePath = Path.Combine(Path.GetTempPath(), "mqfeat_deiso_" + Guid.NewGuid().ToString("N"));
            string peaks = basePath + Suffix.peaks;
            try
            {
                var run = new SyntheticRun();
                // One peak is expected per isotope, plus one for the unrelated ion.
                int n = PeakDetection.Detect(new Params(), run, peaks, double.NaN, double.NaN, true, false, false);
                Assert.Equal(run.pattern.Length + 1, n);
                var layer = new FileLayer(peaks);
                Deisotoping.FindIsotopeClusters(1, 4, 0.6, 0.6, layer, basePath, 10, true, peaks + "I", false, 1.3,
                    true, MsDataType.Peptides, false);
                Assert.Equal(1, layer.IsotopeClusterCount);
                IsotopeCluster ic = layer.GetIsotopeCluster(0);
                Assert.Equal(2, ic.Charge);
                Assert.Equal(run.pattern.Length, ic.Count);
                Assert.Equal(0, ic.IsotopePatternStart);
                Assert.True(ic.IsotopeCorrelation > 0.99);
                Assert.Equal(SyntheticRun.monoMz, layer.CenterMz[ic.Members[0]], 3);
                // Slot 1 lists cluster 0, the only cluster, whose charge is 2.
                Assert.Equal(new[] { 0 }, layer.byCharge[1]);
                // The peptide apex time of 1.0 must lie within the cluster's time range.
                Assert.InRange(1.0, ic.RetentionTimeMin, ic.RetentionTimeMax);
            }
            finally
            {
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(basePath) + "*"))
                {
                    File.Delete(f);
                }
            }
        }
    }
}
