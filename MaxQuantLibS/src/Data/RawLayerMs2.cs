/*
 * Presents a chosen list of MS2 scans of a raw file layer as a buffered layer. Each layer index is
 * mapped through inds to an MS2 index of the file for time, profile check and spectrum reading.
 */
using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>The MS2 scans of a raw file layer, or a subset of them (e.g. those of one DIA window).</summary>
    public class RawLayerMs2 : BufferedRawLayer {
        private readonly RawFileLayer layer;
        private readonly int[] inds;

        /// <summary>
        /// Without an index list, layer index i is MS2 scan i, covering every MS2 scan.
        /// </summary>
        public RawLayerMs2(RawFileLayer layer) : this(layer, RawLayerMs1.AllInds(layer.Ms2Count)) {
        }

        public RawLayerMs2(RawFileLayer layer, int[] inds) {
            this.layer = layer;
            this.inds = inds;
        }

        public int GetMs2Index(int index) => inds[index];
        public override int Count => inds.Length;
        public override bool HasProfile(int index) => layer.HasMs2Profile(inds[index]);
        public override double GetTime(int index) => layer.Ms2Rt[inds[index]];

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            // Reads the single scan as both first and last index, passing the same defaults as the
            // plain MS1 layer.
            return layer.GetMs2Spectrum(inds[index], inds[index], 0, -1, readCentroids, float.NaN, double.NaN,
                double.NaN);
        }
    }
}
