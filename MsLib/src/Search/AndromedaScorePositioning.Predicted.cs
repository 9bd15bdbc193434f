using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict;

namespace MsLib.Search
{
    public static partial class AndromedaScorePositioning
    {
        /// <summary>
        /// The positioning score with fragment intensity prediction in the form of the re-scoring
        /// callers: spectrum intensities and correlations as doubles, the top-x window of the
        /// score cache, no cleavage correction. Outputs: scoreFinished, the best placement, the
        /// number of placements, the delta to the second placement, the matched peaks' annotations,
        /// intensities, mass deviations and masses, the localization probabilities and score
        /// differences, the number of matched peaks and the mean and standard deviation of their
        /// mass deviations. modelL and topIntens as in ScorePredicted.
        /// </summary>
        public static double CalcAndromedaScore(IntensityPredictionModel modelL, double tolerance, bool inPpm, int topx,
            ICachedAndromedaScore cachedScore, string sequence, Modification2[] fixedMods, Modification2[] variableMods,
            int[] modCount, double[] specMasses, double[] specIntensities, int[] specWeights, int[] specSilInds,
            string[] specAacounts, bool[] specIsSinglyCharged, double[] specCorrelation, int charge, byte isOnlyMutated,
            out bool scoreFinished, out PeptideModificationState outMods, out int counts, out double delta,
            out PeakAnnotation[] annotation, out double[] intensities, out double[] massDiffs, out double[] masses,
            out Dictionary<ushort, double[]> modProb, out Dictionary<ushort, double[]> modScoreDiffs,
            FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            Dictionary<char, double>[] lmodShifts, bool allIonFrag, double mass, out int nmatched, out double massDiffMean,
            out double massDiffSd, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod,
            Modification fixedCtermMod, out EtdSeriesType etdType, out EthcdSeriesType ethcdType, bool connected,
            double connectedScore0, double connectedScore1, double connectedScore2, bool etdIncludeB, int[] topIntens)
        {
            double score = CalcAndromedaScore(tolerance, inPpm, topx, cachedScore?.TopxWindow ?? 100, sequence, fixedMods,
                variableMods, modCount, specMasses, specIntensities.Select(x => (float) x).ToArray(), specWeights,
                specSilInds, specAacounts, specIsSinglyCharged, specCorrelation?.Select(x => (float) x).ToArray(), charge,
                isOnlyMutated, out scoreFinished, out outMods, out counts, out float delta1, out annotation,
                out float[] intensities1, out float[] massDiffs1, out masses, out float[] _,
                out Dictionary<ushort, float[]> modProb1, out Dictionary<ushort, float[]> modScoreDiffs1, fragType,
                higherCharges, includeWater, includeAmmonia, dependentLosses, lmodShifts, allIonFrag, mass, 0, false,
                out int _, false, null, out float _, out float _, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, out etdType, out ethcdType, connected, (float) connectedScore0, (float) connectedScore1,
                (float) connectedScore2, etdIncludeB, modelL, topIntens);
            delta = delta1;
            intensities = intensities1?.Select(x => (double) x).ToArray();
            massDiffs = massDiffs1?.Select(x => (double) x).ToArray() ?? new double[0];
            modProb = modProb1?.ToDictionary(kv => kv.Key, kv => kv.Value.Select(x => (double) x).ToArray());
            modScoreDiffs = modScoreDiffs1?.ToDictionary(kv => kv.Key, kv => kv.Value.Select(x => (double) x).ToArray());
            nmatched = massDiffs.Length;
            double mean = massDiffs.DefaultIfEmpty(double.NaN).Average();
            massDiffMean = mean;
            massDiffSd = massDiffs.Length < 2
                ? double.NaN
                : Math.Sqrt(massDiffs.Sum(x => (x - mean) * (x - mean)) / (massDiffs.Length - 1));
            return score;
        }

        /// <summary>
        /// Scores one placement against the fragments that modelL predicts to be seen (predicted
        /// intensity above 0); fragments of a charge outside topIntens (the fragment charges the
        /// model predicts; null: all) are not judged by the model and stay. A loss peak whose
        /// parent is left out counts on its own. Returns false, leaving the score to ScoreMain,
        /// when there is no model, the spectrum is scored all-ion, or the model has no prediction
        /// for the peptide at this charge.
        /// </summary>
        private static bool ScorePredicted(IntensityPredictionModel modelL, int[] topIntens, double[] specMasses,
            float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, string sequence,
            PeptideModificationInfo pmf, double tolerance, bool inPpm, int charge, int topx,
            PeptideModificationState varMods, FragmentationType fragType, bool hasNeutralLosses,
            bool hasSecondNeutralLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            bool allIonFrag, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod,
            Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, double mass, int ncleave,
            bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double topxWindow, out double score, out PeakAnnotation[] annotation, out float[] intensities,
            out float[] massDiffs, out double[] matchedMasses, out float[] correlations, out int nloss,
            out float intensityCoverage, out float peakCoverage, out EtdSeriesType etdType,
            out EthcdSeriesType ethcdType)
        {
            score = 0;
            annotation = null;
            intensities = null;
            massDiffs = null;
            matchedMasses = null;
            correlations = null;
            nloss = 1;
            intensityCoverage = 0;
            peakCoverage = 0;
            etdType = EtdSeriesType.Unknown;
            ethcdType = EthcdSeriesType.Unknown;
            if (modelL == null || allIonFrag)
            {
                return false;
            }
            double[] masses = fragType.GetQueryMasses(sequence, null, null, null, null, pmf, varMods, charge,
                out PeakAnnotation[] annot, out short[] dependent, false, out _, out _, hasNeutralLosses,
                hasSecondNeutralLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            double[] predicted = modelL.Predict(sequence, varMods, charge, annot);
            if (predicted == null)
            {
                return false;
            }
            int[] keep = Enumerable.Range(0, masses.Length)
                .Where(i => predicted[i] > 0 || topIntens != null && Array.IndexOf(topIntens, annot[i].Charge) < 0)
                .ToArray();
            score = ScoreQSafe(keep.Select(i => masses[i]).ToArray(), keep.Select(i => annot[i]).ToArray(),
                keep.Select(i => (short) (dependent[i] < 0 ? -1 : Array.IndexOf(keep, (int) dependent[i]))).ToArray(),
                specMasses, specIntensities, specTopx, specIsSinglyCharged, tolerance, inPpm, topx, out annotation,
                out intensities, out massDiffs, out matchedMasses, mass, varMods.CountNonlabel, ncleave,
                consecutiveCleave, useCorrection, correction, out intensityCoverage, out peakCoverage, topxWindow);
            return true;
        }
    }
}
