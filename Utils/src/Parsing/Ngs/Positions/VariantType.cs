/*
 * Enumerates variant types, None through Consolidated, with values 0 to 7.
 */
namespace Utils.Parsing.Ngs.Positions {
    public enum VariantType {
        None,
        Snp,
        Dnp,
        Tnp,
        Onp,
        Ins,
        Del,
        Consolidated
    }
}
