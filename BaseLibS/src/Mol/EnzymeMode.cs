namespace BaseLibS.Mol {
    // How strictly peptides follow the enzyme's cleavage rules. The later names are aliases used
    // by parts of the program written against other spellings of the same enumeration.
    public enum EnzymeMode {
        Specific = 0,
        SemiSpecificN = 1,
        SemiSpecificC = 2,
        SemiSpecific = 3,
        Unspecific = 4,
        None = 5,
        Full = Specific,
        Normal = Specific,
        SingleDigest = Specific,
        Semispecific_FreeNterm = SemiSpecificN,
        Semispecific_FreeCterm = SemiSpecificC,
        Semispecific = SemiSpecific,
        No_Digestion = None,
        // No digestion: each protein is a single peptide. (Groups in any other mode have their
        // enzymes counted among all enzymes of the analysis, which iBAQ looks up for specific
        // digestion.)
        single = None
    }
}
