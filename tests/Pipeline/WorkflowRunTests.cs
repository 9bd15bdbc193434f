using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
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
		internal const string protein = "MSAGLDEVIKVDEYLTNAQPSGWKEVNLLSDIFAGHPRTGLEAYVSDNFKLAGTEYHDQSVR";
		internal static readonly string[] peptides = {"VDEYLTNAQPSGWK", "EVNLLSDIFAGHPR", "TGLEAYVSDNFK"};
		internal const string otherProtein = "MKTAYIAKQRQISFVKSHFSRQLEERLGLIEVQAPILSRVGDGTQDNLSGAEKAVQVKVKALPDAQFEVVHSLAKWKRQTLGQHDFSAGEGLYTHMKALRPDEDRLSPLHSVYVDQWDWERVMGDGERQFSTLKSTVEAIWAGIKATEAAVSEEFGLAPFLPDQIHFVHSQELLSRYPDLDAKGRERAIAKDLGAVFLVGIGGKLSDGHRHDVRAPDYDDWSTPSELGHAGLNGDILVWNPVLEDAFELSSMGIRVDADTLKHQLALTGDEDRLELEWHQALLRGEMPQTIGGGIGQSRLTMLLLQLPHHIRMLLWQIDEAIR";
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
			// iBAQ with the shipped (empty) list of standard proteins: intensity over the number of
			// theoretical peptides, uncalibrated.
			string txt = Run(folder, output, p => p.ibaq = true, RawText());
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

			// The viewer's side: the run's parameters beside the combined folder, the tables' rows from
			// their serialization files.
			CombinedData combined = new CombinedData(Path.Combine(folder, "combined"));
			Assert.True(combined.GetMqParams()?.ibaq, "The viewer finds no parameters of the run.");
			Assert.Contains("P0TST1", combined.GetProteinGroupTableRow(group));
			Assert.Contains(peptides[0], combined.MsmsTableFilePos.SelectMany((_, i) => combined.GetMsmsTableRow(i)));
		}

		/// <summary>
		/// Runs the raw texts in folder (tiny, tiny1, ... each its own experiment) with the panels'
		/// default parameters, changed by setUp, the way the window's Start button runs it, and
		/// returns the folder of the result tables.
		/// </summary>
		internal static string Run(string folder, ITestOutputHelper output, Action<MaxQuantParams> setUp, params string[] rawTexts)
		{
			return Run(folder, output, null, setUp, rawTexts);
		}

		/// <summary>
		/// As above, with the global parameter page changed by setGlobal before it is read, as a user
		/// changes it.
		/// </summary>
		internal static string Run(string folder, ITestOutputHelper output, Action<Parameters> setGlobal, Action<MaxQuantParams> setUp, params string[] rawTexts)
		{
			string[] names = rawTexts.Select((r, i) => i == 0 ? "tiny" : "tiny" + i).ToArray();
			for (int i = 0; i < rawTexts.Length; i++)
			{
				File.WriteAllText(Path.Combine(folder, names[i] + ".raw"), rawTexts[i]);
			}
			// The two proteins, unless the test wrote a database of its own.
			string fasta = Path.Combine(folder, "tiny.fasta");
			if (!File.Exists(fasta))
			{
				File.WriteAllText(fasta, ">sp|P0TST1|TST1_HUMAN Test protein one\n" + protein + "\n" +
					">sp|P0TST2|TST2_HUMAN Test protein two\n" + otherProtein + "\n");
			}
			return Run(folder, names.Select(n => Path.Combine(folder, n + ".raw")).ToArray(), fasta, setUp, output, setGlobal);
		}

		/// <summary>
		/// Runs the raw files (or .d folders; each its own experiment, named after it) with the FASTA
		/// file as above; the folder of the result tables.
		/// </summary>
		internal static string Run(string folder, string[] raws, string fasta, Action<MaxQuantParams> setUp, ITestOutputHelper output = null,
			Action<Parameters> setGlobal = null)
		{
			// The parameters as the window makes them: the panels' defaults, the raw files, the database.
			WorkflowModel window = new WorkflowModel();
			window.BasicParams.FilePaths = raws;
			window.BasicParams.Experiments = raws.Select(Path.GetFileNameWithoutExtension).ToArray();
			window.BasicParams.Fractions = raws.Select(r => short.MaxValue).ToArray();
			window.BasicParams.Ptms = raws.Select(r => false).ToArray();
			window.BasicParams.ParamGroupIndices = raws.Select(r => 0).ToArray();
			Parameters global = window.GetGlobalParameters();
			setGlobal?.Invoke(global);
			window.UpdateParameters(global, new[] {window.GetGroupParams(window.GetGroupParameters())});
			// The accession between the bars is the protein's identifier.
			window.Params.fastaFiles = new[] {new FastaFileInfo(fasta) {identifierParseRule = ">.*\\|(.*)\\|"}};
			setUp?.Invoke(window.Params);
			// Saved under a name of its own: the run writes its mqpar.xml beside the combined folder.
			string parameterFile = Path.Combine(folder, "parameters.xml");
			window.SaveParameters(parameterFile);
			string jobs = Run(parameterFile);
			output?.WriteLine(jobs);
			return Path.Combine(folder, "combined", "txt");
		}

		/// <summary>
		/// Loads the parameter file into a new window's model and runs it the way its Start button
		/// runs it: the local session makes the jobs and runs them one after another in the
		/// background. Returns the titles of the jobs.
		/// </summary>
		internal static string Run(string parameterFile)
		{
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
			return string.Join("\n", jobs.Select(j => j.Title));
		}

		internal static string[] Column(string file, string name)
		{
			string[] lines = File.ReadAllLines(file);
			int col = Array.IndexOf(lines[0].Split('\t'), name);
			Assert.True(col >= 0, name + " is no column of " + file);
			return lines.Skip(1).Select(l => l.Split('\t')[col]).ToArray();
		}

		/// <summary>
		/// The ions of the run, each eluting 0.25 min after the one before as a doubly charged ion with
		/// its averagine isotope pattern in the MS1 scans (0.05 min apart), and with three MS2 scans
		/// around its apex. The MS2 scans of the three peptides hold their b and y ions. Like real runs
		/// the file also has MS2 scans that explain nothing: their precursors have the masses of
		/// tryptic peptides of the second protein and of the reversed ones, their fragments are a
		/// few of these peptides' b and y ions amid random peaks. Their chance hits give the
		/// target-decoy statistics the FDR estimate rests on. The mods (fixed modifications, e.g.
		/// isobaric ones) shift all precursor and fragment masses; the reporter peaks (m/z and
		/// intensity) are added to every MS2 scan of the three peptides. Each of the modified ions
		/// (peptide, residue index, modification name) elutes after the three peptides with all its b
		/// and y ions, then each extra ion (mass, charge and the fragment m/z values its MS2 scans
		/// hold, e.g. of cross-linked peptides).
		/// </summary>
		internal static string RawText(Modification[] mods = null, double[][] reporters = null, Tuple<double, int, double[]>[] extra = null,
			params Tuple<string, int, string>[] modified)
		{
			StringBuilder sb = new StringBuilder();
			CultureInfo inv = CultureInfo.InvariantCulture;
			extra = extra ?? new Tuple<double, int, double[]>[0];
			int first = peptides.Length + modified.Length;
			string[] ions = peptides.Concat(modified.Select(m => m.Item1)).Concat(extra.Select(e => (string)null))
				.Concat(Ions().Skip(peptides.Length)).ToArray();
			PeptideModificationState[] states = ions.Select(p => new PeptideModificationState(p?.Length ?? 0)).ToArray();
			for (int i = 0; i < modified.Length; i++)
			{
				states[peptides.Length + i].SetModificationAt(modified[i].Item2, Tables.Modifications[modified[i].Item3].Index);
			}
			double[] ionMasses = ions.Select((p, i) => p == null ? extra[i - first].Item1 : Mass(p, mods) + states[i].GetDeltaMass()).ToArray();
			int[] charges = ions.Select((p, i) => p == null ? extra[i - first].Item2 : 2).ToArray();
			int full = first + extra.Length;
			double[] apex = ions.Select((p, i) => 10.5 + 0.25 * i).ToArray();
			int scan = 1;
			Random random = new Random(7);
			for (int s = 0; apex.Last() + 0.5 > 10 + 0.05 * s; s++)
			{
				double rt = 10 + 0.05 * s;
				int ms1 = scan++;
				sb.AppendLine("scan " + ms1 + " rt=" + rt.ToString(inv) + " ms=1 low=300 high=1600");
				sb.AppendLine("trailer FT Resolution:\t60000");
				List<Tuple<double, double>> peaks = new List<Tuple<double, double>>();
				for (int i = 0; i < ions.Length; i++)
				{
					double h = 1e7 * Math.Exp(-Math.Pow((rt - apex[i]) / 0.08, 2) / 2);
					if (h < 1e4)
					{
						continue;
					}
					double[][] pattern = MolUtil.GetAverageIsotopePattern(ionMasses[i], true);
					for (int k = 0; k < pattern[0].Length && k < 5; k++)
					{
						peaks.Add(Tuple.Create(pattern[0][k] / charges[i] + Molecule.massProton, h * pattern[1][k]));
					}
				}
				for (int k = 0; k < 20; k++)
				{
					peaks.Add(Tuple.Create(350 + 1200 * random.NextDouble(), 2e3 + 3e3 * random.NextDouble()));
				}
				foreach (Tuple<double, double> p in peaks.OrderBy(p => p.Item1))
				{
					sb.AppendLine(p.Item1.ToString("F5", inv) + " " + p.Item2.ToString("F1", inv));
				}
				for (int i = 0; i < ions.Length; i++)
				{
					if (Math.Abs(rt - apex[i]) > 0.06)
					{
						continue;
					}
					double monoMz = ionMasses[i] / charges[i] + Molecule.massProton;
					sb.AppendLine("scan " + scan++ + " rt=" + (rt + 0.01).ToString(inv) + " ms=2 activation=HCD energy=28 analyzer=FTMS precursor=" +
						monoMz.ToString("F5", inv) + " parent=" + ms1 + " low=100 high=2000");
					sb.AppendLine("trailer Charge State:\t" + charges[i]);
					sb.AppendLine("trailer Monoisotopic M/Z:\t" + monoMz.ToString("F5", inv));
					List<Tuple<double, double>> fragments = new List<Tuple<double, double>>();
					if (ions[i] == null)
					{
						fragments.AddRange(extra[i - first].Item3.Select(m => Tuple.Create(m, 1e5 * (0.5 + random.NextDouble()))));
					}
					else
					{
						fragments.AddRange(Fragments(ions[i], i < full, random, mods, states[i]));
					}
					for (int j = 0; reporters != null && i < peptides.Length && j < reporters[0].Length; j++)
					{
						fragments.Add(Tuple.Create(reporters[0][j], reporters[1][j]));
					}
					foreach (Tuple<double, double> p in fragments.OrderBy(p => p.Item1))
					{
						sb.AppendLine(p.Item1.ToString("F5", inv) + " " + p.Item2.ToString("F1", inv));
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The three peptides, then tryptic peptides of the second protein each followed by its
		/// reversed sequence.
		/// </summary>
		internal static string[] Ions()
		{
			string[] others = Regex.Matches(otherProtein, "[^KR]*[KR]").Cast<Match>().Select(m => m.Value)
				.Where(p => p.Length >= 8 && p.Length <= 20).Take(8).ToArray();
			string[] reversed = others.Select(p => new string(p.Substring(0, p.Length - 1).Reverse().ToArray()) + p[p.Length - 1]).ToArray();
			return peptides.Concat(others.Zip(reversed, (a, b) => new[] {a, b}).SelectMany(x => x)).ToArray();
		}

		/// <summary>
		/// The (m/z, intensity) peaks of an MS2 spectrum of the doubly charged ion (with the fixed
		/// mods and the modification state): all its b and y ions, or (all false) a few of them amid
		/// noise.
		/// </summary>
		internal static List<Tuple<double, double>> Fragments(string ion, bool all, Random random, Modification[] mods = null,
			PeptideModificationState state = null)
		{
			double[] masses = FragmentationType.hcd.GetQueryMasses(ion, null, null, null, null,
				mods == null ? new PeptideModificationInfo(ion.Length) : new PeptideModificationInfo(mods, ion, false, false),
				state ?? new PeptideModificationState(ion.Length), 2,
				out PeakAnnotation[] annotation, out short[] _, false, out short[] _, out short[] _, false, false, false, false, false,
				false, new double[0], new char[0], null, null, null);
			string[] labels = PeakAnnotation.ToStrings(annotation);
			List<Tuple<double, double>> fragments = new List<Tuple<double, double>>();
			for (int j = 0; j < masses.Length; j++)
			{
				if ((labels[j].StartsWith("b") || labels[j].StartsWith("y")) && (all || random.NextDouble() < 0.2))
				{
					fragments.Add(Tuple.Create(masses[j], (labels[j].StartsWith("y") ? 2e5 : 1e5) * (0.5 + random.NextDouble())));
				}
			}
			for (int j = 0; !all && j < 20; j++)
			{
				fragments.Add(Tuple.Create(150 + 1200 * random.NextDouble(), 1e5 * (0.5 + random.NextDouble())));
			}
			return fragments.OrderBy(p => p.Item1).ToList();
		}

		private static double Mass(string sequence, Modification[] labels)
		{
			return AminoAcids.CalcMonoisotopicMass(sequence) + (labels ?? new Modification[0]).Sum(m =>
				m.Position == ModificationPosition.anyNterm ? m.DeltaMass : m.DeltaMass * sequence.Count(m.HasAa));
		}
	}
}
