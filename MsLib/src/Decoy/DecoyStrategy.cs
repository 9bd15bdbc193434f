using System;

namespace MsLib.Decoy
{
	/// <summary>
	/// Makes the decoy version of a peptide sequence. SpecialAas are the residues that stay in
	/// place (the enzyme's cleavage residues), so decoys are cleaved like their targets.
	/// </summary>
	[Serializable]
	public abstract class DecoyStrategy
	{
		protected DecoyStrategy(string specialAas)
		{
			SpecialAas = specialAas ?? "";
		}

		public string SpecialAas { get; }
		public abstract DecoyMode DecoyMode { get; }
		public abstract string ProcessPeptide(string sequence);

		protected bool IsSpecial(char c) => SpecialAas.IndexOf(c) >= 0;

		/// <summary>
		/// Stable across processes, since it keys files written to disk.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				int h = (int)DecoyMode + 1;
				foreach (char c in SpecialAas)
				{
					h = h * 31 + c;
				}
				return h;
			}
		}

		public override bool Equals(object obj)
		{
			return obj is DecoyStrategy d && d.GetType() == GetType() && d.SpecialAas == SpecialAas;
		}

		/// <summary>
		/// Reorders the residues that are not special by the given permutation of their
		/// positions; the special residues keep their positions.
		/// </summary>
		protected string PermuteNonSpecial(string sequence, Func<int[], int[]> permute)
		{
			char[] result = sequence.ToCharArray();
			int[] free = new int[sequence.Length];
			int n = 0;
			for (int i = 0; i < sequence.Length; i++)
			{
				if (!IsSpecial(sequence[i]))
				{
					free[n++] = i;
				}
			}
			Array.Resize(ref free, n);
			int[] order = permute(free);
			for (int i = 0; i < n; i++)
			{
				result[free[i]] = sequence[order[i]];
			}
			return new string(result);
		}
	}
}
