using System;
using System.Collections.Generic;
using BaseLibS.Num.Test;

namespace BaseLibS.Num {
    public static class NumUtils {
        public static double RoundSignificantDigits(this double d, int digits) {
            if (d == 0 || double.IsNaN(d) || double.IsInfinity(d)) {
                return d;
            }
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, digits);
        }

        public static float RoundSignificantDigits(this float d, int digits) {
            return (float) RoundSignificantDigits((double) d, digits);
        }

        public static double RoundSignificantDigits(this long d, int digits) {
            return RoundSignificantDigits((double) d, digits);
        }

        public static double RoundSignificantDigits(this int d, int digits) {
            return RoundSignificantDigits((double) d, digits);
        }

        /// <summary>All k-subsets of 0..n-1 as ascending index arrays, in lexicographic order, at most max of
        /// them. incomplete tells whether the enumeration was cut off.</summary>
        public static int[][] GetCombinations(int n, int k, int max, out bool incomplete) {
            List<int[]> result = new List<int[]>();
            incomplete = false;
            if (k > n || k < 0) {
                return result.ToArray();
            }
            int[] c = ArrayUtils.ConsecutiveInts(k);
            while (true) {
                if (result.Count >= max) {
                    incomplete = true;
                    break;
                }
                result.Add((int[]) c.Clone());
                int i = k - 1;
                while (i >= 0 && c[i] == n - k + i) {
                    i--;
                }
                if (i < 0) {
                    break;
                }
                c[i]++;
                for (int j = i + 1; j < k; j++) {
                    c[j] = c[j - 1] + 1;
                }
            }
            return result.ToArray();
        }

        /// <summary>Calls action for each way of writing n as an ordered sum of k non-negative integers
        /// (the array passed is reused). If accept is given, only the compositions it accepts are passed on.</summary>
        public static void GetPartitions(int n, int k, Func<int[], bool> accept, Action<int[]> action) {
            if (k <= 0) {
                return;
            }
            int[] part = new int[k];
            GetPartitions(n, 0, part, accept, action);
        }

        private static void GetPartitions(int rest, int pos, int[] part, Func<int[], bool> accept,
            Action<int[]> action) {
            if (pos == part.Length - 1) {
                part[pos] = rest;
                if (accept == null || accept(part)) {
                    action(part);
                }
                return;
            }
            for (int i = 0; i <= rest; i++) {
                part[pos] = i;
                GetPartitions(rest - i, pos + 1, part, accept, action);
            }
        }

        /// <summary>Aligns the measured pattern with the theoretical one. Returns the shift s at which
        /// measured[j] best matches theor[j + s] (s may be negative). corr is the cosine between the measured
        /// pattern and the shifted theoretical one, the theoretical peaks outside the measured range counting as
        /// unmatched, so a shift into the small tail of the pattern or past its large peaks scores low.</summary>
        public static int Fit(IList<double> theor, IList<double> measured, out double corr) {
            int n = measured.Count;
            double tt = 0, mm = 0;
            foreach (double t in theor) {
                tt += t * t;
            }
            foreach (double m in measured) {
                mm += m * m;
            }
            int best = 0;
            corr = double.NaN;
            if (tt <= 0 || mm <= 0) {
                return best;
            }
            double norm = Math.Sqrt(tt * mm);
            double bestCos = double.NegativeInfinity;
            for (int s = -(n - 1); s < theor.Count; s++) {
                double dot = 0;
                for (int j = Math.Max(0, -s); j < n && j + s < theor.Count; j++) {
                    dot += measured[j] * theor[j + s];
                }
                double c = dot / norm;
                if (c > bestCos) {
                    bestCos = c;
                    best = s;
                }
            }
            corr = bestCos;
            return best;
        }

        public static int Fit(IList<double> theor, IList<float> measured, out double corr) {
            return Fit(theor, measured.ToDoubles(), out corr);
        }

        /// <summary>Covariance matrix of the columns of data (rows are observations), with n - 1 in the
        /// denominator.</summary>
        public static double[,] CalcCovariance(double[,] data) {
            int n = data.GetLength(0);
            int p = data.GetLength(1);
            double[] means = new double[p];
            for (int j = 0; j < p; j++) {
                for (int i = 0; i < n; i++) {
                    means[j] += data[i, j];
                }
                means[j] /= n;
            }
            double[,] cov = new double[p, p];
            for (int j = 0; j < p; j++) {
                for (int k = j; k < p; k++) {
                    double s = 0;
                    for (int i = 0; i < n; i++) {
                        s += (data[i, j] - means[j]) * (data[i, k] - means[k]);
                    }
                    cov[j, k] = cov[k, j] = s / (n - 1);
                }
            }
            return cov;
        }

