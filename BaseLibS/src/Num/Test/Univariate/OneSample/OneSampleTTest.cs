/*
 * Computes t = (sample mean - mean) / (sd / sqrt(n)) and takes its Student t distribution value
 * with n - 1 degrees of freedom. SpecialFunctions.PValue then turns that value into a p-value for
 * the chosen side. Fewer than two values give NaN for both outputs.
 */
using System;
using System.Collections.Generic;

namespace BaseLibS.Num.Test.Univariate.OneSample {
    /// <summary>Student's one-sample t-test of the mean.</summary>
    public class OneSampleTTest : OneSampleTest {
        public override string Name => "One-sample t-test";

        public override double Test(IList<double> data, double mean, TestSide side, out double statistic) {
            int n = data.Count;
            if (n < 2) {
                statistic = double.NaN;
                return double.NaN;
            }
            double m = ArrayUtils.MeanAndStddev(data, out double sd);
            statistic = (m - mean) / (sd / Math.Sqrt(n));
            // All values equal to the reference give 0/0 here, and the method returns NaN instead
            // of passing it on.
            if (double.IsNaN(statistic)) {
                return double.NaN;
            }
            return SpecialFunctions.PValue(SpecialFunctions.StudentTCdf(statistic, n - 1), side);
        }
    }
}
