using MsLib.Raw;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The MS1 frames of an ion-mobility run, each summed over the mobility scans imsIndMin to
    /// imsIndMax, within [minMz, maxMz] and at the given resolution.
    /// </summary>
    public class RawLayerMs1Im : RawLayerIm {
        public RawLayerMs1Im(RawFileLayer layer, int imsIndMin, int imsIndMax, double resolution, double minMz,
            double maxMz) : base(layer, imsIndMin, imsIndMax, resolution, minMz, maxMz) {
        }

        public override int Count => layer.Ms1Count;
        public override bool HasProfile(int index) => layer.HasMs1Profile(index);
        public override double GetTime(int index) => layer.Ms1Rt[index];

        protected override Spectrum ReadSpectrum(int index, bool readCentroids) {
            return layer.GetMs1Spectrum(index, index, imsIndMin, imsIndMax, readCentroids, resolution, minMz, maxMz);
        }
    }
}
