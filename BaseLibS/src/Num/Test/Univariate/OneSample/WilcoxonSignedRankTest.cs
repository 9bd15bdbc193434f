/*
 * Subtracts the reference mean and drops NaN values and exact zeros. Ranks the absolute
 * differences and sums the ranks plus one of the positive ones into W+. It then compares W+ with
 * its null mean n(n+1)/4 and variance n(n+1)(2n+1)/24. The variance is reduced for each group of
 * tied absolute values, found by walking the indices in the order from ArrayUtils.Order.
 */
using System;
using System.Collections.Generic;

namespace BaseLibS.Num.Test.Univariate.OneSample {
    /// <summary>Wilcoxon signed-rank test of the location. Zero differences are dropped; the p-value comes from
    /// the normal approximation with tie and continuity corrections. The statistic is W+, the rank sum of the
    /// positive differences.</summary>
    public class WilcoxonSignedRankTest : OneSampleTest {
        public override string Name => "Wilcoxon signed-rank test";

        public override double Test(IList<double> data, double mean, TestSide side, out double statistic) {
            List<double> d = new List<double>();
            foreach (double x in data) {
                if (!double.IsNaN(x) && x != mean) {
                    d.Add(x - mean);
                }
            }
            int n = d.Count;
            if (n == 0) {
                statistic = double.NaN;
                return double.NaN;
            }
            double[] abs = new double[n];
            for (int i = 0; i < n; i++) {
                abs[i] = Math.Abs(d[i]);
            }
            double[] ranks = abs.Rank();
            double wPlus = 0;
            for (int i = 0; i < n; i++) {
                if (d[i] > 0) {
                    wPlus += ranks[i] + 1;
                }
            }
            statistic = wPlus;
            double mu = n * (n + 1) / 4.0;
            double var = n * (n + 1) * (2 * n + 1) / 24.0;
            int[] o = ArrayUtils.Order(abs);
            for (int i = 0; i < n;) {
                int j = i;
                while (j + 1 < n && abs[o[j + 1]] == abs[o[i]]) {
                    j++;
                }
                double t = j - i + 1;
                // A tie group of t equal absolute values lowers the variance by (t^3 - t)/48; for
                // example, t = 2 lowers it by 0.125, and t = 1 leaves it unchanged.
                var -= (t * t * t - t) / 48.0;
                i = j + 1;
            }
            // This check prevents a zero or negative variance from reaching the square root and
            // division below.
            if (var <= 0) {
                return double.NaN;
            }
            double diff = wPlus - mu;
            // For Both, the 0.5 correction moves diff toward zero, and diff = 0 gives no
            // correction. Right subtracts 0.5 and Left adds 0.5.
            double cc = side == TestSide.Both ? 0.5 * Math.Sign(diff) : side == TestSide.Right ? 0.5 : -0.5;
            double z = (diff - cc) / Math.Sqrt(var);
            return SpecialFunctions.PValue(SpecialFunctions.NormalCdf(z), side);
        }
    }
}
