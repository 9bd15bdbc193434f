/*
 * Enumerates regulatory region kinds. Values are implicit, so inserting or reordering members
 * renumbers them.
 */
namespace Utils.Parsing.Genome {
    public enum RegulatoryRegionType {
        TfBindingSite,
        Enhancer,
        CtcfBindingSite,
        OpenChromatinRegion,
        Promoter,
        PromoterFlankingRegion,
        H3K36TrimethylationSite,
        H3K27TrimethylationSite,
        HistoneMethylationSite,
        H3K9TrimethylationSite,
        H3K4TrimethylationSite,
        ChipSeqRegion,
        H3K4DimethylationSite,
        H3K4MonomethylationSite,
        H3K9AcetylationSite,
        RegulatoryRegion
    }
}
