/*
 * Choice between zooming and moving for mouse actions on an axis.
 */
namespace BaseLibS.Graph.Axis {
    public enum AxisMouseMode {
        Zoom,
        Move
    }
}
