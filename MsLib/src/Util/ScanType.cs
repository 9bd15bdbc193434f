/*
 * Classifies a scan as FullScan, Sim, Ms2 or Unknown, with default values 0 through 3.
 */
namespace MsLib.Util
{
    public enum ScanType
    {
        FullScan,
        Sim,
        Ms2,
        Unknown
    }
}
