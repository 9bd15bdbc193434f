namespace MaxQuantPLibS.Dependent {
    /// <summary>
    /// Origin of a known mass shift that dependent peptide clusters are named after: a
    /// modification from the modification table or an exchange of one amino acid for another.
    /// </summary>
    public enum DepModType {
        Modification,
        AaSubstitution
    }
}
