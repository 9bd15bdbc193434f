namespace BaseLibS.Graph {
    /// <summary>
    /// Which ends of a marker line get an arrow head.
    /// </summary>
    public enum Arrows {
        None,
        Left,
        Right,
        Both
    }
}
