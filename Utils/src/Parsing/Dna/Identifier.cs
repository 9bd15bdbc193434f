/*
 * Enumerates sequence identifier kinds, with values starting at Simple = 0 in declaration order.
 */
namespace Utils.Parsing.Dna {
    public enum Identifier {
        Simple,
        GenBank,
        EmblDataLibrary,
        Ddbj,
        NbrfPir,
        ProteinResearchFoundation,
        SwissProt,
        BrookhavenProteinDataBank,
        Patents,
        GenInfoBackboneId,
        GeneralDatabaseIdentifier,
        NcbiReferenceSequence,
        LocalSequenceidentifier
    }
}
