using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Search
{
    using Data = BaseLibS.Data;

    public static partial class AndromedaScorePositioning
    {
        internal const bool pvalue = true;
        private const bool newScore = true;
        /// <summary>
        /// Side length of the memo table scoreFuncValues; ScoreFunc computes scores with n or k at
        /// or above 500 directly each time instead of caching them.
        /// </summary>
        private const int np = 500;

        // This is the average tryptic peptide mass corresponding to peak with index one (e.g. 0 or 1, doesn't matter)
        public const double m0Const = 65.0;

        /// <summary>
        /// Upper bound on modification placements scored per peptide;
        /// ApplyVariableModificationsFixedNumbers subsamples down to it and then reports the result
        /// as incomplete.
        /// </summary>
        public const int maxRescoringCombinations = 100000;

        /// <summary>
        /// Mass bounds for GetMinTopx: at or below 800 the lowest top-x level tried is 4, at or
        /// above 1600 it is 1, and between them it falls linearly.
        /// </summary>
        private const double minM = 800;
        private const double maxM = 1600;

        /// <summary>
        /// Lowest top-x level ScoreFunc considers for a precursor of this mass. Between the bounds
        /// the value is 4 minus three times the fraction of the range covered, rounded by
        /// Math.Round's default to-even rule: 1000 gives 3.25 → 3, 1200 gives 2.5 → 2, 1400 gives
        /// 1.75 → 2.
        /// </summary>
        internal static int GetMinTopx(double mass)
        {
            if (mass <= minM) return 4;

            if (mass >= maxM) return 1;

            // Dividing by minM works as the range width because maxM − minM is also 800.
            return (int)Math.Round(4 - (mass - minM) / minM * 3);
        }

        /// <summary>
        /// Shared lock taken by ScoreFunc while it allocates the memo table or fills a row of it.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Memo of binomial scores indexed [n, k]; each row holds the scores for top-x levels 1 up
        /// to the row length, with level t at index t − 1. It is allocated on first use, and rows
        /// are rebuilt when a larger top-x level is requested.
        /// </summary>
        private static double[,][] scoreFuncValues = null;

        /// <summary>
        /// Scores every placement of the requested variable-modification counts and returns the
        /// best score, reporting the winning placement and its matched-peak details through the out
        /// parameters. Along the way it accumulates, per modification and residue, a localization
        /// probability (modProb1) and the gap between the best score with and without that
        /// modification there (modScoreDiffs). delta is the margin between the best and second-best
        /// placement, counts is the number of placements tried, and scoreFinished is false when the
        /// placements were capped.
        /// </summary>
        public static double CalcAndromedaScore(double tolerance, bool inPpm, int topx, double topXWindow, string sequence,
    Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses,
            float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation,
            int charge, byte isOnlyMutated, out bool scoreFinished, out PeptideModificationState outMods, out int counts, out float delta,
            out Annot.PeakAnnotation[] annotation, out float[] intensities, out float[] massDiffs, out double[] masses, out float[] corr,
            out Dictionary<ushort, float[]> modProb1, out Dictionary<ushort, float[]> modScoreDiffs,
            Fragment.FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, Dictionary<char, double>[] lmodShifts,
            bool allIonFrag, double mass, int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction, out float intensityCoverage, out float peakCoverage,
    double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            out Fragment.EtdSeriesType etdType, out Fragment.EthcdSeriesType ethcdType,
            bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB,
            Predict.IntensityPredictionModel modelL = null, int[] topIntens = null)
        {
            // An invalid sequence returns a score of 0 with an unmodified placement, null detail
            // arrays and scoreFinished false, before any spectrum work is done.
            if (!BaseLibS.Mol.AminoAcids.ValidSequence(sequence))
            {
                scoreFinished = false;
                outMods = new PeptideModificationState(sequence.Length);
                counts = 0;
                delta = 0;
                annotation = null;
                intensities = null;
                massDiffs = null;
                masses = null;
                modProb1 = null;
                modScoreDiffs = null;
                nloss = -1;
                corr = null;
                intensityCoverage = 0;
                peakCoverage = 0;
                etdType = Fragment.EtdSeriesType.Unknown;
                ethcdType = Fragment.EthcdSeriesType.Unknown;
                return 0;
            }

            // For faster lookup
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));

            // Rank of each peak by intensity within its mass window, 0 being the most intense; the
            // matching code uses these ranks to fill the per-top-x match counts.
            var specTopx = CalcSpecTopx(specMasses, specIntensities, topXWindow);
            double f;
            // Throws when the tolerance is not positive and the spectrum has peaks.
            CalcBins(out f, specMasses, tolerance, inPpm);
            // Fixed modifications of the sequence, shared unchanged by every placement scored
            // below.
            var pmf = new PeptideModificationInfo(fixedMods, sequence, false, false);

            bool incomplete;
            // All placements of the exact modification counts in modCount, capped at
            // maxRescoringCombinations; hitting the cap sets incomplete and so clears
            // scoreFinished.
            var variableModStates = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out incomplete, maxRescoringCombinations);
            scoreFinished = !incomplete;
            bool hasSecondNeutralLoss;
            // hasNeutralLosses and hasSecondNeutralLoss decide how many CID passes ScoreMainCid
            // runs for each placement (one, two or three).
            var hasNeutralLosses = HasNeutralLosses(variableMods, modCount, out hasSecondNeutralLoss);
            counts = variableModStates.Length;
            // Starting at double.MinValue lets the first placement always become the best; a
            // secondScore still at MinValue after the loop means no runner-up was seen, which the
            // delta step handles.
            double score = double.MinValue;
            double secondScore = double.MinValue;
            PeptideModificationState outModsLocal = null;
            annotation = null;
            intensities = null;
            massDiffs = null;
            masses = null;
            corr = null;
            intensityCoverage = 0;
            peakCoverage = 0;
            // Sum of 10^((x − 100)/10) over all placements; it is the normaliser that turns the
            // modProb sums into probabilities.
            double allScore = 0;

            nloss = -1;
            etdType = Fragment.EtdSeriesType.Unknown;
            ethcdType = Fragment.EthcdSeriesType.Unknown;

            // modProb[mod][i] sums the weight of placements that put mod at residue i.
            // pepScores[mod][0, i] is the best score among placements with mod at i, and [1, i]
            // the best among placements without it. Both tables start at zero, so a score below
            // zero never registers in pepScores.
            var modProb = new Dictionary<ushort, double[]>();
            var pepScores = new Dictionary<ushort, double[, ]>();

            // Per-residue modification array of the first placement; its length sizes the
            // per-position arrays, and its distinct entries decide which modifications get
            // probabilities and score differences.
            var mods = variableModStates[0].Modifications;

            // Collect the distinct modification indices present in that placement, skipping the
            // unmodified marker.
            var tempModMass = new HashSet<ushort>();
            foreach (var mod in mods.Where(x => x != PeptideModificationState.unmodified && !tempModMass.Contains(x)))
                tempModMass.Add(mod);
            var modMass = ArrayUtils.ToArray(tempModMass);

            // One probability array and one present/absent score table per distinct modification.
            foreach (var mod in modMass.Where(m => !modProb.ContainsKey(m)))
            {
                modProb.Add(mod, new double[mods.Length]);
                pepScores.Add(mod, new double[2, mods.Length]);
            }

            // Score each placement, then fold it into the localization sums and the running best
            // and second-best.
            foreach (var combination in variableModStates)
            {
                Annot.PeakAnnotation[] annotationTemp;
                float[] intensitiesTemp, massDiffsTemp;
                double[] mtemp;
                int nlosstemp;
                float[] corrtemp;
                float lintensityCoverage, lpeakCoverage;
                Fragment.EtdSeriesType etdTypeTemp;
                Fragment.EthcdSeriesType ethcdTypeTemp;

                // A prediction-based score is tried first. When ScorePredicted returns false, the
                // spectrum-matching ScoreMain supplies x and the match details, with peptideIndex
                // −1 and no mass-list cache, so no mass list is reused between placements.
                if (!ScorePredicted(modelL, topIntens, specMasses, specIntensities, specTopx, specIsSinglyCharged, sequence, pmf, tolerance, inPpm, charge, topx,
                    combination, fragType, hasNeutralLosses, hasSecondNeutralLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, allIonFrag,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, mass, ncleave, consecutiveCleave, useCorrection, correction, topXWindow,
                    out double x, out annotationTemp, out intensitiesTemp, out massDiffsTemp, out mtemp, out corrtemp, out nlosstemp, out lintensityCoverage,
                    out lpeakCoverage, out etdTypeTemp, out ethcdTypeTemp))
                    x = ScoreMain(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, -1,
                        pmf, tolerance, inPpm, charge, topx, combination, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                        out annotationTemp, out intensitiesTemp, out massDiffsTemp, out mtemp, out corrtemp, hasNeutralLosses,
                        hasSecondNeutralLoss, null, mass, combination.CountNonlabel, ncleave, consecutiveCleave, out nlosstemp, useCorrection, correction, out lintensityCoverage, out lpeakCoverage,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, out etdTypeTemp, out ethcdTypeTemp,
                        specialMods, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topXWindow);
                var v = combination.Modifications;
                // Converts the score to a relative weight 10^((x − 100)/10): x = 110 gives 10, x =
                // 100 gives 1 and x = 90 gives 0.1. A placement scoring 10 points higher therefore
                // carries ten times the weight.
                double modX = Math.Exp((x - 100) * BaseLibS.Num.NumConstants.ln10 / 10);
                // For each residue, add this placement's weight to the modification sitting there,
                // and update, for every tracked modification, the best score seen with it at that
                // residue and the best seen without it.
                for (int i = 0; i < v.Length; i++)
                {
                    if (v[i] != PeptideModificationState.unmodified)
                        modProb[v[i]][i] += modX;
                    foreach (var mod in modMass)
                    {
                        if (v[i] == mod)
                        { // Present
                            // Present case: this placement has the modification at residue i.
                            if (x > pepScores[mod][0, i])
                                pepScores[mod][0, i] = x;
                        }
                        else
                        { // Non-present
                            // Absent case: residue i is unmodified or carries a different
                            // modification in this placement.
                            if (x > pepScores[mod][1, i])
                                pepScores[mod][1, i] = x;
                        }
                    }
                }

                // allScore receives every placement's weight, so each residue's probabilities are
                // shares of the same total.
                allScore += modX;
                // A new best pushes the old best down to second and takes over all reported
                // outputs. A tie with the best only updates secondScore, which gives a delta of
                // zero.
                if (x > score)
                {
                    secondScore = score;
                    score = x;
                    outModsLocal = combination;
                    annotation = annotationTemp;
                    intensities = intensitiesTemp;
                    massDiffs = massDiffsTemp;
                    masses = mtemp;
                    nloss = nlosstemp;
                    corr = corrtemp;
                    intensityCoverage = lintensityCoverage;
                    peakCoverage = lpeakCoverage;
                    etdType = etdTypeTemp;
                    ethcdType = ethcdTypeTemp;
                }
                else if (x > secondScore)
                    secondScore = x;

            }

            // For each modification and each residue it can occupy, report the best score with it
            // there minus the best score without it; residues the modification cannot attach to
            // get NaN. Example: a best of 85 with the modification at residue 3 and a best of 70
            // with it elsewhere gives 15 at residue 3.
            modScoreDiffs = new Dictionary<ushort, float[]>();
            foreach (var mod in modMass)
            {
                // Modifications in specialMods are taken from there; any other one is built from
                // the global modification table by its index.
                var m1 = specialMods.ContainsKey(mod) ? specialMods[mod] : new Modification2(Tables.ModificationList[mod]);
                modScoreDiffs.Add(mod, new float[mods.Length]);
                for (int i = 0; i < sequence.Length; i++)
                {
                    var aa = sequence[i];
                    if (m1.HasAa(aa))
                        modScoreDiffs[mod][i] = (float)(pepScores[mod][0, i] - pepScores[mod][1, i]);
                    else
                        modScoreDiffs[mod][i] = float.NaN;
                }
            }

            // Normalise each entry into the share of total weight coming from placements that put
            // the modification at that residue. Example: two placements weighted 10 and 1, with
            // the modification at residue 2 only in the first, give 10/11 ≈ 0.91 at residue 2.
            foreach (var p in modProb.Values)
                for (int i = 0; i < p.Length; i++)
                    p[i] /= allScore;

            // With a single placement there is no runner-up, so delta falls back to the score
            // itself.
            if (secondScore == double.MinValue)
            {
                delta = (float)score;
            }
            else
            {
                delta = (float)(score - secondScore);
            }
            outMods = outModsLocal;

            // The probabilities are handed out as float copies, keyed by modification index.
            modProb1 = new Dictionary<ushort, float[]>();
            foreach (var m in modProb.Keys.ToArray())
                modProb1.Add(m, ArrayUtils.ToFloats(modProb[m]));

            //calculate mutated penalty score here
            if (isOnlyMutated > 0)
                score -= (double)AndromedaScore.GetDeltaScoreMut();

            // delta and the localization outputs were computed before the mutation penalty, so
            // only the returned score carries it.
            return score;
        }

        /// <summary>
        /// Runs the same placement enumeration and best/second-best tracking as CalcAndromedaScore,
        /// but sends each placement through ScoreMainFast, which returns only the score, the
        /// annotations and the series types. It produces no localization data, intensities or
        /// coverage, and it tries no prediction model.
        /// </summary>
        public static double CalcAndromedaScoreFast(double tolerance, bool inPpm, int topx, double topXWindow, string sequence,
         Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses,
         float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation,
         int charge, byte isOnlyMutated, out bool scoreFinished, out PeptideModificationState outMods, out int counts, out Annot.PeakAnnotation[] annotation,
         Fragment.FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, Dictionary<char, double>[] lmodShifts,
         bool allIonFrag, double mass, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
         double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
         out Fragment.EtdSeriesType etdType, out Fragment.EthcdSeriesType ethcdType,
         bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB)
        {
            // For faster lookup
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));

            // An invalid sequence returns 0 with an empty annotation array rather than null, an
            // unmodified placement and scoreFinished false.
            if (!BaseLibS.Mol.AminoAcids.ValidSequence(sequence))
            {
                scoreFinished = false;
                outMods = new PeptideModificationState(sequence.Length);
                counts = 0;
                annotation = new Annot.PeakAnnotation[0];
                etdType = Fragment.EtdSeriesType.Unknown;
                ethcdType = Fragment.EthcdSeriesType.Unknown;
                return 0;
            }

            // Same peak ranking, tolerance check and placement generation as the full path.
            var specTopx = CalcSpecTopx(specMasses, specIntensities, topXWindow);

            double f;
            CalcBins(out f, specMasses, tolerance, inPpm);
            var pmf = new PeptideModificationInfo(fixedMods, sequence, false, false);
            bool incomplete;
            var variableModStates = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out incomplete, maxRescoringCombinations);
            scoreFinished = !incomplete;
            bool hasSecondNeutralLoss;
            var hasNeutralLosses = HasNeutralLosses(variableMods, modCount, out hasSecondNeutralLoss);
            counts = variableModStates.Length;
            double score = double.MinValue;
            double secondScore = double.MinValue;
            PeptideModificationState outModsLocal = null;
            annotation = null;
            etdType = Fragment.EtdSeriesType.Unknown;
            ethcdType = Fragment.EthcdSeriesType.Unknown;

            var mods = variableModStates[0].Modifications;
            var modificationsHash = new HashSet<ushort>();
            foreach (var mod in mods.Where(x => x != PeptideModificationState.unmodified && !modificationsHash.Contains(x)))
                modificationsHash.Add(mod);

            foreach (var combination in variableModStates)
            {
                Annot.PeakAnnotation[] annotationTemp;
                Fragment.EtdSeriesType etdTypeTemp;
                Fragment.EthcdSeriesType ethcdTypeTemp;

                // ScoreMainFast receives peptideIndex −1 and no cache, so the mass list is rebuilt
                // for each placement.
                double x = ScoreMainFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, -1,
                    pmf, tolerance, inPpm, charge, topx, combination, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                    out annotationTemp, hasNeutralLosses, hasSecondNeutralLoss, null, mass, combination.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    out etdTypeTemp, out ethcdTypeTemp,
                    specialMods, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topXWindow);
                // Keep the annotation and series types of the highest-scoring placement; a tie
                // keeps the earlier placement.
                if (x > score)
                {
                    secondScore = score;
                    score = x;
                    outModsLocal = combination;
                    annotation = annotationTemp;
                    etdType = etdTypeTemp;
                    ethcdType = ethcdTypeTemp;
                }
                else
                {
                    if (x > secondScore)
                        secondScore = x;
                }
            }

            outMods = outModsLocal;

            //calculate mutated penalty score here
            if (isOnlyMutated > 0)
                score -= AndromedaScore.GetDeltaScoreMut();

            return score;
        }

        /// <summary>
        /// Dispatches on the fragmentation type object. ETD goes to the multi-series ETD path,
        /// EThcD and ETciD go to the path that keeps the better of CID and ETD, and anything else
        /// goes to the CID path. The series-type out parameter that does not apply to the chosen
        /// branch is set to Unknown.
        /// </summary>
        private static double ScoreMainFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
                bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
                out Fragment.EtdSeriesType etdType, out Fragment.EthcdSeriesType ethcdType,
                Dictionary<ushort, Modification2> specialMods,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            if (fragType is Fragment.FragmentationTypeEtd)
            {
                ethcdType = Fragment.EthcdSeriesType.Unknown;
                return ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, massListCache, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    out etdType, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            }
            else if (fragType is Fragment.FragmentationTypeEthcd || fragType is Fragment.FragmentationTypeEtcid)
            {
                etdType = Fragment.EtdSeriesType.Unknown;
                return ScoreMainEthcdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot,
                    hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out ethcdType, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            }
            else
            {
                etdType = Fragment.EtdSeriesType.Unknown;
                ethcdType = Fragment.EthcdSeriesType.Unknown;

                return ScoreMainCidFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                    out annot, hasNeutralLosses, hasSecondNeutralLoss, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, topxWindow);
            }
        }

        /// <summary>
        /// Full-detail counterpart of ScoreMainFast with the same dispatch order. It also forwards
        /// the intensity, mass-difference, matched-mass, correlation, loss-count and coverage
        /// outputs of the chosen path.
        /// </summary>
        public static double ScoreMain(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
            Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
            out float[] intensities, out float[] massDiffs, out double[] matchedMasses, out float[] correlations,
            bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction,
                out float intensityCoverage, out float peakCoverage,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            out Fragment.EtdSeriesType etdType, out Fragment.EthcdSeriesType ethcdType,
            Dictionary<ushort, Modification2> specialMods,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            if (fragType is Fragment.FragmentationTypeEtd)
            {
                ethcdType = Fragment.EthcdSeriesType.Unknown;
                return ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, out intensities, out massDiffs,
                    out matchedMasses, out correlations, massListCache, mass, nmods,
                    ncleave, consecutiveCleave, out nloss, useCorrection, correction, out intensityCoverage, out peakCoverage, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    out etdType, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            }
            else if (fragType is Fragment.FragmentationTypeEthcd || fragType is Fragment.FragmentationTypeEtcid)
            {
                etdType = Fragment.EtdSeriesType.Unknown;
                return ScoreMainEthcd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, out intensities,
                    out massDiffs, out matchedMasses, out correlations,
                    hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, out nloss, useCorrection, correction, out intensityCoverage,
                    out peakCoverage, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out ethcdType, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            }
            else
            {
                etdType = Fragment.EtdSeriesType.Unknown;
                ethcdType = Fragment.EthcdSeriesType.Unknown;
                return ScoreMainCid(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex,
                    fixedModifications, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annot, out intensities, out massDiffs, out matchedMasses,
                    out correlations, hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods,
                    ncleave, consecutiveCleave, out nloss, useCorrection, correction, out intensityCoverage, out peakCoverage, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, topxWindow);
            }
        }

        /// <summary>
        /// Scores the placement in up to three passes that differ only in which neutral losses are
        /// generated: none, the first loss only, and both losses. Later passes run only when
        /// hasNeutralLosses or hasSecondNeutralLoss is set, the highest score wins, and nloss
        /// reports the winning pass as 1, 2 or 3. connected switches every pass to the
        /// implementation in AndromedaScorePositioningConnected, which also receives the three
        /// connectedScore values.
        /// </summary>
        private static double ScoreMainCid(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
            Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
            out float[] intensities, out float[] massDiffs, out double[] matchedMasses, out float[] correlations,
            bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction,
                out float intensityCoverage, out float peakCoverage,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
        {
            double score1;
            Annot.PeakAnnotation[] annot1;
            float[] intens1, dm1, correlations1;
            double[] matchedMasses1;
            float intensityCoverage1, peakCoverage1;
            if (connected)
            {
                AndromedaScorePositioningConnected.ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, false, false, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score1, out annot1, out intens1, out dm1, out matchedMasses1, out correlations1, out intensityCoverage1, out peakCoverage1, connectedScore0, connectedScore1, connectedScore2,
                    topxWindow);
            }
            else
            {
                ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, false, false, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score1, out annot1, out intens1, out dm1, out matchedMasses1, out correlations1, out intensityCoverage1, out peakCoverage1,
                    topxWindow);
            }

            // Without a neutral-loss modification, the loss-free pass is the only one and its
            // results are returned as they are.
            if (!hasNeutralLosses)
            {
                annot = annot1;
                intensities = intens1;
                massDiffs = dm1;
                matchedMasses = matchedMasses1;
                nloss = 1;
                correlations = correlations1;
                intensityCoverage = intensityCoverage1;
                peakCoverage = peakCoverage1;
                return score1;
            }


            // Second pass: the two boolean arguments now ask for the first neutral loss but not
            // the second.
            double score2;
            Annot.PeakAnnotation[] annot2;
            float[] intens2, dm2, correlations2;
            double[] matchedMasses2;
            float intensityCoverage2, peakCoverage2;
            if (connected)
            {
                AndromedaScorePositioningConnected.ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, false, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score2, out annot2, out intens2, out dm2, out matchedMasses2, out correlations2, out intensityCoverage2, out peakCoverage2, connectedScore0, connectedScore1, connectedScore2,
                    topxWindow);
            }
            else
            {
                ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, false, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score2, out annot2, out intens2, out dm2, out matchedMasses2, out correlations2, out intensityCoverage2, out peakCoverage2,
                    topxWindow);
            }


            // With only one kind of loss, compare the first two passes; >= keeps the loss-free
            // result on a tie.
            if (!hasSecondNeutralLoss)
            {
                if (score1 >= score2)
                {
                    annot = annot1;
                    intensities = intens1;
                    massDiffs = dm1;
                    matchedMasses = matchedMasses1;
                    correlations = correlations1;
                    nloss = 1;
                    intensityCoverage = intensityCoverage1;
                    peakCoverage = peakCoverage1;
                    return score1;
                }
                else
                {
                    annot = annot2;
                    intensities = intens2;
                    massDiffs = dm2;
                    matchedMasses = matchedMasses2;
                    correlations = correlations2;
                    nloss = 2;
                    intensityCoverage = intensityCoverage2;
                    peakCoverage = peakCoverage2;
                    return score2;
                }
            }


            // Third pass generates both neutral losses.
            double score3;
            Annot.PeakAnnotation[] annot3;
            float[] intens3, dm3, correlations3;
            double[] matchedMasses3;
            float intensityCoverage3, peakCoverage3;
            if (connected)
            {
                AndromedaScorePositioningConnected.ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, true, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score3, out annot3, out intens3, out dm3, out matchedMasses3, out correlations3, out intensityCoverage3, out peakCoverage3, connectedScore0, connectedScore1, connectedScore2,
                    topxWindow);
            }
            else
            {
                ScoreMainCidImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, true, massListCache, mass, nmods,
    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out score3, out annot3, out intens3, out dm3, out matchedMasses3, out correlations3, out intensityCoverage3, out peakCoverage3,
                    topxWindow);
            }

            // Three-way pick; the chain of >= tests prefers pass 1, then pass 2, then pass 3 on
            // ties. Example: scores 40, 45 and 45 return pass 2 with nloss 2.
            if (score1 >= score2 && score1 >= score3)
            {
                annot = annot1;
                intensities = intens1;
                massDiffs = dm1;
                matchedMasses = matchedMasses1;
                correlations = correlations1;
                nloss = 1;
                intensityCoverage = intensityCoverage1;
                peakCoverage = peakCoverage1;
                return score1;
            }
            else if (score2 >= score3 && score2 >= score1)
            {
                annot = annot2;
                intensities = intens2;
                massDiffs = dm2;
                matchedMasses = matchedMasses2;
                correlations = correlations2;
                nloss = 2;
                intensityCoverage = intensityCoverage2;
                peakCoverage = peakCoverage2;
                return score2;
            }
            else
            {
                annot = annot3;
                intensities = intens3;
                massDiffs = dm3;
                matchedMasses = matchedMasses3;
                correlations = correlations3;
                nloss = 3;
                intensityCoverage = intensityCoverage3;
                peakCoverage = peakCoverage3;
                return score3;
            }
        }

        /// <summary>
        /// Builds or fetches the theoretical fragment masses for one neutral-loss setting and
        /// scores them. With allIonFrag, the intensity- and correlation-aware AndromedaScore.ScoreF
        /// path is used and coverage is reported as 0. Otherwise ScoreQSafe counts matches and
        /// reports coverage, and correlations are left null.
        /// </summary>
        private static void ScoreMainCidImpl(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
            Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
                bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave,
                bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out double score1, out Annot.PeakAnnotation[] annot1, out float[] intens1, out float[] dm1, out double[] matchedMasses1, out float[] correlations1,
            out float intensityCoverage1, out float peakCoverage1,
                double topxWindow)
        {
            Annot.PeakAnnotation[] annot;
            double[] masses;
            short[] dependent, oriIsotope;
            // With a cache, mass lists are keyed by peptide index, placement, higherCharges, both
            // loss flags and fixedMassesAas, so a repeated request for the same peptide skips
            // GetQueryMasses.
            if (massListCache != null)
            {
                var key = new MassListKeyCid(peptideIndex, varMods, higherCharges, hasNeutralLosses, hasSecondNeutralLoss, fixedMassesAas);
                if (massListCache.ContainsKey(key))
                {
                    var value = massListCache[key];
                    annot = value.PeakAnnotations;
                    dependent = value.Dependent;
                    masses = value.Masses;
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
                        out annot, out dependent, false, out oriIsotope, out _, hasNeutralLosses, hasSecondNeutralLoss,
                        higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
                    // Store the freshly built list so a later call with an equal key reuses it.
                    massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent));
                }
            }
            else
            {
                masses = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
                    out annot, out dependent, false, out oriIsotope, out _, hasNeutralLosses, hasSecondNeutralLoss,
                    higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            // AddLabeledPeaks only reads the current arrays and rebinds the locals to new ones, so
            // a cached entry keeps its unlabeled masses.
            if (allIonFrag)
            {
                int[] silInds = null;
                if (lmodShifts != null)
                    AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out silInds, sequence);

                score1 = AndromedaScore.ScoreF(masses, annot, dependent, silInds, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    tolerance, isPpm, topx, sequence, out annot1, out intens1, out dm1, out matchedMasses1, out correlations1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                intensityCoverage1 = 0;
                peakCoverage1 = 0;
            }
            else
            {
                // ScoreQSafe picks the best top-x level and adds the optional correction.
                score1 = ScoreQSafe(masses, annot, dependent, specMasses, specIntensities, specTopx, specIsSinglyCharged, tolerance, isPpm, topx,
                    out annot1, out intens1, out dm1, out matchedMasses1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, out intensityCoverage1, out peakCoverage1, topxWindow);
                correlations1 = null;
            }
        }

        /// <summary>
        /// Fast twin of ScoreMainCid: the same up-to-three neutral-loss passes, the same early
        /// exits and the same tie rules, keeping only each pass's score and annotations.
        /// </summary>
        private static double ScoreMainCidFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
                out Annot.PeakAnnotation[] annot, bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache,
                double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
             bool connected, float connectedScore0, float connectedScore1, float connectedScore2,
             double topxWindow)
        {
            Annot.PeakAnnotation[] annot1, annot2, annot3;

            double p1 = connected ?
                   AndromedaScorePositioningConnected.ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                   tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, false, false, massListCache,
                   mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                   out annot1, connectedScore0, connectedScore1, connectedScore2, topxWindow)
                :
                ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, false, false, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out annot1, topxWindow);

            // Without neutral-loss modifications only the loss-free pass is scored.
            if (!hasNeutralLosses)
            {
                annot = annot1;
                return p1;
            }

            double p2 = connected ?
                AndromedaScorePositioningConnected.ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, false, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out annot2, connectedScore0, connectedScore1, connectedScore2, topxWindow)
                :
                ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, false, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out annot2, topxWindow);

            // One kind of loss: on a tie the loss-free pass wins.
            if (!hasSecondNeutralLoss)
            {
                if (p1 >= p2)
                {
                    annot = annot1;
                    return p1;
                }
                else
                {
                    annot = annot2;
                    return p2;
                }
            }

            double p3 = connected ?
                AndromedaScorePositioningConnected.ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, true, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out annot3, connectedScore0, connectedScore1, connectedScore2, topxWindow)
                :
                ScoreMainCidFastImpl(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications,
                tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, true, true, massListCache,
                mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                out annot3, topxWindow);


            // Ties prefer the pass with fewer losses, as in ScoreMainCid.
            if (p1 >= p2 && p1 >= p3)
            {
                annot = annot1;
                return p1;
            }
            else if (p2 >= p3 && p2 >= p1)
            {
                annot = annot2;
                return p2;
            }
            else
            {
                annot = annot3;
                return p3;
            }
        }

        /// <summary>
        /// Builds or fetches the mass list exactly as ScoreMainCidImpl does, then scores it with
        /// ScoreF (its detail outputs discarded) or with ScoreQSafeFast.
        /// </summary>
        private static double ScoreMainCidFastImpl(double[] specMasses, float[] specIntensities, int[] specTopx,
                int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
                bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache,
                double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out Annot.PeakAnnotation[] annot1,
                double topxWindow)
        {
            Annot.PeakAnnotation[] annot;
            double[] masses;
            short[] dependent, oriIsotope;
            if (massListCache != null)
            {
                var key = new MassListKeyCid(peptideIndex, varMods, higherCharges, hasNeutralLosses, hasSecondNeutralLoss, fixedMassesAas);
                if (massListCache.ContainsKey(key))
                {
                    var value = massListCache[key];
                    annot = value.PeakAnnotations;
                    dependent = value.Dependent;
                    masses = value.Masses;
                }
                else
                {
                    masses = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
                        out annot, out dependent, false, out oriIsotope, out _, hasNeutralLosses, hasSecondNeutralLoss,
                        higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
                    massListCache.Add(key, new MassListValue(masses, masses.Length, annot, dependent));
                }
            }
            else
            {
                masses = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge,
                    out annot, out dependent, false, out oriIsotope, out _, hasNeutralLosses, hasSecondNeutralLoss,
                    higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            double score1;
            if (allIonFrag)
            {
                int[] silInds = null;
                if (lmodShifts != null)
                    AddLabeledPeaks(ref masses, ref annot, ref dependent, lmodShifts, out silInds, sequence);

                score1 = AndromedaScore.ScoreF(masses, annot, dependent, silInds, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    tolerance, isPpm, topx, sequence, out annot1, out _, out _, out _, out _, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
                    topxWindow);
            }
            else
            {
                score1 = ScoreQSafeFast(masses, annot, dependent, specMasses, specIntensities, specTopx, specIsSinglyCharged,
                    tolerance, isPpm, topx, out annot1,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
            }

            return score1;
        }

        /// <summary>
        /// Scores the placement once per ETD ion-series type, using the list that
        /// GetEtdSeriesTypeCount and GetEtdSeriesTypeAt give for etdIncludeB, and returns the best
        /// one, naming the winning series through type. Each series fills its own slot in the
        /// parallel arrays, so the winner's details can be copied out by index.
        /// </summary>
        private static double ScoreMainEtd(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot, out float[] intensities,
                out float[] massDiffs, out double[] matchedMasses, out float[] correlations, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods,
                int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction, out float intensityCoverage,
                out float peakCoverage,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, out Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // The number of series types depends on whether b-ion series are included.
            int countSeriesTypes = AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB);

            var scores = new double[countSeriesTypes];
            var annotsP = new Annot.PeakAnnotation[countSeriesTypes][];
            var intensitiesP = new float[countSeriesTypes][];
            var massDiffsP = new float[countSeriesTypes][];
            var matchedMassesP = new double[countSeriesTypes][];
            var correlationsP = new float[countSeriesTypes][];
            var nlosses = new int[countSeriesTypes];
            var intensityCoveragesP = new float[countSeriesTypes];
            var peakCoveragesP = new float[countSeriesTypes];

            for (int i = 0; i < countSeriesTypes; i++)
            {
                var series = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);

                scores[i] = connected ?
                    AndromedaScorePositioningConnected.ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotsP[i], out intensitiesP[i], out massDiffsP[i],
                    out matchedMassesP[i], out correlationsP[i], massListCache, mass, nmods,
                    ncleave, consecutiveCleave, out nlosses[i], useCorrection, correction, out intensityCoveragesP[i], out peakCoveragesP[i], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    series, specialMods, connectedScore0, connectedScore1, connectedScore2, topxWindow)
                    :
                    ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotsP[i], out intensitiesP[i], out massDiffsP[i],
                    out matchedMassesP[i], out correlationsP[i], massListCache, mass, nmods,
                    ncleave, consecutiveCleave, out nlosses[i], useCorrection, correction, out intensityCoveragesP[i], out peakCoveragesP[i], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    series, specialMods,
                    topxWindow);
            }

            // MaxInd picks the winning series; every output and type are taken from that slot.
            int index = ArrayUtils.MaxInd(scores);

            annot = annotsP[index];
            intensities = intensitiesP[index];
            massDiffs = massDiffsP[index];
            matchedMasses = matchedMassesP[index];
            correlations = correlationsP[index];
            nloss = nlosses[index];
            intensityCoverage = intensityCoveragesP[index];
            peakCoverage = peakCoveragesP[index];

            type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, index);

            return scores[index];
        }

        // This is somewhat ugly code duplication, but we don't want to generate useless object all the time
        private static double ScoreMainEthcd(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
                out float[] intensities, out float[] massDiffs, out double[] matchedMasses, out float[] correlations,
            bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave,
            out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction, out float intensityCoverage, out float peakCoverage,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out Fragment.EthcdSeriesType type,
            bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // EThcD and ETciD scoring: the placement is scored as CID, with its neutral-loss
            // passes, and as multi-series ETD, and whichever is higher is kept. type reports Cid
            // or Etd accordingly.
            Annot.PeakAnnotation[] annotC;
            float[] intensitiesC, massDiffsC, correlationsC;
            double[] matchedMassesC;
            int nlossC;
            float intensityCoverageC, peakCoverageC;
            double scoreC = ScoreMainCid(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                specCorrelation, sequence, peptideIndex, fixedModifications,
                tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotC, out intensitiesC, out massDiffsC,
                out matchedMassesC, out correlationsC, hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods,
                ncleave, consecutiveCleave, out nlossC, useCorrection, correction, out intensityCoverageC, out peakCoverageC, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, connected, connectedScore0, connectedScore1, connectedScore2,
                topxWindow);

            Annot.PeakAnnotation[] annotE;
            float[] intensitiesE, massDiffsE, correlationsE;
            double[] matchedMassesE;
            int nlossE;
            float intensityCoverageE, peakCoverageE;
            Fragment.EtdSeriesType typeE;

            double scoreE = ScoreMainEtd(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                specCorrelation, sequence, peptideIndex, fixedModifications,
                tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotE, out intensitiesE, out massDiffsE,
                out matchedMassesE, out correlationsE, massListCache, mass, nmods,
                ncleave, consecutiveCleave, out nlossE, useCorrection, correction, out intensityCoverageE, out peakCoverageE, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, out typeE, specialMods,
                connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);

            // Strict comparison: equal CID and ETD scores report the ETD result and type Etd.
            if (scoreC > scoreE)
            {
                annot = annotC;
                intensities = intensitiesC;
                massDiffs = massDiffsC;
                matchedMasses = matchedMassesC;
                correlations = correlationsC;
                nloss = nlossC;
                intensityCoverage = intensityCoverageC;
                peakCoverage = peakCoverageC;
                type = Fragment.EthcdSeriesType.Cid;
                return scoreC;
            }
            else
            {
                annot = annotE;
                intensities = intensitiesE;
                massDiffs = massDiffsE;
                matchedMasses = matchedMassesE;
                correlations = correlationsE;
                nloss = nlossE;
                intensityCoverage = intensityCoverageE;
                peakCoverage = peakCoverageE;
                type = Fragment.EthcdSeriesType.Etd;
                return scoreE;
            }
        }

        /// <summary>
        /// Fast version of the per-series ETD loop: it returns the best series score with its
        /// annotations, and type names that series.
        /// </summary>
        private static double ScoreMainEtdFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
                Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods,
                int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, out Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            int countSeriesTypes = AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB);

            var scores = new double[countSeriesTypes];
            var annotsP = new Annot.PeakAnnotation[countSeriesTypes][];

            for (int i = 0; i < countSeriesTypes; i++)
            {
                var series = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);

                scores[i] = connected ?
                    AndromedaScorePositioningConnected.ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotsP[i],
                    massListCache, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    series, specialMods,
                    connectedScore0, connectedScore1, connectedScore2, topxWindow)
                    :
                    ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, sequence, peptideIndex, fixedModifications,
                    tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotsP[i],
                    massListCache, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    series, specialMods,
                    topxWindow);
            }

            // The winning slot gives both the annotations and the series type.
            int index = ArrayUtils.MaxInd(scores);

            annot = annotsP[index];
            type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, index);

            return scores[index];
        }

        // This is somewhat ugly code duplication, but we don't want to generate useless object all the time
        private static double ScoreMainEthcdFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
            bool hasNeutralLosses, bool hasSecondNeutralLoss, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
                out Fragment.EthcdSeriesType type,
                bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // Fast EThcD/ETciD scoring: the better of the fast CID and fast multi-series ETD
            // scores, with only annotations and the winning series kind reported.
            Annot.PeakAnnotation[] annotC;

            // The score for the standard CID case
            double scoreC = ScoreMainCidFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                specCorrelation, sequence, peptideIndex, fixedModifications,
                tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotC,
                hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                connected, connectedScore0, connectedScore1, connectedScore2,
                topxWindow);

            // The score for the ETD case
            Annot.PeakAnnotation[] annotE;
            Fragment.EtdSeriesType typeE;
            double scoreE = ScoreMainEtdFast(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                specCorrelation, sequence, peptideIndex, fixedModifications,
                tolerance, isPpm, charge, topx, varMods, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, out annotE,
                massListCache, mass, nmods,
                ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, out typeE, specialMods,
                connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);

            // As in ScoreMainEthcd, a tie goes to ETD.
            if (scoreC > scoreE)
            {
                annot = annotC;
                type = Fragment.EthcdSeriesType.Cid;
                return scoreC;
            }
            else
            {
                annot = annotE;
                type = Fragment.EthcdSeriesType.Etd;
                return scoreE;
            }
        }

        /// <summary>
        /// Builds or fetches the ETD mass list for one series type and scores it with ScoreF or
        /// ScoreQSafeFast. The cache key includes the series type, so lists for different series do
        /// not share an entry. Both neutral-loss flags are passed as false to GetQueryMasses, so
        /// ETD lists carry no loss variants.
        /// </summary>
        private static double ScoreMainEtdFast(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot,
                Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods,
                int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods, double topxWindow)
        {
            Annot.PeakAnnotation[] peakAnnots;
            double[] masses;
            short[] dependent, oriIsotope;
            if (massListCache != null)
            {
                var key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, type);
                if (massListCache.ContainsKey(key))
                {
                    var value = massListCache[key];
                    peakAnnots = value.PeakAnnotations;
                    dependent = value.Dependent;
                    masses = value.Masses;
                }
                else
                {
                    masses = Fragment.FragmentationTypeEtd.GetQueryMasses(sequence, (int[])null, (int[])null, (double[])null, (double[])null, fixedModifications, varMods, charge,
                        out peakAnnots, out dependent, false, out oriIsotope, out _, false, false,
                        higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
                    massListCache.Add(key, new MassListValue(masses, masses.Length, peakAnnots, dependent));
                }
            }
            else
            {
                masses = Fragment.FragmentationTypeEtd.GetQueryMasses(sequence, (int[])null, (int[])null, (double[])null, (double[])null, fixedModifications, varMods, charge,
                    out peakAnnots, out dependent, false, out oriIsotope, out _, false, false,
                    higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            }

            // Labeled copies are built into new arrays, so a cached list is left unchanged.
            double score;
            if (allIonFrag)
            {
                int[] silInds = null;
                if (lmodShifts != null)
                    AddLabeledPeaks(ref masses, ref peakAnnots, ref dependent, lmodShifts, out silInds, sequence);

                score = AndromedaScore.ScoreF(masses, peakAnnots, dependent, silInds, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    tolerance, isPpm, topx, sequence, out annot, out _, out _, out _, out _, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction,
                    topxWindow);
            }
            else
            {
                score = ScoreQSafeFast(masses, peakAnnots, dependent, specMasses, specIntensities, specTopx, specIsSinglyCharged,
                    tolerance, isPpm, topx, out annot,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
            }

            return score;
        }

        /// <summary>
        /// Full-detail single-series ETD scoring. nloss is always 1 here because the ETD mass list
        /// is built without neutral-loss variants.
        /// </summary>
        private static double ScoreMainEtd(double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged,
                float[] specCorrelation, string sequence, long peptideIndex,
                PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods,
                bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, out Annot.PeakAnnotation[] annot, out float[] intensities,
                out float[] massDiffs, out double[] matchedMasses, out float[] correlations, Data.Cache<MassListKey, MassListValue> massListCache, double mass, int nmods,
                int ncleave, bool consecutiveCleave, out int nloss, bool useCorrection, Func<double, int, int, bool, double> correction, out float intensityCoverage,
                out float peakCoverage,
                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods, double topxWindow)
        {
            Annot.PeakAnnotation[] peakAnnots;
            double[] masses;
            short[] dependent, oriIsotope;
            if (massListCache != null)
            {
                var key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, type);
                if (massListCache.ContainsKey(key))
                {
                    var value = massListCache[key];
                    peakAnnots = value.PeakAnnotations;
                    dependent = value.Dependent;
                    masses = value.Masses;
                }
                else
                {
                    masses = Fragment.FragmentationTypeEtd.GetQueryMasses(sequence, (int[])null, (int[])null, (double[])null, (double[])null, fixedModifications, varMods, charge,
                        out peakAnnots, out dependent, false, out oriIsotope, out _, false, false,
                        higherCharges, includeWater, includeAmmonia, dependentLosses,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
                    massListCache.Add(key, new MassListValue(masses, masses.Length, peakAnnots, dependent));
                }
            }
            else
            {
                masses = Fragment.FragmentationTypeEtd.GetQueryMasses(sequence, (int[])null, (int[])null, (double[])null, (double[])null, fixedModifications, varMods, charge,
                    out peakAnnots, out dependent, false, out oriIsotope, out _, false, false,
                    higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            }

            double score;
            if (allIonFrag)
            {
                int[] silInds = null;
                if (lmodShifts != null)
                    AddLabeledPeaks(ref masses, ref peakAnnots, ref dependent, lmodShifts, out silInds, sequence);

                score = AndromedaScore.ScoreF(masses, peakAnnots, dependent, silInds, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation,
                    tolerance, isPpm, topx, sequence, out annot, out intensities, out massDiffs, out matchedMasses, out correlations, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                intensityCoverage = 0;
                peakCoverage = 0;
            }
            else
            {
                score = ScoreQSafe(masses, peakAnnots, dependent, specMasses, specIntensities, specTopx, specIsSinglyCharged, tolerance, isPpm, topx,
                    out annot, out intensities, out massDiffs, out matchedMasses, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, out intensityCoverage, out peakCoverage, topxWindow);
                correlations = null;
            }
            // Always reports the loss-free pass.
            nloss = 1;
            return score;
        }

        /// <summary>
        /// Matches theoretical masses against the spectrum and scores the per-top-x match counts.
        /// The parallel arrays must agree in length (annotations and dependent with masses,
        /// intensities and ranks with spectrum masses); a mismatch returns 0 with empty outputs
        /// instead of throwing.
        /// </summary>
        internal static double ScoreQSafe(double[] masses, Annot.PeakAnnotation[] annotations, short[] dependent,
                    double[] specMasses, float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm, int topx,
                    out Annot.PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut,
                double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
                    out float intensityCoverage, out float peakCoverage, double topxWindow)
        {
            int nspec = specMasses.Length;
            int nmasses = masses.Length;
            if (annotations.Length != nmasses || dependent.Length != nmasses || specIntensities.Length != nspec || specTopx.Length != nspec)
            {
                annotOut = new Annot.PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];

                intensityCoverage = 0;
                peakCoverage = 0;

                return 0;
            }
            int n;
            // k[t] is the number of distinct matched peaks ranked within the top t + 1 of their
            // window; n is the number of theoretical ions considered.
            var k = CountMatchesQSafe(nmasses, masses, annotations, dependent, nspec, specMasses, specIntensities, specTopx, specIsSinglyCharged,
                tolerance, isPpm, out n, out annotOut, out intensitiesOut, out massDiffsOut, out matchedMassesOut, topx, out intensityCoverage, out peakCoverage);

            // This binds to the array overload of ScoreFunc, which scores each allowed top-x level
            // and returns the best.
            return ScoreFunc(n, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
        }

        /// <summary>
        /// Same length checks and scoring as ScoreQSafe, without the intensity, mass-difference,
        /// matched-mass or coverage outputs.
        /// </summary>
        public static double ScoreQSafeFast(double[] masses, Annot.PeakAnnotation[] annotations, short[] dependent,
                   double[] specMasses, float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm, int topx,
                   out Annot.PeakAnnotation[] annotOut,
               double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow)
        {
            int nspec = specMasses.Length;
            int nmasses = masses.Length;
            if (annotations.Length != nmasses || dependent.Length != nmasses || specIntensities.Length != nspec || specTopx.Length != nspec)
            {
                annotOut = new Annot.PeakAnnotation[0];
                return 0;
            }
            int n;
            var k = CountMatchesQSafeFast(nmasses, masses, annotations, dependent, nspec, specMasses, specTopx, specIsSinglyCharged,
                tolerance, isPpm, out n, out annotOut, topx);

            return ScoreFunc(n, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
        }

        /// <summary>
        /// Score for n theoretical ions of which k matched peaks within the top topx of their
        /// window, plus the optional correction for mass, modification count and cleavages. Counts
        /// below np use the shared memo table, and larger counts run ScoreFuncImpl every time. topx
        /// must be at least 1, since the row is read at topx − 1.
        /// </summary>
        public static double ScoreFunc(int n, int k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave,
             bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow)
        {
            if (n >= np || k >= np)
            {
                if (useCorrection)
                    return ScoreFuncImpl(n, k, topx, topxWindow) + correction(mass, nmods, ncleave, consecutiveCleave);
                else
                    return ScoreFuncImpl(n, k, topx, topxWindow);
            }
            else
            {
                // The memo table is allocated and the [n, k] row filled under the shared lock.
                lock (locker)
                {
                    EnsureScoreFuncs(n, k, topx, topxWindow);
                }
                if (useCorrection)
                    return scoreFuncValues[n, k][topx - 1] + correction(mass, nmods, ncleave, consecutiveCleave);
                else
                    return scoreFuncValues[n, k][topx - 1];
            }
        }

        /// <summary>
        /// Creates the 500 × 500 table on first use. It builds or rebuilds the [n, k] row when the
        /// row is missing or shorter than topx, computing every level from 1 to topx so the row
        /// also serves later smaller requests. Example: a request for topx 10 after a row of length
        /// 6 rebuilds all 10 entries.
        /// </summary>
        private static void EnsureScoreFuncs(int n, int k, int topx, double topxWindow)
        {
            if (scoreFuncValues == null)
                scoreFuncValues = new double[np, np][];
            if (scoreFuncValues[n, k] == null || scoreFuncValues[n, k].Length < topx)
            {
                var row = new double[topx];
                for (int i = 0; i < topx; i++)
                    row[i] = ScoreFuncImpl(n, k, i + 1, topxWindow);
                scoreFuncValues[n, k] = row;
            }
        }

        /// <summary>
        /// Series approximation of ln Γ(x) for x &gt; 0 in Lanczos form, so Gammln(m + 1) is ln m!.
        /// Example: Gammln(1) ≈ 0 and Gammln(4) ≈ ln 6 ≈ 1.792.
        /// </summary>
        private static double Gammln(double x)
        {
            double tmp = x + 5.5;
            tmp -= (x + 0.5) * Math.Log(tmp);
            double ser = 1.000000000190015;
            ser += 76.18009172947146 / (x + 1);
            ser += -86.50532032941678 / (x + 2);
            ser += 24.01409824083091 / (x + 3);
            ser += -1.231739572450155 / (x + 4);
            ser += 1.208650973866179e-3 / (x + 5);
            ser += -5.395239384953e-6 / (x + 6);

            return -tmp + Math.Log(2.5066282746310007 * ser / x);
        }

        /// <summary>
        /// Binomial score. With a per-ion match probability invN = topx/topxWindow (capped at 0.5),
        /// it sums the probability of k or more matches among n ions and returns −10·log10 of that
        /// tail. Example: n = 10, k = 10, topx 4 and window 100 give invN 0.04, a tail of 0.04^10 ≈
        /// 1.05e−14 and a score of about 139.8. k = 0 gives a tail of 1 and a score of 0.
        /// </summary>
        internal static double ScoreFuncImpl(int n, int k, int topx, double topxWindow)
        {
            // The 0.5 cap keeps 1 − invN away from zero so its log stays finite; topx 60 in a
            // window of 100 would give 0.6 and is cut to 0.5.
            double invN = Math.Min(topx / topxWindow, 0.5);
            double p = Math.Log(invN);
            double q = Math.Log(1 - invN);

            double p1 = 0;

            p1 = 0;
            // exp(−LnProb) is the binomial probability of exactly i matches, so the sum is the
            // upper tail from k to n.
            for (int i = k; i <= n; i++)
                p1 += Math.Exp(-LnProb(n, i, p, q));
            p1 = -Math.Log(p1);

            // log10 holds ln 10, so this turns −ln(tail) into −10·log10(tail).
            return 10 * p1 / log10;
        }

        /// <summary>
        /// Negative log of the binomial probability C(n, k)·p^k·q^(n−k), with lnp = ln p and lnq =
        /// ln q; the three Gammln terms together give −ln C(n, k).
        /// </summary>
        internal static double LnProb(double n, double k, double lnp, double lnq)
        {
            return -1 * k * lnp - (n - k) * lnq - Gammln(n + 1) + Gammln(k + 1) + Gammln(n - k + 1);
        }

        /// <summary>
        /// Best score over top-x levels. k[t] counts matches among peaks ranked within the top t +
        /// 1, and each level from GetMinTopx(mass) up to k.Length is scored with its own count. max
        /// starts at 0, so the result is never negative. Example: mass 1000 gives minimum level 3,
        /// so with k.Length 12, levels 3 to 12 (indices 2 to 11) are tried.
        /// </summary>
        public static double ScoreFunc(int n, int[] k, double mass, int nmods, int ncleave, bool consecutiveCleave,
            bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow)
        {
            double max = 0;
            // Math.Min keeps the start index in range when fewer levels exist than GetMinTopx asks
            // for: with k.Length 2 and mass 800, only level 2 is scored.
            for (int topx = Math.Min(GetMinTopx(mass)-1, k.Length-1); topx < k.Length; topx++)
            {
                double score = ScoreFunc(n, k[topx], topx+1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                if (score > max)
                    max = score;
            }
            return max;
        }

        /// <summary>
        /// Walks the theoretical masses in order and matches each one to the closest spectrum peak
        /// within tolerance. n counts the ions considered, and k[t] counts distinct matched peaks
        /// whose window rank is at most t. Every matching ion, even one whose peak was already
        /// used, gets an annotation, intensity, mass difference and peak mass in the outputs.
        /// specMasses must be sorted ascending for the range check and the binary search.
        /// </summary>
        internal static int[] CountMatchesQSafe(int nmasses, double[] massesArray, Annot.PeakAnnotation[] annotArray, 
                short[] dependentArray,
            int nspec, double[] specMasses, float[] specIntensities, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm,
                    out int n, out Annot.PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, int topx,
                out float intensityCoverage, out float peakCoverage)
        {
            // An empty or null spectrum counts no ions and returns all-zero counts with empty
            // outputs.
            if (specMasses == null || nspec == 0)
            {
                n = 0;
                annotOut = new Annot.PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];

                intensityCoverage = 0;
                peakCoverage = 0;

                return new int[topx];
            }

            // These local minM and maxM are the spectrum's lowest and highest peak masses; they
            // hide the class constants of the same names.
            double minM = specMasses[0];
            double maxM = specMasses[nspec - 1];

            n = 0; //Unique number of b/y ions

            var k = new int[topx]; //Unique matched peaks

            int ntemp = 0;
            annotOut = new Annot.PeakAnnotation[nmasses];
            intensitiesOut = new float[nmasses];
            massDiffsOut = new float[nmasses];
            matchedMassesOut = new double[nmasses];

            bool[] usedParent = new bool[nmasses];
            bool[] matchedPeak = new bool[nspec];
            float intensity = 0;
            float n1 = 0;
            for (int i = 0; i < nmasses; i++)
            {
                // An ion with a parent (dependent index ≥ 0) is only considered once its parent
                // has matched; otherwise it is skipped without adding to n. A parent must come
                // before its dependents in the list for usedParent to be set in time.
                if (dependentArray != null)
                {
                    var dependent = dependentArray[i];
                    if (dependent >= 0 && !usedParent[dependent]) continue;
                }

                // n counts every considered ion, including those outside the spectrum range and
                // those left unmatched.
                n += 1;
                double mass = massesArray[i];
                // A ppm tolerance becomes absolute at this mass: 20 ppm at 1000 gives 0.02.
                double tolerance2 = isPpm ? tolerance * mass * 1e-6 : tolerance;

                // Ions beyond the peak range by more than the tolerance cannot match anything, so
                // the search is skipped.
                if (mass <= minM - tolerance2 || mass >= maxM + tolerance2) continue;

                int index = ClosestIndexSafe(specMasses, nspec, mass);

                var annotation = annotArray[i];

                // Peaks flagged as singly charged only accept ions annotated with charge 1.
                if (specIsSinglyCharged != null && annotation.Charge != 1 && specIsSinglyCharged[index])
                    continue;

                double tempdiff = Math.Abs(mass - specMasses[index]);
                // Strict comparison: a difference exactly equal to the tolerance does not match.
                if (tempdiff >= tolerance2) continue;

                // Each peak adds to the intensity, the distinct-peak count and k only once. Every
                // level at or above the peak's rank gets one more match: rank 2 with topx 4
                // increments k[2] and k[3], so k[t] counts matched peaks among the top t + 1 of
                // their window.
                if (!matchedPeak[index])
                {
                    intensity += specIntensities[index];
                    n1++;
                    for (int topxx = specTopx[index]; topxx < topx; topxx++)
                        k[topxx]++;
                    matchedPeak[index] = true;
                }

                // Every matching ion is recorded, so two ions on one peak give two entries;
                // usedParent lets this ion's dependents be tried.
                annotOut[ntemp] = annotation;
                intensitiesOut[ntemp] = specIntensities[index];
                massDiffsOut[ntemp] = (float)(mass - specMasses[index]);
                matchedMassesOut[ntemp] = specMasses[index];
                ntemp++;
                usedParent[i] = true;
            }


            // Trim the outputs to the matches actually found.
            Array.Resize(ref annotOut, ntemp);
            Array.Resize(ref intensitiesOut, ntemp);
            Array.Resize(ref massDiffsOut, ntemp);
            Array.Resize(ref matchedMassesOut, ntemp);

            // intensityCoverage is matched-peak intensity over the spectrum's total intensity, and
            // peakCoverage is distinct matched peaks over all peaks. Example: 3 of 40 peaks
            // carrying 150 of 1000 intensity give 0.15 and 0.075.
            intensityCoverage = intensity / SumSafe(specIntensities);
            peakCoverage = n1 / nspec;

            return k;
        }

        /// <summary>
        /// Same parent gating, range check, charge filter, strict tolerance and per-rank counting
        /// as CountMatchesQSafe, recording only the annotations.
        /// </summary>
        internal static int[] CountMatchesQSafeFast(int nmasses, double[] massesArray, Annot.PeakAnnotation[] annotArray, 
                short[] dependentArray,
            int nspec, double[] specMasses, int[] specTopx, bool[] specIsSinglyCharged, double tolerance, bool isPpm,
                out int n, out Annot.PeakAnnotation[] annotOut, int topx)
        {
            if (specMasses == null || nspec == 0)
            {
                n = 0;
                annotOut = new Annot.PeakAnnotation[0];

                return new int[topx];
            }

            double minM = specMasses[0];
            double maxM = specMasses[nspec - 1];

            n = 0; //Unique number of b/y ions

            var k = new int[topx]; //Unique matched peaks

            int ntemp = 0;
            annotOut = new Annot.PeakAnnotation[nmasses];

            bool[] usedParent = new bool[nmasses];
            bool[] matchedPeak = new bool[nspec];
            for (int i = 0; i < nmasses; i++)
            {
                if (dependentArray != null)
                {
                    var dependent = dependentArray[i];
                    if (dependent >= 0 && !usedParent[dependent]) continue;
                }

                n += 1;
                double mass = massesArray[i];
                double tolerance2 = isPpm ? tolerance * mass * 1e-6 : tolerance;

                if (mass <= minM - tolerance2 || mass >= maxM + tolerance2) continue;

                int index = ClosestIndexSafe(specMasses, nspec, mass);

                var annotation = annotArray[i];

                if (specIsSinglyCharged != null && annotation.Charge != 1 && specIsSinglyCharged[index])
                    continue;

                double tempdiff = Math.Abs(mass - specMasses[index]);
                if (tempdiff >= tolerance2) continue;

                // A peak counts once in k however many ions match it.
                if (!matchedPeak[index])
                {
                    for (int topxx = specTopx[index]; topxx < topx; topxx++)
                        k[topxx]++;
                    matchedPeak[index] = true;
                }

                annotOut[ntemp] = annotation;
                ntemp++;
                usedParent[i] = true;
            }

            Array.Resize(ref annotOut, ntemp);

            return k;
        }

        /// <summary>
        /// Float total of the array, used as the denominator of the intensity coverage.
        /// </summary>
        internal static float SumSafe(float[] x)
        {
            float sum = 0;
            for (int i = 0; i < x.Length; i++)
                sum += x[i];
            return sum;
        }

        /// <summary>
        /// Returns index of value closest to value in specified ordered range.
        /// </summary>
        public static int ClosestIndexSafe(double[] array, int n, double value)
        {
            // Searches array[0..n), which must be ascending; an exact hit returns at once, and
            // otherwise lowerBound ends at the first entry greater than value.
            int lowerBound = 0;
            int upperBound = n;
            while (lowerBound < upperBound)
            {
                int center = (lowerBound + upperBound) / 2;
                if (value < array[center])
                    upperBound = center;
                else if (value > array[center])
                    lowerBound = center + 1;
                else
                    return center;
            }
            // Values below the first entry or above the last clamp to the ends.
            if (lowerBound == 0)
                return 0;
            if (lowerBound == n)
                return n - 1;
            int indLower = lowerBound - 1;
            // Picks the nearer neighbour by comparing value with their midpoint; a value exactly
            // at the midpoint goes to the lower one. Example: neighbours 100 and 200 with value
            // 160 give the index of 200, and value 150 gives the index of 100.
            if (array[lowerBound] + array[indLower] < 2 * value)
                return lowerBound;
            return indLower;
        }

        /// <summary>
        /// Expands each theoretical ion into its label variants. An ion's shift for a label state
        /// is the sum of that state's per-residue shifts over the residues the ion covers, divided
        /// by its charge. If states 0 and 1 give the same shift, the ion stays single with label
        /// index −1; otherwise one copy per state is emitted with its label index. Dependent links
        /// are remapped to the new positions, so a parent must come earlier in the input than its
        /// dependents.
        /// </summary>
        internal static void AddLabeledPeaks(ref double[] masses, ref Annot.PeakAnnotation[] annotations, ref short[] dependent,
            IList<Dictionary<char, double>> lmodShifts, out int[] silInds, string sequence)
        {
            var silMassesList = new List<double>();
            var silAnnotsList = new List<Annot.PeakAnnotation>();
            var silIndsList = new List<int>();
            var silDependentsList = new List<short>();

            // lookup maps an original ion index to the indices of its copies in the output lists.
            var lookup = new Dictionary<int, List<short>>();
            for (int i = 0; i < masses.Length; i++)
            {
                var annotation = annotations[i];

                int start, end;
                GetStartEnd(out start, out end, annotation, sequence);

                var lshifts = new double[lmodShifts.Count];
                // Example: a state with +8 on K gives a charge-2 ion covering one K a shift of +4
                // in that state, and 0 in a state with no K shift.
                for (int j = start; j < end; j++)
                {
                    var aa = sequence[j];
                    for (int k = 0; k < lshifts.Length; k++)
                        if (lmodShifts[k].ContainsKey(aa))
                            lshifts[k] += lmodShifts[k][aa] / annotation.Charge;
                }
                // Only states 0 and 1 are compared, so lmodShifts needs at least two entries;
                // equal shifts, as when no labelled residue is covered, need only one copy.
                if (lshifts[0] == lshifts[1])
                {
                    if (!lookup.ContainsKey(i))
                        lookup.Add(i, new List<short>());
                    lookup[i].Add((short)silMassesList.Count);
                    silMassesList.Add(masses[i] + lshifts[0]);
                    silAnnotsList.Add(annotation);
                    silIndsList.Add(-1);
                    // A shared copy's dependent link points at the parent's first copy.
                    if (dependent[i] == -1)
                        silDependentsList.Add(-1);
                    else
                        silDependentsList.Add(lookup[dependent[i]][0]);
                }
                else
                {
                    for (int k = 0; k < lshifts.Length; k++)
                    {
                        if (!lookup.ContainsKey(i))
                            lookup.Add(i, new List<short>());
                        lookup[i].Add((short)silMassesList.Count);
                        silMassesList.Add(masses[i] + lshifts[k]);
                        silAnnotsList.Add(annotation);
                        silIndsList.Add(k);
                        // A per-state copy's dependent link points at the parent's copy for the
                        // same state k.
                        if (dependent[i] == -1)
                            silDependentsList.Add(-1);
                        else
                            silDependentsList.Add(lookup[dependent[i]][k]);
                    }
                }
            }
            // The labeled lists replace the caller's arrays through the ref parameters.
            masses = silMassesList.ToArray();
            annotations = silAnnotsList.ToArray();
            silInds = silIndsList.ToArray();
            dependent = silDependentsList.ToArray();
        }

        /// <summary>
        /// Residue range [start, end) that an ion covers: N-terminal ions cover the first Index
        /// residues, all others the last Index residues. Example: length 10 and a C-terminal ion
        /// with Index 3 give 7 to 10.
        /// </summary>
        internal static void GetStartEnd(out int start, out int end, Annot.PeakAnnotation annotation, string sequence)
        {
            if (annotation.IsNTerminal)
            {
                start = 0;
                end = annotation.Index;
            }
            else
            {
                start = sequence.Length - annotation.Index;
                end = sequence.Length;
            }
        }

        /// <summary>
        /// Builds every placement with exactly counts[i] copies of each modification i, applying
        /// the modifications one after another to all placements so far. Intermediate steps may
        /// grow to twice limit, and the final set is subsampled down to limit. incomplete is set
        /// whenever a step was truncated or the final subsampling happened. Example: two copies of
        /// a modification on a peptide with four eligible residues give C(4, 2) = 6 placements.
        /// </summary>
        public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(string sequence, Modification2[] modifications, int[] counts,
            out bool incomplete, int limit)
        {
            incomplete = false;
            var startState = new PeptideModificationState(sequence.Length);
            var peptides = new[] { startState };
            bool lincomplete;
            for (int i = 0; i < modifications.Length; i++)
            {
                // counts must be at least as long as modifications. A count of 0 leaves the
                // placements unchanged.
                peptides = ApplyVariableModificationFixedNumber(sequence, peptides, modifications[i], counts[i], out lincomplete, 2*limit);
                if (lincomplete)
                    incomplete = true;
            }
            if (peptides.Length > limit)
            {
                // SubSample supplies the indices of the placements that are kept.
                peptides = ArrayUtils.SubArray(peptides, AndromedaScore.SubSample(peptides.Length, limit));
                incomplete = true;
            }
            return peptides;
        }

        /// <summary>
        /// Expands each input placement with n copies of mod and concatenates the results. It stops
        /// once more than limit have accumulated, still keeping the results of the placement that
        /// crossed the limit, and flags incomplete.
        /// </summary>
        internal static PeptideModificationState[] ApplyVariableModificationFixedNumber(string sequence, IEnumerable<PeptideModificationState> mods, Modification2 mod,
            int n, out bool incomplete, int limit)
        {
            incomplete = false;
            
            var pstate = new List<PeptideModificationState>();
            foreach (var p in mods)
            {
                bool lincompleteTemp;
                var pstateTemp = ApplyVariableModificationFixedNumber(sequence, p, mod, n, out lincompleteTemp, limit);
                if (lincompleteTemp)
                    incomplete = true;
                pstate.AddRange(pstateTemp);
                if (pstate.Count > limit)
                {
                    incomplete = true;
                    break;
                }
            }
            return pstate.ToArray();
        }

        /// <summary>
        /// Returns all ways to add n copies of mod to one placement, and n = 0 returns the
        /// placement unchanged. A terminal modification allows only n = 1 on a free terminus; any
        /// other request gives no placements, which drops that branch. A residue modification
        /// chooses n of the eligible free positions, or gives nothing if too few exist.
        /// </summary>
        private static IEnumerable<PeptideModificationState> ApplyVariableModificationFixedNumber(string sequence, PeptideModificationState peptide, Modification2 mod,
            int n, out bool incomplete, int limit)
        {
            var position = mod.Position;
            incomplete = false;
            if (n == 0)
                return new[] { peptide };
            if ((position == ModificationPosition.ProtNTerm) ||
                (position == ModificationPosition.PepNTerm))
            {
                if (n == 1 && peptide.NTermModification == PeptideModificationState.unmodified)
                {
                    var p2 = peptide.Clone();
                    p2.NTermModification = mod.Index;
                    return new[] { p2 };
                }
                return new PeptideModificationState[0];
            }
            if ((position == ModificationPosition.ProtCTerm) ||
                (position == ModificationPosition.PepCTerm))
            {
                if (n == 1 && peptide.CTermModification == PeptideModificationState.unmodified)
                {
                    var p2 = peptide.Clone();
                    p2.CTermModification = mod.Index;
                    return new[] { p2 };
                }
                return new PeptideModificationState[0];
            }
            // A residue is eligible if the position rule allows it, its amino acid is one the
            // modification targets, and it carries no modification yet. The HashSet keeps a
            // residue once even if its amino acid appears twice in the target list.
            var possibleLocations = new HashSet<int>();
            for (int i = 0; i < sequence.Length; i++)
            {
                if (((position == ModificationPosition.NotNTerm) || (position == ModificationPosition.NotTerm)) &&
                    (i == 0))
                    continue;
                if (((position == ModificationPosition.NotCTerm) || (position == ModificationPosition.NotTerm)) &&
                    (i == sequence.Length - 1))
                    continue;
                for (int j = 0; j < mod.AaCount; j++)
                {
                    if ((sequence[i] == mod.GetAaAt(j)) && (peptide.GetModificationAt(i) == PeptideModificationState.unmodified))
                    {
                        possibleLocations.Add(i);
                    }
                }
            }
            var locations = ArrayUtils.ToArray(possibleLocations);
            // Too few free sites: the branch produces nothing rather than a partial placement.
            if (locations.Length < n)
            {
                return new PeptideModificationState[0];
            }
            var pstate = new List<PeptideModificationState>();
            // GetCombinations returns index subsets of size n, capped by limit, and sets
            // incomplete when capped.
            var combinations = NumUtils.GetCombinations(locations.Length, n, limit, out incomplete);
            foreach (var combination in combinations)
            {
                var selected = ArrayUtils.SubArray(locations, combination);
                var p2 = peptide.Clone();
                foreach (var ind in selected)
                {
                    p2.SetModificationAt(ind, mod.Index);
                }
                pstate.Add(p2);
            }
            return pstate.ToArray();
        }

        /// <summary>
        /// Looks only at modifications requested at least once. The first with a neutral loss sets
        /// the return value, and a second one sets hasSecondNeutralLoss and ends the scan. Example:
        /// counts {1, 0, 2} with losses on modifications 0 and 2 give true and true; with count 0
        /// on modification 2, they give true and false.
        /// </summary>
        public static bool HasNeutralLosses(Modification2[] modifications, int[] count, out bool hasSecondNeutralLoss)
        {
            bool hasLoss = false;
            hasSecondNeutralLoss = false;
            for (int i = 0; i < modifications.Length; i++)
            {
                if (count[i] > 0)
                {
                    if (modifications[i].HasNeutralLoss)
                    {
                        if (hasLoss)
                        {
                            hasSecondNeutralLoss = true;
                            break;
                        }
                        else
                            hasLoss = true;
                    }
                }
            }
            return hasLoss;
        }

        /// <summary>
        /// Calculate bin offsets for specified ordered masses and tolerance
        /// </summary>
        public static bool[] CalcBins(out double f, double[] specMasses, double tolerance, bool isPpm)
        {
            // Bins each spectrum mass by tolerance and marks it with its neighbours. An empty
            // spectrum gives no bins and f as NaN.
            if (specMasses.Length == 0)
            {
                f = double.NaN;
                return new bool[0];
            }
            // A zero or negative tolerance would make f infinite or negative, so it is rejected
            // before any binning.
            if (tolerance <= 0)
                throw new Exception("Fragment tolerance cannot be 0");
            double maxMass = specMasses[specMasses.Length - 1];
            // f turns a mass into a bin index. In Da mode it is 1/tolerance, so a 0.5 Da tolerance
            // puts mass 1000.3 in bin 2000; in ppm mode bins are uniform in ln(mass/m0Const).
            f = CalcF(tolerance, isPpm);
            var lastBin = MassToInd(isPpm, f, maxMass);
            lastBin = Math.Max(lastBin, 0);
            // Each peak marks its own bin and both neighbours, and the two extra slots past the
            // highest peak's bin keep bin + 1 in range. Peaks whose bin is 0 or negative are
            // skipped, so bin − 1 never falls below 0.
            var bins = new bool[lastBin + 2];
            foreach (var mass in specMasses)
            {
                int bin = MassToInd(isPpm, f, mass);
                if (bin <= 0) continue;
                bins[bin - 1] = true;
                bins[bin] = true;
                bins[bin + 1] = true;
            }
            return bins;
        }

        /// <summary>
        /// In ppm mode, 1/ln(1/(1 − tol·1e−6)) is about 1e6/tol: 20 ppm gives about 50,000 bins per
        /// unit of ln mass, so neighbouring bins differ in mass by a factor of about 1.00002.
        /// </summary>
        public static double CalcF(double tolerance, bool isPpm)
        {
            return isPpm ? 1 / Math.Log(1 / (1 - tolerance * 1e-6)) : 1 / tolerance;
        }

        /// <summary>
        /// The cast truncates toward zero. In ppm mode, masses below m0Const have a negative log
        /// and so get non-positive bins. Example: 20 ppm and mass 1000 give about 50,000 ×
        /// ln(15.38) ≈ 136,670.
        /// </summary>
        internal static int MassToInd(bool isPpm, double f, double m)
        {
            return isPpm ? ((int)(f * Math.Log(m / m0Const))) : ((int)(f * m));
        }

        /// <summary>
        /// Splits the mass-sorted peaks into consecutive windows, each starting at its first peak
        /// and holding the following peaks within window of it, and ranks the peaks inside each
        /// window by intensity, 0 being the most intense. Example with window 100: masses 100, 150,
        /// 250 and 260 form windows {100, 150} and {250, 260}. The end-of-array check runs before
        /// the width check, so the last peak joins whatever window is open when it is reached.
        /// </summary>
        public static int[] CalcSpecTopx(double[] masses, float[] intensities, double window)
        {
            if (masses.Length == 0) return new int[0];
            var result = new int[masses.Length];

            int i = 0;
            int minInd = -1;
            while (true)
            {
                // minInd of −1 marks that the next peak opens a new window.
                if (minInd < 0)
                    minInd = i;
                if (i == masses.Length - 1)
                {
                    Calc(minInd, i, intensities, result);
                    break;
                }
                // Step back so Calc covers only the peaks inside the window; the i++ below then
                // lands on the first peak past it, which opens the next window.
                if (masses[i] > masses[minInd] + window)
                {
                    i--;
                    Calc(minInd, i, intensities, result);
                    minInd = -1;
                }
                i++;
            }
            return result;
        }

        /// <summary>
        /// Ranks intensities[min..pos] in descending order by reading the ascending sort order from
        /// its end, so the largest intensity gets 0. Example: intensities 5, 9, 7 get ranks 2, 0,
        /// 1. Tied intensities take whatever order ArrayUtils.Order gives.
        /// </summary>
        private static void Calc(int min, int pos, float[] intensities, int[] result)
        {
            var subarray = ArrayUtils.SubArray(intensities, min, pos + 1);
            var inverse = ArrayUtils.Order(subarray);
            for (int i = 0; i < inverse.Length; i++)
                result[min + inverse[inverse.Length - 1 - i]] = i;
        }

        /// <summary>
        /// Natural log of 10, despite the name; dividing a natural log by it gives a base-10 log.
        /// </summary>
        public static readonly double log10 = Math.Log(10);
    }
}
