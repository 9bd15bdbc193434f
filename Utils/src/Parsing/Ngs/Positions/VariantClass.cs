/*
 * Enumerates variant classes from None = 0 to TargetedRegion. Values are implicit, so reordering
 * members renumbers them.
 */
namespace Utils.Parsing.Ngs.Positions {
    public enum VariantClass {
        None,
        Intron,
        Synonymous,
        NonSynonymous,
        NonSense,
        InsertionInFrame,
        DeletionInFrame,
        InsertionFrameShift,
        DeletionFrameShift,
        TranslationStartSite,
        TranslationStopSite,
        DeNovoStartInFrame,
        DeNovoStartOutFrame,
        UTR3,
        UTR5,
        Flank3,
        Flank5,
        Intergenic,
        RNA,
        TargetedRegion
    }
}
