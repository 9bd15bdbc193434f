using System.IO;
using System.Linq;
using MaxQuantPLibS.Data.Files;
using MsLib.Instrument;
using MsLib.Raw;
using PluginRawBruker2;
using Xunit;

namespace Tests.RawPlugins
{
	public class BrukerPluginTests : RawFolderTest
	{
		/// <summary>
		/// Needs libbaf2sql_c.so (stubs/baf2sql_c) beside the test binaries; the plugin reads the
		/// SQLite cache that the native stand-in writes from the text analysis.baf.
		/// </summary>
		[Fact]
		public void BrukerPluginReadsTextBafThroughSqliteCache()
		{
			string path = Path.Combine(folder, "run3.d");
			Directory.CreateDirectory(path);
			// Ids need not follow retention time: scan numbers are given in retention time order.
			File.WriteAllText(Path.Combine(path, "analysis.baf"), "spectrum 7 rt=90 ms=1\n400.2 100\n500.3 300\n" +
				"spectrum 3 rt=60 ms=1\n400.2 50\n500.3 150\n" +
				"spectrum 9 rt=96 ms=2 precursor=500.3 width=3 energy=25\n175.1 12\n300.2 8\n");
			using (RawFile raw = RawFileUtil.CreateRawFile(path))
			{
				Assert.IsType<BrukerRawFileSqlite>(raw);
				Assert.Equal(3, raw.LastScanNumber - raw.FirstScanNumber + 1);
				AssertPeaks(raw.ReadSpectrum(3, true), new[] {175.1, 300.2}, new[] {12f, 8f});
				ScanInfo ms2 = raw.GetScanInfo(3);
				Assert.Equal(MsLevel.ms2, ms2.msLevel);
				Assert.Equal(498.8, ms2.ms2IsolationMin, 6);
				Assert.Equal(25f, ms2.energy);
				RawFileLayer layer = raw.GetLayer(true);
				Assert.Equal(new[] {200.0, 400.0}, layer.Ms1Tic);
				Assert.Equal(new[] {1.0f, 1.5f}, layer.Ms1Rt.Select(t => (float) t));
				Assert.Equal(500.3, layer.Ms2Mz[0], 6);
			}
			Assert.True(File.Exists(Path.Combine(path, "analysis.sqlite")));
		}
	}
}
