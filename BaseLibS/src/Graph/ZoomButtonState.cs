/*
 * Neutral, or a highlighted or pressed state for plus and minus.
 */
namespace BaseLibS.Graph {
    public enum ZoomButtonState {
        Neutral,
        HighlightPlus,
        PressPlus,
        HighlightMinus,
        PressMinus
    }
}
