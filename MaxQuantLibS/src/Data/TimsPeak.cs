using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A peak in the three-dimensional TIMS data (retention time, ion mobility, m/z): one
    /// two-dimensional peak (over frames) per ion-mobility slice it spans. SliceInds are the
    /// slice numbers (a slice covers imsStep mobility scans), Peaks the peak of each slice;
    /// ScanIndices and the intensity profiles are the frame profile summed over the slices.
    /// </summary>
    public class TimsPeak : GenericPeak {
        public List<int> SliceInds { get; set; } = new List<int>();
        public List<Peak> Peaks { get; set; } = new List<Peak>();
        public int ImsStep { get; }

        public TimsPeak(int imsStep) {
            ImsStep = imsStep;
        }

        public TimsPeak(BinaryReader reader) {
            ImsStep = reader.ReadInt32();
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                SliceInds.Add(reader.ReadInt32());
                Peaks.Add(new Peak(reader));
            }
            int m = reader.ReadInt32();
            ScanIndices = new int[m];
            OrigIntensityProfile = new double[m];
            SmoothIntensities = new double[m];
            for (int i = 0; i < m; i++) {
                ScanIndices[i] = reader.ReadInt32();
                OrigIntensityProfile[i] = reader.ReadDouble();
                SmoothIntensities[i] = reader.ReadDouble();
            }
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(ImsStep);
            writer.Write(SliceInds.Count);
            for (int i = 0; i < SliceInds.Count; i++) {
                writer.Write(SliceInds[i]);
                Peaks[i].Write(writer);
            }
            int m = ScanIndices?.Length ?? 0;
            writer.Write(m);
            for (int i = 0; i < m; i++) {
                writer.Write(ScanIndices[i]);
                writer.Write(OrigIntensityProfile[i]);
                writer.Write(SmoothIntensities[i]);
            }
        }

        /// <summary>Adds the peak of one ion-mobility slice.</summary>
        public void Add(Peak peak, int sliceInd) {
            Peaks.Add(peak);
            SliceInds.Add(sliceInd);
        }

        /// <summary>Number of data points over all slices.</summary>
        public override int Count {
            get {
                int n = 0;
                foreach (Peak p in Peaks) {
                    n += p.Count;
                }
                return n;
            }
        }

        /// <summary>The centroid widths of all points of all slices (NaN ones left out).</summary>
        public IEnumerable<double> Fwhms {
            get {
                foreach (Peak p in Peaks) {
                    foreach (double f in p.Fwhms) {
                        if (!double.IsNaN(f)) {
                            yield return f;
                        }
                    }
                }
            }
        }

        /// <summary>Median of the centroid widths of all slices; NaN when no width is known.</summary>
        public override double Fwhm => ArrayUtils.Median(Fwhms.ToArray());

        public int MinTimsScanInd => SliceInds.Aggregate(int.MaxValue, Math.Min);
        public int MaxTimsScanInd => SliceInds.Aggregate(int.MinValue, Math.Max);
        public int MinFrameInd => Peaks.Aggregate(int.MaxValue, (m, p) => Math.Min(m, p.FirstScanIndex));
        public int MaxFrameInd => Peaks.Aggregate(int.MinValue, (m, p) => Math.Max(m, p.LastScanIndex));

        /// <summary>The k-th data point over all slices, in slice order.</summary>
        private (Peak p, int j) Point(int k) {
            foreach (Peak p in Peaks) {
                if (k < p.Count) {
                    return (p, k);
                }
                k -= p.Count;
            }
            throw new ArgumentOutOfRangeException(nameof(k));
        }

        public double GetMz(int k) {
            (Peak p, int j) = Point(k);
            return p.GetCalibCenterMz(j);
        }

        public double GetIntensity(int k) {
            (Peak p, int j) = Point(k);
            return p.OrigIntensityProfile[j];
        }

        /// <summary>Summed intensity over the slices in the given frame (0 where the peak is absent).</summary>
        public double GetIntensityForFrame(int frame) {
            double s = 0;
            foreach (Peak p in Peaks) {
                int j = Array.BinarySearch(p.ScanIndices, frame);
                if (j >= 0) {
                    s += p.OrigIntensityProfile[j];
                }
            }
            return s;
        }

        /// <summary>The frame of the most intense data point; slice is its ion-mobility slice number.</summary>
        public int GetMaxIntensityScanIndex(out int slice) {
            double max = double.MinValue;
            int frame = -1;
            slice = -1;
            for (int i = 0; i < Peaks.Count; i++) {
                Peak p = Peaks[i];
                for (int j = 0; j < p.Count; j++) {
                    if (p.OrigIntensityProfile[j] > max) {
                        max = p.OrigIntensityProfile[j];
                        frame = p.ScanIndices[j];
                        slice = SliceInds[i];
                    }
                }
            }
            return frame;
        }

        /// <summary>
        /// Intensity of this peak at the given frame in the given ion-mobility slice, with its
        /// centroid m/z in mz; 0 and NaN when the peak has no point there.
        /// </summary>
        public double GetIntensityAtIndex(int frame, int slice, out double mz) {
            mz = double.NaN;
            int k = SliceInds.IndexOf(slice);
            if (k < 0) {
                return 0;
            }
            Peak p = Peaks[k];
            int j = Array.BinarySearch(p.ScanIndices, frame);
            if (j < 0) {
                return 0;
            }
            mz = p.GetCalibCenterMz(j);
            return p.OrigIntensityProfile[j];
        }

        /// <summary>Intensity-weighted mean slice number over all points.</summary>
        public double MeanSlice {
            get {
                double s = 0, w = 0;
                for (int i = 0; i < Peaks.Count; i++) {
                    foreach (double x in Peaks[i].OrigIntensityProfile) {
                        s += x * SliceInds[i];
                        w += x;
                    }
                }
                return w > 0 ? s / w : double.NaN;
            }
        }

        private double MeanMz(bool calibrated) {
            double s = 0, w = 0;
            foreach (Peak p in Peaks) {
                for (int j = 0; j < p.Count; j++) {
                    double mz = calibrated ? p.GetCalibCenterMz(j) : p.MzCentroid[j];
                    if (double.IsNaN(mz)) {
                        continue;
                    }
                    s += mz * p.OrigIntensityProfile[j];
                    w += p.OrigIntensityProfile[j];
                }
            }
            return w > 0 ? s / w : double.NaN;
        }

        public override double CalcAverageMz(CubicSpline[] mzCalibration, LinearInterpolator intensCalibration,
            LinearInterpolator mobCalibration, bool ppm, double intensity) {
            return Calibrate(MeanMz(true), mzCalibration, intensCalibration, mobCalibration, MeanSlice * ImsStep, ppm,
                intensity);
        }

        public override double CalcAverageMzUncalibrated() => MeanMz(false);

        public override void CorrectMasses(double[] scanDependentCali, bool isPpm,
            IntensityDetermination intensityDetermination) {
            foreach (Peak p in Peaks) {
                p.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
            }
        }

        public override void Dispose() {
            base.Dispose();
            foreach (Peak p in Peaks) {
                p.Dispose();
            }
            Peaks.Clear();
            SliceInds.Clear();
        }
    }
}
