namespace MaxQuantLibS.Graph {
    /// <summary>
    /// How the peaks of an MS/MS spectrum are annotated: not at all, with the simple ion series,
    /// with additional series, with the expert annotation, or with symbols only.
    /// </summary>
    public enum AnnotationStyle {
        Off,
        NoAnnotation,
        Simple,
        Additional,
        Expert,
        Symbol
    }
}
