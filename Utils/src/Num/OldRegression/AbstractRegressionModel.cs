namespace Utils.Num.OldRegression
{
    /// <summary>
    /// A model trained on rows of x (one row per sample) against the targets t, then used to
    /// predict the target of new rows.
    /// </summary>
    public abstract class AbstractRegressionModel
    {
        public abstract void Train(double[,] x, double[] t);

        public abstract double Test(double[] x);

        public double[] Test(double[,] x)
        {
            var n = x.GetLength(0);
            var d = x.GetLength(1);
            var result = new double[n];
            var row = new double[d];
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < d; j++) row[j] = x[i, j];
                result[i] = Test(row);
            }
            return result;
        }
    }
}
