using System;
using BaseLibS.Mol;

namespace MsLib.Search
{
	/// <summary>
	/// The variable modification composition (without labels) of a search result candidate, as
	/// a key for grouping candidates by their modifications.
	/// </summary>
	public class ModificationKey : IEquatable<ModificationKey>
	{
		public PeptideModificationCounts Counts { get; }

		public ModificationKey(AndromedaPeptide peptide)
		{
			PeptideModificationCounts counts = peptide.Peptide1.Modifications.RemoveLabelModifications().ProjectToCounts();
			if (peptide.Peptide2 != null)
			{
				counts = counts.Add(peptide.Peptide2.Modifications.RemoveLabelModifications().ProjectToCounts());
			}
			Counts = counts;
		}

		public bool Equals(ModificationKey other) => other != null && Equals(other.Counts, Counts);
		public override bool Equals(object obj) => Equals(obj as ModificationKey);
		public override int GetHashCode() => Counts?.GetHashCode() ?? 0;
		public override string ToString() => Counts?.ToString() ?? "";
	}
}
