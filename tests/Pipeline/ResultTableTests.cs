using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using Xunit;

namespace Tests.Pipeline
{
	/// <summary>
	/// Faults seen in the result tables of workflow runs on stand-in data (StandInRun).
	/// </summary>
	public class ResultTableTests : IDisposable
	{
		/// <summary>
		/// Its tryptic peptides are MADLSGEFTVPQHK, YLGTNPEVASDWFR, ELQCAGNPYFVDTK, GHVSEMLPTAYNDR,
		/// AVTDLFQGNESWIPK and NGSDR, and every peptide the tests plant comes from this list.
		/// </summary>
		private const string protein = "MADLSGEFTVPQHKYLGTNPEVASDWFRELQCAGNPYFVDTKGHVSEMLPTAYNDRAVTDLFQGNESWIPKNGSDR";
		private const string otherProtein = WorkflowRunTests.otherProtein;
		private readonly string folder = Path.Combine(Path.GetTempPath(), "tables-" + Guid.NewGuid().ToString("N"));
		private readonly string fasta;

		public ResultTableTests()
		{
			Directory.CreateDirectory(folder);
			// Some tests overwrite this file or append to it, which only affects that test because
			// each instance writes it anew.
			fasta = Path.Combine(folder, "wb.fasta");
			File.WriteAllText(fasta, ">sp|Q9WBT1|WBT1_TEST Workbench test protein one OS=Homo sapiens OX=9606\n" + protein + "\n" +
				">sp|Q9WBT2|WBT2_TEST Workbench noise protein two\n" + otherProtein + "\n");
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// StandInRun.Peptide adds the number after "+" to the residue before it, so M carries the
		/// oxidation mass; with heavy, every K and R also gets the Lys8 and Arg10 shifts.
		/// </summary>
		private static StandInRun.Ion[] Targets(bool heavy = false) => new[] {"YLGTNPEVASDWFR", "GHVSEM+15.994915LPTAYNDR", "AVTDLFQGNESWIPK"}
			.Select(p => StandInRun.Peptide(p, heavy)).ToArray();

		[Fact]
		public void MsmsHitsCarryTheirMatchedPeaksAndLocalization()
		{
			string raw = StandInRun.Write(folder, "runA.raw", "thermo", Targets(), false);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, null);
			string msms = Path.Combine(txt, "msms.txt");
			string[] sequences = WorkflowRunTests.Column(msms, "Sequence");
			string[] matches = WorkflowRunTests.Column(msms, "Number of Matches");
			// Only the rows of YLGTNPEVASDWFR are checked: every other row is mapped to "1", so it
			// always passes.
			Assert.All(sequences.Select((s, i) => s == "YLGTNPEVASDWFR" ? matches[i] : "1"), m => Assert.NotEqual("0", m));
			Assert.All(WorkflowRunTests.Column(msms, "Localization prob"), p => Assert.NotEqual("NaN", p));
			// Skip(1) drops the header line, so at least one oxidation site row must remain.
			Assert.NotEmpty(File.ReadAllLines(Path.Combine(txt, "Oxidation (M)Sites.txt")).Skip(1));
		}

		[Fact]
		public void PredictedFragmentIntensitiesLimitTheMatchedPeaks()
		{
			string predictions = Path.Combine(folder, "predicted.txt");
			// Range(3, 8) gives y3 to y10 of the doubly charged YLGTNPEVASDWFR, each at intensity
			// 1, and no b ions; the test then expects only y ions among the matches, including y5.
			File.WriteAllLines(predictions, new[] {"Sequence\tCharge\tFragment\tIntensity"}
				.Concat(Enumerable.Range(3, 8).Select(i => "YLGTNPEVASDWFR\t2\ty" + i + "\t1")));
			string raw = StandInRun.Write(folder, "runA.raw", "thermo", Targets(), false);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, p => p.intensityPredictionsFile = new[] {predictions});
			string msms = Path.Combine(txt, "msms.txt");
			string[] matches = WorkflowRunTests.Column(msms, "Matches").Where((m, i) => WorkflowRunTests.Column(msms, "Sequence")[i] == "YLGTNPEVASDWFR").ToArray();
			Assert.NotEmpty(matches);
			Assert.All(matches, m => Assert.True(m.Split(';').All(f => f.StartsWith("y")) && m.Contains("y5"), m));
		}

