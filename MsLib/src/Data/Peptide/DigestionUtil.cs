using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace MsLib.Data.Peptide
{
	/// <summary>
	/// Cleavage sites of enzymes within peptide sequences.
	/// </summary>
	public static class DigestionUtil
	{
		/// <summary>
		/// The positions i (1..length-1) at which the bond before sequence[i] is cut. With
		/// independentEnzymes one array per enzyme, otherwise a single array for the enzymes
		/// cutting together.
		/// </summary>
		public static int[][] CleavageIndices(string sequence, Enzyme[] enzymes, bool independentEnzymes)
		{
			IEnumerable<Enzyme[]> groups = independentEnzymes ? enzymes.Select(e => new[] {e}) : new[] {enzymes};
			return groups.Select(g => Sites(sequence, g)).ToArray();
		}

		/// <summary>
		/// Whether the sequence consists of amino acid letters only (no X, B, Z, stop, ...).
		/// </summary>
		public static bool ValidPeptide(string sequence) => !string.IsNullOrEmpty(sequence) && AminoAcids.ValidSequence(sequence);

		/// <summary>
		/// The number of distinct peptides without missed cleavages and with a length between
		/// minLength and maxLength that the enzymes cut out of the protein sequence (with
		/// independent enzymes the peptides of each enzyme's digest together).
		/// </summary>
		public static int CountPeptides(string sequence, Enzyme[] enzymes, bool independentEnzymes, int minLength, int maxLength)
		{
			HashSet<string> peptides = new HashSet<string>();
			foreach (int[] sites in CleavageIndices(sequence, enzymes, independentEnzymes))
			{
				int start = 0;
				foreach (int end in sites.Concat(new[] {sequence.Length}))
				{
					int len = end - start;
					if (len >= minLength && len <= maxLength)
					{
						peptides.Add(sequence.Substring(start, len));
					}
					start = end;
				}
			}
			return peptides.Count;
		}

		private static int[] Sites(string sequence, Enzyme[] enzymes)
		{
			List<int> result = new List<int>();
			for (int i = 1; i < sequence.Length; i++)
			{
				if (enzymes.Any(e => e.CleavesAt(sequence, i)))
				{
					result.Add(i);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Number of missed cleavages (cleavage sites inside the peptide). With independent
		/// enzymes it is the smallest count over the enzymes. consecutive tells whether two of the
		/// missed sites are neighbours (as in "KK" or "RR").
		/// </summary>
		public static int GetNcleave(Enzyme[] enzymes, bool independentEnzymes, string sequence, out bool consecutive)
		{
			consecutive = false;
			if (enzymes == null || enzymes.Length == 0)
			{
				return 0;
			}
			int best = int.MaxValue;
			foreach (int[] sites in CleavageIndices(sequence, enzymes, independentEnzymes))
			{
				bool cons = false;
				for (int i = 1; i < sites.Length; i++)
				{
					if (sites[i] == sites[i - 1] + 1)
					{
						cons = true;
					}
				}
				if (sites.Length < best)
				{
					best = sites.Length;
					consecutive = cons;
				}
			}
			return best;
		}
	}
}
