using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLibS.Mol;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using Xunit;

namespace Tests.Pipeline
{
	/// <summary>
	/// The searches for peptides the main search cannot explain, switched on on the parameter page
	/// and run the way the Start button runs the workflow: the run of WorkflowRunTests with one more
	/// ion, TGLEAYVSDNFK phosphorylated on its serine, while no variable modification is configured
	/// but the defaults (oxidation, protein N-terminal acetylation).
	/// </summary>
	public class ModifiedPeptideSearchRunTests : IDisposable
	{
		private const string basePeptide = "TGLEAYVSDNFK";
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));

		public ModifiedPeptideSearchRunTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void DependentPeptidesMassDifferencesAndDenovoSequencesNameThePlantedPeptide()
		{
			string txt = Run(global =>
			{
				global.GetParamWithSubParams<bool>("Dependent peptides").Value = true;
				ParameterWithSubParams<bool> massDiff = global.GetParamWithSubParams<bool>("Mass difference search");
				massDiff.Value = true;
				MultiChoiceParam mods = (MultiChoiceParam)massDiff.GetSubParameters().GetParam<int[]>("Modifications");
				mods.Value = new[] {mods.Values.IndexOf("Phospho (STY)")};
				global.GetParamWithSubParams<bool>("De-novo sequencing").Value = true;
			});
			// Dependent peptides: the phosphopeptide's feature as its base peptide shifted by the
			// mass of HPO3, named by the cluster of that mass.
			string[] baseSequences = WorkflowRunTests.Column(Path.Combine(txt, "dependentPeptides.txt"), "Base peptide sequence");
			Assert.Contains(basePeptide, baseSequences);
			string allPeptides = Path.Combine(txt, "allPeptides.txt");
			int dp = Array.IndexOf(WorkflowRunTests.Column(allPeptides, "DP Base Sequence"), basePeptide);
			Assert.True(dp >= 0, "No dependent peptide of " + basePeptide);
			Assert.Equal(79.96633, double.Parse(WorkflowRunTests.Column(allPeptides, "DP Mass Difference")[dp], CultureInfo.InvariantCulture), 2);
			Assert.Contains("Phospho", WorkflowRunTests.Column(allPeptides, "DP Modification")[dp]);
			// Mass-difference search: the same feature from its mass alone.
			int md = Array.IndexOf(WorkflowRunTests.Column(allPeptides, "MD sequence"), basePeptide);
			Assert.True(md >= 0, "No mass difference match of " + basePeptide);
			Assert.Equal("Phospho (STY)", WorkflowRunTests.Column(allPeptides, "MD modification")[md]);
			// De novo sequencing: a spectrum holding all b and y ions of a peptide reads as it (I and L
			// have one mass).
			Assert.Contains("VDEY{I|L}TNAQPSGWK", WorkflowRunTests.Column(Path.Combine(txt, "msmsScans.txt"), "DN Sequence"));
		}

		/// <summary>
		/// Saves the parameters of the page (the defaults, changed by setGlobal) with the stand-in run
		/// and the database, loads them into a new model and runs all its jobs; returns the txt folder.
		/// </summary>
		private string Run(Action<Parameters> setGlobal)
		{
			string raw = Path.Combine(folder, "tiny.raw");
			File.WriteAllText(raw, WorkflowRunTests.RawText(Tuple.Create(basePeptide, 7, "Phospho (STY)")));
			string fasta = Path.Combine(folder, "tiny.fasta");
			File.WriteAllText(fasta, ">sp|P0TST1|TST1_HUMAN Test protein one\n" + WorkflowRunTests.protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + WorkflowRunTests.otherProtein + "\n");
			WorkflowModel window = new WorkflowModel();
			window.BasicParams.FilePaths = new[] {raw};
			window.BasicParams.Experiments = new[] {"tiny"};
			window.BasicParams.Fractions = new[] {short.MaxValue};
			window.BasicParams.Ptms = new[] {false};
			window.BasicParams.ParamGroupIndices = new[] {0};
			Parameters global = window.GetGlobalParameters();
			setGlobal(global);
			window.UpdateParameters(global, new[] {window.GetGroupParams(window.GetGroupParameters())});
			window.Params.fastaFiles = new[] {new FastaFileInfo(fasta) {identifierParseRule = ">.*\\|(.*)\\|"}};
			string parameterFile = Path.Combine(folder, "mqpar.xml");
			window.SaveParameters(parameterFile);
			WorkflowModel model = new WorkflowModel();
			model.LoadParameters(parameterFile);
			ServerSessionProxy session = new ServerSessionProxy();
			session.Init(model, false);
			List<WorkDispatcher> jobs = session.GetJobs();
			session.StartProcessing(0, jobs.Count - 1);
			DateTime end = DateTime.Now.AddSeconds(120);
			while (session.IsProcessing && DateTime.Now < end)
			{
				Thread.Sleep(100);
			}
			Assert.False(session.IsProcessing, "The run did not end within two minutes.");
			string message = session.PollMessage();
			Assert.True(message == null, message);
			return Path.Combine(folder, "combined", "txt");
		}
	}
}
