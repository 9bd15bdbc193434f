/*
 * Selects no complementary reporter, a charged loss, or one of two neutral losses.
 */
namespace MsLib.Util
{
    public enum ComplementaryReporterType
    {
        None,
        ChargedLoss,
        NeutralLoss,
        NeutralLoss2
    }
}
