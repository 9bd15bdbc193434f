namespace BaseLibS.Mol {
    // Whether an internal modification cleaves the peptide and so creates a new terminus.
    public enum NewTerminusType : byte {
        none = 0,
        N_TERM = 1,
        C_TERM = 2
    }
}
