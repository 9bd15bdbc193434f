using System;

namespace BaseLibS.Num.Test {
    /// <summary>Tests a correlation coefficient for being different from zero through Fisher's z transform.</summary>
    public static class PearsonCorrelationTest {
        /// <summary>z = atanh(r) is approximately normal with variance varZ = 1 / (n - 3) under the null
        /// hypothesis; p is the two-sided p-value.</summary>
        public static void Test(double r, int n, out double p, out double z, out double varZ) {
            r = Math.Max(-1 + 1e-15, Math.Min(1 - 1e-15, r));
            z = 0.5 * Math.Log((1 + r) / (1 - r));
            if (n <= 3 || double.IsNaN(r)) {
                varZ = double.NaN;
                p = double.NaN;
                return;
            }
            varZ = 1.0 / (n - 3);
            p = SpecialFunctions.Erfc(Math.Abs(z) / Math.Sqrt(2.0 * varZ));
        }
    }
}
