using System;
using System.Collections.Generic;

namespace BaseLibS.Graph.Axis {
    public static class AxisUtils {
        /// <summary>
        /// Smallest pixel distance between two major tics.
        /// </summary>
        public const int minMajorTicDistance = 60;

        /// <summary>
        /// Tic positions for an axis showing min to max on length pixels: element 0 holds the major
        /// tics, element 1 the minor tics between them. The major step is the smallest number of the
        /// form 1, 2 or 5 times a power of ten that keeps major tics at least minMajorTicDistance
        /// pixels apart (at least one interval is always allowed). Minor tics divide a major step into
        /// 4 parts when the step starts with 2, else into 5. Example: 0 to 100 on 300 pixels gives
        /// major tics 0, 20, ..., 100 and minor tics every 5.
        /// </summary>
        public static double[][] GetTics(double min, double max, int length) {
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max) ||
                max <= min) {
                return new[] {new double[0], new double[0]};
            }
            int intervals = Math.Max(1, length / minMajorTicDistance);
            double step = GetNiceStep((max - min) / intervals, out int mantissa);
            double minorStep = step / (mantissa == 2 ? 4 : 5);
            int digits = Math.Min(15, Math.Max(0, 1 - (int) Math.Floor(Math.Log10(minorStep))));
            double[] major = GetMultiples(min, max, step, digits, 1);
            double[] minor = GetMultiples(min, max, minorStep, digits, mantissa == 2 ? 4 : 5);
            return new[] {major, minor};
        }

        /// <summary>
        /// The smallest 1, 2 or 5 times a power of ten that is not below x.
        /// </summary>
        private static double GetNiceStep(double x, out int mantissa) {
            double pow = Math.Pow(10, Math.Floor(Math.Log10(x)));
            double f = x / pow;
            if (f <= 1 + 1e-9) {
                mantissa = 1;
            } else if (f <= 2 + 1e-9) {
                mantissa = 2;
            } else if (f <= 5 + 1e-9) {
                mantissa = 5;
            } else {
                mantissa = 1;
                pow *= 10;
            }
            return mantissa * pow;
        }

        /// <summary>
        /// Multiples k * step within [min, max], leaving out those where k is a multiple of
        /// skipEvery (unless skipEvery is 1).
        /// </summary>
        private static double[] GetMultiples(double min, double max, double step, int digits, int skipEvery) {
            long k0 = (long) Math.Ceiling(min / step - 1e-9);
            long k1 = (long) Math.Floor(max / step + 1e-9);
            List<double> result = new List<double>();
            for (long k = k0; k <= k1; k++) {
                if (skipEvery > 1 && k % skipEvery == 0) {
                    continue;
                }
                result.Add(Math.Round(k * step, digits));
            }
            return result.ToArray();
        }
    }
}
