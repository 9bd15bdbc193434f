/*
 * Writes a three-scan text spectra file into an Agilent-style .d folder, opens it through the
 * generic raw file factory, and checks the chosen reader, scan count, last scan's peaks and the
 * MS1 layer.
 */
using System.IO;
using System.Linq;
using MaxQuantPLibS.Data.Files;
using MsLib.Raw;
using PluginRawAgilent;
using Xunit;

namespace Tests.RawPlugins
{
	public class AgilentPluginTests : RawFolderTest
	{
		[Fact]
		public void AgilentPluginReadsTextDataFolder()
		{
			string path = Path.Combine(folder, "run2.d");
			Directory.CreateDirectory(Path.Combine(path, "AcqData"));
			File.WriteAllText(Path.Combine(path, "AcqData", "spectra.txt"), "scan rt=0.5\n300 10\n400 30\n" +
				"scan rt=0.6 ms=2 precursor=400 energy=20\n120.5 7\n" +
				"scan rt=0.7\n300 20\n400 60\n500 5\n");
			using (RawFile raw = RawFileUtil.CreateRawFile(path))
			{
				Assert.IsType<AgilentRawFile>(raw);
				Assert.Equal(3, raw.LastScanNumber - raw.FirstScanNumber + 1);
				AssertPeaks(raw.ReadSpectrum(raw.FirstScanNumber + 2, true), new[] {300.0, 400.0, 500.0}, new[] {20f, 60f, 5f});
				RawFileLayer layer = raw.GetLayer(true);
				// Each MS1 TIC sums its scan's intensities (10 + 30 = 40, 20 + 60 + 5 = 85); the
				// ms=2 scan at 0.6 min is left out of MS1 retention times.
				Assert.Equal(new[] {40.0, 85.0}, layer.Ms1Tic);
				Assert.Equal(new[] {0.5f, 0.7f}, layer.Ms1Rt.Select(t => (float) t));
				Assert.Equal(400.0, layer.Ms2Mz[0]);
			}
		}
	}
}
