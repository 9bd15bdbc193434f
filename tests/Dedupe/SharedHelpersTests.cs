using System;
using System.IO;
using BaseLibS.Data;
using BaseLibS.Num;
using Xunit;

namespace Tests.Dedupe {
    public class SharedHelpersTests {
        [Fact]
        public void HybridArrayStoresFloatsOnlyWhenEveryValueSurvives() {
            string dir = Path.Combine(Path.GetTempPath(), "dedupe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try {
                double[] exact = {0.5, -2, 1024, double.NaN};
                double[] fine = {0.5, 0.1};
                PersistentHybridArray a = new PersistentHybridArray("a.bin");
                a.PrependPath(dir + Path.DirectorySeparatorChar);
                a.Data = exact;
                PersistentHybridArray b = new PersistentHybridArray(Path.Combine(dir, "b.bin")) {Data = fine};
                // flag byte, count, then 4 or 8 bytes per value
                Assert.Equal(1 + 4 + 4 * exact.Length, new FileInfo(a.Path).Length);
                Assert.Equal(1 + 4 + 8 * fine.Length, new FileInfo(b.Path).Length);
                a.Dispose();
                b.Dispose();
                Assert.Equal(exact, a.Data);
                Assert.Equal(fine, b.Data);
                PersistentArray<string> s = new PersistentArray<string>(Path.Combine(dir, "s.bin")) {Data = new[] {"x", null}};
                s.Dispose();
                Assert.Equal(new[] {"x", ""}, s.Data);
            } finally {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SmoothingWindowsAreTruncatedAtTheEnds() {
            double[] x = {1, 2, 3, 10};
            Assert.Equal(new[] {1.5, 2, 5, 6.5}, x.SmoothMean(1));
            Assert.Equal(new[] {1.5f, 2, 5, 6.5f}, new float[] {1, 2, 3, 10}.SmoothMean(1));
            Assert.Equal(new[] {1.5, 2, 3, 6.5}, x.SmoothMedian(1));
        }

        [Fact]
        public void IncompleteBetaMatchesTheBinomialSum() {
            // I_x(a, n - a + 1) = P(Binomial(n, x) >= a): here n = 4, a = 2, x = 1/2 gives 11/16
            Assert.Equal(0.6875, SpecialFunctions.IncompleteBeta(2, 3, 0.5), 12);
            Assert.Equal(1 - 0.6875, SpecialFunctions.IncompleteBeta(3, 2, 0.5), 12);
        }
    }
}
