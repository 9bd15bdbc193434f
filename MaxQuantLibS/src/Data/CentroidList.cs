namespace MaxQuantLibS.Data {
    /// <summary>
    /// The centroids found in one spectrum, sorted by m/z: centre, lower and upper m/z bound of
    /// each (the extent of its profile peak, or the centroid half width for centroid data), its
    /// peak intensity and its m/z width at half maximum (NaN when not known).
    /// </summary>
    public class CentroidList {
        public readonly double[] mzCentroid;
        public readonly double[] mzMin;
        public readonly double[] mzMax;
        public readonly double[] fwhm;
        public double[] PeakIntensity { get; }

        public CentroidList(double[] mzCentroid, double[] mzMin, double[] mzMax, double[] peakIntensity,
            double[] fwhm) {
            this.mzCentroid = mzCentroid;
            this.mzMin = mzMin;
            this.mzMax = mzMax;
            this.fwhm = fwhm;
            PeakIntensity = peakIntensity;
        }

        public int Count => mzCentroid.Length;
    }
}
