namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Kinds of crosslink search results. The first group classifies top hits for FDR
    /// estimation; the second group (inter- and intra-protein links, with dead-end variants on
    /// one or both peptides) forms the identification classes of MS/MS keys.
    /// </summary>
    public enum CrosslinkIdentificationType {
        single,
        protein,
        interProtein,
        intraProtein,
        monolink,
        looplink,
        monoAndLooplink,
        InterLinks,
        InterDeadOnePep1,
        InterDeadOnePep2,
        InterDeadTwoPeps,
        IntraLinks,
        IntraDeadOnePep1,
        IntraDeadOnePep2
    }
}
