using System.Data.SQLite;
using System.IO;
using MaxQuantPLibS.Data.Files;
using MsLib.Instrument;
using MsLib.Raw;
using PluginRawBrukerTdf;
using Xunit;

namespace Tests.RawPlugins
{
	public class BrukerTdfPluginTests : RawFolderTest
	{
		/// <summary>
		/// Needs libtimsdata.so (stubs/timsdata) beside the test binaries. The frame metadata comes
		/// from analysis.tdf (SQLite), the peaks from the stand-in's text analysis.tdf_bin; a
		/// spectrum sums a frame's mobility scans per TOF index, and the stand-in's calibration
		/// sqrt(m/z) = 10 + index / 128 turns indices 1280 and 2560 into m/z 400 and 900.
		/// </summary>
		[Fact]
		public void BrukerTdfPluginSumsMobilityScansOfFrames()
		{
			string path = Path.Combine(folder, "run4.d");
			Directory.CreateDirectory(path);
			File.WriteAllText(Path.Combine(path, BrukerTdfRawFile.tdfBinFileName), "calibration 10 0.0078125\n" +
				"frame 1 scans=4\n0 1280 10\n2 1280 5\n3 2560 20\n" +
				"frame 2 scans=4\n1 1280 3\n2 1280 4\n" +
				"frame 3 scans=4\n0 2560 12\n");
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(path, BrukerTdfRawFile.tdfFileName)))
			{
				conn.Open();
				using (SQLiteCommand cmd = new SQLiteCommand(
					"CREATE TABLE Frames (Id INTEGER PRIMARY KEY, Time REAL, Polarity TEXT, MsMsType INTEGER, NumScans INTEGER, " +
					"MaxIntensity INTEGER, SummedIntensities INTEGER);" +
					"INSERT INTO Frames VALUES (1, 60.0, '+', 0, 4, 20, 35), (2, 60.1, '+', 8, 4, 4, 7), (3, 61.2, '+', 0, 4, 12, 12);" +
					"CREATE TABLE GlobalMetadata (Key TEXT PRIMARY KEY, Value TEXT);" +
					"INSERT INTO GlobalMetadata VALUES ('MzAcqRangeLower', '100'), ('MzAcqRangeUpper', '1700');" +
					"CREATE TABLE Precursors (Id INTEGER PRIMARY KEY, LargestPeakMz REAL, AverageMz REAL, MonoisotopicMz REAL, " +
					"Charge INTEGER, ScanNumber REAL, Intensity REAL, Parent INTEGER);" +
					"INSERT INTO Precursors VALUES (1, 400.0, 400.1, 399.9, 2, 1.5, 15, 1);" +
					"CREATE TABLE PasefFrameMsMsInfo (Frame INTEGER, ScanNumBegin INTEGER, ScanNumEnd INTEGER, IsolationMz REAL, " +
					"IsolationWidth REAL, CollisionEnergy REAL, Precursor INTEGER);" +
					"INSERT INTO PasefFrameMsMsInfo VALUES (2, 1, 3, 400.0, 2.0, 30.0, 1);", conn))
				{
					cmd.ExecuteNonQuery();
				}
			}
			using (RawFile raw = RawFileUtil.CreateRawFile(path))
			{
				Assert.IsType<BrukerTdfRawFile>(raw);
				Assert.Equal(3, raw.LastScanNumber - raw.FirstScanNumber + 1);
				AssertPeaks(raw.ReadSpectrum(1, true), new[] {400.0, 900.0}, new[] {15f, 20f});
				// Mobility scans 2..3 of frame 1 only.
				AssertPeaks(raw.ReadSpectrum(1, 1, 2, 3, true, float.NaN, double.NaN, double.NaN), new[] {400.0, 900.0},
					new[] {5f, 20f});
				// Mobility scan 0 alone, as the ion-mobility layers ask for it.
				AssertPeaks(raw.ReadSpectrum(1, 1, 0, 0, true, float.NaN, double.NaN, double.NaN), new[] {400.0}, new[] {10f});
				ScanInfo ms2 = raw.GetScanInfo(2);
				Assert.Equal(MsLevel.ms2, ms2.msLevel);
				Assert.Equal(399.0, ms2.ms2IsolationMin, 6);
				RawFileLayer layer = raw.GetLayer(true);
				Assert.Equal(new[] {1, 3}, layer.Ms1ScanNumbers);
				Assert.Equal(new[] {35.0, 12.0}, layer.Ms1Tic);
			}
		}
	}
}
