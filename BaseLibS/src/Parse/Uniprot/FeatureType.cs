using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Parse.Uniprot {
	/// <summary>
	/// A kind of sequence feature of UniProt entries ("modified residue", "domain", ...). There is
	/// one instance per kind; they sort in the order of <see cref="allFeatureTypes"/>.
	/// </summary>
	[Serializable]
	public sealed class FeatureType : IComparable<FeatureType>, IComparable {
		private static readonly string[] names = {
			"active site", "binding site", "calcium-binding region", "chain", "coiled-coil region",
			"compositionally biased region", "cross-link", "disulfide bond", "DNA-binding region", "domain",
			"glycosylation site", "helix", "initiator methionine", "intramembrane region",
			"lipid moiety-binding region", "metal ion-binding site", "modified residue", "mutagenesis site",
			"non-consecutive residues", "non-standard amino acid", "non-terminal residue",
			"nucleotide phosphate-binding region", "peptide", "propeptide", "region of interest", "repeat",
			"sequence conflict", "sequence variant", "short sequence motif", "signal peptide", "site",
			"splice variant", "strand", "topological domain", "transit peptide", "transmembrane region", "turn",
			"unsure residue", "zinc finger region"
		};

		public static readonly FeatureType[] allFeatureTypes = names.Select((n, i) => new FeatureType(n, i)).ToArray();

		private static readonly Dictionary<string, FeatureType> map =
			allFeatureTypes.ToDictionary(f => f.UniprotName, StringComparer.OrdinalIgnoreCase);

		private FeatureType(string uniprotName, int index) {
			UniprotName = uniprotName;
			Index = index;
		}

		/// <summary>
		/// The name as in the "type" attribute of the feature elements of UniProt XML.
		/// </summary>
		public string UniprotName { get; }

		public int Index { get; }

		/// <summary>
		/// The feature type of a UniProt name, also with the prefix "UniProt:" that track titles carry.
		/// </summary>
		public static FeatureType GetFeatureType(string name) {
			FeatureType result = TryGetFeatureType(name);
			if (result == null) {
				throw new ArgumentException("Unknown UniProt feature type: " + name);
			}
			return result;
		}

		public static FeatureType TryGetFeatureType(string name) {
			if (name == null) {
				return null;
			}
			name = name.Trim();
			const string prefix = "UniProt:";
			if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				name = name.Substring(prefix.Length).Trim();
			}
			return map.TryGetValue(name, out FeatureType result) ? result : null;
		}

		public int CompareTo(FeatureType other) => other == null ? 1 : Index.CompareTo(other.Index);
		public int CompareTo(object obj) => CompareTo(obj as FeatureType);

		// one instance per kind, also after deserialization
		public override bool Equals(object obj) => obj is FeatureType f && f.Index == Index;
		public override int GetHashCode() => Index;
		public override string ToString() => UniprotName;
	}
}
