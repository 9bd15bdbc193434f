namespace BaseLibS.Parse.Uniprot {
	/// <summary>
	/// Databases that UniProt entries refer to (the "type" attribute of dbReference elements).
	/// </summary>
	public enum DbReferenceType {
		pdb,
		pfam,
		go,
		interpro,
		refseq,
		embl,
		ensembl,
		kegg,
		geneId,
		ncbiTaxonomy,
		string_,
		reactome,
		hgnc,
		mgi,
		prosite,
		smart,
		panther,
		orthoDb
	}
}
