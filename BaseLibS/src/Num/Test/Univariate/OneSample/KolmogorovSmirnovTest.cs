using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num.Test.Univariate.OneSample {
    /// <summary>Kolmogorov-Smirnov test of the data against a normal distribution with the given mean and the
    /// sample standard deviation. The statistic is the largest distance D between the empirical and the normal
    /// distribution function; the p-value is from the asymptotic Kolmogorov distribution with Stephens'
    /// small-sample correction. The test side does not apply.</summary>
    public class KolmogorovSmirnovTest : OneSampleTest {
        public override string Name => "Kolmogorov-Smirnov test";

        public override double Test(IList<double> data, double mean, TestSide side, out double statistic) {
            double[] x = data.Where(v => !double.IsNaN(v)).ToArray();
            int n = x.Length;
            if (n < 2) {
                statistic = double.NaN;
                return double.NaN;
            }
            ArrayUtils.MeanAndStddev(x, out double sd);
            Array.Sort(x);
            double dmax = 0;
            for (int i = 0; i < n; i++) {
                double f = SpecialFunctions.NormalCdf((x[i] - mean) / sd);
                dmax = Math.Max(dmax, Math.Max(f - (double) i / n, (i + 1.0) / n - f));
            }
            statistic = dmax;
            double sn = Math.Sqrt(n);
            return KolmogorovQ((sn + 0.12 + 0.11 / sn) * dmax);
        }

        /// <summary>P(K &gt; lambda) for the Kolmogorov distribution.</summary>
        private static double KolmogorovQ(double lambda) {
            if (lambda < 0.2) {
                return 1;
            }
            double sum = 0;
            for (int j = 1; j <= 100; j++) {
                double term = 2 * (j % 2 == 1 ? 1 : -1) * Math.Exp(-2 * j * j * lambda * lambda);
                sum += term;
                if (Math.Abs(term) < 1e-16) {
                    break;
                }
            }
            return Math.Max(0, Math.Min(1, sum));
        }
    }
}
