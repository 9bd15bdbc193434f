using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A peak of an MS1 (or MS2) layer: the centroid found in each of consecutive scans. Per
    /// point: centre, lower and upper m/z of the centroid, smoothed and measured intensity, scan
    /// index, the index of the centroid within its scan's isotope pattern (0 when unknown), the
    /// m/z width (FWHM) of the centroid and whether the centroid is a satellite (a side lobe of
    /// a larger centroid). After CorrectMasses the time-calibrated centres are kept beside the
    /// measured ones.
    /// </summary>
    public class Peak : GenericPeak {
        public double[] MzCentroid { get; private set; }
        public double[] MinMz { get; private set; }
        public double[] MaxMz { get; private set; }
        public byte[] IsotopeClusterIndices { get; private set; }
        public double[] Fwhms { get; private set; }
        public bool[] IsSatellite { get; private set; }
        private double[] calibMz;

        public Peak(double[] mz, double[] minMz, double[] maxMz, double[] smoothIntensities, double[] origIntensities,
            int[] scanIndices, byte[] isotopeClusterIndices, double[] fwhms, bool[] isSatellite) {
            MzCentroid = mz;
            MinMz = minMz;
            MaxMz = maxMz;
            SmoothIntensities = smoothIntensities;
            OrigIntensityProfile = origIntensities;
            ScanIndices = scanIndices;
            IsotopeClusterIndices = isotopeClusterIndices;
            Fwhms = fwhms;
            IsSatellite = isSatellite;
        }

        /// <summary>
        /// Merges peaks that are one species seen as several (e.g. the split peaks of a
        /// NeuCode pair at low resolution): per scan the centroids of all peaks there are joined,
        /// the centre being their intensity-weighted mean and the m/z range their union. With
        /// Apex the joined intensity is the highest of the merged ones, otherwise their sum.
        /// </summary>
        public Peak(IList<Peak> peaks, IntensityDetermination intensityDetermination) {
            SortedDictionary<int, List<(Peak p, int k)>> byScan = new SortedDictionary<int, List<(Peak, int)>>();
            foreach (Peak p in peaks) {
                for (int k = 0; k < p.Count; k++) {
                    if (!byScan.TryGetValue(p.ScanIndices[k], out List<(Peak, int)> list)) {
                        list = new List<(Peak, int)>();
                        byScan.Add(p.ScanIndices[k], list);
                    }
                    list.Add((p, k));
                }
            }
            int n = byScan.Count;
            Allocate(n);
            int i = 0;
            bool max = intensityDetermination == IntensityDetermination.Apex;
            foreach (KeyValuePair<int, List<(Peak p, int k)>> e in byScan) {
                double sw = 0, smz = 0, orig = 0, smooth = 0, fw = 0, fwW = 0;
                double lo = double.MaxValue, hi = double.MinValue;
                bool sat = true;
                foreach ((Peak p, int k) in e.Value) {
                    double w = p.OrigIntensityProfile[k];
                    sw += w;
                    smz += w * p.MzCentroid[k];
                    orig = max ? Math.Max(orig, w) : orig + w;
                    smooth = max ? Math.Max(smooth, p.SmoothIntensities[k]) : smooth + p.SmoothIntensities[k];
                    lo = Math.Min(lo, p.MinMz[k]);
                    hi = Math.Max(hi, p.MaxMz[k]);
                    if (!double.IsNaN(p.Fwhms[k])) {
                        fw += w * p.Fwhms[k];
                        fwW += w;
                    }
                    sat &= p.IsSatellite[k];
                }
                ScanIndices[i] = e.Key;
                MzCentroid[i] = sw > 0 ? smz / sw : 0.5 * (lo + hi);
                MinMz[i] = lo;
                MaxMz[i] = hi;
                OrigIntensityProfile[i] = orig;
                SmoothIntensities[i] = smooth;
                Fwhms[i] = fwW > 0 ? fw / fwW : double.NaN;
                IsSatellite[i] = sat;
                i++;
            }
        }

        public Peak(BinaryReader reader) {
            int n = reader.ReadInt32();
            Allocate(n);
            for (int i = 0; i < n; i++) {
                MzCentroid[i] = reader.ReadDouble();
                MinMz[i] = reader.ReadDouble();
                MaxMz[i] = reader.ReadDouble();
                SmoothIntensities[i] = reader.ReadDouble();
                OrigIntensityProfile[i] = reader.ReadDouble();
                ScanIndices[i] = reader.ReadInt32();
                IsotopeClusterIndices[i] = reader.ReadByte();
                Fwhms[i] = reader.ReadDouble();
                IsSatellite[i] = reader.ReadBoolean();
            }
            bool corrected = reader.ReadBoolean();
            double[] calib = new double[n];
            for (int i = 0; i < n; i++) {
                calib[i] = reader.ReadDouble();
            }
            calibMz = corrected ? calib : null;
        }

        /// <summary>Empty per-point arrays for n points.</summary>
        private void Allocate(int n) {
            MzCentroid = new double[n];
            MinMz = new double[n];
            MaxMz = new double[n];
            SmoothIntensities = new double[n];
            OrigIntensityProfile = new double[n];
            ScanIndices = new int[n];
            IsotopeClusterIndices = new byte[n];
            Fwhms = new double[n];
            IsSatellite = new bool[n];
        }

        public override void Write(BinaryWriter writer) {
            int n = Count;
            writer.Write(n);
            for (int i = 0; i < n; i++) {
                writer.Write(MzCentroid[i]);
                writer.Write(MinMz[i]);
                writer.Write(MaxMz[i]);
                writer.Write(SmoothIntensities[i]);
                writer.Write(OrigIntensityProfile[i]);
                writer.Write(ScanIndices[i]);
                writer.Write(IsotopeClusterIndices[i]);
                writer.Write(Fwhms[i]);
                writer.Write(IsSatellite[i]);
            }
            // The corrected centres take the same room whether or not the peak is corrected, so
            // that rewriting corrected peaks keeps the file positions of all records.
            writer.Write(calibMz != null);
            foreach (double m in calibMz ?? MzCentroid) {
                writer.Write(m);
            }
        }

        public override int Count => ScanIndices.Length;

        /// <summary>Median of the centroid widths; NaN when no width is known.</summary>
        public override double Fwhm => ArrayUtils.Median(Fwhms.Where(f => !double.IsNaN(f) && f > 0).ToArray());

        /// <summary>Sum of the measured intensities over the scans (the peak volume).</summary>
        public double Intensity => ArrayUtils.Sum(OrigIntensityProfile);

        /// <summary>Intensity-weighted mean of the (time-calibrated, if corrected) centroid m/z values.</summary>
        public double MzCentroidAvg => WeightedMean(calibMz ?? MzCentroid, OrigIntensityProfile);

        public double MzMinMin => MinMz.Aggregate(double.MaxValue, Math.Min);
        public double MzMaxMax => MaxMz.Aggregate(double.MinValue, Math.Max);

        public int GetScanIndex(int j) => ScanIndices[j];
        public double GetCenterMz(int j) => MzCentroid[j];
        public double GetMinMz(int j) => MinMz[j];
        public double GetMaxMz(int j) => MaxMz[j];
        /// <summary>The centre m/z after the per-scan (time-dependent) correction; the measured one when uncorrected.</summary>
        public double GetCalibCenterMz(int j) => calibMz?[j] ?? MzCentroid[j];

        public double GetCenterMzCalib(int j, CubicSpline[] mzCalibration, bool ppm) =>
            Calibrate(GetCalibCenterMz(j), mzCalibration, null, null, double.NaN, ppm, 0);

        public double GetMinMzCalib(int j, CubicSpline[] mzCalibration, bool ppm) =>
            GetCenterMzCalib(j, mzCalibration, ppm) - (MzCentroid[j] - MinMz[j]);

        public double GetMaxMzCalib(int j, CubicSpline[] mzCalibration, bool ppm) =>
            GetCenterMzCalib(j, mzCalibration, ppm) + (MaxMz[j] - MzCentroid[j]);

        public override double CalcAverageMz(CubicSpline[] mzCalibration, LinearInterpolator intensCalibration,
            LinearInterpolator mobCalibration, bool ppm, double intensity) {
            return Calibrate(MzCentroidAvg, mzCalibration, intensCalibration, null, double.NaN, ppm, intensity);
        }

        public override double CalcAverageMzUncalibrated() => WeightedMean(MzCentroid, OrigIntensityProfile);

        public override void CorrectMasses(double[] scanDependentCali, bool isPpm,
            IntensityDetermination intensityDetermination) {
            calibMz = new double[Count];
            for (int i = 0; i < Count; i++) {
                int s = ScanIndices[i];
                double corr = s < scanDependentCali.Length ? scanDependentCali[s] : 0;
                calibMz[i] = ApplyScanCorrection(MzCentroid[i], corr, isPpm);
            }
        }

        /// <summary>
        /// Adds this peak's terms to the normal equations a c = b of the per-scan mass offsets c
        /// (in ppm): each point's deviation from the peak's intensity-weighted mean m/z is
        /// explained by the offset of its scan minus the weighted mean offset of the peak's
        /// scans, weighted by intensity. Scans that got a term are marked valid.
        /// </summary>
        public void CalcCalibrationMatrix(double[,] a, double[] b, bool[] valid) {
            int n = Count;
            if (n < 2) {
                return;
            }
            double mean = CalcAverageMzUncalibrated();
            double sw = Intensity;
            if (sw <= 0 || double.IsNaN(mean)) {
                return;
            }
            int dim = b.Length;
            double[] frac = new double[n];
            for (int k = 0; k < n; k++) {
                frac[k] = OrigIntensityProfile[k] / sw;
            }
            for (int k = 0; k < n; k++) {
                int sk = ScanIndices[k];
                if (sk >= dim) {
                    continue;
                }
                double w = OrigIntensityProfile[k];
                double d = (MzCentroid[k] - mean) / mean * 1e6;
                // row of the design matrix: +1 at sk, -frac[j] at each scan j of the peak
                for (int p = 0; p < n; p++) {
                    int sp = ScanIndices[p];
                    if (sp >= dim) {
                        continue;
                    }
                    double mp = (p == k ? 1 : 0) - frac[p];
                    b[sp] += w * mp * d;
                    for (int q = 0; q < n; q++) {
                        int sq = ScanIndices[q];
                        if (sq >= dim) {
                            continue;
                        }
                        double mq = (q == k ? 1 : 0) - frac[q];
                        a[sp, sq] += w * mp * mq;
                    }
                }
                valid[sk] = true;
            }
        }

        /// <summary>
        /// The outline of the peak in the (retention time, m/z) plane: along the upper m/z
        /// bounds from the first to the last scan, then back along the lower bounds; the time of
        /// a scan is the middle of its time span in rf.
        /// </summary>
        public void GetPolygon(IRawLayer rf, out double[] x, out double[] y) {
            int n = Count;
            x = new double[2 * n];
            y = new double[2 * n];
            for (int i = 0; i < n; i++) {
                double[] span = rf.GetTimeSpan(ScanIndices[i]);
                double t = 0.5 * (span[0] + span[1]);
                x[i] = t;
                y[i] = MaxMz[i];
                x[2 * n - 1 - i] = t;
                y[2 * n - 1 - i] = MinMz[i];
            }
        }

        public override void Dispose() {
            base.Dispose();
            MzCentroid = null;
            MinMz = null;
            MaxMz = null;
            IsotopeClusterIndices = null;
            Fwhms = null;
            IsSatellite = null;
            calibMz = null;
        }
    }
}
