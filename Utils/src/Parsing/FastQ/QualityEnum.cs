/*
 * Enumerates quality encodings, Sanger through Illumina18, with values 0 to 4.
 */
namespace Utils.Parsing.FastQ {
    public enum QualityEnum {
        Sanger,
        Solexa,
        Illumina13,
        Illumina15,
        Illumina18
    }
}
