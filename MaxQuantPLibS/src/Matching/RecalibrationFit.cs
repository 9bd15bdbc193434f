/*
 * Fits additive models of a deviation z against one to three variables and returns both the fitted
 * curves and each point's fitted contributions. The public entry points build one sparse design
 * row per point and hand the rows to Solve. Each knot-based curve adds its entries through AddHat,
 * and in the 3D case powers of standardized intensity are added as well. The parameter vector from
 * Solve is sliced back into knot values for LinearInterpolator objects and into polynomial
 * coefficients. The 2D and 3D calls share SmoothCurves, and the 2D call simply switches the
 * intensity term off.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace MaxQuantPLibS.Matching
{
    /// <summary>
    /// Additive smooth fits of mass deviations for recalibration. Each smooth term is a piecewise
    /// linear curve with its values at the knots as parameters; the second term has its value at
    /// the first knot fixed to zero (so that the sum stays identifiable) and the intensity term
    /// of the 3D fit is a polynomial without constant. The least-squares fit, with a weak penalty
    /// on second differences of the knot values that bridges knots without data, is solved by
    /// conjugate gradients starting from the given parameters, for at most maxCount iterations.
    /// </summary>
    public static class RecalibrationFit
    {
        /// <summary>
        /// Penalty weight per data row; Solve multiplies it by the row count, so the penalty keeps
        /// the same strength relative to the data term as the data grow.
        /// </summary>
        private const double smoothness = 1e-6;

        /// <summary>
        /// Fits a single curve on the knots xv, which must be ascending, and fills s1 with each
        /// point's fitted value. With no knots s1 stays all zero and f1 is empty.
        /// </summary>
        public static void SmoothCurves1D(double[] x, double[] z, out double[] s1, out LinearInterpolator f1,
            double[] xv, double[] initParams, int maxCount)
        {
            int n = x.Length;
            int nx = xv.Length;
            s1 = new double[n];
            if (nx == 0)
            {
                f1 = new LinearInterpolator(0);
                return;
            }
            Row[] rows = new Row[n];
            for (int i = 0; i < n; i++)
            {
                rows[i] = new Row();
                // Each row gets one or two weights, depending on whether x lies on a knot, beyond
                // the ends, or between two knots.
                AddHat(rows[i], xv, x[i], 0, 0);
            }
            // The one curve owns parameters 0 to nx-1 and none of them is fixed, so its penalty
            // starts at offset 0.
            double[] p = Solve(rows, z, Init(initParams, nx), new[] {new[] {0, nx}}, maxCount);
            f1 = new LinearInterpolator(xv, p);
            for (int i = 0; i < n; i++)
            {
                s1[i] = f1.Get(x[i]);
            }
        }

        public static void SmoothCurves2D(double[] x, double[] y, double[] z, out double[] s1, out double[] s2,
            out LinearInterpolator f1, out LinearInterpolator f2, double[] xv, double[] yv, double[] initParams,
            int maxCount)
        {
            // There are no intensities and degree is 0, so only the two curves are fitted and the
            // third set of outputs is discarded.
            SmoothCurves(x, y, null, z, out s1, out s2, out _, out f1, out f2, out _, xv, yv, initParams, 0, maxCount);
        }

        public static void SmoothCurves3D(double[] x, double[] y, double[] w, double[] z, out double[] s1,
            out double[] s2, out double[] s3, out LinearInterpolator f1, out LinearInterpolator f2,
            out LinearInterpolator f3, double[] xv, double[] yv, double[] initParams, int degree, int maxCount)
        {
            SmoothCurves(x, y, w, z, out s1, out s2, out s3, out f1, out f2, out f3, xv, yv, initParams, degree,
                maxCount);
        }

        /// <summary>
        /// Parameter layout: nx values for the x curve, then ny-1 for y knots 1 onwards, then
        /// degree polynomial coefficients. For example, nx 5, ny 4 and degree 2 give np = 10, with
        /// x at 0-4, y at 5-7 and the coefficients at 8-9.
        /// </summary>
        private static void SmoothCurves(double[] x, double[] y, double[] w, double[] z, out double[] s1,
            out double[] s2, out double[] s3, out LinearInterpolator f1, out LinearInterpolator f2,
            out LinearInterpolator f3, double[] xv, double[] yv, double[] initParams, int degree, int maxCount)
        {
            int n = x.Length;
            int nx = xv.Length;
            int ny = yv.Length;
            s1 = new double[n];
            s2 = new double[n];
            s3 = new double[n];
            // f3 and s3 stay empty and zero unless degree is positive.
            f3 = new LinearInterpolator(0);
            // Without knots on either axis no fit is made, and every fitted value stays zero.
            if (nx == 0 || ny == 0)
            {
                f1 = new LinearInterpolator(0);
                f2 = new LinearInterpolator(0);
                return;
            }
            int np = nx + ny - 1 + degree;
            // The intensity term is a polynomial of the standardized intensity.
            double wMean = 0;
            double wSd = 1;
            if (degree > 0)
            {
                wMean = ArrayUtils.Mean(w);
                wSd = Math.Sqrt(ArrayUtils.Variance(w));
                // Catches a zero or NaN spread, e.g. when all intensities are equal, so
                // standardizing never divides by zero.
                if (!(wSd > 0))
                {
                    wSd = 1;
                }
            }
            Row[] rows = new Row[n];
            for (int i = 0; i < n; i++)
            {
                Row r = new Row();
                AddHat(r, xv, x[i], 0, 0);
                // The first knot of the second curve is fixed to zero and has no parameter.
                AddHat(r, yv, y[i], nx - 1, 1);
                if (degree > 0)
                {
                    // The poly function below repeats this standardization, so the fitted
                    // coefficients apply to raw intensities through it.
                    double u = (w[i] - wMean) / wSd;
                    double pw = 1;
                    for (int k = 0; k < degree; k++)
                    {
                        pw *= u;
                        // Powers start at u^1 and leave the constant to the curves, so coefficient
                        // k multiplies u^(k+1).
                        r.Add(nx + ny - 1 + k, pw);
                    }
                }
                rows[i] = r;
            }
            // The y curve's penalty uses offset nx-1 so that knot k again sits at nx-1+k, and
            // Solve treats its knot 0 as the fixed zero.
            double[] p = Solve(rows, z, Init(initParams, np), new[] {new[] {0, nx}, new[] {nx - 1, ny}}, maxCount);
            double[] a = new double[nx];
            Array.Copy(p, a, nx);
            double[] b = new double[ny];
            // b[0] stays zero as the fixed first knot, while b[1..ny-1] take p[nx..nx+ny-2].
            Array.Copy(p, nx, b, 1, ny - 1);
            f1 = new LinearInterpolator(xv, a);
            f2 = new LinearInterpolator(yv, b);
            for (int i = 0; i < n; i++)
            {
                s1[i] = f1.Get(x[i]);
                s2[i] = f2.Get(y[i]);
            }
            if (degree > 0)
            {
                double[] c = new double[degree];
                Array.Copy(p, nx + ny - 1, c, 0, degree);
                // Evaluates the fitted intensity term with the same standardization and powers
                // used in the rows.
                Func<double, double> poly = v =>
                {
                    double u = (v - wMean) / wSd;
                    double sum = 0;
                    double pw = 1;
                    for (int k = 0; k < degree; k++)
                    {
                        pw *= u;
                        sum += c[k] * pw;
                    }
                    return sum;
                };
                for (int i = 0; i < n; i++)
                {
                    s3[i] = poly(w[i]);
                }
                // The observed intensity range sets where the tabulated curve f3 is defined.
                double min = double.MaxValue;
                double max = double.MinValue;
                foreach (double v in w)
                {
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
                const int gridCount = 200;
                double[] gx = new double[gridCount];
                double[] gy = new double[gridCount];
                for (int k = 0; k < gridCount; k++)
                {
                    // Points are spaced evenly from min to max inclusive, e.g. min 10 and max 20
                    // give steps of 10/199; if all intensities are equal, every grid point has the
                    // same value.
                    gx[k] = min + (max - min) * k / (gridCount - 1);
                    gy[k] = poly(gx[k]);
                }
                f3 = new LinearInterpolator(gx, gy);
                f3.FlattenEnds();
            }
        }

        /// <summary>
        /// The non-zero entries of one row of the design matrix.
        /// </summary>
        private class Row
        {
            /// <summary>
            /// These are parallel lists of parameter index and weight, and a row holds at most two
            /// entries per curve plus one per polynomial power.
            /// </summary>
            public readonly List<int> inds = new List<int>(6);
            public readonly List<double> vals = new List<double>(6);

            public void Add(int ind, double val)
            {
                inds.Add(ind);
                vals.Add(val);
            }
        }

        /// <summary>
        /// Adds the piecewise linear (hat) basis of the knots at value v; knot k gets parameter
        /// offset + k, knots below firstKnot have none. Values outside the knots take the end
        /// knot's value.
        /// </summary>
        private static void AddHat(Row row, double[] knots, double v, int offset, int firstKnot)
        {
            int n = knots.Length;
            // A single knot, or a value at or below the first knot, puts full weight on knot 0, so
            // the curve stays flat beyond its lower end.
            if (n == 1 || v <= knots[0])
            {
                AddKnot(row, 0, 1, offset, firstKnot);
                return;
            }
            if (v >= knots[n - 1])
            {
                AddKnot(row, n - 1, 1, offset, firstKnot);
                return;
            }
            // Knots must be ascending for BinarySearch, and an exact hit gives full weight to that
            // knot.
            int k = Array.BinarySearch(knots, v);
            if (k >= 0)
            {
                AddKnot(row, k, 1, offset, firstKnot);
                return;
            }
            // ~k is the first knot above v, so k becomes the knot below it; e.g. knots {0, 10, 20}
            // and v 12.5 give ~2, then k 1 and t 0.25, for weights 0.75 and 0.25.
            k = ~k - 1;
            double t = (v - knots[k]) / (knots[k + 1] - knots[k]);
            AddKnot(row, k, 1 - t, offset, firstKnot);
            AddKnot(row, k + 1, t, offset, firstKnot);
        }

        private static void AddKnot(Row row, int k, double val, int offset, int firstKnot)
        {
            // Knots below firstKnot have no parameter, so their weight is dropped, which is the
            // same as a fixed value of zero.
            if (k >= firstKnot)
            {
                row.Add(offset + k, val);
            }
        }

        /// <summary>
        /// Copies as many initial values as fit. A null or short initParams leaves the rest at
        /// zero, longer input is cut, and Solve changes only this new array, never the caller's.
        /// </summary>
        private static double[] Init(double[] initParams, int np)
        {
            double[] p = new double[np];
            if (initParams != null)
            {
                Array.Copy(initParams, p, Math.Min(np, initParams.Length));
            }
            return p;
        }

        /// <summary>
        /// Minimizes |Ap - z|^2 + lambda |Dp|^2 by conjugate gradients on the normal equations.
        /// curves holds per smooth curve {offset, knot count} for the second-difference penalty
        /// (knot indices below 1 of a curve with offset nx-1 are the fixed zero).
        /// </summary>
        private static double[] Solve(Row[] rows, double[] z, double[] p, int[][] curves, int maxCount)
        {
            int np = p.Length;
            // For example, 5000 rows give a lambda of 0.005.
            double lambda = smoothness * Math.Max(1, rows.Length);
            // Computes (A'A + lambda D'D) v without building a matrix. Each row's dot product with
            // v is scattered back by the same weights, and then each curve's second differences
            // add their penalty gradient.
            Func<double[], double[]> apply = v =>
            {
                double[] result = new double[np];
                foreach (Row r in rows)
                {
                    double s = 0;
                    for (int j = 0; j < r.inds.Count; j++)
                    {
                        s += r.vals[j] * v[r.inds[j]];
                    }
                    for (int j = 0; j < r.inds.Count; j++)
                    {
                        result[r.inds[j]] += r.vals[j] * s;
                    }
                }
                for (int c = 0; c < curves.Length; c++)
                {
                    int offset = curves[c][0];
                    int count = curves[c][1];
                    // Every curve after the first is one whose first knot is fixed at zero.
                    bool fixedFirst = c > 0;
                    // Curves with fewer than three knots have no second difference and get no
                    // penalty.
                    for (int k = 1; k < count - 1; k++)
                    {
                        double v0 = fixedFirst && k - 1 == 0 ? 0 : v[offset + k - 1];
                        double d = v0 - 2 * v[offset + k] + v[offset + k + 1];
                        // The fixed knot's index offset+0 belongs to the previous curve's last
                        // parameter, so nothing is added there.
                        if (!(fixedFirst && k - 1 == 0))
                        {
                            result[offset + k - 1] += lambda * d;
                        }
                        result[offset + k] -= 2 * lambda * d;
                        result[offset + k + 1] += lambda * d;
                    }
                }
                return result;
            };
            // rhs = A'z, the right side of the normal equations.
            double[] rhs = new double[np];
            for (int i = 0; i < rows.Length; i++)
            {
                Row r = rows[i];
                for (int j = 0; j < r.inds.Count; j++)
                {
                    rhs[r.inds[j]] += r.vals[j] * z[i];
                }
            }
            // The residual is taken at the given starting p, so good initial parameters need fewer
            // iterations.
            double[] ap = apply(p);
            double[] res = new double[np];
            for (int k = 0; k < np; k++)
            {
                res[k] = rhs[k] - ap[k];
            }
            double[] dir = (double[]) res.Clone();
            double rr = Dot(res, res);
            // This is a relative stop: the squared residual must fall below 1e-20 times |rhs|^2,
            // or below 1e-20 when rhs is tiny.
            double tol = 1e-20 * Math.Max(1, Dot(rhs, rhs));
            for (int iter = 0; iter < maxCount && rr > tol; iter++)
            {
                double[] ad = apply(dir);
                double dad = Dot(dir, ad);
                // A non-positive or NaN curvature, e.g. from a zero direction, ends the iteration
                // with the current p.
                if (!(dad > 0))
                {
                    break;
                }
                // Step length along dir; p is updated in place, and p is the array created by
                // Init.
                double alpha = rr / dad;
                for (int k = 0; k < np; k++)
                {
                    p[k] += alpha * dir[k];
                    res[k] -= alpha * ad[k];
                }
                double rrNew = Dot(res, res);
                // beta makes the new direction conjugate to the earlier ones.
                double beta = rrNew / rr;
                rr = rrNew;
                for (int k = 0; k < np; k++)
                {
                    dir[k] = res[k] + beta * dir[k];
                }
            }
            return p;
        }

        /// <summary>
        /// Sums over the length of a; every caller passes vectors of the same length np.
        /// </summary>
        private static double Dot(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++)
            {
                s += a[i] * b[i];
            }
            return s;
        }
    }
}
