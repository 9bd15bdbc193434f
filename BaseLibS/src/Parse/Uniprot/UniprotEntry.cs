/*
 * Builds one protein entry from an entry XElement: accessions, names, genes, organism, taxonomy
 * id, database cross-references, and optionally features and the sequence. FromXml reads each part
 * through Children, which matches element local names, so any XML namespace is accepted.
 * Cross-references and features are grouped in dictionaries keyed by their type; only types that
 * DbReferenceTypes or FeatureType recognise are kept. The properties have private setters, so an
 * entry is filled only by FromXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BaseLibS.Parse.Uniprot {
	/// <summary>
	/// One entry of a UniProt XML file.
	/// </summary>
	public class UniprotEntry {
		/// <summary>
		/// Ids per database, in document order; a list is created when its type first appears.
		/// </summary>
		private readonly Dictionary<DbReferenceType, List<string>> dbReferences =
			new Dictionary<DbReferenceType, List<string>>();
		/// <summary>
		/// Features per kind; a kind appears as a key only if at least one feature of it was read.
		/// </summary>
		private readonly Dictionary<FeatureType, List<UniprotFeature>> features =
			new Dictionary<FeatureType, List<UniprotFeature>>();

		public string[] Accessions { get; private set; } = new string[0];
		public string[] EntryNames { get; private set; } = new string[0];
		/// <summary>
		/// The recommended full name first, then the alternative and submitted names.
		/// </summary>
		public string[] ProteinNames { get; private set; } = new string[0];
		/// <summary>
		/// The primary gene name ("" where there is none).
		/// </summary>
		public string GeneName { get; private set; } = "";
		public string[] GeneNames { get; private set; } = new string[0];
		/// <summary>
		/// Scientific and common names of the organism.
		/// </summary>
		public string[] OrganismNames { get; private set; } = new string[0];
		/// <summary>
		/// Stays -1 when there is no organism, no "NCBI Taxonomy" reference, or its id is not an
		/// integer.
		/// </summary>
		public int TaxonomyId { get; private set; } = -1;
		public bool IsTrembl { get; private set; }
		/// <summary>
		/// The amino acid sequence; null where sequences were not read.
		/// </summary>
		public string Sequence { get; private set; }

		public string[] Get(DbReferenceType type) {
			// Returns a fresh array, or an empty one for a database with no ids.
			return dbReferences.TryGetValue(type, out List<string> ids) ? ids.ToArray() : new string[0];
		}

		public List<UniprotFeature> GetFeatures(FeatureType type) {
			// Returns the stored list itself when present, so changes to it affect the entry; for
			// an absent kind a new empty list is returned and not stored.
			return features.TryGetValue(type, out List<UniprotFeature> list) ? list : new List<UniprotFeature>();
		}

		public IEnumerable<FeatureType> FeatureTypes => features.Keys;

		/// <summary>
		/// Reads an entry element (namespace-agnostic).
		/// </summary>
		public static UniprotEntry FromXml(XElement entry, bool readFeatures, bool readSequence) {
			// The dataset comparison ignores case; any other or missing dataset leaves IsTrembl
			// false.
			UniprotEntry result = new UniprotEntry {
				IsTrembl = string.Equals((string) entry.Attribute("dataset"), "TrEMBL", StringComparison.OrdinalIgnoreCase),
				Accessions = Children(entry, "accession").Select(e => e.Value.Trim()).ToArray(),
				EntryNames = Children(entry, "name").Select(e => e.Value.Trim()).ToArray()
			};
			XElement protein = Children(entry, "protein").FirstOrDefault();
			if (protein != null) {
				// Collects every fullName element anywhere below protein, in document order,
				// dropping empty ones.
				result.ProteinNames = protein.Descendants().Where(e => e.Name.LocalName == "fullName")
					.Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToArray();
			}
			List<string> genes = new List<string>();
			foreach (XElement gene in Children(entry, "gene")) {
				foreach (XElement name in Children(gene, "name")) {
					string value = name.Value.Trim();
					// Only the first name typed "primary" becomes GeneName; every gene name,
					// primary included, also goes into GeneNames.
					if ((string) name.Attribute("type") == "primary" && result.GeneName.Length == 0) {
						result.GeneName = value;
					}
					genes.Add(value);
				}
			}
			result.GeneNames = genes.ToArray();
			XElement organism = Children(entry, "organism").FirstOrDefault();
			if (organism != null) {
				result.OrganismNames = Children(organism, "name").Select(e => e.Value.Trim()).ToArray();
				XElement tax = Children(organism, "dbReference")
					.FirstOrDefault(e => (string) e.Attribute("type") == "NCBI Taxonomy");
				if (tax != null && int.TryParse((string) tax.Attribute("id"), NumberStyles.Integer,
						CultureInfo.InvariantCulture, out int taxId)) {
					result.TaxonomyId = taxId;
				}
			}
			foreach (XElement db in Children(entry, "dbReference")) {
				// References whose type is unknown or missing are skipped.
				DbReferenceType? type = DbReferenceTypes.FromUniprotName((string) db.Attribute("type"));
				if (type == null) {
					continue;
				}
				if (!result.dbReferences.TryGetValue(type.Value, out List<string> ids)) {
					ids = new List<string>();
					result.dbReferences.Add(type.Value, ids);
				}
				ids.Add((string) db.Attribute("id"));
			}
			if (readFeatures) {
				foreach (XElement f in Children(entry, "feature")) {
					FeatureType type = FeatureType.TryGetFeatureType((string) f.Attribute("type"));
					if (type == null) {
						continue;
					}
					// A missing location leaves both positions 0.
					ReadLocation(Children(f, "location").FirstOrDefault(), out int begin, out int end);
					if (!result.features.TryGetValue(type, out List<UniprotFeature> list)) {
						list = new List<UniprotFeature>();
						result.features.Add(type, list);
					}
					list.Add(new UniprotFeature(type, (string) f.Attribute("description"), begin, end));
				}
			}
			if (readSequence) {
				XElement seq = Children(entry, "sequence").FirstOrDefault();
				// Only letters are kept, stripping the line breaks and spaces of the XML text; a
				// missing element gives "", while not reading leaves null.
				result.Sequence = seq == null ? "" : new string(seq.Value.Where(char.IsLetter).ToArray());
			}
			return result;
		}

		/// <summary>
		/// A single position element sets begin and end to the same value; otherwise begin and end
		/// come from separate elements.
		/// </summary>
		private static void ReadLocation(XElement location, out int begin, out int end) {
			begin = 0;
			end = 0;
			if (location == null) {
				return;
			}
			XElement position = Children(location, "position").FirstOrDefault();
			if (position != null) {
				begin = end = PositionOf(position);
				return;
			}
			begin = PositionOf(Children(location, "begin").FirstOrDefault());
			end = PositionOf(Children(location, "end").FirstOrDefault());
		}

		private static int PositionOf(XElement e) {
			// A missing element or an absent or non-integer position attribute, such as an unknown
			// end, gives 0.
			return e != null && int.TryParse((string) e.Attribute("position"), NumberStyles.Integer,
				CultureInfo.InvariantCulture, out int p)
				? p
				: 0;
		}

		/// <summary>
		/// Direct children only, matched by local name so the UniProt namespace need not be given.
		/// </summary>
		private static IEnumerable<XElement> Children(XElement e, string localName) {
			return e.Elements().Where(c => c.Name.LocalName == localName);
		}
	}
}
