using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Param;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Instrument;
using MsLib.Util;
using Xunit;
using Xunit.Abstractions;

namespace Tests.Pipeline
{
	/// <summary>
	/// The whole analysis of a timsTOF PASEF run (a .d folder of the timsdata stand-in): the ions of
	/// <see cref="WorkflowRunTests.Ions"/> elute one after another, each at its own ion mobility
	/// (mobility scan) in the MS1 frames, and PASEF MS/MS frames fragment them in a window of
	/// scans around it. Run as the window runs it, with the group's type TIMS-DDA.
	/// </summary>
	public class TimsWorkflowRunTests : IDisposable
	{
		private const int numScans = 48;
		// The stand-in's TOF calibration: sqrt(m/z) = c0 + c1 * index.
		private const double c0 = 10, c1 = 1e-4;
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pipeline-tims-" + Guid.NewGuid().ToString("N"));
		private readonly ITestOutputHelper output;

		public TimsWorkflowRunTests(ITestOutputHelper output)
		{
			this.output = output;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void TimsWorkflowIdentifiesPeptidesWithTheirIonMobility()
		{
			string raw = Path.Combine(folder, "tims.d");
			int[] mobility = WriteTdf(raw);
			string fasta = Path.Combine(folder, "tiny.fasta");
			File.WriteAllText(fasta, ">sp|P0TST1|TST1_HUMAN Test protein one\n" + WorkflowRunTests.protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
			WorkflowModel window = new WorkflowModel();
			window.BasicParams.FilePaths = new[] {raw};
			window.BasicParams.Experiments = new[] {"tims"};
			window.BasicParams.Fractions = new[] {short.MaxValue};
			window.BasicParams.Ptms = new[] {false};
			window.BasicParams.ParamGroupIndices = new[] {0};
			// Type TIMS-DDA and instrument Bruker TIMS chosen in the group's panel.
			Parameters group = window.GetGroupParameters();
			group.GetParamWithSubParams<int>("Type").Value = Array.IndexOf(LcmsRunTypes.allTypes, LcmsRunTypes.timsDda);
			group.GetParamWithSubParams<int>("Instrument type").Value = Array.IndexOf(MsInstruments.GetAllInstruments(false), MsInstruments.brukerTims);
			window.UpdateParameters(window.GetGlobalParameters(), new[] {window.GetGroupParams(group)});
			window.Params.fastaFiles = new[] {new FastaFileInfo(fasta) {identifierParseRule = ">.*\\|(.*)\\|"}};
			string parameterFile = Path.Combine(folder, "mqpar.xml");
			window.SaveParameters(parameterFile);
			output.WriteLine(WorkflowRunTests.Run(parameterFile));

			string txt = Path.Combine(folder, "combined", "txt");
			string[] evidence = WorkflowRunTests.Column(Path.Combine(txt, "evidence.txt"), "Sequence");
			string[] ims = WorkflowRunTests.Column(Path.Combine(txt, "evidence.txt"), "Ion mobility index");
			string[] peptideSequences = WorkflowRunTests.Column(Path.Combine(txt, "peptides.txt"), "Sequence");
			string msms = Path.Combine(txt, "msms.txt");
			string[] psms = WorkflowRunTests.Column(msms, "Sequence");
			double[] scores = WorkflowRunTests.Column(msms, "Score").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
			int[] matches = WorkflowRunTests.Column(msms, "Number of Matches").Select(int.Parse).ToArray();
			for (int i = 0; i < WorkflowRunTests.peptides.Length; i++)
			{
				string p = WorkflowRunTests.peptides[i];
				int row = Array.IndexOf(evidence, p);
				Assert.True(row >= 0, p + " is not in evidence.txt");
				Assert.InRange(double.Parse(ims[row], CultureInfo.InvariantCulture), mobility[i] - 3, mobility[i] + 3);
				Assert.Contains(p, peptideSequences);
				// The search's match on the summed PASEF spectra, as a Thermo run of the same
				// fragments scores it (179 to 202 with 21 to 25 matched fragments).
				int psm = Array.IndexOf(psms, p);
				Assert.True(scores[psm] > 150 && matches[psm] > 20, p + ": score " + scores[psm] + ", " + matches[psm] + " matches");
			}
			// No PSM of the table without a matched fragment.
			Assert.DoesNotContain(Enumerable.Range(0, psms.Length), j => scores[j] == 0 && matches[j] == 0);
			Assert.Contains("P0TST1", WorkflowRunTests.Column(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs"));
			// A feature's data points are (MS1 frame, mobility scan) points of its isotopic peaks: an
			// ion is written in the 11 frames within 0.3 min of its apex (height 1e3 and more), over 17
			// mobility scans, with at most 5 isotopic peaks.
			int[] points = WorkflowRunTests.Column(Path.Combine(txt, "allPeptides.txt"), "Number of data points").Select(int.Parse).ToArray();
			Assert.All(points, n => Assert.InRange(n, 1, 11 * 17 * 5));
		}

		/// <summary>
		/// Writes the run: MS1 frames 0.05 min apart, each followed by a PASEF frame when an ion is
		/// near its apex. Returns the mobility scan of each ion.
		/// </summary>
		private static int[] WriteTdf(string path)
		{
			Directory.CreateDirectory(path);
			CultureInfo inv = CultureInfo.InvariantCulture;
			string[] ions = WorkflowRunTests.Ions();
			double[] apex = ions.Select((p, i) => 10.5 + 0.25 * i).ToArray();
			int[] mobility = ions.Select((p, i) => 12 + 5 * i % 24).ToArray();
			StringBuilder bin = new StringBuilder("calibration " + c0.ToString(inv) + " " + c1.ToString(inv) + "\n");
			// The rows of the SQLite tables: table name, then the values.
			List<object[]> rows = new List<object[]>
			{
				new object[] {"GlobalMetadata", "MzAcqRangeLower", "100"}, new object[] {"GlobalMetadata", "MzAcqRangeUpper", "1700"}
			};
			Random random = new Random(7);
			int frame = 1;
			int precursor = 1;
			for (int s = 0; apex.Last() + 0.5 > 10 + 0.05 * s; s++)
			{
				double rt = 10 + 0.05 * s;
				int ms1 = frame++;
				rows.Add(new object[] {"Frames", ms1, rt * 60, "+", 0, numScans, 0, 0});
				bin.AppendLine("frame " + ms1 + " scans=" + numScans);
				for (int i = 0; i < ions.Length; i++)
				{
					double h = 1e6 * Math.Exp(-Math.Pow((rt - apex[i]) / 0.08, 2) / 2);
					double[][] pattern = MolUtil.GetAverageIsotopePattern(AminoAcids.CalcMonoisotopicMass(ions[i]), true);
					for (int k = 0; h >= 1e3 && k < pattern[0].Length && k < 5; k++)
					{
						Peak(bin, pattern[0][k] / 2 + Molecule.massProton, h * pattern[1][k], mobility[i], 0, numScans, 0);
					}
				}
				for (int k = 0; k < 20; k++)
				{
					bin.AppendLine(random.Next(numScans) + " " + Index(350 + 1200 * random.NextDouble()) + " " + random.Next(20, 100));
				}
				int[] selected = Enumerable.Range(0, ions.Length).Where(i => Math.Abs(rt - apex[i]) <= 0.06).ToArray();
				if (selected.Length == 0)
				{
					continue;
				}
				int ms2 = frame++;
				rows.Add(new object[] {"Frames", ms2, (rt + 0.01) * 60, "+", 8, numScans, 0, 0});
				bin.AppendLine("frame " + ms2 + " scans=" + numScans);
				foreach (int i in selected)
				{
					double monoMz = AminoAcids.CalcMonoisotopicMass(ions[i]) / 2 + Molecule.massProton;
					rows.Add(new object[] {"Precursors", precursor, monoMz, monoMz, monoMz, 2, mobility[i], 1e5, ms1});
					rows.Add(new object[] {"PasefFrameMsMsInfo", ms2, mobility[i] - 5, mobility[i] + 6, monoMz, 2, 30, precursor++});
					foreach (Tuple<double, double> f in WorkflowRunTests.Fragments(ions[i], i < WorkflowRunTests.peptides.Length, random))
					{
						Peak(bin, f.Item1, f.Item2 / 100, mobility[i], mobility[i] - 5, mobility[i] + 6, 3);
					}
				}
			}
			File.WriteAllText(Path.Combine(path, "analysis.tdf_bin"), bin.ToString());
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(path, "analysis.tdf")))
			{
				conn.Open();
				using (SQLiteCommand cmd = new SQLiteCommand(
					"CREATE TABLE Frames (Id INTEGER PRIMARY KEY, Time REAL, Polarity TEXT, MsMsType INTEGER, NumScans INTEGER, " +
					"MaxIntensity INTEGER, SummedIntensities INTEGER);" +
					"CREATE TABLE GlobalMetadata (Key TEXT PRIMARY KEY, Value TEXT);" +
					"CREATE TABLE Precursors (Id INTEGER PRIMARY KEY, LargestPeakMz REAL, AverageMz REAL, MonoisotopicMz REAL, " +
					"Charge INTEGER, ScanNumber REAL, Intensity REAL, Parent INTEGER);" +
					"CREATE TABLE PasefFrameMsMsInfo (Frame INTEGER, ScanNumBegin INTEGER, ScanNumEnd INTEGER, IsolationMz REAL, " +
					"IsolationWidth REAL, CollisionEnergy REAL, Precursor INTEGER);", conn))
				{
					cmd.ExecuteNonQuery();
				}
				foreach (object[] row in rows)
				{
					using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO " + row[0] + " VALUES (" +
						string.Join(", ", row.Skip(1).Select((v, k) => "@" + k)) + ")", conn))
					{
						for (int k = 1; k < row.Length; k++)
						{
							cmd.Parameters.AddWithValue("@" + (k - 1), row[k]);
						}
						cmd.ExecuteNonQuery();
					}
				}
			}
			return mobility;
		}

		private static long Index(double mz) => (long) Math.Round((Math.Sqrt(mz) - c0) / c1);

		/// <summary>
		/// A peak of the given height at its mobility scan, spread over the scans scanMin..scanMax-1
		/// and over TOF indices ±width around the m/z (a single index when width is 0).
		/// </summary>
		private static void Peak(StringBuilder bin, double mz, double height, int scan, int scanMin, int scanMax, int width)
		{
			double x = (Math.Sqrt(mz) - c0) / c1;
			for (int s = Math.Max(scanMin, scan - 8); s < Math.Min(scanMax, scan + 9); s++)
			{
				for (long index = Index(mz) - width; index <= Index(mz) + width; index++)
				{
					long y = (long) (height * Math.Exp(-Math.Pow((s - scan) / 2.5, 2) / 2 - Math.Pow((index - x) / 1.2, 2) / 2));
					if (y > 0)
					{
						bin.AppendLine(s + " " + index + " " + y);
					}
				}
			}
		}
	}
}
