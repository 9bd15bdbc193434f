using System;
using System.Collections.Generic;

namespace BaseLibS.Num {
    /// <summary>Two-dimensional Gaussian kernel density estimation on a regular grid.</summary>
    public static class DensityEstimation {
        /// <summary>The ranges of x and y, widened on both sides by 5% of their span (by 1 if the span is 0),
        /// so that the density tails fit on a grid over them.</summary>
        public static void CalcRanges(IList<float> x, IList<float> y, out double xmin, out double xmax,
            out double ymin, out double ymax) {
            CalcRange(x, out xmin, out xmax);
            CalcRange(y, out ymin, out ymax);
        }

        private static void CalcRange(IList<float> x, out double min, out double max) {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (float v in x) {
                if (float.IsNaN(v) || float.IsInfinity(v)) {
                    continue;
                }
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            if (min > max) {
                min = 0;
                max = 1;
                return;
            }
            double margin = max > min ? 0.05 * (max - min) : 1;
            min -= margin;
            max += margin;
        }

        /// <summary>Density of the points (x[k], y[k]) at the centres of the xCount x yCount grid cells,
        /// cell (i, j) being centred at (xmin + (i + 0.5) * xStep, ymin + (j + 0.5) * yStep). The kernel widths
        /// follow Silverman's rule in each dimension. The values integrate to about 1 over the plane.</summary>
        public static float[,] GetValuesOnGrid(IList<float> x, double xmin, double xStep, int xCount, IList<float> y,
            double ymin, double yStep, int yCount) {
            double[,] hist = new double[xCount, yCount];
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            for (int k = 0; k < x.Count; k++) {
                if (float.IsNaN(x[k]) || float.IsNaN(y[k]) || float.IsInfinity(x[k]) || float.IsInfinity(y[k])) {
                    continue;
                }
                int i = (int) Math.Floor((x[k] - xmin) / xStep);
                int j = (int) Math.Floor((y[k] - ymin) / yStep);
                xs.Add(x[k]);
                ys.Add(y[k]);
                if (i < 0 || i >= xCount || j < 0 || j >= yCount) {
                    continue;
                }
                hist[i, j]++;
            }
            int n = xs.Count;
            float[,] result = new float[xCount, yCount];
            if (n == 0) {
                return result;
            }
            double sx = Bandwidth(xs, n) / xStep;
            double sy = Bandwidth(ys, n) / yStep;
            double[] kx = Kernel(sx);
            double[] ky = Kernel(sy);
            int rx = kx.Length / 2, ry = ky.Length / 2;
            double[,] tmp = new double[xCount, yCount];
            for (int i = 0; i < xCount; i++) {
                for (int j = 0; j < yCount; j++) {
                    if (hist[i, j] == 0) {
                        continue;
                    }
                    for (int d = -rx; d <= rx; d++) {
                        int ii = i + d;
                        if (ii >= 0 && ii < xCount) {
                            tmp[ii, j] += hist[i, j] * kx[d + rx];
                        }
                    }
                }
            }
            double norm = 1.0 / (n * xStep * yStep);
            for (int i = 0; i < xCount; i++) {
                for (int j = 0; j < yCount; j++) {
                    double s = 0;
                    for (int d = -ry; d <= ry; d++) {
                        int jj = j + d;
                        if (jj >= 0 && jj < yCount) {
                            s += tmp[i, jj] * ky[d + ry];
                        }
                    }
                    result[i, j] = (float) (s * norm);
                }
            }
            return result;
        }

        private static double Bandwidth(IList<double> v, int n) {
            double mean = ArrayUtils.MeanAndStddev(v, out double sd);
            double iqr = ArrayUtils.Quantile(v, 0.75) - ArrayUtils.Quantile(v, 0.25);
            double s = iqr > 0 ? Math.Min(sd, iqr / 1.34) : sd;
            if (!(s > 0)) {
                s = Math.Abs(mean) > 0 ? 0.01 * Math.Abs(mean) : 1;
            }
            return 0.9 * s * Math.Pow(n, -0.2);
        }

        /// <summary>Discrete normalised Gaussian with standard deviation sigma (in grid cells), cut at 4 sigma.</summary>
        private static double[] Kernel(double sigma) {
            sigma = Math.Max(sigma, 0.3);
            int r = (int) Math.Ceiling(4 * sigma);
            double[] k = new double[2 * r + 1];
            double sum = 0;
            for (int d = -r; d <= r; d++) {
                k[d + r] = Math.Exp(-0.5 * d * d / (sigma * sigma));
                sum += k[d + r];
            }
            for (int i = 0; i < k.Length; i++) {
                k[i] /= sum;
            }
            return k;
        }
    }
}
