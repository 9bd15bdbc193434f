using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MsLib.Data.Features;
using MsLib.Instrument;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Peak detection: centroids in single spectra (DetectPeaks, DetectPeaksSimple) and the
    /// peaks over consecutive scans that the centroids of one species form (Detect), written to
    /// a peak file with an index file beside it.
    /// </summary>
    public static class PeakDetection {
        /// <summary>
        /// Detects the peaks of a raw layer and writes them: peaksPath holds the peaks, peaksPath
        /// + "I" the index (count, then per peak centre m/z, intensity, first and last time, file
        /// position and, withMassBounds, lowest and highest m/z; see MsUtil.ReadData),
        /// peaksPath + Suffix.t1 / t2 the first / last scan index of each peak. In every scan
        /// the centroids are matched, most intense first, to the closest running peak within
        /// the centroid match tolerance; a peak missing in more than GapScans scans is finished.
        /// Finished peaks are smoothed with the instrument's smoothing, split at valleys deeper
        /// than the valley factor, and kept when they span at least MinPeakLen scans. For MS1
        /// (isMs2 false) the intensity threshold and the time limits of the parameters apply.
        /// Returns the number of peaks written.
        /// </summary>
        public static int Detect(BasicGroupParams param, IRawLayer rawLayer, string peaksPath, double minMz,
            double maxMz, bool withMassBounds, bool forceCentroids, bool isMs2) {
            BinaryWriter peakWriter = InitializeWriter(peaksPath);
            BinaryWriter indexWriter = InitializeWriter(peaksPath + "I");
            BinaryWriter t1Writer = InitializeWriter(peaksPath + Suffix.t1);
            BinaryWriter t2Writer = InitializeWriter(peaksPath + Suffix.t2);
            indexWriter.Write(0);
            MsInstrument instrument = param.MsInstrument1;
            bool readCentroids = forceCentroids || param.UseMs1Centroids;
            double threshold = isMs2 ? 0 : param.IntensityThreshold;
            List<Trace> active = new List<Trace>();
            List<WritablePeak> buffer = new List<WritablePeak>();
            int count = 0;
            void Finish(Trace t) {
                foreach (Peak p in t.ToPeaks(instrument, param.ValleyFactor, param.MinPeakLen)) {
                    buffer.Add(new WritablePeak(p, rawLayer, param.IntensityDetermination1));
                    count++;
                }
                if (buffer.Count >= 10000) {
                    Write(buffer, peakWriter, indexWriter, t1Writer, t2Writer, withMassBounds);
                }
            }
            for (int s = 0; s < rawLayer.Count; s++) {
                double time = rawLayer.GetTime(s);
                bool inTime = isMs2 || !(time < param.MinTime) && !(param.MaxTime > param.MinTime && time > param.MaxTime);
                if (inTime) {
                    Spectrum spec = rawLayer.GetSpectrum(s, readCentroids);
                    SignalType signal = rawLayer.HasProfile(s) && !readCentroids ? SignalType.Profile : SignalType.Centroid;
                    CentroidList cl = DetectPeaks(instrument.Centroiding, spec, minMz, maxMz, signal, readCentroids,
                        param.CentroidHalfWidth, param.CentroidHalfWidthInPpm);
                    Extend(active, cl, s, threshold, param.CentroidMatchTol, param.CentroidMatchTolInPpm);
                }
                for (int i = active.Count - 1; i >= 0; i--) {
                    if (s - active[i].LastScan > param.GapScans) {
                        Finish(active[i]);
                        active.RemoveAt(i);
                    }
                }
            }
            foreach (Trace t in active) {
                Finish(t);
            }
            Write(buffer, peakWriter, indexWriter, t1Writer, t2Writer, withMassBounds);
            indexWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            indexWriter.Write(count);
            peakWriter.Close();
            indexWriter.Close();
            t1Writer.Close();
            t2Writer.Close();
            return count;
        }

        private static void Extend(List<Trace> active, CentroidList cl, int scan, double threshold, double tol,
            bool tolInPpm) {
            active.Sort((a, b) => a.LastMz.CompareTo(b.LastMz));
            double[] lastMz = new double[active.Count];
            for (int i = 0; i < lastMz.Length; i++) {
                lastMz[i] = active[i].LastMz;
            }
            bool[] taken = new bool[active.Count];
            int[] order = cl.PeakIntensity.Order();
            List<Trace> started = new List<Trace>();
            for (int k = order.Length - 1; k >= 0; k--) {
                int c = order[k];
                double intensity = cl.PeakIntensity[c];
                if (intensity <= threshold) {
                    continue;
                }
                double mz = cl.mzCentroid[c];
                double dm = tolInPpm ? mz * tol * 1e-6 : tol;
                int lo = ArrayUtils.LowerBound(lastMz, mz - dm);
                int best = -1;
                for (int i = lo; i < lastMz.Length && lastMz[i] <= mz + dm; i++) {
                    if (!taken[i] && (best < 0 || Math.Abs(lastMz[i] - mz) < Math.Abs(lastMz[best] - mz))) {
                        best = i;
                    }
                }
                if (best >= 0) {
                    taken[best] = true;
                    active[best].Add(scan, cl, c);
                } else {
                    Trace t = new Trace();
                    t.Add(scan, cl, c);
                    started.Add(t);
                }
            }
            active.AddRange(started);
        }

        /// <summary>The centroids of one species collected over the scans, in scan order.</summary>
        private class Trace {
            private readonly List<int> scans = new List<int>();
            private readonly List<double> mz = new List<double>();
            private readonly List<double> min = new List<double>();
            private readonly List<double> max = new List<double>();
            private readonly List<double> intens = new List<double>();
            private readonly List<double> fwhm = new List<double>();
            public int LastScan => scans[scans.Count - 1];
            public double LastMz => mz[mz.Count - 1];

            public void Add(int scan, CentroidList cl, int c) {
                scans.Add(scan);
                mz.Add(cl.mzCentroid[c]);
                min.Add(cl.mzMin[c]);
                max.Add(cl.mzMax[c]);
                intens.Add(cl.PeakIntensity[c]);
                fwhm.Add(cl.fwhm[c]);
            }

            public IEnumerable<Peak> ToPeaks(MsInstrument instrument, double valleyFactor, int minLen) {
                float[] orig = new float[intens.Count];
                for (int i = 0; i < orig.Length; i++) {
                    orig[i] = (float)intens[i];
                }
                float[] smooth = instrument.SmoothIntensityProfile(orig);
                foreach (int[] part in SplitAtValleys(smooth, valleyFactor, 0, smooth.Length)) {
                    if (part[1] - part[0] < Math.Max(1, minLen)) {
                        continue;
                    }
                    int n = part[1] - part[0];
                    double[] s = new double[n];
                    for (int i = 0; i < n; i++) {
                        s[i] = smooth[part[0] + i];
                    }
                    yield return new Peak(mz.GetRange(part[0], n).ToArray(), min.GetRange(part[0], n).ToArray(),
                        max.GetRange(part[0], n).ToArray(), s, intens.GetRange(part[0], n).ToArray(),
                        scans.GetRange(part[0], n).ToArray(), new byte[n], fwhm.GetRange(part[0], n).ToArray(),
                        new bool[n]);
                }
            }
        }

        /// <summary>
        /// Splits the profile [start, end) at its deepest valley when the lower of the two maxima
        /// on either side is more than valleyFactor times the valley's intensity, and so on in
        /// the parts; returns the parts as [start, end) pairs.
        /// </summary>
        public static List<int[]> SplitAtValleys(IList<float> y, double valleyFactor, int start, int end) {
            List<int[]> result = new List<int[]>();
            if (valleyFactor <= 1 || end - start < 3) {
                result.Add(new[] {start, end});
                return result;
            }
            int bestValley = -1;
            double bestDepth = valleyFactor;
            for (int i = start + 1; i < end - 1; i++) {
                if (!(y[i] <= y[i - 1] && y[i] <= y[i + 1])) {
                    continue;
                }
                double leftMax = 0, rightMax = 0;
                for (int j = start; j < i; j++) {
                    leftMax = Math.Max(leftMax, y[j]);
                }
                for (int j = i + 1; j < end; j++) {
                    rightMax = Math.Max(rightMax, y[j]);
                }
                double depth = Math.Min(leftMax, rightMax) / Math.Max(y[i], 1e-300);
                if (depth > bestDepth) {
                    bestDepth = depth;
                    bestValley = i;
                }
            }
            if (bestValley < 0) {
                result.Add(new[] {start, end});
                return result;
            }
            result.AddRange(SplitAtValleys(y, valleyFactor, start, bestValley + 1));
            result.AddRange(SplitAtValleys(y, valleyFactor, bestValley + 1, end));
            return result;
        }

        public static BinaryWriter InitializeWriter(string path) {
            return FileUtils.GetBinaryWriter(path);
        }

        /// <summary>
        /// Appends the buffered peaks to the peak file, their records to the index (the count at
        /// its start is left to the caller), their first and last scan indices to the two scan
        /// files, and empties the buffer.
        /// </summary>
        public static void Write(List<WritablePeak> buffer, BinaryWriter peakWriter, BinaryWriter indexWriter,
            BinaryWriter t1Writer, BinaryWriter t2Writer, bool withMassBounds) {
            foreach (WritablePeak p in buffer) {
                long pos = peakWriter.BaseStream.Position;
                p.Peak.Write(peakWriter);
                indexWriter.Write(p.CenterMz);
                indexWriter.Write(p.Intensity);
                indexWriter.Write(p.MinTime);
                indexWriter.Write(p.MaxTime);
                indexWriter.Write(pos);
                if (withMassBounds) {
                    indexWriter.Write(p.MinMz);
                    indexWriter.Write(p.MaxMz);
                }
                t1Writer.Write(p.Peak.FirstScanIndex);
                t2Writer.Write(p.Peak.LastScanIndex);
            }
            buffer.Clear();
        }

        /// <summary>
        /// The centroids of a spectrum (peaks sorted by m/z) within [minMz, maxMz] (NaN: no
        /// limit). Centroid data (or useCentroids) give one centroid per peak, its bounds the
        /// centroid half width (ppm or Da) on either side. Profile data are centroided: each
        /// local maximum with the points down to the neighbouring minima is a peak, centred by a
        /// Gaussian through the top three points (approach None: the intensity-weighted mean of
        /// its points), with its apex intensity and width at half maximum.
        /// </summary>
        public static CentroidList DetectPeaks(MsInstrument.CentroidApproach centroidApproach, Spectrum spectrum,
            double minMz, double maxMz, SignalType signalType, bool useCentroids, double centroidHalfWidth,
            bool centroidHalfWidthInPpm) {
            double[] m = spectrum.masses;
            float[] y = spectrum.intensities;
            if (signalType == SignalType.Profile && !useCentroids) {
                CentroidPosition position = centroidApproach == MsInstrument.CentroidApproach.None
                    ? CentroidPosition.WeightedMean : CentroidPosition.Gaussian;
                return Limit(CentroidProfile(m, y, position, 0), minMz, maxMz);
            }
            int n = m.Length;
            double[] c = new double[n], lo = new double[n], hi = new double[n], inten = new double[n], w = new double[n];
            bool centroid = signalType != SignalType.Profile || useCentroids;
            for (int i = 0; i < n; i++) {
                double hw = centroid ? (centroidHalfWidthInPpm ? m[i] * centroidHalfWidth * 1e-6 : centroidHalfWidth) : 0;
                c[i] = m[i];
                lo[i] = m[i] - hw;
                hi[i] = m[i] + hw;
                inten[i] = y[i];
                w[i] = double.NaN;
            }
            return Limit(new CentroidList(c, lo, hi, inten, w), minMz, maxMz);
        }

        /// <summary>Profile centroiding (see DetectPeaks) with the given centre estimate, above an intensity threshold.</summary>
        public static CentroidList DetectPeaksSimple(Spectrum spectrum, CentroidPosition centroidPosition,
            double intensityThreshold) {
            return CentroidProfile(spectrum.masses, spectrum.intensities, centroidPosition, intensityThreshold);
        }

        private static CentroidList Limit(CentroidList cl, double minMz, double maxMz) {
            if (double.IsNaN(minMz) && double.IsNaN(maxMz)) {
                return cl;
            }
            List<int> keep = new List<int>();
            for (int i = 0; i < cl.Count; i++) {
                double x = cl.mzCentroid[i];
                if ((double.IsNaN(minMz) || x >= minMz) && (double.IsNaN(maxMz) || x <= maxMz)) {
                    keep.Add(i);
                }
            }
            return new CentroidList(cl.mzCentroid.SubArray(keep), cl.mzMin.SubArray(keep), cl.mzMax.SubArray(keep),
                cl.PeakIntensity.SubArray(keep), cl.fwhm.SubArray(keep));
        }

        private static CentroidList CentroidProfile(double[] m, float[] y, CentroidPosition position, double threshold) {
            List<double> c = new List<double>(), lo = new List<double>(), hi = new List<double>(),
                inten = new List<double>(), w = new List<double>();
            int n = m.Length;
            int i = 0;
            while (i < n) {
                if (y[i] <= 0) {
                    i++;
                    continue;
                }
                int start = i;
                while (i + 1 < n && y[i + 1] > 0 && y[i + 1] >= y[i]) {
                    i++;
                }
                int apex = i;
                while (i + 1 < n && y[i + 1] > 0 && y[i + 1] < y[i]) {
                    i++;
                }
                int end = i;
                i++;
                if (y[apex] <= threshold) {
                    continue;
                }
                c.Add(CenterMass(m, y, start, apex, end, position));
                lo.Add(m[start]);
                hi.Add(m[end]);
                inten.Add(y[apex]);
                w.Add(HalfMaxWidth(m, y, start, apex, end));
            }
            return new CentroidList(c.ToArray(), lo.ToArray(), hi.ToArray(), inten.ToArray(), w.ToArray());
        }

        /// <summary>
        /// Centre of the profile peak [start, end] with maximum at apex: the vertex of the
        /// parabola through the logarithms of three points (Gaussian: the apex and its
        /// neighbours; Left: the apex and two points to its left; Right: to its right), or the
        /// intensity-weighted mean of the peak's points (WeightedMean, and where too few points
        /// are there for the parabola).
        /// </summary>
        public static double CenterMass(double[] m, float[] y, int start, int apex, int end, CentroidPosition position) {
            int a;
            switch (position) {
                case CentroidPosition.Left:
                    a = apex - 2;
                    break;
                case CentroidPosition.Right:
                    a = apex;
                    break;
                case CentroidPosition.WeightedMean:
                    a = int.MinValue;
                    break;
                default:
                    a = apex - 1;
                    break;
            }
            if (a >= start && a + 2 <= end && y[a] > 0 && y[a + 1] > 0 && y[a + 2] > 0) {
                double x1 = m[a], x2 = m[a + 1], x3 = m[a + 2];
                double l1 = Math.Log(y[a]), l2 = Math.Log(y[a + 1]), l3 = Math.Log(y[a + 2]);
                double d = (x1 - x2) * (x1 - x3) * (x2 - x3);
                double aa = (x3 * (l2 - l1) + x2 * (l1 - l3) + x1 * (l3 - l2)) / d;
                double bb = (x3 * x3 * (l1 - l2) + x2 * x2 * (l3 - l1) + x1 * x1 * (l2 - l3)) / d;
                if (aa < 0) {
                    double v = -bb / (2 * aa);
                    if (v >= m[start] && v <= m[end]) {
                        return v;
                    }
                }
            }
            double s = 0, sw = 0;
            for (int k = start; k <= end; k++) {
                s += m[k] * y[k];
                sw += y[k];
            }
            return sw > 0 ? s / sw : m[apex];
        }

        /// <summary>
        /// Width at half maximum: that of the Gaussian through the apex and its neighbours
        /// (2.3548 sigma) when it opens downward, else from the half-maximum crossings
        /// interpolated linearly between the points.
        /// </summary>
        private static double HalfMaxWidth(double[] m, float[] y, int start, int apex, int end) {
            if (apex - 1 >= start && apex + 1 <= end && y[apex - 1] > 0 && y[apex + 1] > 0) {
                double x1 = m[apex - 1], x2 = m[apex], x3 = m[apex + 1];
                double l1 = Math.Log(y[apex - 1]), l2 = Math.Log(y[apex]), l3 = Math.Log(y[apex + 1]);
                double a = (x3 * (l2 - l1) + x2 * (l1 - l3) + x1 * (l3 - l2)) / ((x1 - x2) * (x1 - x3) * (x2 - x3));
                if (a < 0) {
                    return 2 * Math.Sqrt(2 * Math.Log(2)) * Math.Sqrt(-1 / (2 * a));
                }
            }
            double half = 0.5 * y[apex];
            double left = m[start];
            for (int k = apex; k > start; k--) {
                if (y[k - 1] <= half) {
                    left = m[k - 1] + (half - y[k - 1]) / (y[k] - y[k - 1]) * (m[k] - m[k - 1]);
                    break;
                }
            }
            double right = m[end];
            for (int k = apex; k < end; k++) {
                if (y[k + 1] <= half) {
                    right = m[k] + (y[k] - half) / (y[k] - y[k + 1]) * (m[k + 1] - m[k]);
                    break;
                }
            }
            return end > start ? right - left : double.NaN;
        }
    }
}
