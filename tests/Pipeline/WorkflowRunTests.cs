using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Util;
using Xunit;
using Xunit.Abstractions;

namespace Tests.Pipeline
{
	/// <summary>
	/// The whole analysis on a tiny run: a Thermo stand-in raw file whose MS1 scans carry the isotope
	/// patterns of three tryptic peptides of one protein, eluting one after the other, and whose MS2
	/// scans carry the b and y ions of these peptides. The parameter file names the raw file and a
	/// FASTA database; the workflow model makes the steps from it, and they run one after another as
	/// the window's Start button runs them.
	/// </summary>
	public partial class WorkflowRunTests : IDisposable
	{
		private const string protein = "MSAGLDEVIKVDEYLTNAQPSGWKEVNLLSDIFAGHPRTGLEAYVSDNFKLAGTEYHDQSVR";
		private static readonly string[] peptides = {"VDEYLTNAQPSGWK", "EVNLLSDIFAGHPR", "TGLEAYVSDNFK"};
		private const string otherProtein = "MKTAYIAKQRQISFVKSHFSRQLEERLGLIEVQAPILSRVGDGTQDNLSGAEKAVQVKVKALPDAQFEVVHSLAKWKRQTLGQHDFSAGEGLYTHMKALRPDEDRLSPLHSVYVDQWDWERVMGDGERQFSTLKSTVEAIWAGIKATEAAVSEEFGLAPFLPDQIHFVHSQELLSRYPDLDAKGRERAIAKDLGAVFLVGIGGKLSDGHRHDVRAPDYDDWSTPSELGHAGLNGDILVWNPVLEDAFELSSMGIRVDADTLKHQLALTGDEDRLELEWHQALLRGEMPQTIGGGIGQSRLTMLLLQLPHHIRMLLWQIDEAIR";
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
		private readonly ITestOutputHelper output;

		public WorkflowRunTests(ITestOutputHelper output)
		{
			this.output = output;
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void WorkflowIdentifiesTheProteinAndItsPeptides()
		{
			WorkflowModel window = Window(StandInRun.RawText(peptides, otherProtein), ">sp|P0TST1|TST1_HUMAN Test protein one\n" + protein + "\n" +
				">sp|P0TST2|TST2_HUMAN Test protein two\n" + otherProtein + "\n");
			// iBAQ with the shipped (empty) list of standard proteins: intensity over the number of
			// theoretical peptides, uncalibrated.
			window.Params.ibaq = true;
			Run(window);

			string txt = Path.Combine(folder, "combined", "txt");
			string[] evidence = Column(Path.Combine(txt, "evidence.txt"), "Sequence");
			string[] features = Column(Path.Combine(txt, "allPeptides.txt"), "Sequence");
			string[] peptideSequences = Column(Path.Combine(txt, "peptides.txt"), "Sequence");
			string[] peptideProteins = Column(Path.Combine(txt, "peptides.txt"), "Proteins");
			foreach (string p in peptides)
			{
				Assert.Contains(p, evidence);
				Assert.Contains(p, features);
				int row = Array.IndexOf(peptideSequences, p);
				Assert.True(row >= 0, p + " is not in peptides.txt");
				Assert.Equal("P0TST1", peptideProteins[row]);
			}
			string[] proteinIds = Column(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs");
			string[] peptideCounts = Column(Path.Combine(txt, "proteinGroups.txt"), "Peptides");
			int group = Array.IndexOf(proteinIds, "P0TST1");
			Assert.True(group >= 0, "The protein is not in proteinGroups.txt");
			Assert.Equal("3", peptideCounts[group]);
			// Five tryptic peptides of 7 to 30 residues: MSAGLDEVIK, the three above and LAGTEYHDQSVR.
			double intensity = double.Parse(Column(Path.Combine(txt, "proteinGroups.txt"), "Intensity")[group], CultureInfo.InvariantCulture);
			double ibaq = double.Parse(Column(Path.Combine(txt, "proteinGroups.txt"), "iBAQ")[group], CultureInfo.InvariantCulture);
			Assert.True(intensity > 0);
			Assert.Equal(intensity / 5, ibaq, intensity * 1e-4);
		}

		/// <summary>
		/// The parameters as the window makes them: the panels' defaults, the raw file, the database.
		/// </summary>
		private WorkflowModel Window(string rawText, string fastaText)
		{
			string raw = Path.Combine(folder, "tiny.raw");
			File.WriteAllText(raw, rawText);
			string fasta = Path.Combine(folder, "tiny.fasta");
			File.WriteAllText(fasta, fastaText);
			WorkflowModel window = new WorkflowModel();
			window.BasicParams.FilePaths = new[] {raw};
			window.BasicParams.Experiments = new[] {"tiny"};
			window.BasicParams.Fractions = new[] {short.MaxValue};
			window.BasicParams.Ptms = new[] {false};
			window.BasicParams.ParamGroupIndices = new[] {0};
			window.UpdateParameters(window.GetGlobalParameters(), new[] {window.GetGroupParams(window.GetGroupParameters())});
			// The accession between the bars is the protein's identifier.
			window.Params.fastaFiles = new[] {new FastaFileInfo(fasta) {identifierParseRule = ">.*\\|(.*)\\|"}};
			return window;
		}

		/// <summary>
		/// Saved, loaded into a new window's model and run the way its Start button runs it: the local
		/// session makes the jobs and runs them one after another in the background.
		/// </summary>
		private void Run(WorkflowModel window)
		{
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
			output.WriteLine(string.Join("\n", jobs.Select(j => j.Title)));
		}

		private static string[] Column(string file, string name)
		{
			string[] lines = File.ReadAllLines(file);
			int col = Array.IndexOf(lines[0].Split('\t'), name);
			Assert.True(col >= 0, name + " is no column of " + file);
			return lines.Skip(1).Select(l => l.Split('\t')[col]).ToArray();
		}
	}
}
