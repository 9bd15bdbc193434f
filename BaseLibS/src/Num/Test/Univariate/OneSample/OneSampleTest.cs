using System.Collections.Generic;

namespace BaseLibS.Num.Test.Univariate.OneSample {
    public abstract class OneSampleTest {
        public abstract string Name { get; }

        /// <summary>Returns the p-value of the test on data against the reference value mean; statistic is the
        /// test statistic.</summary>
        public abstract double Test(IList<double> data, double mean, TestSide side, out double statistic);
    }
}
