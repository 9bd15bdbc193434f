namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// The parameter file names (MatchFromAndTo, MatchFrom, MatchTo, NoMatching) and the
    /// workflow names share values in the order of the "Match type" choice.
    /// </summary>
    public enum MatchType {
        MatchFromAndTo = 0,
        MatchFrom = 1,
        MatchTo = 2,
        NoMatching = 3,
        MatchToFromSecondPass = MatchFromAndTo,
        MatchToOnly = MatchFrom,
        MatchFromOnly = MatchTo,
        MatchNone = NoMatching,
        // The names of the matching steps: what a file takes part in. A file that only gives
        // identifications contributes its identified features (sequence matches), a file that
        // only receives matches its unidentified ones; match-between-runs FDRs are calculated for
        // the files that receive matches (LBD, GBD).
        None = NoMatching,
        Not = NoMatching,
        SequenceIdMatch = MatchFrom,
        UseFeatures = MatchFrom,
        DigestMatch = MatchTo,
        LBD = MatchTo,
        UnspecificMatch = MatchFromAndTo,
        GBD = MatchFromAndTo
    }
}
