using MaxQuantLibS.Utils;
using Xunit;

namespace Tests.MaxQuantLibSBase
{
    public class RawFileUtilsTests
    {
        /// <summary>
        /// The resampling grid has the given number of points per peak width m/z / resolution,
        /// so its step grows with m/z, and it ends exactly at the upper bound.
        /// </summary>
        [Fact]
        public void MzGridStepFollowsResolution()
        {
            double[] grid = RawFileUtils.GetMzGrid(100, 200, 10000, 4);
            Assert.Equal(100, grid[0]);
            Assert.Equal(200, grid[grid.Length - 1]);
            Assert.Equal(100.0 / 40000, grid[1] - grid[0], 9);
            int i = System.Array.FindIndex(grid, x => x >= 150);
            Assert.Equal(grid[i] / 40000, grid[i + 1] - grid[i], 9);
        }
    }
}
