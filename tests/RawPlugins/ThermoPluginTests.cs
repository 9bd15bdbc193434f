/*
 * Writes small text scan lists with a .raw extension into the folder from RawFolderTest and opens
 * them through RawFileUtil.CreateRawFile. The tests check that a ThermoRawFile results and that
 * scan counts, peaks, MS1 totals, retention times, precursor m/z and trailer values come back. The
 * second test runs under a culture with a comma decimal separator, restored in finally.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using MaxQuantPLibS.Data.Files;
using MsLib.Raw;
using PluginRawThermo2;
using Xunit;

namespace Tests.RawPlugins
{
	public class ThermoPluginTests : RawFolderTest
	{
		[Fact]
		public void ThermoPluginReadsTextRawFile()
		{
			string path = Path.Combine(folder, "run1.raw");
			File.WriteAllText(path, "scan 1 rt=1.0 ms=1\n400.5 1000\n500.25 3000\n" +
				"scan 2 rt=1.1 ms=2 activation=HCD energy=28 precursor=500.25 parent=1\n150.1 50\n250.2 80\n" +
				"scan 3 rt=1.2 ms=1\n400.5 2000\n600 500\n");
			using (RawFile raw = RawFileUtil.CreateRawFile(path))
			{
				Assert.IsType<ThermoRawFile>(raw);
				// The scan range is inclusive, so three scans give last minus first plus one.
				Assert.Equal(3, raw.LastScanNumber - raw.FirstScanNumber + 1);
				AssertPeaks(raw.ReadSpectrum(2, true), new[] {150.1, 250.2}, new[] {50f, 80f});
				RawFileLayer layer = raw.GetLayer(true);
				// Each MS1 total is the sum of its peak intensities: 1000+3000 and 2000+500. The
				// MS2 scan is left out.
				Assert.Equal(new[] {4000.0, 2500.0}, layer.Ms1Tic);
				// Casting to float compares the retention times without double rounding
				// differences.
				Assert.Equal(new[] {1.0f, 1.2f}, layer.Ms1Rt.Select(t => (float) t));
				Assert.Equal(500.25, layer.Ms2Mz[0], 6);
			}
		}

		[Fact]
		public void ThermoPluginReadsTrailerNumbersInCommaDecimalCulture()
		{
			string path = Path.Combine(folder, "run2.raw");
			File.WriteAllText(path, "scan 1 rt=1.0 ms=2 precursor=500.25\ntrailer Monoisotopic M/Z:\t500.2512\n150.1 50\n");
			CultureInfo culture = CultureInfo.CurrentCulture;
			// de-DE uses a comma as decimal separator, so a dot-decimal trailer value must still
			// parse as 500.2512.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				using (RawFile raw = RawFileUtil.CreateRawFile(path))
				{
					Assert.Equal(500.2512, raw.GetScanInfo(1).ms2MonoMz, 6);
				}
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
