using MaxQuantLibS.Graph;
using Xunit;

namespace Tests.MaxQuantLibSBase
{
    public class GraphTests
    {
        /// <summary>
        /// Without a set range the full range is shown, 50 wider than the peaks on each side and
        /// not below 0; the intensity scale follows the highest peak inside the shown range.
        /// </summary>
        [Fact]
        public void ShownRangeAndIntensityScale()
        {
            Graph graph = new Graph();
            graph.AddPeak(800.5, 800.5, 40, "7");
            graph.AddPeak(30.1, 30.1, 10, "7");
            graph.AddPeak(400.2, 400.2, 90, "7");
            graph.Sort();
            Assert.Equal(new[] {1, 2, 0}, new[] {graph.Peaks[0].Index, graph.Peaks[1].Index, graph.Peaks[2].Index});
            Assert.Equal(0, graph.MinMz);
            Assert.Equal(850.5, graph.MaxMz, 6);
            Assert.Equal(90, graph.MaxIntensity);
            graph.SetMassRange(500, 900);
            Assert.Equal(40, graph.MaxIntensity);
            graph.SetMassRange(double.NaN, double.NaN);
            Assert.Equal(850.5, graph.MaxMz, 6);
        }
    }
}
