/*
 * Checks two helpers: rounding to significant digits, and merging per-part text, serialization and
 * row-position files into one file of each kind. The merge test builds two parts in a unique
 * temporary folder and deletes the folder in finally.
 */
using System.IO;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using Utils.Util;
using Xunit;

namespace Tests.MaxQuantLibS
{
    public class MaxQuantUtilsTests
    {
        /// <summary>Table values are rounded to significant digits, not to decimals.</summary>
        [Fact]
        public void RoundsToSignificantDigits()
        {
            // Five significant digits of 123456.789 give 12346 × 10 = 123460.
            Assert.Equal(123460, MaxQuantUtils.RoundSignificant(123456.789, 5), 6);
            // Three significant digits of 0.00123456 give 0.00123, whatever the number of
            // decimals.
            Assert.Equal(0.00123, MaxQuantUtils.RoundSignificant(0.00123456, 3), 12);
            Assert.True(double.IsNaN(MaxQuantUtils.RoundSignificant(double.NaN, 5)));
        }

        /// <summary>
        /// Per-file table parts are joined with one header line, and the row positions of each
        /// part are shifted by the length of the serialization parts before it.
        /// </summary>
        [Fact]
        public void CollapseFilesJoinsPartsAndShiftsRowPositions()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mqlibs_collapse_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    // Each part has the header A\tB and two rows; the merged file keeps the header
                    // once.
                    File.WriteAllLines(Path.Combine(dir, "t.txt_" + i), new[] { "A\tB", "r" + i + "a", "r" + i + "b" });
                    // Part 0 is 10 bytes and part 1 is 11, so the joined file has 21 bytes.
                    File.WriteAllBytes(Path.Combine(dir, "t.ser_" + i), new byte[10 + i]);
                    BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(dir, "t.txt_" + i + "Pos"));
                    // Each part records row positions 0 and 4 within its own serialization file.
                    FileUtils.Write(new long[] { 0, 4 }, w);
                    w.Close();
                }
                // pos collects the shifted positions of all parts, in part order.
                var pos = new LongList<long>();
                MaxQuantUtils.CollapseFiles(pos, dir, dir, 2, "t.txt", "t.ser");
                Assert.Equal(new[] { "A\tB", "r0a", "r0b", "r1a", "r1b" }, File.ReadAllLines(Path.Combine(dir, "t.txt")));
                Assert.Equal(21, new FileInfo(Path.Combine(dir, "t.ser")).Length);
                Assert.Equal(4, pos.Count);
                Assert.Equal(4, pos[1]);
                // Part 1's positions 0 and 4 are shifted by part 0's 10 bytes to 10 and 14.
                Assert.Equal(10, pos[2]);
                Assert.Equal(14, pos[3]);
                // The part files are removed once merged.
                Assert.False(File.Exists(Path.Combine(dir, "t.txt_0")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
