/*
 * Selects no variation, every codon change, or only known mutations.
 */
namespace MsLib.Search
{
    public enum VariationMode
    {
        None,
        AllCodonChanges,
        KnownMutations
    }
}
