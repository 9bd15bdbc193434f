/*
 * Enumerates object kinds from Exon to Selenocysteine, with implicit values in declaration order.
 */
namespace Utils.Parsing.GenomeRange.OldGff {
    public enum GtfObjectType {
        Exon,
        Cds,
        StartCodon,
        StopCodon,
        Snp,
        InDel,
        Mixed,
        Substitution,
        Empty,
        RegulatoryFeature,
        Gene,
        Transcript,
        Utr,
        Selenocysteine
    }
}
