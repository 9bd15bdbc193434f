using System;

namespace MsLib.Decoy
{
	/// <summary>
	/// Decoys are the reversed sequences with the special residues left in place, e.g. with
	/// special residues "KR" PEPTIDEK becomes EDITPEPK.
	/// </summary>
	[Serializable]
	public class DecoyStrategyRevert : DecoyStrategy
	{
		public DecoyStrategyRevert(string specialAas) : base(specialAas) { }

		public override DecoyMode DecoyMode => DecoyMode.Revert;

		public override string ProcessPeptide(string sequence)
		{
			return PermuteNonSpecial(sequence, free =>
			{
				int[] reversed = (int[])free.Clone();
				Array.Reverse(reversed);
				return reversed;
			});
		}
	}
}