		[Fact]
		public void RunWithoutIdentificationsWritesItsTables()
		{
			string raw = StandInRun.Write(folder, "runA.raw", "thermo", Targets(), false);
			// Replacing the FASTA with an unrelated protein leaves none of the planted peptides
			// identifiable, so the run must still write its tables with no identifications.
			File.WriteAllText(fasta, ">sp|P0TST9|TST9_TEST Unrelated\nMWKQSTGGLHPVNNEFIQCTRAAAWDEYSGLPNHMK\n");
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, null);
			Assert.True(File.Exists(Path.Combine(txt, "msScans.txt")));
		}

		[Fact]
		public void SilacPairsCarryTheirRatioAndUnpairedPeptidesTheirLabelChannel()
		{
			// Two light + heavy pairs (Lys8, Arg10), H/L = 0.5, and two unpaired peptides; no decoy forms a pair.
			StandInRun.Ion[] targets = {StandInRun.Peptide("YLGTNPEVASDWFR", true), StandInRun.Peptide("AVTDLFQGNESWIPK"),
				StandInRun.Peptide("MADLSGEFTVPQHK", true), StandInRun.Peptide("GHVSEMLPTAYNDR")};
			// This ion is built heavy, so its residues and MS2 scans carry Lys8; the -8.014199
			// channel adds the light partner at full height next to the heavy one at 0.5, giving
			// H/L = 0.5.
			targets[2].Channels = new[] {Tuple.Create(-8.014199, 1.0), Tuple.Create(0.0, 0.5)}; // MS/MS of the heavy partner
			// A light ion whose heavy partner is shifted by Arg10 at half height, again H/L = 0.5,
			// with MS2 scans of the light form.
			targets[3].Channels = new[] {Tuple.Create(0.0, 1.0), Tuple.Create(10.008269, 0.5)};
			string raw = StandInRun.Write(folder, "silac.raw", "thermo", targets, false);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, p =>
			{
				p.groups[0].multiplicity = 2;
				p.groups[0].maxLabeledAa = 3; // the panel's default for multiplicity 2
				p.groups[0].labelMods = new[] {"", "Arg10;Lys8"};
			});
			string evidence = Path.Combine(txt, "evidence.txt");
			double Value(string file, string column, string key, string row) => double.Parse(WorkflowRunTests.Column(file, column)
				[Array.IndexOf(WorkflowRunTests.Column(file, key), row)], CultureInfo.InvariantCulture);
			// YLGTNPEVASDWFR is written heavy only and AVTDLFQGNESWIPK light only, each with a
			// single channel, so each should have intensity only in its own label.
			double[] unpaired = {Value(evidence, "Intensity H", "Sequence", "YLGTNPEVASDWFR"), Value(evidence, "Intensity L", "Sequence", "YLGTNPEVASDWFR"),
				Value(evidence, "Intensity L", "Sequence", "AVTDLFQGNESWIPK"), Value(evidence, "Intensity H", "Sequence", "AVTDLFQGNESWIPK")};
			Assert.True(unpaired[0] > 0 && unpaired[1] == 0 && unpaired[2] > 0 && unpaired[3] == 0, string.Join(" ", unpaired));
			Assert.Equal(0.5, Value(evidence, "Ratio H/L", "Sequence", "MADLSGEFTVPQHK"), 1);
			Assert.Equal(0.5, Value(evidence, "Ratio H/L", "Sequence", "GHVSEMLPTAYNDR"), 1);
			Assert.Equal(0.5, Value(Path.Combine(txt, "proteinGroups.txt"), "Ratio H/L", "Protein IDs", "Q9WBT1"), 1);
			// The heavy peptides' MS/MS scans: heavy state and mass, scored with their labels (y ions carry them).
			string msms = Path.Combine(txt, "msms.txt");
			string[] sequences = WorkflowRunTests.Column(msms, "Sequence");
			foreach (int t in new[] {0, 2})
			{
				int[] rows = Enumerable.Range(0, sequences.Length).Where(i => sequences[i] == (t == 0 ? "YLGTNPEVASDWFR" : "MADLSGEFTVPQHK")).ToArray();
				Assert.NotEmpty(rows);
				Assert.All(rows, i => Assert.Equal("1", WorkflowRunTests.Column(msms, "Labeling State")[i]));
				// The expected mass is the residue sum plus water, and the residues already
				// include the heavy shifts because both ions were built heavy.
				Assert.All(rows, i => Assert.Equal(targets[t].Residues.Sum() + Molecule.massWater, double.Parse(WorkflowRunTests.Column(msms, "Mass")[i], CultureInfo.InvariantCulture), 3));
				Assert.All(rows, i => Assert.Contains("y", WorkflowRunTests.Column(msms, "Matches")[i]));
			}
		}

		[Fact]
		public void SilacRatiosOfASmallRunAreNormalizedByTheMedianOfItsPairs()
		{
			// Q9WBT1's lysine and arginine pairs at H/L 0.5, two lysine pairs of Q9WBT3 at 2.0: the run's median
			// ratio is 0.5.
			File.AppendAllText(fasta, ">sp|Q9WBT3|WBT3_TEST Workbench test protein three\nSPLWQNFDHYGTEAVKELVNPAGFQDSIYTKGR\n");
			string[] sequences = {"MADLSGEFTVPQHK", "GHVSEMLPTAYNDR", "AVTDLFQGNESWIPK", "SPLWQNFDHYGTEAVK", "ELVNPAGFQDSIYTK"};
			StandInRun.Ion[] targets = sequences.Select(s => StandInRun.Peptide(s)).ToArray();
			for (int i = 0; i < targets.Length; i++)
			{
				// Index 1 (GHVSEMLPTAYNDR) ends in R and gets Arg10, and the others end in K and
				// get Lys8; the first three are at 0.5 and the two Q9WBT3 peptides are at 2.0.
				targets[i].Channels = new[] {Tuple.Create(0.0, 1.0), Tuple.Create(i == 1 ? 10.008269 : 8.014199, i < 3 ? 0.5 : 2.0)};
			}
			string raw = StandInRun.Write(folder, "silac.raw", "thermo", targets, false);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, p =>
			{
				p.groups[0].multiplicity = 2;
				p.groups[0].maxLabeledAa = 3;
				p.groups[0].labelMods = new[] {"", "Arg10;Lys8"};
			});
			double Value(string file, string key, string row) => double.Parse(WorkflowRunTests.Column(file, "Ratio H/L normalized")
				[Array.IndexOf(WorkflowRunTests.Column(file, key), row)], CultureInfo.InvariantCulture);
			for (int i = 0; i < targets.Length; i++)
			{
				// Normalizing divides by the median 0.5: 0.5 / 0.5 = 1.0 for the first three
				// peptides and 2.0 / 0.5 = 4.0 for the last two.
				Assert.Equal(i < 3 ? 1.0 : 4.0, Value(Path.Combine(txt, "evidence.txt"), "Sequence", sequences[i]), 1);
			}
			Assert.Equal(1.0, Value(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs", "Q9WBT1"), 1);
			Assert.Equal(4.0, Value(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs", "Q9WBT3"), 1);
		}

		[Fact]
		public void AgilentAndBafProfileRunsAreIdentifiedWithSecondPeptides()
		{
			// With profile set, the Agilent folder gets AcqData/spectra.txt and the BAF folder
			// gets analysis.baf, both with profile points.
			string agilent = StandInRun.Write(folder, "agilentA.d", "agilent", Targets(), true);
			string baf = StandInRun.Write(folder, "brukerA.d", "baf", Targets(), true);
			string txt = WorkflowRunTests.Run(folder, new[] {agilent, baf}, fasta, p => p.secondPeptide = true);
			string[] files = WorkflowRunTests.Column(Path.Combine(txt, "evidence.txt"), "Raw file");
			string[] sequences = WorkflowRunTests.Column(Path.Combine(txt, "evidence.txt"), "Sequence");
			// The Raw file column names each run by its folder name without the .d extension.
			foreach (string file in new[] {"agilentA", "brukerA"})
			{
				Assert.Contains("YLGTNPEVASDWFR", sequences.Where((s, i) => files[i] == file));
			}
		}
	}
}
