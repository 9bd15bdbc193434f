/*
 * Sorts the points by x at construction and keeps them as parallel arrays x and y. CalcSpline
 * solves a tridiagonal system for the second derivatives y2, and Interpolate and Write run it
 * themselves while y2 is still null. Interpolate finds the interval around the query and evaluates
 * the cubic from its two end values and second derivatives. Write stores x, y, y2 and the
 * constant, and the BinaryReader constructor reads them back in that order, so a restored spline
 * interpolates from the stored y2 without recomputing it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Num {
    /// <summary>Interpolating cubic spline through (x[i], y[i]), x ascending. The end conditions are the first
    /// derivatives yp1 and ypn; the two-argument constructor gives a natural spline (second derivative zero at
    /// the ends). Call CalcSpline before Interpolate. Outside the range of x the end values are kept. Without
    /// points it is constant.</summary>
    public class CubicSpline {
        public readonly double[] x;
        public readonly double[] y;
        private readonly double yp1;
        private readonly double ypn;
        /// <summary>
        /// Set only by the two-argument constructor; CalcSpline then uses zero second derivatives
        /// at both ends and ignores yp1 and ypn.
        /// </summary>
        private readonly bool natural;
        private readonly double constant;
        /// <summary>
        /// Second derivatives at the nodes; null until CalcSpline runs or a reader fills it.
        /// </summary>
        private double[] y2;

        public CubicSpline(double constant) {
            x = new double[0];
            y = new double[0];
            this.constant = constant;
        }

        /// <summary>
        /// The slopes 0, 0 passed on are never used, because natural is set right after the chained
        /// constructor has run.
        /// </summary>
        public CubicSpline(IList<double> x, IList<double> y) : this(x, y, 0, 0) {
            natural = true;
        }

        public CubicSpline(IList<double> x, IList<double> y, double yp1, double ypn) {
            // Both arrays are permuted by the same index order so each y stays with its x, e.g. x
            // = {3, 1, 2} becomes {1, 2, 3}.
            int[] o = ArrayUtils.Order(x);
            this.x = ArrayUtils.SubArray(x, o);
            this.y = ArrayUtils.SubArray(y, o);
            this.yp1 = yp1;
            this.ypn = ypn;
        }

        public CubicSpline(BinaryReader reader) {
            int n = reader.ReadInt32();
            x = new double[n];
            y = new double[n];
            y2 = new double[n];
            for (int i = 0; i < n; i++) {
                x[i] = reader.ReadDouble();
                y[i] = reader.ReadDouble();
                y2[i] = reader.ReadDouble();
            }
            constant = reader.ReadDouble();
        }

        public int Length => x.Length;

        public void Write(BinaryWriter writer) {
            if (y2 == null) {
                CalcSpline();
            }
            writer.Write(x.Length);
            for (int i = 0; i < x.Length; i++) {
                writer.Write(x[i]);
                writer.Write(y[i]);
                writer.Write(y2[i]);
            }
            writer.Write(constant);
        }

        /// <summary>Computes the second derivatives at the nodes (tridiagonal system).</summary>
        public void CalcSpline() {
            int n = x.Length;
            y2 = new double[n];
            // With fewer than 3 points y2 stays all zero, so two points interpolate linearly.
            if (n < 3) {
                return;
            }
            double[] u = new double[n - 1];
            if (natural) {
                // Forward sweep: y2 temporarily holds the elimination factors and u the reduced
                // right-hand side.
                y2[0] = u[0] = 0.0;
            } else {
                y2[0] = -0.5;
                u[0] = 3.0 / (x[1] - x[0]) * ((y[1] - y[0]) / (x[1] - x[0]) - yp1);
            }
            for (int i = 1; i < n - 1; i++) {
                // sig is the relative position of x[i] between its neighbours, e.g. x = 0, 1, 3
                // gives 1/3.
                double sig = (x[i] - x[i - 1]) / (x[i + 1] - x[i - 1]);
                double p = sig * y2[i - 1] + 2.0;
                y2[i] = (sig - 1.0) / p;
                u[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]) - (y[i] - y[i - 1]) / (x[i] - x[i - 1]);
                u[i] = (6.0 * u[i] / (x[i + 1] - x[i - 1]) - sig * u[i - 1]) / p;
            }
            double qn, un;
            if (natural) {
                qn = un = 0.0;
            } else {
                qn = 0.5;
                un = 3.0 / (x[n - 1] - x[n - 2]) * (ypn - (y[n - 1] - y[n - 2]) / (x[n - 1] - x[n - 2]));
            }
            // The natural case gives qn = un = 0 and so y2[n - 1] = 0.
            y2[n - 1] = (un - qn * u[n - 2]) / (qn * y2[n - 2] + 1.0);
            // Back substitution turns the stored factors into the actual second derivatives.
            for (int k = n - 2; k >= 0; k--) {
                y2[k] = y2[k] * y2[k + 1] + u[k];
            }
        }

        public double Interpolate(double xval) {
            int n = x.Length;
            if (n == 0) {
                return constant;
            }
            if (n == 1) {
                return y[0];
            }
            // Queries outside the range return the end values instead of extrapolating.
            if (xval <= x[0]) {
                return y[0];
            }
            if (xval >= x[n - 1]) {
                return y[n - 1];
            }
            if (y2 == null) {
                CalcSpline();
            }
            // Capped at n - 2 so that khi = klo + 1 stays a valid index.
            int klo = Math.Min(ArrayUtils.FloorIndex(x, xval), n - 2);
            int khi = klo + 1;
            double h = x[khi] - x[klo];
            // Duplicate x values give h = 0; averaging the two y values avoids a division by zero.
            if (h == 0) {
                return 0.5 * (y[klo] + y[khi]);
            }
            // The weights a and b sum to 1, e.g. nodes 0 and 2 with xval 0.5 give a = 0.75 and b =
            // 0.25; the cubic terms vanish at the nodes.
            double a = (x[khi] - xval) / h;
            double b = (xval - x[klo]) / h;
            return a * y[klo] + b * y[khi] + ((a * a * a - a) * y2[klo] + (b * b * b - b) * y2[khi]) * (h * h) / 6.0;
        }
    }
}
