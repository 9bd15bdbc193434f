namespace MsLib.Search
{
    /// <summary>
    /// First member is the zero default, so an unset field means None.
    /// </summary>
    public enum VariationMode
    {
        None,
        AllCodonChanges,
        KnownMutations,
        // The names the parameter pages use: no variation, variations read from the fasta
        // files, all single codon changes.
        NoVariations = None,
        Read = KnownMutations,
        intact = KnownMutations,
        Codons = AllCodonChanges
    }
}
