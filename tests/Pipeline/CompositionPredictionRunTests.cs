using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MsLib.Peaks;
using MsLib.Util;
using NumPluginSvm;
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

		/// <summary>
		/// Remakes the models shipped in conf/isotopicFineStructure (README): compositionPrediction Train
		/// on stand-in runs of 1000 random tryptic peptides each (seeds 1 to 8; no cysteine, whose
		/// carbamidomethyl the stand-in patterns lack), as doubly charged ions and the same run
		/// rewritten as triply charged ones; then per charge and element a support-vector regression of
		/// the min-max normalized features that Train wrote (every n-th row, at most 500) and the
		/// intervals of the predictions of all rows (of predicted counts with at least ten rows). Runs
		/// only when COMPOSITION_TRAIN names a folder for the runs (runs already there are reused);
		/// writes the models into the conf folder beside the tests.
		/// </summary>
		[TrainFact]
		public void TrainModels()
		{
			string root = Environment.GetEnvironmentVariable("COMPOSITION_TRAIN");
			CultureInfo inv = CultureInfo.InvariantCulture;
			Func<string, string> charge3 = mz => ((double.Parse(mz, inv) - Molecule.massProton) * 2 / 3 + Molecule.massProton).ToString("F6", inv);
			for (int seed = 1; seed <= 8; seed++)
			{
				string dir = Path.Combine(root, "run" + seed);
				if (Directory.Exists(dir))
				{
					continue;
				}
				Directory.CreateDirectory(dir);
				Random r = new Random(seed);
				List<string> peptides = new List<string>();
				while (peptides.Count < 1000)
				{
					string p = new string(Enumerable.Range(0, r.Next(6, 20)).Select(i => "AAAAAAAGGGGGGGSSSSSSSPPPPPVVVVVVTTTTTLLLLLLLLLIIIIINNNNDDDDDQQQQEEEEEEMMHHFFFFYYYWW"[r.Next(83)]).ToArray()) + "KR"[r.Next(2)];
					if (p[0] != 'P' && !peptides.Contains(p)) peptides.Add(p);
				}
				string fasta = Path.Combine(dir, "train.fasta");
				File.WriteAllText(fasta, string.Concat(Enumerable.Range(0, 50).Select(i => ">sp|T" + i + "|T" + i + "_TEST Train protein\n" + string.Concat(peptides.Skip(20 * i).Take(20)) + "\n")) +
					">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
				string raw = StandInRun.Write(dir, "train.raw", "thermo",
					StandInRun.Ions(peptides.Select(p => StandInRun.Peptide(p, height: 1e7 * Math.Exp(2 * r.NextDouble() - 1))), WorkflowRunTests.otherProtein), true);
				bool ms1 = false;
				File.WriteAllLines(Path.Combine(dir, "train3.raw"), File.ReadLines(raw).Select(l =>
					l.StartsWith("scan ") ? (ms1 = l.Contains(" ms=1")) ? l : Regex.Replace(l, "precursor=([0-9.]+)", m => "precursor=" + charge3(m.Groups[1].Value)) :
					l.StartsWith("trailer Charge State:") ? "trailer Charge State:\t3" :
					l.StartsWith("trailer Monoisotopic M/Z:") ? "trailer Monoisotopic M/Z:\t" + charge3(l.Split('\t')[1]) :
					ms1 && !l.StartsWith("trailer") ? charge3(l.Split(' ')[0]) + " " + l.Split(' ')[1] : l));
				StandInRun.Run(dir, new[] {raw, Path.Combine(dir, "train3.raw")}, fasta, w =>
				{
					w.Params.compositionPrediction = CompositionPredictionMode.Train;
					w.Params.numThreads = 2;
				});
			}
			string conf = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure");
			foreach (int charge in new[] {2, 3})
			{
				foreach ((string element, double gamma, double epsilon) in new[] {("S", 1, 0.02), ("O", 0.1, 0.1), ("H", 1, 0.1)})
				{
					string name = "charge" + charge + "_" + element + "_240000_";
					string[][] rows = Directory.GetFiles(root, "*_" + element + "_charge" + charge + ".features.txt", SearchOption.AllDirectories)
						.SelectMany(f => File.ReadLines(f).Skip(1)).Select(l => l.Split('\t')).ToArray();
					// The features (from the fifth column on) and the element's count per mass, the regression's output.
					string[] header = ElementSpecificFeatures.element2IndependentFeatureHeader[element].Split('\t');
					string[] columns = header.Skip(4).Take(header.Length - 5).Append("#" + element + "/mass center pm").ToArray();
					int n = columns.Length - 1;
					File.WriteAllLines(Path.Combine(conf, name + "FeaturesMinMax.txt"), new[] {"Feature\tMin\tMax"}.Concat(columns.Select((c, j) =>
						c + "\t" + rows.Min(x => double.Parse(x[4 + j], inv)).ToString("R", inv) + "\t" + rows.Max(x => double.Parse(x[4 + j], inv)).ToString("R", inv))));
					Dictionary<string, Tuple<double, double>> minMax = Normalization.GetFeaturesMinMaxDict(charge, element, 240000);
					double[][] x = rows.Select(row => columns.Select((c, j) => Normalization.NormalizeOneFeature(c, double.Parse(row[4 + j], inv), minMax)).ToArray()).ToArray();
					SvmRegression svm = new SvmRegression();
					Parameters parameters = svm.Parameters;
					parameters.GetParam<double>("C").Value = 10;
					parameters.GetParam<double>("Epsilon").Value = epsilon;
					parameters.GetParamWithSubParams<int>("Kernel").GetSubParameters().GetParam<double>("Gamma").Value = gamma;
					int step = rows.Length / 500 + 1;
					RegressionModel model = svm.Train(x.Where((v, i) => i % step == 0).Select(v => (BaseVector) new DoubleArrayVector(v.Take(n).ToArray())).ToArray(),
						x.Where((v, i) => i % step == 0).Select(v => v[n]).ToArray(), parameters, 1);
					using (FileStream stream = File.Create(Path.Combine(conf, name + "RegressionModel.bin")))
					{
#pragma warning disable SYSLIB0011
						new BinaryFormatter().Serialize(stream, model);
#pragma warning restore SYSLIB0011
					}
					// The predictions of all rows, from which the intervals are written into the conf folder.
					string table = Path.Combine(root, name + "predictions.txt");
					File.WriteAllLines(table, new[] {string.Join("\t", columns) + "\t#" + element + "\tPrediction"}.Concat(x.Select((v, i) =>
						string.Join("\t", v.Select(d => d.ToString("R", inv))) + "\t" + rows[i][4 + n + 1] + "\t" + model.Predict(new DoubleArrayVector(v.Take(n).ToArray())).ToString("R", inv))));
					PredictionInterpretation.GetPredictionInterpretation(table, table + ".out", "#" + element + "/mass center pm", 10, charge, element, 240000);
				}
			}
		}

		private sealed class TrainFactAttribute : FactAttribute
		{
			public TrainFactAttribute()
			{
				Skip = Environment.GetEnvironmentVariable("COMPOSITION_TRAIN") == null ? "remakes the shipped composition models (README)" : null;
			}
		}
	}
}
