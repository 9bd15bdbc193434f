using System;

namespace Utils.Num.OldRegression
{
    /// <summary>
    /// Canonical correlation between the feature columns and the single target. With one target
    /// the first canonical direction of the features is the least-squares direction, so the
    /// prediction is the linear least-squares fit (with intercept) of the target on the features.
    /// A tiny ridge term keeps constant or collinear columns from making the system singular.
    /// </summary>
    public class CanonicalCorrelation : AbstractRegressionModel
    {
        private const double ridge = 1e-8;
        private readonly int ncomponents;
        private double[] means;
        private double[] weights;
        private double intercept;

        public CanonicalCorrelation(int ncomponents)
        {
            this.ncomponents = ncomponents;
        }

        protected virtual double[] Features(double[] x)
        {
            return x;
        }

        public override void Train(double[,] x, double[] t)
        {
            var n = x.GetLength(0);
            var rows = new double[n][];
            var raw = new double[x.GetLength(1)];
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < raw.Length; j++) raw[j] = x[i, j];
                rows[i] = (double[])Features(raw).Clone();
            }
            var d = n == 0 ? Features(raw).Length : rows[0].Length;
            means = new double[d];
            var tmean = 0.0;
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < d; j++) means[j] += rows[i][j];
                tmean += t[i];
            }
            if (n > 0)
            {
                for (var j = 0; j < d; j++) means[j] /= n;
                tmean /= n;
            }
            var cxx = new double[d, d];
            var cxt = new double[d];
            for (var i = 0; i < n; i++)
                for (var j = 0; j < d; j++)
                {
                    var xj = rows[i][j] - means[j];
                    cxt[j] += xj * (t[i] - tmean);
                    for (var k = 0; k <= j; k++) cxx[j, k] += xj * (rows[i][k] - means[k]);
                }
            var scale = 0.0;
            for (var j = 0; j < d; j++) scale = Math.Max(scale, cxx[j, j]);
            for (var j = 0; j < d; j++)
            {
                for (var k = 0; k < j; k++) cxx[k, j] = cxx[j, k];
                cxx[j, j] += ridge * (scale > 0 ? scale : 1);
            }
            weights = d == 0 ? new double[0] : NumUtil.SolveLinearEquation(cxx, cxt);
            for (var j = 0; j < d; j++)
                if (double.IsNaN(weights[j])) weights[j] = 0;
            intercept = tmean;
        }

        public override double Test(double[] x)
        {
            var f = Features(x);
            var y = intercept;
            for (var j = 0; j < weights.Length; j++) y += weights[j] * (f[j] - means[j]);
            return y;
        }
    }
}
