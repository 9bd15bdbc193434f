namespace BaseLibS.Mol {
    // Ranks of the taxonomic lineage, from the root down. Domain is NCBI's "superkingdom".
    public enum TaxonomyRank {
        NoRank = 0,
        Domain = 1,
        Kingdom = 2,
        Phylum = 3,
        Class = 4,
        Order = 5,
        Family = 6,
        Genus = 7,
        Species = 8
    }
}
