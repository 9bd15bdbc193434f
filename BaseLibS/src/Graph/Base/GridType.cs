namespace BaseLibS.Graph.Base {
    /// <summary>
    /// Which grid lines a plane draws: none, at the major tics only, or at major and minor tics.
    /// Empty, Small, Secundary and MajorMinor are other names used for None and Both.
    /// </summary>
    public enum GridType {
        None = 0,
        Major = 1,
        Both = 2,
        Empty = None,
        Small = Both,
        Secundary = Both,
        MajorMinor = Both
    }
}
