using MsLib.Raw;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Frames of an ion-mobility run, each summed over the mobility scans imsIndMin to imsIndMax,
    /// within [minMz, maxMz] and at the given resolution; subclasses pick the frames.
    /// </summary>
    public abstract class RawLayerIm : BufferedRawLayer {
        protected readonly RawFileLayer layer;
        protected readonly int imsIndMin, imsIndMax;
        protected readonly float resolution;
        protected readonly double minMz, maxMz;

        protected RawLayerIm(RawFileLayer layer, int imsIndMin, int imsIndMax, double resolution, double minMz,
            double maxMz) {
            this.layer = layer;
            this.imsIndMin = imsIndMin;
            this.imsIndMax = imsIndMax;
            this.resolution = (float)resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
        }
    }
}
