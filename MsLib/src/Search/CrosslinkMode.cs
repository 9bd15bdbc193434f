/*
 * Pairs crosslink partners from modified peptides, identified proteins or all proteins, each with
 * itself or a broader set.
 */
namespace MsLib.Search
{
    public enum CrosslinkMode
    {
        PeptidesWithModXPeptidesWithMod,
        PeptidesWithModXIdentifiedProteins,
        PeptidesWithModXAllProteins,
        IdentifiedProteinsXIdentifiedProteins,
        IdentifiedProteinsXAllProteins,
        AllProteinsXAllProteins
    }
}
