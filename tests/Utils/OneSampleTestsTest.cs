using BaseLibS.Num.Test;
using Utils.Num.Test.Univariate.OneSample;
using Xunit;

namespace Tests.Utils
{
    public class OneSampleTestsTest
    {
        /// <summary>
        /// The release build offers all four one-sample tests, and the first, the t-test, gives
        /// t = 2.3041 and a two-sided p of 0.08257 (4 degrees of freedom) for this sample against 5.
        /// </summary>
        [Fact]
        public void TTestValueFromTheRegistry()
        {
            Assert.Equal(4, OneSampleTests.allTests.Length);
            Assert.Equal(OneSampleTests.allTests[0].Name, OneSampleTests.allNames[0]);
            var p = OneSampleTests.allTests[0].Test(new[] { 5.1, 4.9, 5.6, 5.8, 6.0 }, 5, TestSide.Both, out var t);
            Assert.Equal(2.304074, t, 5);
            Assert.Equal(0.082568, p, 5);
        }
    }
}
