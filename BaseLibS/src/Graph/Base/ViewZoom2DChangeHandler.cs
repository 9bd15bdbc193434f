namespace BaseLibS.Graph.Base {
    /// <summary>
    /// New zoom of a plane as a pixel rectangle; relativeToVisibleAxis tells whether the pixels
    /// refer to the currently visible range.
    /// </summary>
    public delegate void ViewZoom2DChangeHandler(int xMin, int xMax, int yMin, int yMax, bool relativeToVisibleAxis);
}
