/*
 * Reactome cross-reference databases, paired with an id in IDbIdItem; Go is 0 and the default.
 */
namespace Utils.Parser.Reactome.Misc
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum Database
	{
		Go,
		NcbiTaxonomy,
		UniProt,
		CheBi,
		Reactome,
		Pubmed,
		Isbn,
		Ensembl,
		KeggGlycan,
		PubChemCompound,
		NcbiProtein,
		Embl,
		NcbiNucleotide,
		MirBase,
		Prf
	}
}
