using System;

namespace MsLib.Decoy
{
	/// <summary>
	/// Decoys are the reversed sequences in which each special residue is then swapped with the
	/// residue after it, so that cleavage residues come after a residue as in the target, e.g.
	/// with special residues "KR" PEPTIDEKAR reverses to RAKEDITPEP and becomes AREKDITPEP.
	/// </summary>
	[Serializable]
	public class DecoyStrategyReward : DecoyStrategy
	{
		public DecoyStrategyReward(string specialAas) : base(specialAas) { }

		public override DecoyMode DecoyMode => DecoyMode.Reward;

		public override string ProcessPeptide(string sequence)
		{
			char[] s = sequence.ToCharArray();
			Array.Reverse(s);
			for (int i = 0; i < s.Length - 1; i++)
			{
				if (IsSpecial(s[i]) && !IsSpecial(s[i + 1]))
				{
					char tmp = s[i];
					s[i] = s[i + 1];
					s[i + 1] = tmp;
					i++;
				}
			}
			return new string(s);
		}
	}
}
