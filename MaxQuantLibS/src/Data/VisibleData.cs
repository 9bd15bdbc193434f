namespace MaxQuantLibS.Data {
    /// <summary>
    /// Which data a viewer pane or a grid computation shows. The capitalised members are used by
    /// the viewer panes, the lower-case ones by the grid and mass-trace computations.
    /// </summary>
    public enum VisibleData {
        Ms,
        MsHeatMap,
        MsmsHeatMap,
        MS1,
        MS2,
        HE_MS2,
        Protein,
        Spectrum,
        U,
        ms,
        mslow,
        mshigh,
        msms,
        msmsdia,
        im,
        dia
    }
}
