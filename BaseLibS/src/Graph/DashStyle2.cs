/*
 * Named line dash patterns; Solid is the default (value 0).
 */
namespace BaseLibS.Graph {
    public enum DashStyle2 {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot,
        Custom
    }
}
