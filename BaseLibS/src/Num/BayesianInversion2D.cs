using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BaseLibS.Num {
    /// <summary>Posterior error probability over two dimensions (e.g. score and log sequence length) from
    /// target and decoy examples. Both point sets are smoothed by a Gaussian kernel density estimate on a grid;
    /// the value at a point is the decoy density divided by the target density, each weighted by its count,
    /// capped at 1. correct[i] is true for a target (forward) example and false for a decoy.</summary>
    public class BayesianInversion2D {
        private const int gridSize = 100;
        private readonly double minX, maxX, minY, maxY;
        private readonly double[,] pep;
        private readonly bool valid;

        public BayesianInversion2D(IList<double> x, IList<double> y, IList<bool> correct, int nthreads)
            : this(x, y, correct, nthreads, null) {
        }

        /// <summary>cov, if given, is the 2 x 2 covariance of (x, y) used to shape the kernel; otherwise the
        /// sample covariance is used.</summary>
        public BayesianInversion2D(IList<double> x, IList<double> y, IList<bool> correct, int nthreads, double[,] cov) {
            int n = x.Count;
            ArrayUtils.MinMax(x, out minX, out maxX);
            ArrayUtils.MinMax(y, out minY, out maxY);
            if (maxX <= minX) {
                maxX = minX + 1;
            }
            if (maxY <= minY) {
                maxY = minY + 1;
            }
            if (cov == null) {
                double[,] data = new double[n, 2];
                for (int i = 0; i < n; i++) {
                    data[i, 0] = x[i];
                    data[i, 1] = y[i];
                }
                cov = NumUtils.CalcCovariance(data);
            }
            // Scott's rule for two dimensions: H = n^(-1/3) * cov
            double f = Math.Pow(Math.Max(n, 2), -1.0 / 3.0);
            double sxx = Math.Max(cov[0, 0] * f, 1e-12 * (maxX - minX) * (maxX - minX));
            double syy = Math.Max(cov[1, 1] * f, 1e-12 * (maxY - minY) * (maxY - minY));
            double sxy = cov[0, 1] * f;
            double det = sxx * syy - sxy * sxy;
            if (!(det > 0)) {
                sxy = 0;
                det = sxx * syy;
            }
            double ixx = syy / det, iyy = sxx / det, ixy = -sxy / det;
            double[,] target = new double[gridSize, gridSize];
            double[,] decoy = new double[gridSize, gridSize];
            int nTarget = 0, nDecoy = 0;
            foreach (bool b in correct) {
                if (b) {
                    nTarget++;
                } else {
                    nDecoy++;
                }
            }
            Parallel.For(0, gridSize, new ParallelOptions {MaxDegreeOfParallelism = Math.Max(1, nthreads)}, i => {
                double gx = GridX(i);
                for (int j = 0; j < gridSize; j++) {
                    double gy = GridY(j);
                    double t = 0, d = 0;
                    for (int k = 0; k < n; k++) {
                        double dx = gx - x[k], dy = gy - y[k];
                        double q = ixx * dx * dx + 2 * ixy * dx * dy + iyy * dy * dy;
                        if (q > 50) {
                            continue;
                        }
                        double w = Math.Exp(-0.5 * q);
                        if (correct[k]) {
                            t += w;
                        } else {
                            d += w;
                        }
                    }
                    target[i, j] = t;
                    decoy[i, j] = d;
                }
            });
            pep = new double[gridSize, gridSize];
            for (int i = 0; i < gridSize; i++) {
                for (int j = 0; j < gridSize; j++) {
                    // Densities are sums over the points, so the counts are already in them.
                    double t = target[i, j], d = decoy[i, j];
                    pep[i, j] = t <= 0 ? (d > 0 ? 1 : double.NaN) : Math.Min(1, d / t);
                }
            }
            FillGaps(nTarget, nDecoy);
            valid = nTarget > 0 && nDecoy > 0 && !double.IsNaN(pep[0, 0]);
        }

        private void FillGaps(int nTarget, int nDecoy) {
            // Grid cells far from all data: take the value of the nearest cell in x (the score) that has one,
            // or the global ratio if there is none.
            double global = nTarget == 0 ? 1 : Math.Min(1, (double) nDecoy / nTarget);
            for (int j = 0; j < gridSize; j++) {
                for (int i = 0; i < gridSize; i++) {
                    if (!double.IsNaN(pep[i, j])) {
                        continue;
                    }
                    double v = global;
                    for (int k = 1; k < gridSize; k++) {
                        if (i - k >= 0 && !double.IsNaN(pep[i - k, j])) {
                            v = pep[i - k, j];
                            break;
                        }
                        if (i + k < gridSize && !double.IsNaN(pep[i + k, j])) {
                            v = pep[i + k, j];
                            break;
                        }
                    }
                    pep[i, j] = v;
                }
            }
        }

        /// <summary>False if the model lacks target or decoy examples or could not be computed.</summary>
        public bool IsValid() {
            return valid;
        }

        private double GridX(int i) => minX + (maxX - minX) * i / (gridSize - 1);
        private double GridY(int j) => minY + (maxY - minY) * j / (gridSize - 1);

        /// <summary>The posterior error probability at (x, y), by bilinear interpolation on the grid; outside
        /// the range of the data the nearest border value; 1 for a model without target or decoy data
        /// (not valid).</summary>
        public double GetValue(double x, double y) {
            if (!valid) {
                return 1;
            }
            double fx = Math.Max(0, Math.Min(gridSize - 1, (x - minX) / (maxX - minX) * (gridSize - 1)));
            double fy = Math.Max(0, Math.Min(gridSize - 1, (y - minY) / (maxY - minY) * (gridSize - 1)));
            if (double.IsNaN(fx) || double.IsNaN(fy)) {
                return 1;
            }
            int i = Math.Min((int) fx, gridSize - 2);
            int j = Math.Min((int) fy, gridSize - 2);
            double u = fx - i, v = fy - j;
            return (1 - u) * (1 - v) * pep[i, j] + u * (1 - v) * pep[i + 1, j] + (1 - u) * v * pep[i, j + 1] +
                   u * v * pep[i + 1, j + 1];
        }
    }
}
