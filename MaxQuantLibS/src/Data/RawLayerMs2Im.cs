using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The MS2 frames of an ion-mobility run, each summed over the mobility scans imsIndMin to
    /// imsIndMax, within [minMz, maxMz] and at the given resolution.
    /// </summary>
    public class RawLayerMs2Im : RawLayerIm {
        public RawLayerMs2Im(RawFileLayer layer, int imsIndMin, int imsIndMax, double resolution, double minMz,
            double maxMz) : base(layer, imsIndMin, imsIndMax, resolution, minMz, maxMz) {
        }

        public override int Count => layer.Ms2Count;
        public override bool HasProfile(int index) => layer.HasMs2Profile(index);
        public override double GetTime(int index) => layer.Ms2Rt[index];

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            return layer.GetMs2Spectrum(index, index, imsIndMin, imsIndMax, readCentroids, resolution, minMz, maxMz);
        }
    }
}
