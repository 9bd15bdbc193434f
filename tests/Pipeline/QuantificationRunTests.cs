using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using MsLib.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;
using Xunit;
using Xunit.Abstractions;

namespace Tests.Pipeline
{
	/// <summary>
	/// Runs of the tiny dataset of WorkflowRunTests with the quantification options on, each checked
	/// in the result tables.
	/// </summary>
	public class QuantificationRunTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
		private readonly ITestOutputHelper output;

		public QuantificationRunTests(ITestOutputHelper output)
		{
			this.output = output;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void ReporterIntensitiesOfTheMs2ScansReachEvidenceAndProteinGroups()
		{
			// TMT6plex on N-termini and lysines; each MS2 scan of the three peptides carries the six
			// reporter ions with intensities 1:2:...:6.
			string[] channels = {"126", "127", "128", "129", "130", "131"};
			string[] labels = channels.SelectMany(c => new[] {"TMT6plex-Nter" + c, "TMT6plex-Lys" + c}).ToArray();
			// The reporter ions at their true m/z.
			double[] mz = {126.127726, 127.124761, 128.134436, 129.131471, 130.141145, 131.138180};
			double[] intensity = mz.Select((m, i) => 1e4 * (i + 1)).ToArray();
			string raw = WorkflowRunTests.RawText(Tables.ToModifications(labels.Take(2)), new[] {mz, intensity});
			string txt = WorkflowRunTests.Run(folder, output, p =>
			{
				p.groups[0].lcmsRunType = LcmsRunTypes.reporterIonMs2;
				p.groups[0].isobaricLabels = labels;
				p.groups[0].reporterMassTolerance = 0.003;
			}, raw);
			string evidence = Path.Combine(txt, "evidence.txt");
			string[] sequences = WorkflowRunTests.Column(evidence, "Sequence");
			string[] msmsCounts = WorkflowRunTests.Column(evidence, "MS/MS count");
			string[] massErrors = WorkflowRunTests.Column(evidence, "Mass error [ppm]");
			string msms = Path.Combine(txt, "msms.txt");
			string[] msmsSequences = WorkflowRunTests.Column(msms, "Sequence");
			string[] matches = WorkflowRunTests.Column(msms, "Number of Matches");
			string proteinGroups = Path.Combine(txt, "proteinGroups.txt");
			int group = Array.IndexOf(WorkflowRunTests.Column(proteinGroups, "Protein IDs"), "P0TST1");
			double scans = 0;
			foreach (string p in WorkflowRunTests.peptides)
			{
				int row = Array.IndexOf(sequences, p);
				Assert.True(row >= 0, p + " is not in evidence.txt");
				scans += double.Parse(msmsCounts[row], CultureInfo.InvariantCulture);
				// The precursor with its labels, and each of its planted b (from b2) and y ions matched
				// with the labels the search used.
				Assert.InRange(double.Parse(massErrors[row], CultureInfo.InvariantCulture), -5, 5);
				Assert.All(msmsSequences.Select((q, i) => q == p ? matches[i] : null).Where(m => m != null), m => Assert.Equal(2 * p.Length - 3, int.Parse(m)));
				for (int i = 0; i < channels.Length; i++)
				{
					double reporter = double.Parse(WorkflowRunTests.Column(evidence, "Reporter intensity " + i)[row], CultureInfo.InvariantCulture);
					Assert.Equal(intensity[i] * double.Parse(msmsCounts[row], CultureInfo.InvariantCulture), reporter, 1.0);
				}
			}
			for (int i = 0; i < channels.Length; i++)
			{
				double reporter = double.Parse(WorkflowRunTests.Column(proteinGroups, "Reporter intensity " + i)[group], CultureInfo.InvariantCulture);
				Assert.Equal(intensity[i] * scans, reporter, 1.0);
			}
		}

		/// <summary>
		/// The five tryptic peptides of the first protein at heights 1:2:4:0.5:3 (StandInRun), in
		/// profile MS1 scans when profile, run with setUp; the folder of the result tables.
		/// </summary>
		private string FivePeptideRun(Action<MaxQuantParams> setUp, bool profile = false)
		{
			string fasta = Path.Combine(folder, "tiny.fasta");
			File.WriteAllText(fasta, ">sp|P0TST1|TST1_HUMAN Test protein one\n" + WorkflowRunTests.protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
			double[] heights = {1e7, 2e7, 4e7, 0.5e7, 3e7};
			string raw = StandInRun.Write(folder, "tiny.raw", "thermo", fivePeptides.Select((p, i) =>
				StandInRun.Peptide(p, height: heights[i])), profile);
			return WorkflowRunTests.Run(folder, new[] {raw}, fasta, setUp);
		}

		private static readonly string[] fivePeptides = {"MSAGLDEVIK", "VDEYLTNAQPSGWK", "EVNLLSDIFAGHPR", "TGLEAYVSDNFK", "LAGTEYHDQSVR"};

		[Fact]
		public void Top3IsTheMeanOfTheThreeMostIntensePeptides()
		{
			string txt = FivePeptideRun(p => p.top3 = true);
			string peptidesFile = Path.Combine(txt, "peptides.txt");
			string[] sequences = WorkflowRunTests.Column(peptidesFile, "Sequence");
			string[] intensities = WorkflowRunTests.Column(peptidesFile, "Intensity");
			// The peptides planted at heights 4, 3 and 2.
			double mean = new[] {2, 4, 1}.Average(i => double.Parse(intensities[Array.IndexOf(sequences, fivePeptides[i])], CultureInfo.InvariantCulture));
			string proteinGroups = Path.Combine(txt, "proteinGroups.txt");
			int group = Array.IndexOf(WorkflowRunTests.Column(proteinGroups, "Protein IDs"), "P0TST1");
			Assert.True(mean > 0);
			// Uncalibrated with the shipped (empty) list of standard proteins; one experiment, "tiny".
			foreach (string column in new[] {"Top3", "Top3 tiny"})
			{
				Assert.Equal(mean, double.Parse(WorkflowRunTests.Column(proteinGroups, column)[group], CultureInfo.InvariantCulture), mean * 1e-4);
			}
		}

		[Fact]
		public void AvalonGivesTheProteinWithFivePeptidesAllOfItsTotal()
		{
			// The model learns from the proteins with five peptides or more and scales the values of
			// those with three or more to a total of 3e9: here the one protein.
			string txt = FivePeptideRun(p => p.avalon = true);
			string proteinGroups = Path.Combine(txt, "proteinGroups.txt");
			int group = Array.IndexOf(WorkflowRunTests.Column(proteinGroups, "Protein IDs"), "P0TST1");
			Assert.Equal(3e9, double.Parse(WorkflowRunTests.Column(proteinGroups, "AVALON")[group], CultureInfo.InvariantCulture), 1e3);
		}

		[Fact]
		public void MatchingBetweenRunsWithFdrTransfersThePeptideWithoutMsms()
		{
			// The second run lacks the MS2 scans of the first peptide; matching between runs finds
			// its feature, with the error rate of the transfer.
			string raw = WorkflowRunTests.RawText();
			string mz = (AminoAcids.CalcMonoisotopicMass(WorkflowRunTests.peptides[0]) / 2 + Molecule.massProton).ToString("F5", CultureInfo.InvariantCulture);
			string raw1 = Regex.Replace(raw, "scan \\d+ [^\n]*precursor=" + mz + "[^\n]*\n(?:(?!scan )[^\n]*\n)*", "");
			string txt = WorkflowRunTests.Run(folder, output, p =>
			{
				p.matchBetweenRuns = true;
				p.matchBetweenRunsFdr = true;
				p.matchUnidentifiedFeatures = true;
			}, raw, raw1);
			string evidence = Path.Combine(txt, "evidence.txt");
			string[] sequences = WorkflowRunTests.Column(evidence, "Sequence");
			string[] files = WorkflowRunTests.Column(evidence, "Raw file");
			string[] types = WorkflowRunTests.Column(evidence, "Type");
			Assert.Contains(Enumerable.Range(0, sequences.Length), i =>
				sequences[i] == WorkflowRunTests.peptides[0] && files[i] == "tiny1" && types[i] == "MULTI-MATCH");
			// The error rates of the matches into the second run.
			Assert.True(File.Exists(Path.Combine(folder, "tiny1", "p0", "tiny1" + Suffix.mbrFdr)));
		}

		[Fact]
		public void IsotopeCalculationsGiveTheDeuteriumContentOfEachPeptide()
		{
			// Each peptide's MS1 pattern is that of its composition with hydrogen's natural deuterium
			// (0.0115 %), none added: its M+1/M ratio and spacing give that content, on the grid the
			// calculation searches (0 to 1.03 %).
			string txt = FivePeptideRun(p => p.isotopeCalc = true, true);
			string file = Path.Combine(txt, "peptides.txt");
			string[] sequences = WorkflowRunTests.Column(file, "Sequence");
			foreach (string column in new[] {"Deuterium frac (mass)", "Deuterium frac (ratio)"})
			{
				string[] values = WorkflowRunTests.Column(file, column);
				foreach (string p in fivePeptides)
				{
					double d = double.Parse(values[Array.IndexOf(sequences, p)], CultureInfo.InvariantCulture);
					Assert.Equal(0.000115, d, 1e-5);
				}
			}
		}

		[Fact]
		public void NeucodeChannelsResolvedAtHighResolutionReachEvidenceAndProteinGroups()
		{
			// The lysines of each peptide carry the two NeuCode labels 36 mDa apart, 1:3; the MS1 scans
			// resolve the pair, the features are found on them merged at 30 mDa. The second protein's
			// peptides (the decoy ions) give the target-decoy statistics.
			string[] labels = {"K6020", "K0800"};
			double[] dm = labels.Select(l => Tables.Modifications[l].DeltaMass).ToArray();
			string fasta = Path.Combine(folder, "tiny.fasta");
			File.WriteAllText(fasta, ">sp|P0TST1|TST1_HUMAN Test protein one\n" + WorkflowRunTests.protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
			StandInRun.Ion[] targets = WorkflowRunTests.peptides.Select(p => StandInRun.Peptide(p.Replace("K", "K+" + dm.Average().ToString("F6", CultureInfo.InvariantCulture)))).ToArray();
			foreach (StandInRun.Ion ion in targets.Where((t, i) => WorkflowRunTests.peptides[i].EndsWith("K")))
			{
				ion.Channels = new[] {Tuple.Create(dm[0] - dm.Average(), 0.25), Tuple.Create(dm[1] - dm.Average(), 0.75)};
			}
			string raw = StandInRun.Write(folder, "tiny.raw", "thermo", targets, false);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, p =>
			{
				p.groups[0].lcmsRunType = LcmsRunTypes.neuCode;
				p.groups[0].neucodeLabels = labels;
				p.groups[0].neucodeResolution = 30;
				p.groups[0].neucodeResolutionInMda = true;
				p.groups[0].neucodeMaxPpm = 3;
			});
			string evidence = Path.Combine(txt, "evidence.txt");
			string[] sequences = WorkflowRunTests.Column(evidence, "Sequence");
			foreach (string p in WorkflowRunTests.peptides.Where(p => p.EndsWith("K")))
			{
				int row = Array.IndexOf(sequences, p);
				Assert.True(row >= 0, p + " is not in evidence.txt");
				double[] channel = labels.Select(l => double.Parse(WorkflowRunTests.Column(evidence, "Neucode " + l)[row], CultureInfo.InvariantCulture)).ToArray();
				Assert.Equal(3, channel[1] / channel[0], 1);
			}
			string proteinGroups = Path.Combine(txt, "proteinGroups.txt");
			int group = Array.IndexOf(WorkflowRunTests.Column(proteinGroups, "Protein IDs"), "P0TST1");
			double[] protein = labels.Select(l => double.Parse(WorkflowRunTests.Column(proteinGroups, "Neucode " + l)[group], CultureInfo.InvariantCulture)).ToArray();
			Assert.Equal(3, protein[1] / protein[0], 1);
		}
	}
}
