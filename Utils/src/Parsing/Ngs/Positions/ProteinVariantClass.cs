/*
 * Enumerates protein-level variant classes, with None = 0 and the rest numbered implicitly in
 * declaration order.
 */
namespace Utils.Parsing.Ngs.Positions {
    public enum ProteinVariantClass {
        None,
        DeNovoStart,
        NonSynonymous,
        NonSense,
        Insertion,
        Deletion,
        InsertionFrameShift,
        DeletionFrameShift,
        TranslationStopSite,
        TranslationStartSite,
        DeNovoStartInFrame,
        DeNovoStartOutFrame
    }
}
