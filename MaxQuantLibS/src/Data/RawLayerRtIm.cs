using System;
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The ion-mobility scans of one MS1 frame (the frame with the given index, rounded), one
    /// spectrum per mobility index within [minMz, maxMz]; the "time" of a spectrum is its
    /// mobility index, so the layer draws mobility where the others draw retention time.
    /// </summary>
    public class RawLayerRtIm : BufferedRawLayer {
        private readonly RawFileLayer layer;
        private readonly int frameInd;
        private readonly float resolution;
        private readonly double minMz, maxMz;

        public RawLayerRtIm(RawFileLayer layer, double resolution, double minMz, double maxMz, double frameInd) {
            this.layer = layer;
            this.resolution = (float)resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
            this.frameInd = Math.Max(0, Math.Min(layer.Ms1Count - 1, (int)Math.Round(frameInd)));
        }

        public override int Count => layer.Ms1MaxNumIms;
        public override bool HasProfile(int index) => layer.HasMs1Profile(frameInd);
        public override double GetTime(int index) => index;

        public override double[] GetTimeSpan(int index) => new[] {index - 0.5, index + 0.5};

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            return layer.GetMs1Spectrum(frameInd, frameInd, index, index, readCentroids, resolution, minMz, maxMz);
        }
    }
}
