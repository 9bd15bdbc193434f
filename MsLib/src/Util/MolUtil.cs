using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Util
{
	/// <summary>
	/// Mass helpers for peptides: fixed modifications as mass shifts, mass matching, and the
	/// isotope pattern of the averagine model peptide.
	/// </summary>
	public static class MolUtil
	{
		/// <summary>
		/// Average spacing in Da between neighbouring isotope peaks of peptides.
		/// </summary>
		public const double isotopePatternDiff = 1.00286864;

		// Averagine: average elemental composition of peptides per residue (C, H, N, O, S).
		private const double averagineC = 4.9384, averagineH = 7.7583, averagineN = 1.3577, averagineO = 1.4773, averagineS = 0.0417;
		private static readonly double averagineMass = averagineC * Molecule.massC + averagineH * Molecule.massH +
			averagineN * Molecule.massN + averagineO * Molecule.massO + averagineS * 31.97207100;
		// Mass per nominal mass unit of peptides (mass defect slope).
		private const double massPerNominal = 1.000495;

		/// <summary>
		/// The residues that more than one of the fixed modifications applies to, each with the
		/// summed mass shift of those modifications. Such residues cannot be given a single fixed
		/// modification and are handled by their mass.
		/// </summary>
		public static Dictionary<char, double> GetConflictingModMasses(IEnumerable<string> fixedModifications)
		{
			Dictionary<char, List<Modification>> byAa = new Dictionary<char, List<Modification>>();
			foreach (Modification mod in Tables.FromStrings(fixedModifications ?? new string[0]))
			{
				if (!mod.IsInternal)
				{
					continue;
				}
				for (int i = 0; i < mod.AaCount; i++)
				{
					char aa = mod.GetAaAt(i);
					if (!byAa.TryGetValue(aa, out List<Modification> l))
					{
						byAa.Add(aa, l = new List<Modification>());
					}
					l.Add(mod);
				}
			}
			return byAa.Where(kv => kv.Value.Count > 1).ToDictionary(kv => kv.Key, kv => kv.Value.Sum(m => m.DeltaMass));
		}

		/// <summary>
		/// The fixed modifications of the peptide N- and C-terminus (null if none).
		/// </summary>
		public static void GetTerminalModifications(IEnumerable<string> fixedModifications, out Modification nterm,
			out Modification cterm)
		{
			nterm = null;
			cterm = null;
			foreach (Modification mod in Tables.FromStrings(fixedModifications ?? new string[0]))
			{
				if (mod.Position == ModificationPosition.anyNterm)
				{
					nterm = mod;
				}
				else if (mod.Position == ModificationPosition.anyCterm)
				{
					cterm = mod;
				}
			}
		}

		/// <summary>
		/// Whether two masses agree within the tolerance (in ppm of the first mass or in Da).
		/// </summary>
		public static bool MassMatch(double m1, double m2, double tolerance, bool isPpm)
		{
			double tol = isPpm ? Math.Abs(m1) * tolerance * 1e-6 : tolerance;
			return Math.Abs(m1 - m2) <= tol;
		}

		public static int CountAas(string sequence, char aa) => sequence.Count(c => c == aa);

		/// <summary>
		/// Deviation of the mass from the mass a peptide of the nearest nominal mass has on
		/// average (peptide masses grow by about 1.000495 Da per nominal unit).
		/// </summary>
		public static double GetMassDeficit(double mass)
		{
			double nominal = Math.Round(mass / massPerNominal);
			return mass - nominal * massPerNominal;
		}

		/// <summary>
		/// Mass difference between isotope peak peakIndex (0 = monoisotopic) and the monoisotopic
		/// peak of a peptide.
		/// </summary>
		public static double GetAverageDifferenceToMonoisotope(double mass, int peakIndex)
		{
			return peakIndex * isotopePatternDiff;
		}

		/// <summary>
		/// The isotope pattern (row 0 masses, row 1 intensities) of the averagine peptide with the
		/// given monoisotopic mass, peaks below 0.1 % of the highest left out. With normalize the
		/// highest peak is 1, otherwise the intensities are the isotope probabilities.
		/// </summary>
		public static double[][] GetAverageIsotopePattern(double monoisotopicMass, bool normalize)
		{
			double n = Math.Max(monoisotopicMass, 0) / averagineMass;
			int c = (int)Math.Round(averagineC * n), h = (int)Math.Round(averagineH * n), nn = (int)Math.Round(averagineN * n);
			int o = (int)Math.Round(averagineO * n), s = (int)Math.Round(averagineS * n);
			string formula = "C" + c + "H" + h + "N" + nn + "O" + o + (s > 0 ? "S" + s : "");
			Molecule molecule = new Molecule(formula);
			double[][] dist = molecule.GetIsotopeDistribution(0.2);
			double max = dist[1].Max();
			List<double> masses = new List<double>();
			List<double> intensities = new List<double>();
			double shift = monoisotopicMass - molecule.MonoIsotopicMass;
			for (int i = 0; i < dist[0].Length; i++)
			{
				if (dist[1][i] < 1e-3 * max)
				{
					continue;
				}
				masses.Add(dist[0][i] + shift);
				intensities.Add(normalize ? dist[1][i] / max : dist[1][i]);
			}
			return new[] {masses.ToArray(), intensities.ToArray()};
		}
			public static Dictionary<char, double> GetConflictingModMasses(IEnumerable<Modification> fixedModifications)
		{
			return GetConflictingModMasses(Modification.ToStrings(fixedModifications ?? new Modification[0]));
		}

		public static void GetTerminalModifications(IEnumerable<Modification> fixedModifications, out Modification nterm,
			out Modification cterm)
		{
			GetTerminalModifications(Modification.ToStrings(fixedModifications ?? new Modification[0]), out nterm, out cterm);
		}

		/// <summary>
		/// The modifications (indices into Tables.ModificationList) that sit on residues inside
		/// the peptide, i.e. the ones that can be localized; terminal ones are left out.
		/// </summary>
		public static ushort[] GetInternalModifications(IEnumerable<ushort> modifications)
		{
			return modifications.Where(m => m < Tables.ModificationList.Length && Tables.ModificationList[m].IsInternal).ToArray();
		}

		/// <summary>
		/// The residues whose counts cannot be told apart by label mass shifts: a residue
		/// conflicts when a label on another residue has the same mass shift (within 0.005 Da) as
		/// one of its labels (e.g. Lys6 and Arg6). Sorted.
		/// </summary>
		public static char[] GetConflictingAas(IEnumerable<string> labels)
		{
			List<Tuple<char, double>> shifts = new List<Tuple<char, double>>();
			foreach (Modification mod in Tables.FromStrings(labels.Where(l => !string.IsNullOrEmpty(l) && Tables.Modifications.ContainsKey(l))))
			{
				for (int i = 0; i < mod.AaCount; i++)
				{
					shifts.Add(new Tuple<char, double>(mod.GetAaAt(i), mod.DeltaMass));
				}
			}
			HashSet<char> result = new HashSet<char>();
			for (int i = 0; i < shifts.Count; i++)
			{
				for (int j = i + 1; j < shifts.Count; j++)
				{
					if (shifts[i].Item1 != shifts[j].Item1 && Math.Abs(shifts[i].Item2 - shifts[j].Item2) < 0.005)
					{
						result.Add(shifts[i].Item1);
						result.Add(shifts[j].Item1);
					}
				}
			}
			char[] r = result.ToArray();
			Array.Sort(r);
			return r;
		}

		/// <summary>
		/// The amino acids that carry a label in any of the label states (labels[state] holds the
		/// label names of one state), in the order of AminoAcids.aminoAcids.
		/// </summary>
		public static AminoAcid[] CalcAllAas(string[][] labels)
		{
			HashSet<char> aas = new HashSet<char>();
			foreach (string[] state in labels)
			{
				foreach (Modification mod in Tables.FromStrings((state ?? new string[0]).Where(l => !string.IsNullOrEmpty(l) && Tables.Modifications.ContainsKey(l))))
				{
					if (!mod.IsInternal)
					{
						continue;
					}
					for (int i = 0; i < mod.AaCount; i++)
					{
						aas.Add(mod.GetAaAt(i));
					}
				}
			}
			return AminoAcids.aminoAcids.Where(a => aas.Contains(a.Letter)).ToArray();
		}

		/// <summary>
		/// The elemental composition of the unmodified peptide: its residues plus one water.
		/// </summary>
		public static Molecule GetPeptideMolecule(string sequence)
		{
			Molecule result = new Molecule("H2O");
			foreach (char c in sequence)
			{
				AminoAcid aa = AminoAcids.FromLetter(c);
				if (aa != null)
				{
					result = Molecule.Sum(result, aa);
				}
			}
			return result;
		}

		/// <summary>
		/// The mass shift that a label modification adds.
		/// </summary>
		public static double GetLabelingMassDiff(Modification label)
		{
			return label?.DeltaMass ?? 0;
		}

		/// <summary>
		/// The monoisotopic m/z of an isotope cluster estimated from all its peaks: each peak
		/// (cluster[j], isotope number j + startInd) is shifted down by its number of isotope
		/// spacings, and the shifted m/z values are averaged with the intensities as weights.
		/// </summary>
		public static double GetFullIsotopePatternMzEstimate(IList<double> masses, IList<double> intensities, IList<int> cluster,
			int startInd, int charge)
		{
			double sum = 0, weight = 0;
			for (int j = 0; j < cluster.Count; j++)
			{
				double w = intensities[cluster[j]];
				sum += w * (masses[cluster[j]] - (j + startInd) * isotopePatternDiff / charge);
				weight += w;
			}
			if (weight > 0)
			{
				return sum / weight;
			}
			return masses[cluster[0]] - startInd * isotopePatternDiff / charge;
		}

		/// <summary>
		/// The relative m/z correction (to be applied as mz * (1 + value)) that the m/z dependent
		/// calibration gives: the spline of the mass range (or the first one) holds the measured
		/// error at m/z, in ppm if isPpm, otherwise in Th; the error is subtracted. No calibration
		/// gives 0.
		/// </summary>
		public static double RelativeCorrectionSpline(double mz, IList<CubicSpline> calibration, int massRangeIndex, bool isPpm)
		{
			if (calibration == null || calibration.Count == 0)
			{
				return 0;
			}
			CubicSpline spline = massRangeIndex >= 0 && massRangeIndex < calibration.Count && calibration[massRangeIndex] != null
				? calibration[massRangeIndex]
				: calibration[0];
			if (spline == null)
			{
				return 0;
			}
			double error = spline.Interpolate(mz);
			return isPpm ? -1e-6 * error : -error / mz;
		}
	}
}
