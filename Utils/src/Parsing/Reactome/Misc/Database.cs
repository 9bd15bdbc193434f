/*
 * Enumerates external database kinds, with Go = 0 and the rest numbered in declaration order.
 */
namespace Utils.Parsing.Reactome.Misc {
    public enum Database {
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
