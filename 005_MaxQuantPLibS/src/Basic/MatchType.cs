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
        MatchNone = NoMatching
    }
}
