/*
 * Neutral, or a highlighted or pressed state for each direction.
 */
namespace BaseLibS.Graph {
    public enum MoveButtonState {
        Neutral,
        HighlightUp,
        PressUp,
        HighlightDown,
        PressDown,
        HighlightLeft,
        PressLeft,
        HighlightRight,
        PressRight
    }
}
