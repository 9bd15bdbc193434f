/*
 * Distinguishes centroid, profile and peaks signal data, with default values 0, 1 and 2.
 */
namespace MsLib.Util
{
    public enum SignalType
    {
        Centroid,
        Profile,
        Peaks
    }
}
