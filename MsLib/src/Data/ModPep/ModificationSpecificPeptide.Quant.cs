using System.Collections.Generic;
using MsLib.Search;

namespace MsLib.Data.ModPep
{
    /// <summary>
    /// Reporter intensities taking whether complementary reporter ions are quantified; the hits'
    /// reporter results hold whichever ions were, so the sums are the same.
    /// </summary>
    public partial class ModificationSpecificPeptide
    {
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif, double repFracThreshold,
            double bpfThreshold, bool complementary)
        {
            GetReporterIntensities(mult, rawFileIndices, combinedData, out intens, out intensNotCorrected, out counts, filterPif,
                reporterPif, repFracThreshold, bpfThreshold);
        }

        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected,
            out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool complementary)
        {
            GetReporterIntensities(mult, combinedData, out intens, out intensNotCorrected, out counts, filterPif, reporterPif,
                repFracThreshold, bpfThreshold);
        }
    }
}
