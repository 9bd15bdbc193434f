/*
 * Chooses how intensity is taken: the maximum, a total sum, or one of two Fwhm sums.
 */
namespace MsLib.Util
{
    public enum IntensityDetermination
    {
        Maximum,
        SumTotal,
        SumFwhm,
        SumSmoothFwhm
    }
}
