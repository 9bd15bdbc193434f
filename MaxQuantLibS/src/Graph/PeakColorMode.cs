namespace MaxQuantLibS.Graph {
    /// <summary>
    /// How the heat map colours the detected peaks: by multiplet, by isotope pattern, by charge,
    /// by the charge of the multiplet, or by each peak's own colour index. The capitalised names
    /// are aliases used by the peak painter.
    /// </summary>
    public enum PeakColorMode {
        multiplet,
        isotopePattern,
        charge,
        chargePair,
        peak,
        Multiplet = multiplet,
        Cluster = isotopePattern,
        Charge = charge,
        MultipletCharge = chargePair,
        custom = peak
    }
}
