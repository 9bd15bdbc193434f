/*
 * Enumerates mutation kinds: single substitutions, deletions and insertions, multi insertions and
 * deletions, stop-codon cases, complex substitution.
 */
namespace MsLib.Search
{
    public enum AaMutationType
    {
        SingleAaSubstitution,
        SingleAaDeletion,
        SingleAaInsertion,
        MultiAaInsertion,
        MultiAaDeletion,
        StopCodonInsertion,
        MultiAaInsertionWithStopCodon,
        ComplexSubstitution
    }
}
