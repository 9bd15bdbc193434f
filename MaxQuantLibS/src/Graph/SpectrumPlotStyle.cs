namespace MaxQuantLibS.Graph {
    /// <summary>
    /// How a spectrum or trace is drawn: as a profile, as a line with or without points, as
    /// sticks, or as profile with sticks and points.
    /// </summary>
    public enum SpectrumPlotStyle {
        Profile,
        ProfileSticksPoints,
        Line,
        LinePt,
        Stick,
        Sticks
    }
}
