using Utils.Num;
using Utils.Num.OldRegression;
using Xunit;

namespace Tests.Utils
{
    public class NumTest
    {
        /// <summary>
        /// Reporter-ion correction solves a small linear system; a row swap is needed here
        /// because the first pivot is zero.
        /// </summary>
        [Fact]
        public void LinearEquationIsSolved()
        {
            var a = new double[,] { { 0, 2, 1 }, { 1, 1, 0 }, { 2, 0, 3 } };
            var x = NumUtil.SolveLinearEquation(a, new[] { 7.0, 3.0, 11.0 });
            Assert.Equal(1, x[0], 10);
            Assert.Equal(2, x[1], 10);
            Assert.Equal(3, x[2], 10);
        }

        /// <summary>
        /// The linear model reproduces a linear target exactly; the quadratic one also fits a
        /// target with a square and a cross term, which the linear one cannot.
        /// </summary>
        [Fact]
        public void RegressionModelsFitTheirTargets()
        {
            var n = 30;
            var x = new double[n, 2];
            var lin = new double[n];
            var quad = new double[n];
            for (var i = 0; i < n; i++)
            {
                x[i, 0] = i % 7;
                x[i, 1] = i / 7;
                lin[i] = 1.5 + 2 * x[i, 0] - 0.5 * x[i, 1];
                quad[i] = 1 + x[i, 0] * x[i, 0] - x[i, 0] * x[i, 1];
            }
            var cc = new CanonicalCorrelation(1);
            cc.Train(x, lin);
            Assert.Equal(1.5 + 2 * 3 - 0.5 * 10, cc.Test(new double[] { 3, 10 }), 4);

            var qcc = new QuadraticCanonicalCorrelation(1);
            qcc.Train(x, quad);
            var pred = qcc.Test(x);
            for (var i = 0; i < n; i++) Assert.Equal(quad[i], pred[i], 4);
            cc.Train(x, quad);
            Assert.NotEqual(quad[29], cc.Test(new double[] { x[29, 0], x[29, 1] }), 1);
        }
    }
}
