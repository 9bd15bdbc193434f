/*
 * Enumerates three strandedness modes, with values 0 to 2.
 */
namespace Utils.Parsing.Ngs.Sam {
    public enum StrandSpecificityEnum {
        StrandedForward,
        StrandedReverse,
        NotStranded
    }
}
