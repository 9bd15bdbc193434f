namespace MsLib.Sequence
{
	/// <summary>
	/// A protein sequence with its identified peptides: start position and length of each in
	/// the protein, and whether it is unique to the protein group, unique to the protein and
	/// a razor peptide. The arrays are parallel.
	/// </summary>
	public class SequenceTrackInfo
	{
		public string Sequence { get; }
		public int[] Positions { get; }
		public int[] Lengths { get; }
		public bool[] UniqueGroup { get; }
		public bool[] UniqueProtein { get; }
		public bool[] Razor { get; }

		public SequenceTrackInfo(string sequence, int[] positions, int[] lengths, bool[] uniqueGroup, bool[] uniqueProtein,
			bool[] razor)
		{
			Sequence = sequence;
			Positions = positions;
			Lengths = lengths;
			UniqueGroup = uniqueGroup;
			UniqueProtein = uniqueProtein;
			Razor = razor;
		}

		public int PeptideCount => Positions.Length;
	}
}
