/*
 * Neutral, or a highlighted or pressed state for each of four modes.
 */
namespace BaseLibS.Graph {
    public enum ModeButtonState {
        Neutral,
        HighlightZoom,
        PressZoom,
        HighlightMove,
        PressMove,
        HighlightSelect,
        PressSelect,
        HighlightDefine,
        PressDefine
    }
}
