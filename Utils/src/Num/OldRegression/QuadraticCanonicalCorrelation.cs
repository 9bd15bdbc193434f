namespace Utils.Num.OldRegression
{
    /// <summary>
    /// Canonical correlation on the features extended by all their squares and pairwise
    /// products, so the fitted prediction is a quadratic function of the original columns.
    /// </summary>
    public class QuadraticCanonicalCorrelation : CanonicalCorrelation
    {
        public QuadraticCanonicalCorrelation(int ncomponents) : base(ncomponents)
        {
        }

        protected override double[] Features(double[] x)
        {
            var d = x.Length;
            var f = new double[d + d * (d + 1) / 2];
            var k = 0;
            for (var i = 0; i < d; i++) f[k++] = x[i];
            for (var i = 0; i < d; i++)
                for (var j = i; j < d; j++) f[k++] = x[i] * x[j];
            return f;
        }
    }
}
