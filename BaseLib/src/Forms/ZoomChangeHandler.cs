namespace BaseLib.Forms {
    /// <summary>
    /// The zoomed range of an axis or plot changed to [min, max].
    /// </summary>
    public delegate void ZoomChangeHandler(object sender, double min, double max);
}
