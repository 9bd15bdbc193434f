using System;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MsLib.Util;
using Xunit;

namespace Tests.Pipeline
{
	/// <summary>
	/// Composition prediction run the way the Start button runs it, on a Thermo run whose MS1 scans
	/// are profile scans holding each peptide's isotope pattern of its composition: the shipped
	/// models (conf/isotopicFineStructure) predict the sulfur and hydrogen counts of the identified
	/// peptides before the identification filter, whose intervals hold their true compositions.
	/// </summary>
	public class CompositionPredictionRunTests : IDisposable
	{
		private const string protein = "MADLSGEFTVPQHKYLGTNPEVASDWFRELQCAGNPYFVDTKGHVSEMLPTAYNDRAVTDLFQGNESWIPKNGSDR";
		private static readonly string[] planted = {"YLGTNPEVASDWFR", "GHVSEMLPTAYNDR", "AVTDLFQGNESWIPK"};
		private readonly string folder = Path.Combine(Path.GetTempPath(), "composition-" + Guid.NewGuid().ToString("N"));

		public CompositionPredictionRunTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void PredictedCompositionsAreThoseOfThePlantedPeptides()
		{
			string fasta = Path.Combine(folder, "wb.fasta");
			File.WriteAllText(fasta, ">sp|Q9WBT1|WBT1_TEST Workbench test protein one\n" + protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
			string raw = StandInRun.Write(folder, "runA.raw", "thermo",
				planted.Select(p => StandInRun.Peptide(p)), true);
			string txt = WorkflowRunTests.Run(folder, new[] {raw}, fasta, p => p.compositionPrediction = CompositionPredictionMode.Predict);
			Assert.All(planted, p => Assert.Contains(p, WorkflowRunTests.Column(Path.Combine(txt, "evidence.txt"), "Sequence")));
			RunLayer layer = new Run(raw).GetPosLayer();
			PeakListLayer peaks = layer.PeakListLayer;
			CompositionInfo predicted = peaks.CompositionInfo;
			Assert.NotNull(predicted);
			int found = 0;
			for (int m = 0; m < peaks.MultipletCount; m++)
			{
				string sequence = layer.GetBestHitForMultiplet(m, out object _, out int _)?[0].Peptide1.Sequence;
				if (!planted.Contains(sequence))
				{
					continue;
				}
				Molecule composition = MolUtil.GetPeptideMolecule(sequence);
				// Sulfur shows in the +2 peak, hydrogen in the mass and its defect.
				Assert.Equal(composition.GetSCount(), predicted.countS[m]);
				Assert.InRange(predicted.countH[m], composition.GetHCount() - 3, composition.GetHCount() + 3);
				// The peptide's true composition lies in the intervals the identification filter checks.
				Assert.True(predicted.FitsAt(composition, m), sequence + ": O " + composition.GetOCount() + " in [" + predicted.minO[m] + "," + predicted.maxO[m] +
					"], H " + composition.GetHCount() + " in [" + predicted.minH[m] + "," + predicted.maxH[m] + "]");
				found++;
			}
			Assert.True(found >= planted.Length, "Compositions were predicted for " + found + " multiplets of the planted peptides.");
			layer.Dispose();
		}

	}
}
