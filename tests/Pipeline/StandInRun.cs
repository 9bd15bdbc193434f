using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using MsLib.Util;

namespace Tests.Pipeline
{
	/// <summary>
	/// Stand-in runs of given peptides in the Thermo, Agilent and Bruker BAF text formats, which
	/// WorkflowRunTests.Run runs the way the Start button runs it. Each ion elutes 0.25 min after the one
	/// before as a doubly charged ion with its averagine isotope pattern in the MS1 scans (0.05 min
	/// apart) and has three MS2 scans around its apex with its b and y ions; a decoy ion's MS2 scans
	/// hold a few of them amid random peaks.
	/// </summary>
	internal static class StandInRun
	{
		private const string aas = "GASPVTCLINDQKEMHFRYW";
		private static readonly double[] aaMasses = {57.02146, 71.03711, 87.03203, 97.05276, 99.06841, 101.04768,
			103.00919, 113.08406, 113.08406, 114.04293, 115.02694, 128.05858, 128.09496, 129.04259, 131.04049,
			137.05891, 147.06841, 156.10111, 163.06333, 186.07931};
		private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

		/// <summary>
		/// An ion: a peptide whose residue i carries the extra mass mods[i] (e.g. "M+15.9949" in the
		/// sequence puts Oxidation on M), heavy SILAC lysines and arginines when heavy, its height
		/// and whether it is a target (its MS2 scans explain it fully).
		/// </summary>
		internal class Ion
		{
			public double[] Residues;
			public double[][] Pattern;
			public double Height = 1e7;
			public bool Target = true;
			/// <summary>Co-eluting copies in the MS1 scans (mass shift, share of the height), e.g. NeuCode channels.</summary>
			public Tuple<double, double>[] Channels = {Tuple.Create(0.0, 1.0)};
		}

		internal static Ion Peptide(string sequence, bool heavy = false, bool target = true, double height = 1e7)
		{
			List<double> residues = new List<double>();
			foreach (string part in sequence.Split('+'))
			{
				int i = 0;
				if (residues.Count > 0)
				{
					while (i < part.Length && (char.IsDigit(part[i]) || part[i] == '.')) i++;
					residues[residues.Count - 1] += double.Parse(part.Substring(0, i), inv);
				}
				foreach (char c in part.Substring(i))
				{
					residues.Add(aaMasses[aas.IndexOf(c)] + (heavy && c == 'K' ? 8.014199 : heavy && c == 'R' ? 10.008269 : 0));
				}
			}
			// An unmodified light peptide has the isotope pattern of its composition, others averagine's.
			double[][] d = heavy || sequence.Contains('+') ? null : MolUtil.GetPeptideMolecule(sequence).GetIsotopeDistribution(0.2);
			double[][] pattern = d == null ? null : new[] {d[0], d[1].Select(x => x / d[1].Max()).ToArray()};
			return new Ion {Residues = residues.ToArray(), Pattern = pattern, Target = target, Height = height};
		}

		/// <summary>
		/// The target ions, then the decoy ions of <see cref="WorkflowRunTests.Ions"/> (the second
		/// protein's peptides and their reverses). format: "thermo", "agilent" or "baf". With profile
		/// each peak is written as five profile points (in BAF files on one m/z axis shared by all
		/// spectra, beside the line peaks); in Thermo files only the MS1 scans are profile scans, their
		/// peaks nine points between zeros.
		/// </summary>
		internal static string Write(string folder, string name, string format, IEnumerable<Ion> targets, bool profile)
		{
			List<Ion> ions = targets.Concat(WorkflowRunTests.Ions().Skip(WorkflowRunTests.peptides.Length).Select(p => Peptide(p, target: false))).ToList();
			List<Tuple<int, double, double, List<Tuple<double, double>>>> scans = Scans(ions);
			StringBuilder sb = new StringBuilder();
			string path = Path.Combine(folder, name);
			double[] axis = format == "baf" && profile
				? scans.SelectMany(s => s.Item4).SelectMany(p => Profile(p.Item1)).Distinct().OrderBy(x => x).ToArray()
				: null;
			int n = 0;
			int ms1 = 0;
			foreach (Tuple<int, double, double, List<Tuple<double, double>>> s in scans)
			{
				n++;
				string mz = s.Item3.ToString("F5", inv);
				if (format == "thermo")
				{
					ms1 = s.Item1 == 1 ? n : ms1;
					sb.AppendLine(s.Item1 == 1
						? "scan " + n + " rt=" + s.Item2.ToString(inv) + " ms=1 low=300 high=1600" + (profile ? " data=profile" : "") + "\ntrailer FT Resolution:\t60000"
						: "scan " + n + " rt=" + s.Item2.ToString(inv) + " ms=2 activation=HCD energy=28 analyzer=FTMS precursor=" + mz +
						  " parent=" + ms1 + " low=100 high=2000\ntrailer Charge State:\t2\ntrailer Monoisotopic M/Z:\t" + mz);
				}
				else if (format == "agilent")
				{
					sb.AppendLine("scan rt=" + s.Item2.ToString(inv) + (s.Item1 == 1 ? " ms=1 low=300 high=1600" : " ms=2 energy=28 precursor=" + mz + " low=100 high=2000"));
				}
				else
				{
					sb.AppendLine("spectrum " + n + " rt=" + (s.Item2 * 60).ToString("F3", inv) + (s.Item1 == 1 ? " ms=1" : " ms=2 precursor=" + mz + " width=2 energy=28"));
				}
				if (axis != null)
				{
					double[] y = new double[axis.Length];
					foreach (Tuple<double, double> p in s.Item4)
					{
						double[] x = Profile(p.Item1);
						for (int k = 0; k < x.Length; k++)
						{
							y[Array.BinarySearch(axis, x[k])] += p.Item2 * Math.Exp(-Math.Pow((x[k] - p.Item1) / (p.Item1 * 3e-6), 2) / 2);
						}
					}
					for (int k = 0; k < axis.Length; k++)
					{
						sb.Append("profile ").Append(axis[k].ToString("F6", inv)).Append(' ').AppendLine(y[k].ToString("F1", inv));
					}
				}
				foreach (Tuple<double, double> p in s.Item4)
				{
					bool thermo = format == "thermo";
					foreach (double x in !profile || axis != null || thermo && s.Item1 > 1 ? new[] {p.Item1} : thermo ? Profile(p.Item1, 5, 1.5e-6) : Profile(p.Item1))
					{
						double h = thermo && Math.Abs(x - p.Item1) > p.Item1 * 7e-6 ? 0 : p.Item2 * Math.Exp(-Math.Pow((x - p.Item1) / (p.Item1 * 3e-6), 2) / 2);
						sb.Append(x.ToString(axis == null && profile ? "F6" : "F5", inv)).Append(' ').AppendLine(h.ToString("F1", inv));
					}
				}
			}
			if (format == "thermo")
			{
				File.WriteAllText(path, sb.ToString());
			}
			else
			{
				string file = format == "agilent" ? Path.Combine(path, "AcqData", "spectra.txt") : Path.Combine(path, "analysis.baf");
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, sb.ToString());
			}
			return path;
		}

