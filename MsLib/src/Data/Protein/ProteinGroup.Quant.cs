/*
 * Each method adds a trailing flag to a quantification call and forwards to the overload without
 * it, either passing rawFileIndices on or dropping them so that the all-files variant runs.
 * GetTop3 is the exception: it gathers the multiplet evidence and the isotope MS/MS evidence
 * itself, in the same restricted or unrestricted form, and hands both to
 * ProteinRatiosAndSignificance.GetTop3. The methods keep no state of their own, and every result
 * comes wholly from the forwarded call. Where restrictToFiles is false, rawFileIndices is never
 * read, so its value does not matter then.
 */
using System.Collections.Generic;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace MsLib.Data.Protein
{
    /// <summary>
    /// Quantification over a set of raw files with an explicit switch: with restrictToFiles the
    /// evidence of the given raw files is used, without it the evidence of all files. The
    /// reporter intensity overloads take whether complementary reporter ions are quantified; the
    /// reporter results of the MS/MS hits hold whichever ions were, so the sums are the same.
    /// </summary>
    public partial class ProteinGroup
    {
        /// <summary>
        /// Intensity for index which, taken either over the given raw files or over all files; the
        /// flag only picks which overload computes it.
        /// </summary>
        public double GetIntensity(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool restrictToFiles)
        {
            return restrictToFiles
                ? GetIntensity(combinedData, rawFileIndices, which, quantMode, useCounterparts, restrictProteinQuantification, peptideMap)
                : GetIntensity(combinedData, which, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
        }

        /// <summary>
        /// The iBAQ arguments pepCount, a, b, logFit and enhanced pass unchanged to whichever
        /// overload the flag picks, so only the set of files differs between the branches.
        /// </summary>
        public double GetIbaq(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, int pepCount, double a, double b,
            bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced, bool restrictToFiles)
        {
            return restrictToFiles
                ? GetIbaq(combinedData, rawFileIndices, which, pepCount, a, b, logFit, quantMode, useCounterparts,
                    restrictProteinQuantification, peptideMap, enhanced)
                : GetIbaq(combinedData, which, pepCount, a, b, logFit, quantMode, useCounterparts, restrictProteinQuantification,
                    peptideMap, enhanced);
        }

        /// <summary>
        /// Top3 is computed from two evidence arrays, multiplet and isotope MS/MS.
        /// </summary>
        public double GetTop3(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, double a, double b, bool logFit,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool restrictToFiles)
        {
            // Both arrays are built with the same file scope inside one branch, so the estimate
            // never mixes evidence restricted to some raw files with evidence from all of them.
            return restrictToFiles
                ? ProteinRatiosAndSignificance.GetTop3(
                    GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                    which, a, b, logFit)
                : ProteinRatiosAndSignificance.GetTop3(
                    GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                    which, a, b, logFit);
        }

        /// <summary>
        /// len and the ratio-based options, stabilizeLargeRatios and minRatioCount, reach the
        /// chosen overload unchanged; the returned array comes straight from it.
        /// </summary>
        public double[] GetNeucodeIntensities(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int len, QuantMode quantMode,
            bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount, bool restrictToFiles)
        {
            return restrictToFiles
                ? GetNeucodeIntensities(combinedData, rawFileIndices, len, quantMode, useCounterparts, restrictProteinQuantification,
                    peptideMap, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount)
                : GetNeucodeIntensities(combinedData, len, quantMode, useCounterparts, restrictProteinQuantification, peptideMap,
                    ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// Ratio between indices ind1 and ind2, with count, isoCount, dev and ratioEstimation as
        /// out values.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation, bool restrictToFiles)
        {
            // Each branch assigns every out parameter, as C# requires before the method returns.
            if (restrictToFiles)
            {
                GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
                    quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap,
                    out ratioEstimation);
            }
            else
            {
                GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode,
                    useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap,
                    out ratioEstimation);
            }
        }

        /// <summary>
        /// Same as the overload above, but the RatioEstimation is thrown away through a discard,
        /// for callers that need only the ratio numbers.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio,
            out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool restrictToFiles)
        {
            // The flag is passed on, so this call still picks the restricted or the all-files
            // ratio.
            GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev,
                quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap,
                out RatioEstimation _, restrictToFiles);
        }

        /// <summary>
        /// complementary is accepted and not used. This overload has no restrictToFiles flag, so
        /// rawFileIndices is always passed on.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double[] intens,
            out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool complementary)
        {
            GetReporterIntensities(mult, rawFileIndices, combinedData, out intens, out intensNotCorrected, out counts, quantMode,
                useCounterparts, restrictProteinQuantification, filterPif, reporterPif, repFracThreshold, bpfThreshold, peptideMap);
        }

        /// <summary>
        /// Counterpart over all raw files of the overload above; complementary is likewise not
        /// used.
        /// </summary>
        public void GetReporterIntensities(int mult, IProteinQuantData combinedData, out double[] intens, out double[] intensNotCorrected,
            out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool filterPif,
            double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool complementary)
        {
            // The PIF filter and the fraction and bpf thresholds pass unchanged to the overload
            // without the flag.
            GetReporterIntensities(mult, combinedData, out intens, out intensNotCorrected, out counts, quantMode, useCounterparts,
                restrictProteinQuantification, filterPif, reporterPif, repFracThreshold, bpfThreshold, peptideMap);
        }
    }
}
