using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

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
	}
}
