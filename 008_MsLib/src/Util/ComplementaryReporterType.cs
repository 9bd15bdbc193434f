namespace MsLib.Util
{
    /// <summary>
    /// None is zero, so default instances carry no complementary reporter.
    /// </summary>
    public enum ComplementaryReporterType
    {
        None,
        ChargedLoss,
        NeutralLoss,
        NeutralLoss2,
        // Names of the 005 callers, by choice index (None, N-term, C-term, both) and by what the
        // reporter quantification does: the neutral-loss type searches the complementary ion at
        // one charge less (Neutral, Z), the double loss counts the reporter mass twice
        // (Complementary, DiMethyl).
        Nterm = ChargedLoss,
        Cterm = NeutralLoss,
        Both = NeutralLoss2,
        Neutral = NeutralLoss,
        Z = NeutralLoss,
        Complementary = NeutralLoss2,
        DiMethyl = NeutralLoss2
    }
}
