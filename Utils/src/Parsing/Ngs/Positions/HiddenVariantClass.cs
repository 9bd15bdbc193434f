/*
 * Enumerates four classes, None through Synonymous, with values 0 to 3.
 */
namespace Utils.Parsing.Ngs.Positions {
    public enum HiddenVariantClass {
        None,
        IntronSplice,
        IntronRest,
        Synonymous
    }
}
