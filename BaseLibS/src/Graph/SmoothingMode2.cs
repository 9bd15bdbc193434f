/*
 * Values of IGraphics.SmoothingMode, naming how an implementation renders lines and edges.
 */
namespace BaseLibS.Graph {
    public enum SmoothingMode2 {
        Default,
        HighSpeed,
        HighQuality,
        None,
        AntiAlias
    }
}
