using System;
using System.Collections.Generic;
using BaseLibS.Num;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The MS1 frames of a TIMS run within a window of mobility scans (imsIndMin to imsIndMax),
    /// each frame summed with its neighbouring MS1 frames to raise the signal: summed frame j
    /// covers the MS1 frames minFrames[j] to maxFrames[j] (see Prepare) and has the retention
    /// time rts[j].
    /// </summary>
    public class RawLayerMs1TimsWindowSummedFrames : RawLayerIm {
        private readonly int[] minFrames;
        private readonly int[] maxFrames;
        public readonly double[] rts;

        public RawLayerMs1TimsWindowSummedFrames(RawFileLayer layer, int imsIndMin, int imsIndMax, double resolution,
            double minMz, double maxMz) : base(layer, imsIndMin, imsIndMax, resolution, minMz, maxMz) {
            Prepare(layer.Ms1ScanNumbers, layer.Ms1Rt, out minFrames, out maxFrames, out rts);
        }

        /// <summary>
        /// Groups the MS1 frames: summed frame j is frame j together with its direct neighbours
        /// j - 1 and j + 1, a neighbour being left out when the gap in scan numbers to it is more
        /// than twice the median gap (a break in the acquisition). The time of summed frame j is
        /// that of frame j.
        /// </summary>
        public static void Prepare(IList<int> ms1ScanNumbers, IList<double> ms1Rts, out int[] minFrames,
            out int[] maxFrames, out double[] centerRts) {
            int n = ms1ScanNumbers.Count;
            minFrames = new int[n];
            maxFrames = new int[n];
            centerRts = new double[n];
            double maxGap = double.MaxValue;
            if (n > 1) {
                int[] gaps = new int[n - 1];
                for (int i = 0; i < n - 1; i++) {
                    gaps[i] = ms1ScanNumbers[i + 1] - ms1ScanNumbers[i];
                }
                Array.Sort(gaps);
                maxGap = 2.0 * gaps[(n - 1) / 2];
            }
            for (int j = 0; j < n; j++) {
                minFrames[j] = j > 0 && ms1ScanNumbers[j] - ms1ScanNumbers[j - 1] <= maxGap ? j - 1 : j;
                maxFrames[j] = j < n - 1 && ms1ScanNumbers[j + 1] - ms1ScanNumbers[j] <= maxGap ? j + 1 : j;
                centerRts[j] = ms1Rts[j];
            }
        }

        public static void Prepare(IList<int> ms1ScanNumbers, IList<float> ms1Rts, out int[] minFrames,
            out int[] maxFrames, out double[] centerRts) {
            Prepare(ms1ScanNumbers, ms1Rts.ToDoubles(), out minFrames, out maxFrames, out centerRts);
        }

        public override int Count => rts.Length;
        public override bool HasProfile(int index) => layer.HasMs1Profile(index);
        public override double GetTime(int index) => rts[index];

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            return layer.GetMs1Spectrum(minFrames[index], maxFrames[index], imsIndMin, imsIndMax, readCentroids,
                resolution, minMz, maxMz);
        }
    }
}
