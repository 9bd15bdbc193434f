namespace MaxQuantLibS.Graph {
    /// <summary>
    /// Which detected peaks the heat map draws: none, those in multiplets (evidence), those in
    /// isotope patterns, those with a known charge, or all. The second names are aliases used by
    /// the peak painter.
    /// </summary>
    public enum ShowPeakMode {
        nothing,
        multiplets,
        isotopePatterns,
        chargePairs,
        all,
        none = nothing,
        evidence = multiplets,
        ms2 = isotopePatterns,
        charge = chargePairs
    }
}
