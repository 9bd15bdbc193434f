using System;

namespace MsLib.Decoy
{
	/// <summary>
	/// Decoys are the sequences with the non-special residues shuffled. The shuffle is seeded by
	/// the seed and the sequence, so a peptide always gets the same decoy.
	/// </summary>
	[Serializable]
	public class DecoyStrategyRandomize : DecoyStrategy
	{
		private readonly int seed;

		public DecoyStrategyRandomize(string specialAas, int seed) : base(specialAas)
		{
			this.seed = seed;
		}

		public override DecoyMode DecoyMode => DecoyMode.Randomize;

		public override string ProcessPeptide(string sequence)
		{
			int h = seed;
			unchecked
			{
				foreach (char c in sequence)
				{
					h = h * 31 + c;
				}
			}
			Random random = new Random(h);
			return PermuteNonSpecial(sequence, free =>
			{
				int[] order = (int[])free.Clone();
				for (int i = order.Length - 1; i > 0; i--)
				{
					int j = random.Next(i + 1);
					int tmp = order[i];
					order[i] = order[j];
					order[j] = tmp;
				}
				return order;
			});
		}

		public override int GetHashCode() => unchecked(base.GetHashCode() * 31 + seed);

		public override bool Equals(object obj) => base.Equals(obj) && ((DecoyStrategyRandomize)obj).seed == seed;
	}
}
