using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Param;
using Xunit;
using Xunit.Abstractions;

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
		private readonly ITestOutputHelper output;

		public ModifiedPeptideSearchRunTests(ITestOutputHelper output)
		{
			this.output = output;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void DependentPeptidesMassDifferencesAndDenovoSequencesNameThePlantedPeptide()
		{
			string txt = WorkflowRunTests.Run(folder, output, (Parameters global) =>
			{
				global.GetParamWithSubParams<bool>("Dependent peptides").Value = true;
				ParameterWithSubParams<bool> massDiff = global.GetParamWithSubParams<bool>("Mass difference search");
				massDiff.Value = true;
				MultiChoiceParam mods = (MultiChoiceParam)massDiff.GetSubParameters().GetParam<int[]>("Modifications");
				mods.Value = new[] {mods.Values.IndexOf("Phospho (STY)")};
				global.GetParamWithSubParams<bool>("De-novo sequencing").Value = true;
			}, null, WorkflowRunTests.RawText(null, null, null, Tuple.Create(basePeptide, 7, "Phospho (STY)")));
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
	}
}
