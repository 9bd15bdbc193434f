namespace MaxQuantPLibS.Data {
    /// <summary>
    /// Which DIA identification set a step works on: the library-free DIA search, or the
    /// identifications with (A) and without (A1) an assigned precursor.
    /// </summary>
    public enum DiaSpecType {
        Dia,
        Precursor,
        NoPrecursor,
        A = Precursor,
        A1 = NoPrecursor
    }
}
