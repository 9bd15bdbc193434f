using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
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
			double[] mz = channels.Select(c => Tables.Modifications["TMT6plex-Lys" + c].Sites[0].diagnostic_collection[0].Mass + Molecule.massProton).ToArray();
			double[] intensity = mz.Select((m, i) => 1e4 * (i + 1)).ToArray();
			string raw = WorkflowRunTests.RawText(Tables.ToModifications(labels.Take(2)), new[] {mz, intensity});
			string txt = WorkflowRunTests.Run(folder, output, raw, p =>
			{
				p.groups[0].lcmsRunType = LcmsRunTypes.reporterIonMs2;
				p.groups[0].isobaricLabels = labels;
				p.groups[0].reporterMassTolerance = 0.003;
			});
			string evidence = Path.Combine(txt, "evidence.txt");
			string[] sequences = WorkflowRunTests.Column(evidence, "Sequence");
			string[] msmsCounts = WorkflowRunTests.Column(evidence, "MS/MS count");
			string proteinGroups = Path.Combine(txt, "proteinGroups.txt");
			int group = Array.IndexOf(WorkflowRunTests.Column(proteinGroups, "Protein IDs"), "P0TST1");
			double scans = 0;
			foreach (string p in WorkflowRunTests.peptides)
			{
				int row = Array.IndexOf(sequences, p);
				Assert.True(row >= 0, p + " is not in evidence.txt");
				scans += double.Parse(msmsCounts[row], CultureInfo.InvariantCulture);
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
	}
}
