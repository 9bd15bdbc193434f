using System;
using BaseLibS.Mol;

namespace MsLib.Data.Sites
{
	/// <summary>
	/// The peptide form in which a site was observed: sequence, charge and modification counts.
	/// Equal forms are equal, so they can be collected in sets.
	/// </summary>
	public class SiteProperties : IEquatable<SiteProperties>
	{
		public string Sequence { get; }
		public int Charge { get; }
		public PeptideModificationCounts Counts { get; }

		public SiteProperties(string sequence, int charge, PeptideModificationCounts counts)
		{
			Sequence = sequence;
			Charge = charge;
			Counts = counts;
		}

		public bool Equals(SiteProperties other)
		{
			return other != null && other.Sequence == Sequence && other.Charge == Charge && Equals(other.Counts, Counts);
		}

		public override bool Equals(object obj) => Equals(obj as SiteProperties);

		public override int GetHashCode()
		{
			unchecked
			{
				return ((Sequence?.GetHashCode() ?? 0) * 397 ^ Charge) * 397 ^ (Counts?.GetHashCode() ?? 0);
			}
		}
	}
}
