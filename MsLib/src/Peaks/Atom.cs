using System.Collections.Generic;
using BaseLibS.Mol;

namespace MsLib.Peaks
{
	/// <summary>
	/// Elemental composition of unmodified peptides (residues plus one water).
	/// </summary>
	public static class Atom
	{
		/// <summary>
		/// The composition of the peptide, or null when it holds a letter that is no amino acid.
		/// </summary>
		public static Molecule GetMolecule(string sequence)
		{
			Molecule m = new Molecule("H2O");
			foreach (char c in sequence)
			{
				AminoAcid aa = null;
				foreach (AminoAcid a in AminoAcids.aminoAcids)
				{
					if (a.Letter == c)
					{
						aa = a;
						break;
					}
				}
				if (aa == null)
				{
					return null;
				}
				m = Molecule.Sum(m, aa);
			}
			return m;
		}

		/// <summary>
		/// Number of atoms of each of the given element symbols in the peptide; empty when the
		/// sequence holds a letter that is no amino acid.
		/// </summary>
		public static Dictionary<string, int> CountAtomTypes(string sequence, IList<string> elements, ChemElement[] elementList)
		{
			Dictionary<string, int> result = new Dictionary<string, int>();
			Molecule m = GetMolecule(sequence);
			if (m == null)
			{
				return result;
			}
			foreach (string e in elements)
			{
				result[e] = m.CountAtoms(e);
			}
			return result;
		}

		/// <summary>
		/// The empirical formula of the peptide, e.g. "C34H53N7O15" for PEPTIDE; "" when the
		/// sequence holds a letter that is no amino acid.
		/// </summary>
		public static string GetAtomicComposition(string sequence, ChemElement[] elementList)
		{
			return GetMolecule(sequence)?.GetEmpiricalFormula(false) ?? "";
		}
	}
}
