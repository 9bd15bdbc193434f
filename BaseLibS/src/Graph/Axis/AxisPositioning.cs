namespace BaseLibS.Graph.Axis {
    /// <summary>
    /// Side of the plane an axis is placed at. LeftOrTop and RightOrBottom are other names for Left
    /// and Bottom.
    /// </summary>
    public enum AxisPositioning {
        Left,
        Right,
        Top,
        Bottom,
        LeftOrTop = Left,
        RightOrBottom = Bottom
    }
}
