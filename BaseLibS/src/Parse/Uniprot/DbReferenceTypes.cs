/*
 * Maps each DbReferenceType to the database name used in UniProt XML and back, so the parser can
 * turn a type attribute into an enum value.
 */
using System;

namespace BaseLibS.Parse.Uniprot {
	public static class DbReferenceTypes {
		/// <summary>
		/// The name of the database in UniProt XML.
		/// </summary>
		public static string UniprotName(this DbReferenceType t) {
			switch (t) {
				case DbReferenceType.pdb: return "PDB";
				case DbReferenceType.pfam: return "Pfam";
				case DbReferenceType.go: return "GO";
				case DbReferenceType.interpro: return "InterPro";
				case DbReferenceType.refseq: return "RefSeq";
				case DbReferenceType.embl: return "EMBL";
				case DbReferenceType.ensembl: return "Ensembl";
				case DbReferenceType.kegg: return "KEGG";
				case DbReferenceType.geneId: return "GeneID";
				case DbReferenceType.ncbiTaxonomy: return "NCBI Taxonomy";
				case DbReferenceType.string_: return "STRING";
				case DbReferenceType.reactome: return "Reactome";
				case DbReferenceType.hgnc: return "HGNC";
				case DbReferenceType.mgi: return "MGI";
				case DbReferenceType.prosite: return "PROSITE";
				case DbReferenceType.smart: return "SMART";
				case DbReferenceType.panther: return "PANTHER";
				case DbReferenceType.orthoDb: return "OrthoDB";
				// Reached only for a value outside the enum's members, such as an integer cast to
				// it.
				default: throw new ArgumentException("Unknown database: " + t);
			}
		}

		/// <summary>
		/// Tries every enum member in turn, comparing names without regard to case, so "pfam"
		/// yields pfam.
		/// </summary>
		public static DbReferenceType? FromUniprotName(string name) {
			foreach (DbReferenceType t in Enum.GetValues(typeof(DbReferenceType))) {
				if (string.Equals(t.UniprotName(), name, StringComparison.OrdinalIgnoreCase)) {
					return t;
				}
			}
			// A name that matches no member, including null, yields null, which lets callers skip
			// unknown databases.
			return null;
		}
	}
}
