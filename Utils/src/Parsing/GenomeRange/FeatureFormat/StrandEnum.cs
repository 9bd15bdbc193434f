/*
 * Strand values: None is 0, Neg is 1 and Pos is 2.
 */
namespace Utils.Parsing.GenomeRange.FeatureFormat {
    public enum StrandEnum {
        None,
        Neg = 1,
        Pos = 2
    }
}