        /// <summary>Gauss-Jordan elimination with full pivoting. a (n x n) is replaced by its inverse, b (n x m)
        /// by the solutions of a x = b.</summary>
        public static void Gaussj(double[,] a, int n, double[,] b, int m) {
            int[] indxc = new int[n];
            int[] indxr = new int[n];
            int[] ipiv = new int[n];
            int irow = 0, icol = 0;
            for (int i = 0; i < n; i++) {
                double big = 0.0;
                for (int j = 0; j < n; j++) {
                    if (ipiv[j] != 1) {
                        for (int k = 0; k < n; k++) {
                            if (ipiv[k] == 0) {
                                if (Math.Abs(a[j, k]) >= big) {
                                    big = Math.Abs(a[j, k]);
                                    irow = j;
                                    icol = k;
                                }
                            }
                        }
                    }
                }
                ipiv[icol]++;
                if (irow != icol) {
                    for (int l = 0; l < n; l++) {
                        Swap(a, irow, l, icol, l);
                    }
                    for (int l = 0; l < m; l++) {
                        Swap(b, irow, l, icol, l);
                    }
                }
                indxr[i] = irow;
                indxc[i] = icol;
                if (a[icol, icol] == 0.0) {
                    throw new Exception("Singular matrix.");
                }
                double pivinv = 1.0 / a[icol, icol];
                a[icol, icol] = 1.0;
                for (int l = 0; l < n; l++) {
                    a[icol, l] *= pivinv;
                }
                for (int l = 0; l < m; l++) {
                    b[icol, l] *= pivinv;
                }
                for (int ll = 0; ll < n; ll++) {
                    if (ll != icol) {
                        double dum = a[ll, icol];
                        a[ll, icol] = 0.0;
                        for (int l = 0; l < n; l++) {
                            a[ll, l] -= a[icol, l] * dum;
                        }
                        for (int l = 0; l < m; l++) {
                            b[ll, l] -= b[icol, l] * dum;
                        }
                    }
                }
            }
            for (int l = n - 1; l >= 0; l--) {
                if (indxr[l] != indxc[l]) {
                    for (int k = 0; k < n; k++) {
                        Swap(a, k, indxr[l], k, indxc[l]);
                    }
                }
            }
        }

        private static void Swap(double[,] a, int i1, int j1, int i2, int j2) {
            double t = a[i1, j1];
            a[i1, j1] = a[i2, j2];
            a[i2, j2] = t;
        }

        /// <summary>Tidies a covariance matrix from the fit in which all parameters were free: the matrix is made
        /// exactly symmetric by averaging it with its transpose.</summary>
        public static void Covsrt(double[,] covar) {
            int n = covar.GetLength(0);
            for (int i = 0; i < n; i++) {
                for (int j = i + 1; j < n; j++) {
                    double v = 0.5 * (covar[i, j] + covar[j, i]);
                    covar[i, j] = v;
                    covar[j, i] = v;
                }
            }
        }

        /// <summary>Linear least squares: a minimises sum_i (y_i - sum_k a_k f_k(x_i))^2, where funcs(x, f) fills
        /// the basis function values f for x.</summary>
        public static void LinFit2(IList<double> x, IList<double> y, double[] a, Action<double, double[]> funcs) {
            int ma = a.Length;
            double[,] alpha = new double[ma, ma];
            double[,] beta = new double[ma, 1];
            double[] f = new double[ma];
            for (int i = 0; i < x.Count; i++) {
                funcs(x[i], f);
                for (int j = 0; j < ma; j++) {
                    for (int k = 0; k < ma; k++) {
                        alpha[j, k] += f[j] * f[k];
                    }
                    beta[j, 0] += f[j] * y[i];
                }
            }
            Gaussj(alpha, ma, beta, 1);
            for (int j = 0; j < ma; j++) {
                a[j] = beta[j, 0];
            }
        }

