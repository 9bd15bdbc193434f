using System;
using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Num {
    /// <summary>Piecewise linear function through the points (x[i], y[i]), x ascending. Outside the range of x
    /// it continues the first and last segments, unless FlattenEnds was called, after which it stays at the
    /// end values. Without points it is constant.</summary>
    public class LinearInterpolator : IDisposable {
        private double[] x;
        private double[] y;
        private double constant;
        private bool flatEnds;
        // Position of each (sorted) point in the lists the interpolator was built from.
        private int[] order;

        public LinearInterpolator(double constant) {
            x = new double[0];
            y = new double[0];
            this.constant = constant;
        }

        public LinearInterpolator(IList<double> x, IList<double> y) {
            int[] o = ArrayUtils.Order(x);
            this.x = ArrayUtils.SubArray(x, o);
            this.y = ArrayUtils.SubArray(y, o);
            order = o;
        }

        public LinearInterpolator(BinaryReader reader) {
            int n = reader.ReadInt32();
            x = new double[n];
            y = new double[n];
            for (int i = 0; i < n; i++) {
                x[i] = reader.ReadDouble();
                y[i] = reader.ReadDouble();
            }
            constant = reader.ReadDouble();
            flatEnds = reader.ReadBoolean();
        }

        public int Length => x.Length;

        public void Write(BinaryWriter writer) {
            writer.Write(x.Length);
            for (int i = 0; i < x.Length; i++) {
                writer.Write(x[i]);
                writer.Write(y[i]);
            }
            writer.Write(constant);
            writer.Write(flatEnds);
        }

        public void FlattenEnds() {
            flatEnds = true;
        }

        /// <summary>The negated function.</summary>
        public LinearInterpolator Minus() {
            LinearInterpolator result = new LinearInterpolator(-constant) {
                x = (double[]) x.Clone(),
                y = new double[y.Length],
                flatEnds = flatEnds,
                order = order
            };
            for (int i = 0; i < y.Length; i++) {
                result.y[i] = -y[i];
            }
            return result;
        }

        public double Get(double xval) {
            int n = x.Length;
            if (n == 0) {
                return constant;
            }
            if (n == 1) {
                return y[0];
            }
            if (xval <= x[0]) {
                return flatEnds ? y[0] : Line(0, xval);
            }
            if (xval >= x[n - 1]) {
                return flatEnds ? y[n - 1] : Line(n - 2, xval);
            }
            int i = ArrayUtils.FloorIndex(x, xval);
            if (i >= n - 1) {
                i = n - 2;
            }
            return Line(i, xval);
        }

        /// <summary>
        /// The value at xval, and its derivative with respect to each y value (indexed like the
        /// points the interpolator was built from): the weights of the two points interpolated
        /// between (or extrapolated from).
        /// </summary>
        public double Get(double xval, out double[] weights) {
            int n = x.Length;
            weights = new double[n];
            if (n == 0) {
                return constant;
            }
            if (n == 1) {
                weights[Orig(0)] = 1;
                return y[0];
            }
            int i;
            if (xval <= x[0]) {
                if (flatEnds) {
                    weights[Orig(0)] = 1;
                    return y[0];
                }
                i = 0;
            } else if (xval >= x[n - 1]) {
                if (flatEnds) {
                    weights[Orig(n - 1)] = 1;
                    return y[n - 1];
                }
                i = n - 2;
            } else {
                i = Math.Min(ArrayUtils.FloorIndex(x, xval), n - 2);
            }
            double dx = x[i + 1] - x[i];
            double t = dx == 0 ? 0.5 : (xval - x[i]) / dx;
            weights[Orig(i)] += 1 - t;
            weights[Orig(i + 1)] += t;
            return (1 - t) * y[i] + t * y[i + 1];
        }

        private int Orig(int k) => order == null ? k : order[k];

        private double Line(int i, double xval) {
            double dx = x[i + 1] - x[i];
            if (dx == 0) {
                return 0.5 * (y[i] + y[i + 1]);
            }
            return y[i] + (xval - x[i]) * (y[i + 1] - y[i]) / dx;
        }

        public void Dispose() {
            x = null;
            y = null;
        }
    }
}
