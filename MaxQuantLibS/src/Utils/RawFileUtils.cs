using System.Collections.Generic;

namespace MaxQuantLibS.Utils {
    public static class RawFileUtils {
        /// <summary>
        /// An m/z grid from minMz to maxMz (both included) fine enough to resample spectra measured
        /// at the given resolution (m/z over peak width): pointsPerPeak points per peak width, so
        /// the step grows with m/z as m/z / (resolution * pointsPerPeak).
        /// </summary>
        public static double[] GetMzGrid(double minMz, double maxMz, double resolution, int pointsPerPeak) {
            List<double> result = new List<double>();
            double factor = 1 + 1 / (resolution * pointsPerPeak);
            for (double mz = minMz; mz > 0 && mz < maxMz; mz *= factor) {
                result.Add(mz);
            }
            result.Add(maxMz);
            return result.ToArray();
        }
    }
}