        /// <summary>Levenberg-Marquardt fit of y = func(x, a) with weights 1/sig^2. a holds the start values and
        /// gets the result; lb and ub (may be null) bound the parameters. chisq is the final sum of squared
        /// weighted residuals. Stops when chisq changes by less than epsilon (relative).</summary>
        public static void FitNonlin(double[] x, double[] y, double[] sig, double[] a, double[] lb, double[] ub,
            out double chisq, Func<double, double[], double> func, double epsilon, int nthreads) {
            int ma = a.Length;
            Clamp(a, lb, ub);
            double lambda = 0.001;
            chisq = ChiSq(x, y, sig, a, func);
            double[] trial = new double[ma];
            for (int iter = 0; iter < 1000; iter++) {
                double[,] alpha = new double[ma, ma];
                double[] beta = new double[ma];
                double[] dyda = new double[ma];
                for (int i = 0; i < x.Length; i++) {
                    double yi = func(x[i], a);
                    for (int k = 0; k < ma; k++) {
                        double h = 1e-7 * Math.Max(Math.Abs(a[k]), 1e-3);
                        double ak = a[k];
                        a[k] = ak + h;
                        double yp = func(x[i], a);
                        a[k] = ak - h;
                        double ym = func(x[i], a);
                        a[k] = ak;
                        dyda[k] = (yp - ym) / (2 * h);
                    }
                    double w = 1.0 / (sig[i] * sig[i]);
                    double dy = y[i] - yi;
                    for (int j = 0; j < ma; j++) {
                        for (int k = 0; k <= j; k++) {
                            alpha[j, k] += w * dyda[j] * dyda[k];
                        }
                        beta[j] += w * dy * dyda[j];
                    }
                }
                for (int j = 1; j < ma; j++) {
                    for (int k = 0; k < j; k++) {
                        alpha[k, j] = alpha[j, k];
                    }
                }
                bool improved = false;
                double newChisq = chisq;
                while (lambda < 1e12) {
                    double[,] m = (double[,]) alpha.Clone();
                    double[,] da = new double[ma, 1];
                    for (int j = 0; j < ma; j++) {
                        m[j, j] = alpha[j, j] * (1 + lambda) + (alpha[j, j] == 0 ? lambda : 0);
                        da[j, 0] = beta[j];
                    }
                    try {
                        Gaussj(m, ma, da, 1);
                    } catch (Exception) {
                        lambda *= 10;
                        continue;
                    }
                    for (int j = 0; j < ma; j++) {
                        trial[j] = a[j] + da[j, 0];
                    }
                    Clamp(trial, lb, ub);
                    newChisq = ChiSq(x, y, sig, trial, func);
                    if (newChisq <= chisq) {
                        improved = true;
                        lambda = Math.Max(lambda * 0.1, 1e-15);
                        break;
                    }
                    lambda *= 10;
                }
                if (!improved) {
                    return;
                }
                double change = chisq - newChisq;
                Array.Copy(trial, a, ma);
                double old = chisq;
                chisq = newChisq;
                if (change <= epsilon * Math.Max(old, 1e-300)) {
                    return;
                }
            }
        }

        private static void Clamp(double[] a, double[] lb, double[] ub) {
            for (int i = 0; i < a.Length; i++) {
                if (lb != null && a[i] < lb[i]) {
                    a[i] = lb[i];
                }
                if (ub != null && a[i] > ub[i]) {
                    a[i] = ub[i];
                }
            }
        }

        private static double ChiSq(double[] x, double[] y, double[] sig, double[] a, Func<double, double[], double> func) {
            double s = 0;
            for (int i = 0; i < x.Length; i++) {
                double d = (y[i] - func(x[i], a)) / sig[i];
                s += d * d;
            }
            return s;
        }

        /// <summary>Splits the points, ordered by x, into nBins bins of equal size. Per bin: center is the median of
        /// y; lower and upper are the 15.87% and 84.13% quantiles (one standard deviation for normal data), or the
        /// center on the side that the test side excludes; xPos is the median of x.</summary>
        public static void MovingBoxPlot(IList<double> x, IList<double> y, int nBins, out double[] lower,
            out double[] center, out double[] upper, out double[] xPos, TestSide side) {
            int[] order = ArrayUtils.Order(x);
            int n = x.Count;
            lower = new double[nBins];
            center = new double[nBins];
            upper = new double[nBins];
            xPos = new double[nBins];
            for (int b = 0; b < nBins; b++) {
                int from = (int) ((long) b * n / nBins);
                int to = (int) ((long) (b + 1) * n / nBins);
                int[] inds = ArrayUtils.SubArray(order, from, to);
                double[] ys = ArrayUtils.SubArray(y, inds);
                double[] q = ArrayUtils.Quantiles(ys, new[] {0.158655, 0.5, 0.841345});
                center[b] = q[1];
                lower[b] = side == TestSide.Right ? q[1] : q[0];
                upper[b] = side == TestSide.Left ? q[1] : q[2];
                xPos[b] = ArrayUtils.Median(ArrayUtils.SubArray(x, inds));
            }
        }
    }
}
