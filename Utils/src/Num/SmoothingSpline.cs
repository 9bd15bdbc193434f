/*
 * Fits a cubic smoothing spline to weighted points and returns the weighted residual sum of
 * squares of the fit. Smooth calls Setupq once, which stores interval lengths, banded matrix
 * products and second divided differences in the shared work matrix v and in a[3]. Chol1D is then
 * called for one or more values of p. Each call rebuilds and factors a banded system in v and
 * leaves its solution in a[2] and a[0]. An iteration on p runs until the residual is within one
 * percent of s. After that, a[0..3] are overwritten with per-knot coefficients.
 */
using System;

namespace Utils.Num {
    public static class SmoothingSpline {
        /// <summary>
        /// v needs npoint rows and seven columns, and a needs four arrays of npoint entries. At
        /// least three points are needed because Setupq writes v[n - 2, 6]. On return, a[0..3][i]
        /// are the value and the first, second and third derivatives at knot i. The a[1] formula
        /// below is the Taylor form value + a1·d + a2·d²/2 + a3·d³/6 solved for a1.
        /// </summary>
        public static double Smooth(double[] x, double[] y, double[] dy, int npoint, double s,
                double[, ] v, double[][] a) {
            Setupq(x, dy, y, npoint, v, a[3]);
            double p;
            double t;
            double dt;
            double f;
            // A nonpositive s gives p = 1 and dt = 0, so every a[0][i] stays y[i] and the result
            // is 0.
            if (s <= 0.0) {
                p = 1.0;
                dt = 0.0;
                Chol1D(p, v, a[3], npoint, 1, a[2], a[0]);
                f = 0.0;
            } else {
                // When p = 0, a[2] is later scaled by 6p = 0, so every piece is linear. Its
                // residual is 6·dy²·qu, so the sum of (residual/dy)² is 36·Σ(qu·dy)².
                p = 0.0;
                dt = 6.0;
                Chol1D(p, v, a[3], npoint, 1, a[2], a[0]);
                f = 0.0;
                for (int i = 0; i < npoint; i++) {
                    double temp = a[0][i] * dy[i];
                    f += temp * temp;
                }
                f = 36.0 * f;
                // p is raised only when that linear fit misses by more than s; otherwise it is
                // kept with dt = 6.
                if (f > s) {
                    double r = 0.0;
                    for (int i = 1; i < npoint; i++) {
                        r += v[i - 1, 3] * (a[2][i - 1] * (a[2][i - 1] + a[2][i])
                            + a[2][i] * a[2][i]);
                    }
                    double sqr_s_inv = 1.0 / Math.Sqrt(s);
                    double sqr_f_inv = 1.0 / Math.Sqrt(f);
                    // r, built from the p = 0 solution, gives a Newton-type first step for t that
                    // aims 1/√f at 1/√s. Here p = t/(1 + t).
                    t = -(sqr_f_inv - sqr_s_inv) * f / (6.0 * r * sqr_f_inv);
                    double temp = 0.0;
                    double sqr_f_inv_prev = sqr_f_inv;
                    // This is a secant iteration on 1/√f(t) − 1/√s. temp and sqr_f_inv_prev hold
                    // the previous t and 1/√f, starting from t = 0. The loop ends only when f is
                    // within 1% of s; for s = 100, any f from 99 to 101 is accepted.
                    while (true) {
                        Chol1D(t / (1.0 + t), v, a[3], npoint, 1, a[2], a[0]);
                        f = 0.0;
                        for (int i = 0; i < npoint; i++) {
                            f += a[0][i] * dy[i] * (a[0][i] * dy[i]);
                        }
                        // 36/(1 + t)² equals 36·(1 − p)², which matches dt = 6(1 − p).
                        f = f * 36.0 / (1.0 + t) / (1.0 + t);
                        if (Math.Abs(f - s) <= 0.01 * s) {
                            break;
                        }
                        sqr_f_inv = 1.0 / Math.Sqrt(f);
                        double temp2 = (t - temp) / (sqr_f_inv - sqr_f_inv_prev) *
                            (sqr_f_inv - sqr_s_inv);
                        temp = t;
                        t = t - temp2;
                        sqr_f_inv_prev = sqr_f_inv;
                    }
                    // For example, t = 1 gives p = 0.5 and dt = 3.
                    p = t / (1.0 + t);
                    dt = 6.0 / (1.0 + t);
                }
            }
            double qw = f; // goodness of fit
            for (int i = 0; i < npoint; i++) {
                a[0][i] = y[i] - dt * dy[i] * dy[i] * a[0][i]; // smoothed value at knot i
            }
            double u = 6.0 * p;
            for (int i = 0; i < npoint; i++) {
                a[2][i] = a[2][i] * u;
            }
            int q = npoint - 1;
            // a[3][i] is the constant third derivative on interval i, and a[1][i] is the slope at
            // its left end. Index npoint − 1 is not written.
            for (int i = 0; i < q; i++) {
                a[3][i] = (a[2][i + 1] - a[2][i]) / v[i, 3];
                a[1][i] = (a[0][i + 1] - a[0][i]) / v[i, 3] - (a[2][i] + a[3][i] / 3.0 * v[i, 3]) /
                          2.0 * v[i, 3];
            }
            return qw;
        }
        /// <summary>
        /// Sets v[i,3] to the interval lengths. v[i,0..2] get the three dx-scaled second-difference
        /// entries of column i. v[i,4..6] get that column's dot products at lags 0, 1 and 2. qty[i]
        /// gets the second divided differences for i from 1 to npoint − 2. For example, x = 0, 1, 3
        /// and y = 0, 1, 5 give qty[1] = 4/2 − 1/1 = 1.
        /// </summary>
        private static void Setupq(double[] x, double[] dx, double[] y, int npoint,
                double[, ] v, double[] qty) {
            int n = npoint - 1;
            v[0, 3] = x[1] - x[0];
            for (int i = 1; i < n; i++) {
                v[i, 3] = x[i + 1] - x[i];
                v[i, 0] = dx[i - 1] / v[i - 1, 3];
                v[i, 1] = -dx[i] / v[i, 3] - dx[i] / v[i - 1, 3];
                v[i, 2] = dx[i + 1] / v[i, 3];
            }
            v[npoint - 1, 0] = 0.0;
            for (int i = 1; i < n; i++) {
                v[i, 4] = v[i, 0] * v[i, 0] + v[i, 1] * v[i, 1] + v[i, 2] * v[i, 2];
            }
            if (n >= 3) {
                for (int i = 2; i < n; i++) {
                    v[i - 1, 5] = v[i - 1, 1] * v[i, 0] + v[i - 1, 2] * v[i, 1];
                }
            }
            // Zeroed entries mark where the band runs past the last interior column.
            v[n - 1, 5] = 0.0;
            if (n >= 4) {
                for (int i = 3; i < n; i++) {
                    v[i - 2, 6] = v[i - 2, 2] * v[i, 0];
                }
            }
            v[n - 2, 6] = 0.0;
            v[n - 1, 6] = 0.0;
            double p = (y[1] - y[0]) / v[0, 3];
            for (int i = 1; i < n; i++) {
                double temp = (y[i + 1] - y[i]) / v[i, 3];
                qty[i] = temp - p;
                p = temp;
            }
        }
        /// <summary>
        /// Builds 6(1 − p) times the lag products plus p times a tridiagonal matrix with 2(h[i−1] +
        /// h[i]) on the diagonal. It factors this in place, with the multipliers stored over the
        /// superdiagonals. It then solves for u with both end entries zero and writes the slope
        /// differences of u into qu.
        /// </summary>
        private static void Chol1D(double p, double[, ] v, double[] qty, int npoint, int ncol,
                double[] u, double[] qu) {
            int n = npoint - 1;
            // Only columns 0–2 of v are overwritten, so the columns 3–6 filled by Setupq survive,
            // and repeated calls with new p stay valid.
            double temp2 = 6.0 * (1.0 - p);
            double temp3 = 2.0 * p;
            for (int i = 1; i < n; i++) {
                v[i, 0] = temp2 * v[i, 4] + temp3 * (v[i - 1, 3] + v[i, 3]);
                v[i, 1] = temp2 * v[i, 5] + p * v[i, 3];
                v[i, 2] = temp2 * v[i, 6];
            }
            int nm2 = npoint - 2;
            // With three points there is a single equation, which is solved directly.
            if (nm2 < 2) {
                u[0] = 0.0;
                u[1] = qty[1] / v[1, 0];
                u[2] = 0.0;
            } else {
                for (int l = 1; l < nm2; l++) {
                    double ratio = v[l, 1] / v[l, 0];
                    v[l + 1, 0] = v[l + 1, 0] - ratio * v[l, 1];
                    v[l + 1, 1] = v[l + 1, 1] - ratio * v[l, 2];
                    v[l, 1] = ratio;
                    ratio = v[l, 2] / v[l, 0];
                    v[l + 2, 0] = v[l + 2, 0] - ratio * v[l, 2];
                    v[l, 2] = ratio;
                }
                u[0] = 0.0;
                v[0, 2] = 0.0;
                u[1] = qty[1];
                // Forward substitution uses the stored multipliers. The back substitution below
                // divides by the pivots.
                for (int l = 1; l < nm2; l++) {
                    u[l + 1] = qty[l + 1] - v[l, 1] * u[l] - v[l - 1, 2] * u[l - 1];
                }
                u[n] = 0.0;
                u[n - 1] = u[n - 1] / v[n - 1, 0];
                for (int l = nm2 - 1; l >= 1; l--) {
                    u[l] = u[l] / v[l, 0] - u[l + 1] * v[l, 1] - u[l + 2] * v[l, 2];
                }
            }
            // For example, u = 0, 2, 0 with h = 1, 2 gives slopes 2 and −1, and after the final
            // sign flip qu = 2, −3, 1. fom carries the previous slope.
            double fom = 0.0;
            for (int l = 1; l < npoint; l++) {
                qu[l] = (u[l] - u[l - 1]) / v[l - 1, 3];
                qu[l - 1] = qu[l] - fom;
                fom = qu[l];
            }
            qu[n] = -qu[n];
        }
    }
}
