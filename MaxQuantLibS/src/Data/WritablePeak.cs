using System;
using BaseLibS.Ms;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A finished peak with the values its index record holds: centre m/z (intensity-weighted
    /// mean), intensity (the summed profile, or the apex of the smoothed profile with Apex),
    /// retention times of its first and last scan, and its m/z bounds.
    /// </summary>
    public class WritablePeak {
        public Peak Peak { get; }
        public double CenterMz { get; }
        public double Intensity { get; }
        public double MinTime { get; }
        public double MaxTime { get; }
        public double MinMz { get; }
        public double MaxMz { get; }

        public WritablePeak(Peak peak, IRawLayer rawLayer) : this(peak, rawLayer, IntensityDetermination.Automatic) {
        }

        public WritablePeak(Peak peak, IRawLayer rawLayer, IntensityDetermination intensityDetermination) {
            Peak = peak;
            CenterMz = peak.CalcAverageMzUncalibrated();
            if (intensityDetermination == IntensityDetermination.Apex) {
                double max = 0;
                foreach (double x in peak.SmoothIntensities) {
                    max = Math.Max(max, x);
                }
                Intensity = max;
            } else {
                Intensity = peak.Intensity;
            }
            MinTime = rawLayer.GetTime(peak.FirstScanIndex);
            MaxTime = rawLayer.GetTime(peak.LastScanIndex);
            MinMz = peak.MzMinMin;
            MaxMz = peak.MzMaxMax;
        }
    }
}
