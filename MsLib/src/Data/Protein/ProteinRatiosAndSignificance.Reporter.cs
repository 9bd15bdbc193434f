using MsLib.Data.Evidence;

namespace MsLib.Data.Protein
{
    public static partial class ProteinRatiosAndSignificance
    {
        /// <summary>
        /// As the overload without the flag: complementary (complementary reporter ions
        /// quantified) changes nothing here, the reporter results hold whichever ions were
        /// quantified.
        /// </summary>
        public static void GetReporterIntensities(bool filterPif, double pifThreshold, double repFracThreshold, double bpfThreshold,
            int mult, IMsmsEvidence[] msmsEvidence, out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool complementary)
        {
            GetReporterIntensities(filterPif, pifThreshold, repFracThreshold, bpfThreshold, mult, msmsEvidence, out intens,
                out intensNotCorrected, out counts);
        }
    }
}
