/*
 * Presents the peaks of a TIMS peak list at one MS1 frame as a flat peak list layer, with ion
 * mobility taking the place of the scan axis. The constructor picks the middle frame of the given
 * range. It keeps the indices of peaks whose frame span covers that frame and whose center m/z
 * lies in the m/z window widened by a resolution-based tolerance. GetPeak and
 * GetIsotopeClusterIndex translate a local index through peakInds into the underlying list, and
 * GetPeak cuts each mobility trace at that frame. Only the members this view needs have bodies;
 * the rest throw NotSupportedException.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MsLib.Raw;

namespace MaxQuantPLibS.Data.Plist
{
    public class PeakListLayerMs1Im : IPeakListLayer, IDeisotopingLayer
    {
        private readonly PeakListLayerTims peakList;
        /// <summary>
        /// The single frame this layer shows, set once in the constructor to the truncated midpoint
        /// of the requested range.
        /// </summary>
        private readonly int frameInd;
        /// <summary>
        /// Multiplier that turns a mobility slice index into the scan index reported in each Peak.
        /// </summary>
        private readonly int imsStep;
        /// <summary>
        /// Indices into peakList of the peaks kept by the constructor, in ascending order; local
        /// index i of this layer means peak peakInds[i] of peakList.
        /// </summary>
        private readonly List<int> peakInds = new List<int>();
        /// <summary>
        /// Per-frame lower and upper bounds filled by Prepare; SpansFrame indexes them by a peak's
        /// own min and max frame index.
        /// </summary>
        private readonly int[] ms1ImsMinFrameInds;
        private readonly int[] ms1ImsMaxFrameInds;

        public PeakListLayerMs1Im(PeakListLayerTims peakList, int frameIndMin, int frameIndMax, double resolution, double minMz, double maxMz, double minIm, double maxIm, IList<double> ms1Rts,
            IList<int> ms1ScanNumbers, int imsStep)
        {
            this.peakList = peakList;
            this.imsStep = imsStep;
            // Prepare has to run before the loop below, because SpansFrame reads the two bound
            // arrays it fills.
            RawLayerMs1TimsWindowSummedFrames.Prepare(ms1ScanNumbers, ms1Rts, out ms1ImsMinFrameInds, out ms1ImsMaxFrameInds, out var ms1TimsXDotTheta);
            // The midpoint is truncated: a range of 10 to 15 gives 25 * 0.5 = 12.5, stored as 12.
            frameInd = (int) ((frameIndMin + frameIndMax) * 0.5);
            for (var i = 0; i < peakList.Count; i++)
            {
                if (!SpansFrame(peakList.MinFrameInds[i], peakList.MaxFrameInds[i]))
                {
                    continue;
                }
                var centerMz = peakList.CenterMz[i];
                // The tolerance is three times centerMz/resolution. A peak at m/z 600 with
                // resolution 30000 gets 0.06, so it is kept if 600 lies within minMz-0.06 to
                // maxMz+0.06.
                var massErr = 3 * centerMz / resolution;
                if (centerMz < minMz - massErr || centerMz > maxMz + massErr) continue;
                peakInds.Add(i);
            }
        }

        private bool SpansFrame(int minFrameInd, int maxFrameInd)
        {
            // True when the mapped start is at or before frameInd and the mapped end is at or
            // after it, so the peak's span covers the frame shown.
            return ms1ImsMinFrameInds[minFrameInd] <= frameInd && ms1ImsMaxFrameInds[maxFrameInd] >= frameInd;
        }

        public int IsotopeClusterCount { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public double[] CenterMz { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public double[] Intensities { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public Multiplet[] Multiplets { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public double[] MinTimes { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public double[] MaxTimes { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public int MultipletCount { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public Dictionary<int, LinearInterpolator> Medians10 { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public Dictionary<int, LinearInterpolator> Medians20 { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public Dictionary<int, LinearInterpolator> Medians21 { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }

        /// <summary>
        /// The number of kept peaks, not the size of the underlying list.
        /// </summary>
        public int Count => peakInds.Count;

        public int[] IsotopeClusterIndices { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            throw new System.NotSupportedException();
        }

        public void SetIsoClusterIdsByCharge(int[][] value)
        {
            throw new System.NotSupportedException();
        }

        public double GetIsotopeClusterIntensity(int i)
        {
            throw new System.NotSupportedException();
        }

        public IsotopeCluster GetIsotopeCluster(int i)
        {
            return peakList.GetIsotopeCluster(i);
        }

        public void PrecalcIntensities()
        {
            throw new System.NotSupportedException();
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            throw new System.NotSupportedException();
        }

        public double GetCalibratedRtFromRt(double t)
        {
            throw new System.NotSupportedException();
        }

        public int GetIsotopeClusterIndex(int i)
        {
            // Translates the local index into the underlying list's index before looking up the
            // cluster.
            return peakList.IsotopeClusterIndices[peakInds[i]];
        }

        public int GetCustomPeakColorIndex(int i)
        {
            return -1;
        }

        public Peak GetPeak(int i)
        {
            var sliceMz = new List<double>(); // list of m/z for each mobility frame slice
            var sliceMinMz = new List<double>(); // list of min. m/z for each mobility frame slice
            var sliceMaxMz = new List<double>(); //list of max. m/z for each mobility frame slice
            var sliceSmoothIntensity = new List<double>(); // list of smoothed intesities for each mobility frame slice
            var sliceOriginalIntensity = new List<double>(); // list of original intensities for each mobility frame slice
            var sliceScanIndices = new List<int>(); // list of scan indices for each mobility frame slice
            var sliceIsotopeClusterIndices = new List<byte>(); // list of isotope cluster indices for each mobility frame slice
            var sliceFwhm = new List<double>(); // list of FWHMs for each mobility frame slice
            var sliceIsSatellite = new List<bool>(); // list of satellite flags for each mobility frame slice
            var timsPeak = peakList.GetPeak(peakInds[i]);
            // Repeats the frame check on the fetched peak and returns null when its span misses
            // frameInd.
            if (!SpansFrame(timsPeak.MinFrameInd, timsPeak.MaxFrameInd)) return null;
            for (var dim2Ind = 0; dim2Ind < timsPeak.SliceInds.Count; dim2Ind++)
            {
                var sliceInd = timsPeak.SliceInds[dim2Ind];
                var slicePeak = timsPeak.Peaks[dim2Ind];
                // Slice peaks are cast to GenericPeak to read scan indices, intensities and width,
                // so any other peak type makes this throw InvalidCastException.
                var scanIndices = ((GenericPeak) slicePeak).ScanIndices;
                // get the slice index corresponding to the target frame
                var j = SearchFrameInd(scanIndices, frameInd);
                // j is the position in this slice's scan indices that matches frameInd or comes
                // next after it, so every value added below comes from the same point of the
                // trace.
                sliceMz.Add(slicePeak.GetCenterMz(j));
                sliceMinMz.Add(slicePeak.GetMinMz(j));
                sliceMaxMz.Add(slicePeak.GetMaxMz(j));
                sliceOriginalIntensity.Add(((GenericPeak) slicePeak).GetOriginalIntensity(j));
                sliceSmoothIntensity.Add(((GenericPeak) slicePeak).GetSmoothIntensity(j));
                // The mobility slice index times imsStep becomes the scan index; slices 0, 1 and 2
                // with imsStep 3 are reported as scans 0, 3 and 6.
                sliceScanIndices.Add(sliceInd * imsStep);
                sliceIsotopeClusterIndices.Add(0);
                sliceFwhm.Add(((GenericPeak) slicePeak).Fwhm);
                sliceIsSatellite.Add(false);
            }
            var peak = new Peak(sliceMz.ToArray(), sliceMinMz.ToArray(), sliceMaxMz.ToArray(), sliceSmoothIntensity.ToArray(), sliceOriginalIntensity.ToArray(), sliceScanIndices.ToArray(), sliceIsotopeClusterIndices.ToArray(),
                sliceFwhm.ToArray(), sliceIsSatellite.ToArray());
            return peak;
        }

        /// <summary>
        /// Looks up frameInd in the ascending array frameInds. When it is absent, BinarySearch
        /// returns the complement of the insertion point, which -1 - ind recovers. The next larger
        /// entry is chosen, or the last entry when frameInd lies past the end: for {3,5,8}, 5 gives
        /// 1, 6 gives 2 and 9 gives 2. An empty array yields -1.
        /// </summary>
        private static int SearchFrameInd(int[] frameInds, int frameInd)
        {
            var ind = System.Array.BinarySearch(frameInds, frameInd);
            if (ind >= 0) return ind;
            ind = -1 - ind;
            if (ind < frameInds.Length) return ind;
            return ind - 1;
        }

        public Multiplet GetMultiplet(int i)
        {
            throw new System.NotSupportedException();
        }

        public double GetMultipletIntensity(int i)
        {
            throw new System.NotSupportedException();
        }

        public void WriteQuartiles()
        {
            throw new System.NotSupportedException();
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            // The bounds are ignored: every local index from 0 to Count-1 is returned.
            return ArrayUtils.ConsecutiveInts(Count);
        }

        public int GetMultipletCharge(int index)
        {
            throw new System.NotSupportedException();
        }

        public double GetCalibratedMultipletMass(int i)
        {
            throw new System.NotSupportedException();
        }

        public double GetMassEstimate(int isoClusterIndices)
        {
            throw new System.NotSupportedException();
        }

        public Dictionary<int, int> GetMultiplet2ChargePair()
        {
            // Returns a fresh empty map on each call, so this layer reports no multiplet charges.
            return new Dictionary<int, int>();
        }
    }
}
