namespace BaseLibS.Graph {
    /// <summary>
    /// Common base of the objects a plot lays out and draws, such as peaks and their labels, so
    /// that they can be kept in one drawing list.
    /// </summary>
    public abstract class GraphicObject { }
}
