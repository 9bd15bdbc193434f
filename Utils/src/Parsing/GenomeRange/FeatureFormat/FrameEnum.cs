/*
 * Frame values equal their number, 1 to 3, and None is 0.
 */
namespace Utils.Parsing.GenomeRange.FeatureFormat {
    public enum FrameEnum {
        None,
        First = 1,
        Second = 2,
        Third = 3
    }
}
