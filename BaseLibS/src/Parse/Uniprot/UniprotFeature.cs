using System;
using System.Globalization;

namespace BaseLibS.Parse.Uniprot {
	/// <summary>
	/// One sequence feature of a UniProt entry: its kind, description and the 1-based, inclusive
	/// residue range (Begin == End for single positions; 0 where the position is unknown).
	/// </summary>
	[Serializable]
	public class UniprotFeature {
		public UniprotFeature(FeatureType type, string description, int begin, int end) {
			Type = type;
			Description = description ?? "";
			Begin = begin;
			End = end;
		}

		public FeatureType Type { get; }
		public string Description { get; }
		public int Begin { get; }
		public int End { get; }
		public int Length => End - Begin + 1;

		/// <summary>
		/// "begin-end:description" ("begin:description" for single positions); the inverse of <see cref="Parse"/>.
		/// Characters that separate lists (';', tab) are removed from the description.
		/// </summary>
		public override string ToString() {
			string pos = Begin == End
				? Begin.ToString(CultureInfo.InvariantCulture)
				: Begin.ToString(CultureInfo.InvariantCulture) + "-" + End.ToString(CultureInfo.InvariantCulture);
			string desc = Description.Replace(";", ",").Replace('\t', ' ');
			return desc.Length > 0 ? pos + ":" + desc : pos;
		}

		public static UniprotFeature Parse(FeatureType type, string s) {
			int colon = s.IndexOf(':');
			string pos = colon >= 0 ? s.Substring(0, colon) : s;
			string desc = colon >= 0 ? s.Substring(colon + 1) : "";
			int dash = pos.IndexOf('-');
			int begin = int.Parse(dash >= 0 ? pos.Substring(0, dash) : pos, CultureInfo.InvariantCulture);
			int end = dash >= 0 ? int.Parse(pos.Substring(dash + 1), CultureInfo.InvariantCulture) : begin;
			return new UniprotFeature(type, desc, begin, end);
		}
	}
}
