/*
 * Each member is a distinct power of two from 1 to 2048, so each one maps to a single bit of a
 * combined flag value.
 */
namespace Utils.Parsing.Ngs.Sam {
    public enum SamFlagEnum {
        PairedRead = 1,
        MappedInProperPair = 2,
        UnmappedQuery = 4,
        UnmappedMate = 8,
        QueryOnReverseStrand = 16,
        MateOnReverseStrand = 32,
        FirstReadInPair = 64,
        SecondReadInPair = 128,
        NonPrimeAlignment = 256,
        QualityCheckFailure = 512,
        Duplicate = 1024,
        SupAlignment = 2048
    }
}