		private static double[] Profile(double mz, int n = 2, double step = 3e-6) =>
			Enumerable.Range(-n, 2 * n + 1).Select(k => Math.Round(mz * (1 + k * step), 6)).ToArray();

		/// <summary>
		/// (MS level, retention time, precursor m/z, peaks) in acquisition order.
		/// </summary>
		private static List<Tuple<int, double, double, List<Tuple<double, double>>>> Scans(IList<Ion> ions)
		{
			List<Tuple<int, double, double, List<Tuple<double, double>>>> scans = new List<Tuple<int, double, double, List<Tuple<double, double>>>>();
			Random random = new Random(7);
			for (int s = 0; 10.5 + 0.25 * (ions.Count - 1) + 0.5 > 10 + 0.05 * s; s++)
			{
				double rt = Math.Round(10 + 0.05 * s, 4);
				List<Tuple<double, double>> peaks = new List<Tuple<double, double>>();
				for (int i = 0; i < ions.Count; i++)
				{
					double h = ions[i].Height * Math.Exp(-Math.Pow((rt - 10.5 - 0.25 * i) / 0.08, 2) / 2);
					foreach (Tuple<double, double> c in ions[i].Channels)
					{
						double[][] pattern = ions[i].Pattern ?? MolUtil.GetAverageIsotopePattern(ions[i].Residues.Sum() + Molecule.massWater, true);
						for (int k = 0; h >= 1e4 && k < pattern[0].Length && k < 5; k++)
						{
							peaks.Add(Tuple.Create((pattern[0][k] + c.Item1) / 2 + Molecule.massProton, h * c.Item2 * pattern[1][k]));
						}
					}
				}
				for (int k = 0; k < 20; k++)
				{
					peaks.Add(Tuple.Create(350 + 1200 * random.NextDouble(), 2e3 + 3e3 * random.NextDouble()));
				}
				scans.Add(Tuple.Create(1, rt, double.NaN, peaks.OrderBy(p => p.Item1).ToList()));
				for (int i = 0; i < ions.Count; i++)
				{
					if (Math.Abs(rt - 10.5 - 0.25 * i) > 0.06)
					{
						continue;
					}
					double[] r = ions[i].Residues;
					List<Tuple<double, double>> fragments = new List<Tuple<double, double>>();
					for (int j = 1; j < r.Length; j++)
					{
						double b = r.Take(j).Sum() + Molecule.massProton;
						double y = r.Skip(j).Sum() + Molecule.massWater + Molecule.massProton;
						if (ions[i].Target || random.NextDouble() < 0.2)
						{
							fragments.Add(Tuple.Create(b, 1e5 * (0.5 + random.NextDouble())));
							fragments.Add(Tuple.Create(y, 2e5 * (0.5 + random.NextDouble())));
						}
					}
					for (int j = 0; !ions[i].Target && j < 20; j++)
					{
						fragments.Add(Tuple.Create(150 + 1200 * random.NextDouble(), 1e5 * (0.5 + random.NextDouble())));
					}
					double mz = (r.Sum() + Molecule.massWater) / 2 + Molecule.massProton;
					scans.Add(Tuple.Create(2, Math.Round(rt + 0.01, 4), mz, fragments.OrderBy(p => p.Item1).ToList()));
				}
			}
			return scans;
		}
	}
}
