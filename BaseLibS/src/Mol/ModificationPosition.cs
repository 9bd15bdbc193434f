namespace BaseLibS.Mol {
    // Where on a peptide a modification may sit. The capitalised names are aliases used by
    // parts of the program written against other spellings of the same enumeration.
    public enum ModificationPosition : byte {
        anywhere = 0,
        proteinNterm = 1,
        proteinCterm = 2,
        anyNterm = 3,
        anyCterm = 4,
        notNterm = 5,
        notCterm = 6,
        notTerm = 7,
        ProtNTerm = proteinNterm,
        NTermProtein = proteinNterm,
        ProtCTerm = proteinCterm,
        CTermProtein = proteinCterm,
        PepNTerm = anyNterm,
        NTermPeptide = anyNterm,
        PepCTerm = anyCterm,
        CTermPeptide = anyCterm,
        NotNTerm = notNterm,
        NotCTerm = notCterm,
        NotTerm = notTerm
    }
}
