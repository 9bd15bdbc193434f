/*
 * Builds, once per process, the list of available one-sample tests and a parallel list of their
 * names. The Free version type gets two tests and any other type gets four.
 */
using BaseLibS.Num.Test.Univariate.OneSample;

namespace Utils.Num.Test.Univariate.OneSample {
    public static class OneSampleTests {
        public static OneSampleTest[] allTests;
        public static string[] allNames;
        static OneSampleTests() {
            allTests = BuildType.versionType == VersionType.Free
                ? new OneSampleTest[] {
                    new OneSampleTTest(),
                    new WilcoxonSignedRankTest()
                }
                : new OneSampleTest[] {
                    new OneSampleTTest(),
                    new WilcoxonSignedRankTest(),
                    new KolmogorovSmirnovTest(),
                    new ShapiroWilk()
                };
            // allNames[i] is the Name of allTests[i], so both arrays share indices and length.
            allNames = new string[allTests.Length];
            for (int i = 0; i < allNames.Length; i++) {
                allNames[i] = allTests[i].Name;
            }
        }
    }
}
