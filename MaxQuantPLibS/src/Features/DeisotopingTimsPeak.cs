using System;
using System.Collections.Generic;
using MaxQuantLibS.Data;

namespace MaxQuantPLibS.Features
{
    /// <summary>
    /// The points of a TIMS peak as deisotoping compares them: per point its frame index, its
    /// ion mobility scan (slice) index and its smoothed intensity. The intensities are scaled to
    /// unit Euclidean length, so the sum of products of two peaks over common (frame, scan) cells
    /// is their cosine similarity.
    /// </summary>
    public class DeisotopingTimsPeak
    {
        public readonly int[] frameInd;
        public readonly int[] imsScanInd;
        public readonly double[] smint;
        public readonly int minFrameInd;
        public readonly int maxFrameInd;
        public readonly int minTimsScanInd;
        public readonly int maxTimsScanInd;

        public DeisotopingTimsPeak(TimsPeak peak)
        {
            List<int> frames = new List<int>();
            List<int> scans = new List<int>();
            List<double> intens = new List<double>();
            for (int i = 0; i < peak.Peaks.Count; i++)
            {
                Peak p = peak.Peaks[i];
                int slice = peak.SliceInds[i];
                for (int j = 0; j < p.ScanIndices.Length; j++)
                {
                    frames.Add(p.ScanIndices[j]);
                    scans.Add(slice);
                    intens.Add(p.SmoothIntensities != null ? p.SmoothIntensities[j] : p.OrigIntensityProfile[j]);
                }
            }
            frameInd = frames.ToArray();
            imsScanInd = scans.ToArray();
            smint = intens.ToArray();
            double norm = 0;
            foreach (double x in smint)
            {
                norm += x * x;
            }
            norm = Math.Sqrt(norm);
            if (norm > 0)
            {
                for (int i = 0; i < smint.Length; i++)
                {
                    smint[i] /= norm;
                }
            }
            minFrameInd = frameInd.Length > 0 ? int.MaxValue : 0;
            maxFrameInd = frameInd.Length > 0 ? int.MinValue : 0;
            minTimsScanInd = frameInd.Length > 0 ? int.MaxValue : 0;
            maxTimsScanInd = frameInd.Length > 0 ? int.MinValue : 0;
            for (int i = 0; i < frameInd.Length; i++)
            {
                minFrameInd = Math.Min(minFrameInd, frameInd[i]);
                maxFrameInd = Math.Max(maxFrameInd, frameInd[i]);
                minTimsScanInd = Math.Min(minTimsScanInd, imsScanInd[i]);
                maxTimsScanInd = Math.Max(maxTimsScanInd, imsScanInd[i]);
            }
        }
    }
}
