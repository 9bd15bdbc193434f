namespace MaxQuantLibS.Data {
    /// <summary>Which mass list the viewer marks on the heat map; nn shows none.</summary>
    public enum MassListMode {
        nn,
        atom,
        lipid,
        custom,
        occupancy,
        smallmolecule
    }
}
