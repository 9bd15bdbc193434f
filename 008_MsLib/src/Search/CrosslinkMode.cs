namespace MsLib.Search
{
    /// <summary>
    /// Each mode names which peptide or protein sets are paired on each side of the crosslink.
    /// </summary>
    public enum CrosslinkMode
    {
        PeptidesWithModXPeptidesWithMod,
        PeptidesWithModXIdentifiedProteins,
        PeptidesWithModXAllProteins,
        IdentifiedProteinsXIdentifiedProteins,
        IdentifiedProteinsXAllProteins,
        AllProteinsXAllProteins,
        // The names the parameter pages use (in the order of the "Mode" choice).
        PeptideXPeptide = PeptidesWithModXPeptidesWithMod,
        PeptideXIdentifiedProtein = PeptidesWithModXIdentifiedProteins,
        PeptideXAllProtein = PeptidesWithModXAllProteins,
        IdentifiedProteins = IdentifiedProteinsXIdentifiedProteins,
        AllProteinsXCol = IdentifiedProteinsXAllProteins,
        AllProteins = AllProteinsXAllProteins,
        // The names the crosslink database preparation uses.
        DimersOnly = PeptidesWithModXPeptidesWithMod,
        ModPepsAndDimers = PeptidesWithModXIdentifiedProteins,
        ModPepsAndAll = PeptidesWithModXAllProteins,
        AllAndDimers = IdentifiedProteinsXIdentifiedProteins,
        AllAndAll = IdentifiedProteinsXAllProteins,
        NoEnzymeSearch = AllProteinsXAllProteins
    }
}
