/*
 * Trains and evaluates epsilon-SVR models. SvmTrain starts the dual with all alphas at zero and
 * keeps choosing the pair with the largest gap gMax - gMin. It moves those two alphas inside the
 * box [0, c] and refreshes the whole gradient from two kernel rows held in a bounded cache.
 * Afterwards CalcRho derives the offset from the final gradient. Each point whose alpha and alpha*
 * differ becomes a support vector with coefficient alpha - alpha*, which SvmPredict sums.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num.Vector;

namespace NumPluginSvm.Svm {
    /// <summary>
    /// Epsilon support vector regression solved by sequential minimal optimization on the dual:
    /// 2n variables (alpha for the upper, alpha* for the lower tube side), each pair of the most
    /// violating variables is optimized analytically until the violation falls below eps.
    /// </summary>
    public static class SvmMain {
        public static SvmModel SvmTrain(SvmProblem prob, SvmParameter param) {
            int n = prob.Count;
            // Variables 0 to n-1 are alpha with sign +1, and n to 2n-1 are alpha* with sign -1 for
            // the same points; t % n maps any variable to its point.
            int l = 2 * n;
            double c = param.c;
            double[] alpha = new double[l];
            double[] grad = new double[l];
            sbyte[] sign = new sbyte[l];
            for (int i = 0; i < n; i++) {
                sign[i] = 1;
                sign[i + n] = -1;
                // With all alphas at zero the gradient is the linear term alone: p - y for alpha
                // and p + y for alpha*. For example, p 0.1 and y 2 give -1.9 and 2.1.
                grad[i] = param.p - prob.Y[i];
                grad[i + n] = param.p + prob.Y[i];
            }
            KernelCache cache = new KernelCache(prob.X, param);
            double[] diag = new double[n];
            for (int i = 0; i < n; i++) {
                diag[i] = param.kernelFunction.Evaluate(prob.X[i], prob.X[i]);
            }
            for (int iter = 0; iter < param.maxIterations; iter++) {
                // Working set: i maximizes -y*G over the variables that can move up, j minimizes
                // it over those that can move down.
                int i = -1, j = -1;
                double gMax = double.NegativeInfinity, gMin = double.PositiveInfinity;
                for (int t = 0; t < l; t++) {
                    double v = -sign[t] * grad[t];
                    // up and down refer to the signed value sign·alpha: for sign -1, increasing it
                    // means decreasing alpha, so the bounds swap.
                    bool up = sign[t] > 0 ? alpha[t] < c : alpha[t] > 0;
                    bool down = sign[t] > 0 ? alpha[t] > 0 : alpha[t] < c;
                    if (up && v > gMax) {
                        gMax = v;
                        i = t;
                    }
                    if (down && v < gMin) {
                        gMin = v;
                        j = t;
                    }
                }
                // Stops when no pair can move or the gap gMax - gMin is below eps; reaching
                // maxIterations also ends training without any signal.
                if (i < 0 || j < 0 || gMax - gMin < param.eps) {
                    break;
                }
                // qi stays usable even if fetching qj evicts its row, since the array itself is
                // held here.
                float[] qi = cache.GetRow(i % n);
                float[] qj = cache.GetRow(j % n);
                double kij = qi[j % n];
                double oldAi = alpha[i], oldAj = alpha[j];
                // Opposite signs: keeping the signed sum constant fixes alpha_i - alpha_j, so both
                // alphas move by the same delta.
                if (sign[i] != sign[j]) {
                    // quad is 0 when i and j are the alpha and alpha* of one point; the floor of
                    // 1e-12 avoids dividing by zero.
                    double quad = Math.Max(diag[i % n] + diag[j % n] - 2 * kij, 1e-12);
                    double delta = (-grad[i] - grad[j]) / quad;
                    double diff = alpha[i] - alpha[j];
                    alpha[i] += delta;
                    alpha[j] += delta;
                    // Clipping keeps both values in [0, c] and leaves diff unchanged. For example,
                    // with c 1 and diff 0.3, an alpha_j of -0.1 after the step becomes 0 and
                    // alpha_i becomes 0.3.
                    if (diff > 0) {
                        if (alpha[j] < 0) {
                            alpha[j] = 0;
                            alpha[i] = diff;
                        }
                    } else if (alpha[i] < 0) {
                        alpha[i] = 0;
                        alpha[j] = -diff;
                    }
                    if (diff > 0) {
                        if (alpha[i] > c) {
                            alpha[i] = c;
                            alpha[j] = c - diff;
                        }
                    } else if (alpha[j] > c) {
                        alpha[j] = c;
                        alpha[i] = c + diff;
                    }
                } else {
                    double quad = Math.Max(diag[i % n] + diag[j % n] - 2 * kij, 1e-12);
                    double delta = (grad[i] - grad[j]) / quad;
                    double sum = alpha[i] + alpha[j];
                    alpha[i] -= delta;
                    alpha[j] += delta;
                    // Same signs fix alpha_i + alpha_j. For example, with c 1, sum 1.4 and alpha_i
                    // 1.2 after the step, alpha_i is set to 1 and alpha_j to 0.4.
                    if (sum > c) {
                        if (alpha[i] > c) {
                            alpha[i] = c;
                            alpha[j] = sum - c;
                        }
                    } else if (alpha[j] < 0) {
                        alpha[j] = 0;
                        alpha[i] = sum;
                    }
                    if (sum > c) {
                        if (alpha[j] > c) {
                            alpha[j] = c;
                            alpha[i] = sum - c;
                        }
                    } else if (alpha[i] < 0) {
                        alpha[i] = 0;
                        alpha[j] = sum;
                    }
                }
                // The differences are taken after clipping, so the gradient follows the values
                // actually stored.
                double dAi = alpha[i] - oldAi, dAj = alpha[j] - oldAj;
                for (int t = 0; t < l; t++) {
                    // Q[t][s] = sign[t] * sign[s] * K(t mod n, s mod n).
                    grad[t] += sign[t] * (sign[i] * qi[t % n] * dAi + sign[j] * qj[t % n] * dAj);
                }
            }
            double rho = CalcRho(alpha, grad, sign, c);
            List<BaseVector> sv = new List<BaseVector>();
            List<double> coef = new List<double>();
            for (int i = 0; i < n; i++) {
                // The alpha and alpha* of one point merge into one coefficient; points where the
                // two are equal are left out.
                double a = alpha[i] - alpha[i + n];
                if (a != 0) {
                    sv.Add(prob.X[i]);
                    coef.Add(a);
                }
            }
            return new SvmModel(param.kernelFunction, sv.ToArray(), coef.ToArray(), rho);
        }

        /// <summary>
        /// One kernel evaluation per support vector; with no support vectors the result is -rho.
        /// </summary>
        public static double SvmPredict(SvmModel model, BaseVector x) {
            double sum = 0;
            for (int i = 0; i < model.SupportVectors.Length; i++) {
                sum += model.Coef[i] * model.KernelFunction.Evaluate(model.SupportVectors[i], x);
            }
            return sum - model.Rho;
        }

        /// <summary>
        /// The offset is the mean of y*G over the free variables; without free variables, the
        /// middle of the feasible interval.
        /// </summary>
        private static double CalcRho(double[] alpha, double[] grad, sbyte[] sign, double c) {
            int nFree = 0;
            double sumFree = 0;
            double ub = double.PositiveInfinity, lb = double.NegativeInfinity;
            for (int t = 0; t < alpha.Length; t++) {
                double yG = sign[t] * grad[t];
                // A variable at a bound limits rho from one side only; which side depends on the
                // bound and the sign.
                if (alpha[t] >= c) {
                    if (sign[t] < 0) {
                        ub = Math.Min(ub, yG);
                    } else {
                        lb = Math.Max(lb, yG);
                    }
                } else if (alpha[t] <= 0) {
                    if (sign[t] > 0) {
                        ub = Math.Min(ub, yG);
                    } else {
                        lb = Math.Max(lb, yG);
                    }
                } else {
                    nFree++;
                    sumFree += yG;
                }
            }
            if (nFree > 0) {
                return sumFree / nFree;
            }
            // With one side unbounded, the finite side is used; with both infinite, as for an
            // empty problem, rho is 0.
            if (double.IsInfinity(ub) || double.IsInfinity(lb)) {
                return double.IsInfinity(ub) ? (double.IsInfinity(lb) ? 0 : lb) : ub;
            }
            return (ub + lb) / 2;
        }

        /// <summary>
        /// Caches kernel rows in float precision, keyed by point index. When full, it drops the
        /// oldest inserted row, not the least recently used one.
        /// </summary>
        private class KernelCache {
            private readonly BaseVector[] x;
            private readonly SvmParameter param;
            private readonly Dictionary<int, float[]> rows = new Dictionary<int, float[]>();
            private readonly Queue<int> order = new Queue<int>();
            private readonly int maxRows;

            public KernelCache(BaseVector[] x, SvmParameter param) {
                this.x = x;
                this.param = param;
                // The row limit is how many rows fit in cacheSizeMb at 4 bytes per entry, with a
                // minimum of 2, which covers the two rows fetched per iteration. For example, 100
                // MB and 10000 points give 2621 rows.
                maxRows = Math.Max(2, (int) (param.cacheSizeMb * 1024 * 1024 / (4.0 * Math.Max(1, x.Length))));
            }

            public float[] GetRow(int i) {
                if (rows.TryGetValue(i, out float[] row)) {
                    return row;
                }
                // A miss computes the full row, one kernel evaluation per training point.
                row = new float[x.Length];
                for (int j = 0; j < row.Length; j++) {
                    row[j] = (float) param.kernelFunction.Evaluate(x[i], x[j]);
                }
                if (rows.Count >= maxRows) {
                    rows.Remove(order.Dequeue());
                }
                rows.Add(i, row);
                order.Enqueue(i);
                return row;
            }
        }
    }
}
