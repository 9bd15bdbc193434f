/*
 * Four named mouse modes for a zoomable plane; Zoom is the default (value 0).
 */
namespace BaseLibS.Graph.Base {
    public enum ZoomablePlaneMouseMode {
        Zoom,
        Move,
        Select,
        DefineWindow
    }
}
