/*
 * Enumerates feature kinds from Exon to Utr3, with implicit values starting at 0, so their order
 * fixes their numbers.
 */
namespace Utils.Parsing.GenomeRange.FeatureFormat {
    public enum FeatureEnum {
        Exon,
        Cds,
        Snp,
        InDel,
        Substitution,
        Mixed,
        Selenocysteine,
        InterCns,
        Inter,
        IntronCns,
        RegulatoryFeature,
        StartCodon,
        StopCodon,
        Gene,
        Transcript,
        Utr,
        Utr5,
        Utr3
    }
}
