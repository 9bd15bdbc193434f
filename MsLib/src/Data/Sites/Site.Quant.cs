/*
 * Adds Site overloads that take one extra trailing flag and hand every other argument, in the same
 * order, to the same-named overload without that flag. For protein ratios, restrictToFiles picks
 * between the overload that takes rawFileIndices and the one that does not. For reporter
 * intensities, the complementary flag is accepted but never passed on. No state is kept here;
 * results come back only through the out parameters that the called overload fills.
 */
using System.Collections.Generic;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MsLib.Data.Sites
{
    /// <summary>
    /// Protein ratios over a set of raw files with an explicit switch (restrictToFiles: the given
    /// files, otherwise all files), and reporter intensities taking whether complementary reporter
    /// ions are quantified (the hits' reporter results hold whichever ions were, so the sums are
    /// the same).
    /// </summary>
    public partial class Site
    {
        public void GetProteinRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
            HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap, bool restrictToFiles)
        {
            // When false, rawFileIndices is not passed on at all, so whatever set is given, even
            // null, has no effect on the result.
            if (restrictToFiles)
            {
                GetProteinRatio(combinedData, out ratio, out normalizedRatio, rawFileIndices, ind1, ind2, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, proteinMap);
            }
            else
            {
                GetProteinRatio(combinedData, out ratio, out normalizedRatio, ind1, ind2, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, proteinMap);
            }
        }

        /// <summary>
        /// The map parameters come in the order proteinMap then peptideMap, the reverse of
        /// GetProteinRatio above. The forwarded calls keep this order, so swapping them at a call
        /// site would not match the signature.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData, out double[] ratios, out double[] normalizedRatios,
            HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, bool restrictToFiles)
        {
            // Same choice as in GetProteinRatio: with false, rawFileIndices is dropped.
            if (restrictToFiles)
            {
                GetProteinRatios(combinedData, out ratios, out normalizedRatios, rawFileIndices, ind1, ind2, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, proteinMap, peptideMap);
            }
            else
            {
                GetProteinRatios(combinedData, out ratios, out normalizedRatios, ind1, ind2, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, proteinMap, peptideMap);
            }
        }

        /// <summary>
        /// complementary is not forwarded, so true and false give identical results from the
        /// overload called below.
        /// </summary>
        public void GetReporterIntensitiesMultiple(int mult, HashSet<int> rawFileIndices, out double[][] intens,
            out double[][] intensNotCorrected, out int[][] counts, bool filterPif, double reporterPif, double repFracThreshold,
            double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap, bool complementary)
        {
            GetReporterIntensitiesMultiple(mult, rawFileIndices, out intens, out intensNotCorrected, out counts, filterPif, reporterPif,
                repFracThreshold, bpfThreshold, peptideMap);
        }

        /// <summary>
        /// Counterpart of the method above without rawFileIndices. complementary is dropped here in
        /// the same way.
        /// </summary>
        public void GetReporterIntensitiesMultiple(int mult, out double[][] intens, out double[][] intensNotCorrected,
            out int[][] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool complementary)
        {
            GetReporterIntensitiesMultiple(mult, out intens, out intensNotCorrected, out counts, filterPif, reporterPif,
                repFracThreshold, bpfThreshold, peptideMap);
        }
    }
}
