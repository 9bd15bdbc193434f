namespace MaxQuantLibS.Data {
    /// <summary>
    /// Marks the peak lists that are deisotoped (grouped into isotope clusters) when they are
    /// built.
    /// </summary>
    public interface IDeisotopingLayer {
    }
}
