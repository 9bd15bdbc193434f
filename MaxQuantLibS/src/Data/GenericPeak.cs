using System;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A peak in the LC-MS data: one centroid per scan over consecutive scans (its elution
    /// profile). ScanIndices are the scan (or frame) indices, OrigIntensityProfile the measured
    /// and SmoothIntensities the smoothed intensity at each of them.
    /// </summary>
    public abstract class GenericPeak : IDisposable {
        public int[] ScanIndices { get; set; }
        public double[] OrigIntensityProfile { get; set; }
        public double[] SmoothIntensities { get; set; }

        /// <summary>Number of data points (centroids) of the peak.</summary>
        public abstract int Count { get; }
        /// <summary>Width in m/z (full width at half maximum) of the peak's centroids; NaN when unknown.</summary>
        public abstract double Fwhm { get; }
        public int FirstScanIndex => ScanIndices[0];
        public int LastScanIndex => ScanIndices[ScanIndices.Length - 1];

        public double GetOriginalIntensity(int j) => OrigIntensityProfile[j];
        public double GetSmoothIntensity(int j) => SmoothIntensities[j];

        /// <summary>
        /// Intensity-weighted mean m/z, corrected by the m/z-dependent spline (added; in ppm or
        /// Da), the intensity-dependent correction (subtracted, as a function of 1/ln(intensity))
        /// and, for peaks with an ion-mobility dimension, the mobility-dependent correction
        /// (subtracted). Null calibrations are left out.
        /// </summary>
        public abstract double CalcAverageMz(CubicSpline[] mzCalibration, LinearInterpolator intensCalibration,
            LinearInterpolator mobCalibration, bool ppm, double intensity);

        /// <summary>Intensity-weighted mean of the measured centroid m/z values.</summary>
        public abstract double CalcAverageMzUncalibrated();

        /// <summary>
        /// Applies a per-scan mass correction (the measured error of each scan, subtracted) to
        /// the centroids; the original values stay available uncalibrated.
        /// </summary>
        public abstract void CorrectMasses(double[] scanDependentCali, bool isPpm,
            IntensityDetermination intensityDetermination);

        public abstract void Write(BinaryWriter writer);

        public virtual void Dispose() {
            ScanIndices = null;
            OrigIntensityProfile = null;
            SmoothIntensities = null;
        }

        /// <summary>Correction shared by the peak types: see CalcAverageMz.</summary>
        public static double Calibrate(double mz, CubicSpline[] mzCalibration, LinearInterpolator intensCalibration,
            LinearInterpolator mobCalibration, double mobility, bool ppm, double intensity) {
            double corr = 0;
            if (mzCalibration != null && mzCalibration.Length > 0 && mzCalibration[0] != null) {
                corr += mzCalibration[0].Interpolate(mz);
            }
            if (intensCalibration != null && intensity > 1) {
                corr -= intensCalibration.Get(1 / Math.Log(intensity));
            }
            if (mobCalibration != null && !double.IsNaN(mobility)) {
                corr -= mobCalibration.Get(mobility);
            }
            return ppm ? mz * (1 + corr * 1e-6) : mz + corr;
        }

        /// <summary>The value of x shifted by a per-scan correction (measured error, subtracted).</summary>
        public static double ApplyScanCorrection(double mz, double corr, bool isPpm) {
            return isPpm ? mz * (1 - corr * 1e-6) : mz - corr;
        }

        public static double WeightedMean(double[] values, double[] weights) {
            double s = 0, w = 0, plain = 0;
            int n = 0;
            for (int i = 0; i < values.Length; i++) {
                if (double.IsNaN(values[i])) {
                    continue;
                }
                s += values[i] * weights[i];
                w += weights[i];
                plain += values[i];
                n++;
            }
            if (w > 0) {
                return s / w;
            }
            return n > 0 ? plain / n : double.NaN;
        }
    }
}
