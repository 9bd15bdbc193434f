/*
 * Scores spectra against candidate peptides with Andromeda scoring. The constructor reads the
 * search parameters once into tolerance, intensity prediction, modification tables and
 * fragmentation settings. ConfigureForPeptide then precomputes, for one candidate, theoretical
 * fragment masses, intensities and bin indices for every modification state, and wraps them in
 * AndromedaForPeptide. SpecTopxAndBins precomputes per-spectrum top-x ranks and mass bins. Score
 * consumes both and reports the best-scoring modification state; Match pairs such a result with
 * its peptide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;

namespace MaxQuantPLibS.Dia.Search
{
    public class Andromeda
    {
        /// <summary>
        /// Fragment ion tolerance, read as ppm when _isPpm is set and as an absolute value
        /// otherwise.
        /// </summary>
        private readonly double _tolerance;
        private readonly bool _isPpm;
        private readonly (IntensityPredictionModel model, int[] intensityPredictionEnd) _intensityPrediction;
        private readonly int _topx;
        private readonly ICachedAndromedaScore _cachedAndromedaScore;

        private readonly Modification2[][] _labelMods;
        private readonly Modification2[] _fixedMods;
        private readonly FragmentationType _fragType;
        private readonly bool _higherCharges;
        private readonly bool _includeWater;
        private readonly bool _includeAmmonia;
        private readonly bool _dependentLosses;
        private readonly int _ncombinations;

        private readonly (char[], double[], Modification, Modification) _fixedMasses;
        private readonly Modification[] _varMods;
        private readonly (Modification2[][][] modifications, bool anyUnimod) _dependentModifications;
        private readonly bool _hasAddVmods;
        private readonly Modification[] _allVmods;
        private readonly (Modification2[][][] modifications, bool anyUnimod) _allDependentModifications;

        public Andromeda(AndromedaParams sp)
        {
            _tolerance = sp.FragmentIonTol;
            // The unit comparison ignores case; any string other than ppm selects an absolute
            // tolerance.
            _isPpm = sp.FragmentIonTolUnit.ToLower().Equals("ppm");
            _intensityPrediction = AndromedaAnalysis.IntensityPredictionModel(sp.IntensityPredictionsFile, false);
            _topx = sp.Topx;
            // The scorer is built with the configured top-x and window; SpecTopxAndBins reads its
            // TopxWindow, and Score passes it to the engine.
            _cachedAndromedaScore = new CachedAndromedaScore(sp.Topx, sp.TopxWindow, 500, true);

            _labelMods = AndromedaAnalysis.LabelModifications(sp);
            _fixedMasses = AndromedaAnalysis.FixedMasses(sp);

            _fixedMods = AndromedaScore.FixedModifications(sp);
            _fragType = FragmentationType.FromName(sp.FragType);
            _higherCharges = sp.HigherCharges;
            _includeWater = sp.IncludeWater;
            _includeAmmonia = sp.IncludeAmmonia;
            _dependentLosses = sp.DependentLosses;
            _ncombinations = sp.MaxCombinations;

            _varMods = AndromedaAnalysis.VariableModifications(sp);
            _dependentModifications = AndromedaAnalysis.CreateDependentMods(_labelMods, _varMods);
            _hasAddVmods = sp.HasAdditionalVariableModifications;
            // Without additional variable modifications, _allVmods is null and
            // _allDependentModifications is (null, false); both are still passed to GetModPep.
            _allVmods = _hasAddVmods
                ? ArrayUtils.Concat(_varMods, Tables.FromStrings(sp.AdditionalVariableModifications))
                : null;
            // Built from _allVmods, so the dependent modifications here include the additional
            // variable modifications.
            _allDependentModifications = _hasAddVmods
                ? AndromedaAnalysis.CreateDependentMods(_labelMods, _allVmods)
                : (null, false);
        }

        /// <summary>
        /// Builds the scoring state for peptides[i] at the given precursor charge; the returned
        /// object is reused for every spectrum scored against that peptide.
        /// </summary>
        public AndromedaForPeptide ConfigureForPeptide(DatabaseModifiedPeptidePair[] peptides, int i,
            PeptideSet peptideSet, ICache<long, DatabasePeptidePair> cache, int precursorCharge)
        {

            var mod = peptides[i];
            var peptideIndex = mod.peptideIndex;
            // shift is forced true for the first and last entries of peptides, so
            // AdjacentPeptidesHaveSameMass is consulted only for interior indices.
            var shift = (i == 0 || i == peptides.Length - 1) || AndromedaScore.AdjacentPeptidesHaveSameMass(peptides, i, mod);
            var peptide = AndromedaScore.GetDatabasePeptide(peptideSet, mod, cache).Peptide1;


            var modPep = ReconstructMods.GetModPep(mod, shift, _varMods, _labelMods, _dependentModifications.anyUnimod, _dependentModifications.modifications, _hasAddVmods, _allVmods, _allDependentModifications.anyUnimod, _allDependentModifications.modifications, _fixedMasses.Item2, _fixedMasses.Item1, _fixedMasses.Item3, _fixedMasses.Item4, peptide);

            // VariableModifications returns (Modification2[], counts) and the names here are bound
            // by position. variableModifications1 therefore holds the Modification2 array and
            // specialModifications1 the per-type counts.
            var (variableModifications1, specialModifications1) = VariableModifications(modPep, _labelMods);

            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(_fixedMods, variableModifications1));

            var sequence = peptide.Sequence;
            var fixedModificationInfo = new PeptideModificationInfo(_fixedMods, sequence, false, false);

            var hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableModifications1, specialModifications1, out var hasSecondNeutralLoss);

            // Enumerates the modification states for these fixed per-type counts, limited by
            // _ncombinations; each state gets its own theoretical spectrum below.
            var peptideModificationStates = AndromedaScore.ApplyVariableModificationsFixedNumbers(sequence, variableModifications1, specialModifications1, out var hasUnimod, _ncombinations);
            var toleranceFactor = AndromedaScorePositioning.CalcF(_tolerance, _isPpm);
            var theoreticalMasses = peptideModificationStates
                .Select(peptideModificationState =>
                {
                    var ctermCappingBefore = false;
                    // The return value is the count of valid query masses, while masses and both
                    // intensity arrays come back through out parameters; the C-terminal capping
                    // flag is false here.
                    var queryMasses = _fragType.GetQueryMassesNoAnnot(_intensityPrediction.model,
                        sequence, fixedModificationInfo, peptideModificationState,
                        _fragType, precursorCharge, ctermCappingBefore, hasNeutralLosses, hasSecondNeutralLoss,
                        _higherCharges, _includeWater, _includeAmmonia, _dependentLosses, _fixedMasses.Item2, _fixedMasses.Item1, _fixedMasses.Item3, _fixedMasses.Item4, specialMods,
                        out var masses,
                        out var intensities1,
                        out var ints2, out var nl1, out var nl2);
                    
                    // Bin indices use the same tolerance factor, so Score can pass them to the
                    // engine alongside the spectrum bins.
                    var bins = MassListValue.CalcBinInds(masses, queryMasses, _isPpm, toleranceFactor);

                    return (queryMasses, masses, intensities1, ints2, bins);
                }
                ).ToArray();
            // Zip pairs by position, so each tuple gets the state it was computed from. ints2
            // lands in the slot that AndromedaForPeptide and Score treat as their nl array.
            var theoreticalMasses2 = theoreticalMasses.Zip(peptideModificationStates, (masses, ms) => (masses.queryMasses, masses.masses, masses.intensities1, masses.ints2, masses.bins, ms)).ToArray();
            return new AndromedaForPeptide(this, peptideIndex, (variableModifications1, specialModifications1), peptide, theoreticalMasses2, (hasNeutralLosses, hasSecondNeutralLoss), specialMods, fixedModificationInfo);
        }

        /// <summary>
        /// Returns one entry per spectrum in input order, matching the per-index pairing that
        /// ScoreAll requires.
        /// </summary>
        public (int[] specTopx, (bool[] binInds, double tolerance) bins)[] CalculateSpecTopXAndBins((double[] masses, double[] intensities)[] spectra)
        {
            var result = new (int[] specTopx, (bool[] binInds, double tolerance) bins)[spectra.Length];
            for (int i = 0; i < spectra.Length; i++)
            {
                var (masses, intensities) = spectra[i];
                result[i] = SpecTopxAndBins(masses, intensities);
            }
            return result;
        }

        public (int[] specTopx, (bool[] binInds, double tolerance) bins) SpecTopxAndBins(double[] specMasses, double[] aplEntryIntensities)
        {
            // Top-x ranks use the window held by the cached scorer, and the bins use the fragment
            // tolerance.
            var specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, aplEntryIntensities, _cachedAndromedaScore.TopxWindow);
            var bins = AndromedaScorePositioning.CalcBins(specMasses, _tolerance, _isPpm);
            return (specTopx, bins);
        }

        /// <summary>
        /// Turns the modified peptide's modifications into two parallel arrays indexed by
        /// modification type. One holds the Modification2 resolved against the label modifications;
        /// the other holds how many times that type occurs.
        /// </summary>
        private static (Modification2[] specialModifications, int[] variableModifications) VariableModifications(ModifiedPeptide mp, Modification2[][] labelMods)
        {
            PeptideModificationCounts modificationCounts = mp.modifications.ProjectToCounts();
            ushort[] modificationTypes = modificationCounts.ModificationTypes;
            var specialModifications = new Modification2[modificationTypes.Length];
            var variableModifications = new int[modificationTypes.Length];
            for (int i = 0; i < modificationTypes.Length; i++)
            {
                specialModifications[i] = AndromedaScore.GetMod(modificationTypes[i], labelMods);
                int modificationCount = modificationCounts.GetModificationCount(modificationTypes[i]);
                variableModifications[i] = modificationCount;
            }
            return (specialModifications, variableModifications);
        }


        /// <summary>
        /// Scores one spectrum against every precomputed modification state and returns the highest
        /// score together with the state that produced it.
        /// </summary>
        public (double score, PeptideModificationState bestPeptideModificationState) Score(double[] masses,
            double[] intensities, (int cycle, double precursor) precursor, DatabasePeptide dp,
            long peptideIndex,
            (Modification2[] variableModifications, int[] specialModifications) variableMods1,
            int[] specTopx,
            (bool[] binInds, double tolerance) bins,
            (int queryMasses, double[] masses, short[] intensities1, short[] nl1, int[] bins, PeptideModificationState ms)[]
            theoreticalMasses, (bool hasNL, bool hasSecondNL) neutralLoss,
            Dictionary<ushort, Modification2> specialMods, PeptideModificationInfo fixedModificationInfo)
        {
            // Starts at double.MinValue, so an empty theoreticalMasses returns (double.MinValue,
            // null).
            var topPeptideModificationState = double.MinValue;
            PeptideModificationState bestPeptideModificationState = null;

            var spectrumPeaks = masses.Length;
            var usedPeaks = new bool[spectrumPeaks];
            var nbins = bins.binInds.Length;
            // Without intensity prediction end data, maxNl is 0, which leaves one row in the
            // scratch arrays.
            var maxNl = _intensityPrediction.intensityPredictionEnd?.Length ?? 0;

            // mstt, mstc and usedPeaks are allocated once per call and handed to the scoring of
            // every modification state.
            var mstt = new double[maxNl + 1, _topx];
            var mstc = new int[maxNl + 1];

            foreach (var (queryMassesLength, queryMasses, queryIntensitiesShort, neutralLosses, queryBins, modificationState) in theoreticalMasses)
            {
                // calculates the andromeda score
                var scoreCurr = AndromedaScore.ScoreQSearchEngineM(queryMassesLength, queryMasses,
                    queryIntensitiesShort, neutralLosses, spectrumPeaks, masses, specTopx, usedPeaks,
                    _tolerance, _isPpm, _topx, mstc, mstt, precursor.precursor, bins.binInds, nbins, queryBins, _cachedAndromedaScore, _intensityPrediction.intensityPredictionEnd, out _, false, false, 1);

                // Only a strictly higher score replaces the best, so on ties the earlier state
                // wins, and a NaN score never replaces it.
                if (!(scoreCurr > topPeptideModificationState)) continue;
                topPeptideModificationState = scoreCurr;
                bestPeptideModificationState = modificationState;
            }
            return (topPeptideModificationState, bestPeptideModificationState);

        }
    }

    /// <summary>
    /// Immutable result holding a score, the modification state that achieved it and its database
    /// peptide; Deconstruct allows var (score, state, peptide) = match.
    /// </summary>
    public struct Match
    {
        public double Score { get; }
        public PeptideModificationState ModificationState { get; }
        public DatabasePeptide DatabasePeptide { get; }

        public Match(double score, PeptideModificationState modificationState, DatabasePeptide databasePeptide)
        {
            Score = score;
            ModificationState = modificationState;
            DatabasePeptide = databasePeptide;
        }

        public void Deconstruct(out double score, out PeptideModificationState modificationState, out DatabasePeptide databasePeptide)
        {
            score = Score;
            modificationState = ModificationState;
            databasePeptide = DatabasePeptide;
        }
    }
}
