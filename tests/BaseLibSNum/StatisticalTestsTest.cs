/*
 * Checks three one-sample tests against reference numbers: the Shapiro-Wilk statistic and p value,
 * the Wilcoxon signed-rank statistic with its normal-approximation p value, and the Fisher z
 * transform behind the Pearson correlation test.
 */
using BaseLibS.Num.Test;
using BaseLibS.Num.Test.Univariate.OneSample;
using Xunit;

namespace Tests.BaseLibSNum {
    public class StatisticalTestsTest {
        [Fact]
        public void ShapiroWilkMatchesRoystonApproximation() {
            // The classic weight example: W = 0.78881, p = 0.006704
            double[] weights = {148, 154, 158, 160, 161, 162, 166, 170, 182, 195, 236};
            double p = new ShapiroWilk().Test(weights, 0, TestSide.Both, out double w);
            Assert.Equal(0.78881, w, 4);
            Assert.Equal(0.006704, p, 5);
        }

        [Fact]
        public void WilcoxonUsesNormalApproximationWithContinuityCorrection() {
            double[] d = {1.5, 2.5, -0.5, 3.5, 4.5, 5.5, -1.25, 6.5};
            double p = new WilcoxonSignedRankTest().Test(d, 0, TestSide.Both, out double v);
            // Absolute values rank 0.5 as 1 and 1.25 as 2, so the positive ranks sum to 36 − 3 =
            // 33.
            Assert.Equal(33, v);
            // z = (33 - 18 - 0.5) / sqrt(51)
            Assert.Equal(0.04232, p, 4);
        }

        [Fact]
        public void PearsonCorrelationTestUsesFisherTransform() {
            PearsonCorrelationTest.Test(0.5, 28, out double p, out double z, out double varZ);
            // z = atanh(0.5) = 0.549306, and varZ = 1 / (28 − 3) = 0.04.
            Assert.Equal(0.549306, z, 5);
            Assert.Equal(0.04, varZ, 10);
            Assert.Equal(0.006023, p, 5);
        }
    }
}
