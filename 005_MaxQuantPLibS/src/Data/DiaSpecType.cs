namespace MaxQuantPLibS.Data {
    /// <summary>
    /// Which DIA identification set a step works on: all (A), the library-free DIA search, or
    /// the identifications with and without an assigned precursor.
    /// </summary>
    public enum DiaSpecType {
        A,
        Dia,
        Precursor,
        NoPrecursor
    }
}
