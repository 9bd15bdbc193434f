namespace BaseLibS.Graph.Axis {
    /// <summary>
    /// How an axis takes part in zooming. Zoom: the user zooms on it and it labels the zoomed
    /// range. Indicate: it labels the total range and marks the zoomed part. The other values name
    /// the roles of axes in particular plots.
    /// </summary>
    public enum AxisZoomType {
        Zoom,
        Indicate,
        No,
        Free,
        Master,
        Slave,
        Fixed,
        ZoomableNoFixed,
        ZoomLabels,
        ZoomViewAndLabels,
        Left,
        Right
    }
}
