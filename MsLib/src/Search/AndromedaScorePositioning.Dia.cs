using System.Linq;

namespace MsLib.Search
{
    public static partial class AndromedaScorePositioning
    {
        /// <summary>
        /// The occupied mass bins of a spectrum with the bin width factor they were made with
        /// (the factor that CalcBinInds needs for the theoretical masses).
        /// </summary>
        public static (bool[] binInds, double tolerance) CalcBins(double[] specMasses, double tolerance, bool isPpm)
        {
            bool[] bins = CalcBins(out double f, specMasses, tolerance, isPpm);
            return (bins, f);
        }

        public static int[] CalcSpecTopx(double[] masses, double[] intensities, double window)
        {
            return CalcSpecTopx(masses, intensities.Select(x => (float) x).ToArray(), window);
        }
    }
}
