/*
 * Enumerates variant statuses, None through Unknown, with values 0 to 5.
 */
namespace Utils.Parsing.Ngs.Positions {
    public enum VariantStatus {
        None,
        Germline,
        Somatic,
        LOH,
        PostTranscriptionalModification,
        Unknown
    }
}
