using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Util;

namespace Tests.Pipeline
{
	/// <summary>
	/// A tiny run in the Thermo stand-in's text format (stubs/ThermoFisher.CommonCore). The ions elute
	/// 0.25 min after one another with their averagine isotope patterns in the MS1 scans (0.05 min
	/// apart) and three MS2 scans around their apex: first the peptides, as doubly charged ions whose
	/// MS2 scans hold all their b and y ions; then the extra ions (mass, charge and the fragment m/z
	/// values their MS2 scans hold, e.g. of cross-linked peptides). Like real runs the file also has
	/// MS2 scans that explain nothing: their precursors have the masses of tryptic peptides of the
	/// other protein and of the reversed ones, their fragments are a few of these peptides' b and y
	/// ions amid random peaks. Their chance hits give the target-decoy statistics the FDR estimate
	/// rests on.
	/// </summary>
	internal static class StandInRun
	{
		internal static string RawText(string[] peptides, string otherProtein, params Tuple<double, int, double[]>[] extra)
		{
			StringBuilder sb = new StringBuilder();
			CultureInfo inv = CultureInfo.InvariantCulture;
			string[] others = Regex.Matches(otherProtein, "[^KR]*[KR]").Cast<Match>().Select(m => m.Value)
				.Where(p => p.Length >= 8 && p.Length <= 20).Take(8).ToArray();
			string[] reversed = others.Select(p => new string(p.Substring(0, p.Length - 1).Reverse().ToArray()) + p[p.Length - 1]).ToArray();
			string[] unexplained = others.Zip(reversed, (a, b) => new[] {a, b}).SelectMany(x => x).ToArray();
			string[] ions = peptides.Concat(extra.Select(e => (string)null)).Concat(unexplained).ToArray();
			double[] mass = ions.Select((p, i) => p == null ? extra[i - peptides.Length].Item1 : AminoAcids.CalcMonoisotopicMass(p)).ToArray();
			int[] charge = ions.Select((p, i) => p == null ? extra[i - peptides.Length].Item2 : 2).ToArray();
			int explained = peptides.Length + extra.Length;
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
					double[][] pattern = MolUtil.GetAverageIsotopePattern(mass[i], true);
					for (int k = 0; k < pattern[0].Length && k < 5; k++)
					{
						peaks.Add(Tuple.Create(pattern[0][k] / charge[i] + Molecule.massProton, h * pattern[1][k]));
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
					double monoMz = mass[i] / charge[i] + Molecule.massProton;
					sb.AppendLine("scan " + scan++ + " rt=" + (rt + 0.01).ToString(inv) + " ms=2 activation=HCD energy=28 analyzer=FTMS precursor=" +
						monoMz.ToString("F5", inv) + " parent=" + ms1 + " low=100 high=2000");
					sb.AppendLine("trailer Charge State:\t" + charge[i]);
					sb.AppendLine("trailer Monoisotopic M/Z:\t" + monoMz.ToString("F5", inv));
					List<Tuple<double, double>> fragments = new List<Tuple<double, double>>();
					if (ions[i] == null)
					{
						fragments.AddRange(extra[i - peptides.Length].Item3.Select(m => Tuple.Create(m, 1e5 * (0.5 + random.NextDouble()))));
					}
					else
					{
						// The peptides' spectra hold all their b and y ions; the others a few of them amid
						// noise.
						double[] masses = FragmentationType.hcd.GetQueryMasses(ions[i], null, null, null, null,
							new PeptideModificationInfo(ions[i].Length), new PeptideModificationState(ions[i].Length), 2,
							out PeakAnnotation[] annotation, out short[] _, false, out short[] _, out short[] _, false, false, false, false, false,
							false, new double[0], new char[0], null, null, null);
						string[] labels = PeakAnnotation.ToStrings(annotation);
						for (int j = 0; j < masses.Length; j++)
						{
							if ((labels[j].StartsWith("b") || labels[j].StartsWith("y")) && (i < explained || random.NextDouble() < 0.2))
							{
								fragments.Add(Tuple.Create(masses[j], (labels[j].StartsWith("y") ? 2e5 : 1e5) * (0.5 + random.NextDouble())));
							}
						}
					}
					for (int j = 0; i >= explained && j < 20; j++)
					{
						fragments.Add(Tuple.Create(150 + 1200 * random.NextDouble(), 1e5 * (0.5 + random.NextDouble())));
					}
					foreach (Tuple<double, double> p in fragments.OrderBy(p => p.Item1))
					{
						sb.AppendLine(p.Item1.ToString("F5", inv) + " " + p.Item2.ToString("F1", inv));
					}
				}
			}
			return sb.ToString();
		}
	}
}
