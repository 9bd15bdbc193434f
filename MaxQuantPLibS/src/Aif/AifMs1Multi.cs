/*
 * Holds one precursor (its mass, charge, amino-acid counts and retention time) together with three
 * sets of correlated fragment features: multiplets, isotope peaks and single peaks, each mapped to
 * a correlation value. GetSpectrum merges these features into one mass-sorted AifSpectrum, with
 * redundancies removed and TopX applied. CalcScore scores that spectrum against database peptides
 * within MassTol of Mass through GetBestN, and keeps the top score, the gap to the runner-up and
 * the best peptide pair. Remove rescores that stored peptide to get matched m/z values and drops
 * any feature that no longer matches, so CalcScore must run before Remove. Process records parent
 * assignments and writes the spectrum as text and as binary.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MsLib.Annot;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MaxQuantPLibS.Aif
{
    /// <summary>
    /// Disposable because Dispose also disposes every fragment feature it holds and clears the
    /// three feature dictionaries.
    /// </summary>
    public class AifMs1Multi : IDisposable
    {
        internal double Mass { get; private set; }
        internal int[] Aacounts { get; private set; }
        /// <summary>
        /// Best candidate score from the last CalcScore; set to 0 when no candidate survives
        /// filtering.
        /// </summary>
        internal float Score { get; set; }
        internal bool IsReverse { get; set; }
        /// <summary>
        /// Best score minus second best. When only one candidate remains it equals Score: a lone 42
        /// gives 42, while 42 and 30 give 12.
        /// </summary>
        internal float DeltaScore { get; set; }
        /// <summary>
        /// Half-width of the precursor mass window used to pick candidate peptides in CalcScore.
        /// </summary>
        internal double MassTol { get; private set; }
        /// <summary>
        /// Multiplet features keyed to their correlation with this precursor; the value becomes the
        /// correlation column of every spectrum peak built from that multiplet.
        /// </summary>
        internal Dictionary<AifMs2Multi, float> Ms2Sil { get; private set; }
        /// <summary>
        /// Isotope-peak features with their correlation values; each adds one peak with isotope
        /// weight to the spectrum.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Iso { get; private set; }
        /// <summary>
        /// Single-peak features with their correlation values; each adds one peak with weight 1
        /// that is not flagged as charge 1.
        /// </summary>
        internal Dictionary<AifMs2IsoPeak, float> Ms2Peak { get; private set; }
        internal int Index { get; private set; }
        internal float Intensity { get; private set; }
        internal float RetentionTime { get; private set; }
        internal string Sequence { get; private set; }
        internal PeptideModificationState Modifications { get; private set; }
        /// <summary>
        /// Best peptide pair from the last CalcScore, or null when no candidate survived.
        /// GetMatchedMz reads it, so Remove depends on a prior CalcScore.
        /// </summary>
        private DatabaseModifiedPeptidePair mpep;
        internal int Charge { get; private set; }
        /// <summary>
        /// The feature dictionaries start empty and are filled through Add, AddIso and AddPeak. The
        /// aacounts array is stored by reference, not copied.
        /// </summary>
        internal AifMs1Multi(double mass, int index, float intensity, double massTol, int charge, int[] aacounts, float retentionTime)
        {
            Ms2Sil = new Dictionary<AifMs2Multi, float>();
            Ms2Iso = new Dictionary<AifMs2IsoPeak, float>();
            Ms2Peak = new Dictionary<AifMs2IsoPeak, float>();
            Mass = mass;
            Index = index;
            Intensity = intensity;
            MassTol = massTol;
            Charge = charge;
            Aacounts = aacounts;
            RetentionTime = retentionTime;
        }

        /// <summary>
        /// Lets callers rank precursors either by the absolute best score or by its margin over the
        /// second-best candidate.
        /// </summary>
        internal float GetScore(bool useDeltaScore)
        {
            return useDeltaScore ? DeltaScore : Score;
        }

        /// <summary>
        /// Scores the current merged spectrum against every modified peptide whose mass lies within
        /// MassTol of Mass, optionally discards candidates whose retention time does not fit, and
        /// stores the winner's score, delta score, decoy flag and peptide pair. It also stores the
        /// winner's sequence and modifications when storeSequence is set.
        /// </summary>
        internal void CalcScore(ProteinSet proteinSet, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, char[] aa, MaxQuantParams ap, bool singlet, AndromedaParams sp,
            Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool storeSequence, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            RtPredictData rtPredictData, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB)
        {
            // Candidate window: for example, Mass 1000.50 with MassTol 0.01 selects peptides from
            // 1000.49 to 1000.51.
            var dmps = modifiedPeptideSet.GetPeptidesInRange(Mass - MassTol, Mass + MassTol);
            var spec = GetSpectrum(aa, ap, singlet);
            float[] scores;
            string[] sequences;
            PeptideModificationState[] mods;
            bool[] seqIsReverse;
            int[] bestInd;
            // Asks for the top two candidates (n = 2) so a delta score can be formed, and allows
            // at most two modifications per candidate (maxMods = 2).
            GetBestN(dmps, peptideSet, modifiedPeptideSet, proteinSet, sp, spec.Masses, spec.Corrs, spec.Weights, spec.MultipletInds, spec.Aacounts, spec.IsCharge1, spec.Corrs, Charge, out scores, out sequences, out mods, out seqIsReverse, 2,
                lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, aa, Aacounts, peptideCache, massListCache, 2, Mass, out bestInd, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, true, AndromedaScore.Correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
            // Only the arrays taken from the spectrum were needed for scoring, so the spectrum is
            // released before the optional filtering.
            spec.Dispose();
            //rt
            if (rtPredictData != null)
            {
                // The filter shrinks all five arrays with the same index set, so scores[i],
                // sequences[i], mods[i], seqIsReverse[i] and bestInd[i] still describe the same
                // candidate afterwards.
                FilterRetentionTime(rtPredictData, ref scores, ref sequences, ref mods, ref seqIsReverse, ref bestInd);
            }
            // bestInd[0] is the position in dmps of the top surviving candidate, so mpep refers
            // back to the original candidate list.
            mpep = scores.Length == 0 ? null : dmps[bestInd[0]];

            var score = 0f;
            var deltaScore = 0f;
            // Reset first so a precursor with no surviving candidate is not left flagged as
            // reverse from an earlier call.
            IsReverse = false;
            if (scores.Length != 0)
            {
                score = scores[0];
                deltaScore = scores[0];
                IsReverse = seqIsReverse[0];
            }

            // With two survivors the delta becomes the gap. For example, scores 55 and 48 give
            // DeltaScore 7 while Score stays 55.
            if(scores.Length > 1)
            {
                deltaScore = scores[0] - scores[1];
            }
            Score = score;
            DeltaScore = deltaScore;

            // When storeSequence is false, Sequence and Modifications keep whatever values they
            // had before this call.
            if (storeSequence)
            {
                var seq = (string)null;
                PeptideModificationState mod = null;
                if (scores.Length != 0)
                {
                    seq = sequences[0];
                    mod = mods[0];
                }
                Sequence = seq;
                Modifications = mod;
            }
        }

        /// <summary>
        /// Scores every candidate in dmps against one fragment spectrum and returns at most n of
        /// them, best first, leaving out candidates marked -1. The outputs scores, sequences, mods
        /// and isReverse are aligned with each other. bestInd instead holds the full best-first
        /// ordering of indices into dmps, not cut to n.
        /// </summary>
        public static void GetBestN(IList<DatabaseModifiedPeptidePair> dmps, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet,
            AndromedaParams sp, double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation, int charge, out float[] scores, out string[] sequences, out PeptideModificationState[] mods,
            out bool[] isReverse, int n, Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, char[] aa, int[] aac, Cache<long, DatabasePeptidePair> peptideCache,
            Cache<MassListKey, MassListValue> massListCache, int maxMods, double mass, out int[] bestInd, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB)
        {
            // These arrays are aligned with dmps during scoring and are reordered and trimmed only
            // after the loop.
            scores = new float[dmps.Count];
            sequences = new string[dmps.Count];
            mods = new PeptideModificationState[dmps.Count];
            var peptideIndices = new long[dmps.Count];
            var fragType = FragmentationType.FromName(sp.FragType);
            var fixedMods = Modification2.FromStrings(sp.FixedModifications);
            var fragmentIonTol = sp.FragmentIonTol;
            var inPpm = sp.FragmentIonTolUnit.Equals("ppm");
            // Top-X data and mass bins depend only on the spectrum, so they are computed once and
            // shared by every candidate.
            var specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, sp.TopxWindow);
            double ppmOverTolInv;
            var inBinOfTen = AndromedaScorePositioning.CalcBins(out ppmOverTolInv, fragMasses, fragmentIonTol, inPpm);

            for (int j = 0; j < dmps.Count; j++)
            {
                var dmp = dmps[j];
                var dp = AndromedaScore.GetDatabasePeptide(peptideSet, dmp, peptideCache);
                var modpep = ReconstructMods.GetModPep(dmp, false, vmods, lMods, hasDependentMods, dependentMods,
                    hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp.Peptide1);
                sequences[j] = dp.Peptide1.Sequence;
                peptideIndices[j] = dmp.peptideIndex;
                // -1 serves as a rejection marker that the trimming step after the loop
                // recognises. A rejected candidate gets no modification state.
                if (!AndromedaScore.IsValid(sequences[j], aa, aac))
                {
                    scores[j] = -1;
                    mods[j] = null;
                    continue;
                }
                bool consecutiveCleave = false;
                // The number of cleavage sites is only computed for specific digestion; otherwise
                // it is 0 and consecutiveCleave stays false.
                var ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequences[j], out consecutiveCleave);
                var modCounts = modpep.modifications.ProjectToCounts();
                var modiTypes = modCounts.ModificationTypes;
                var varMods = new Modification2[modiTypes.Length];
                var modCountS = new int[modiTypes.Length];
                var total = 0;
                // Turns the reconstructed modifications into parallel arrays of modification type
                // and count, summing the counts to check the limit.
                for (var k = 0; k < modiTypes.Length; k++)
                {
                    varMods[k] = AndromedaScore.GetMod(modiTypes[k], new Modification2[0][]);
                    modCountS[k] = modCounts.GetModificationCount(modiTypes[k]);
                    total += modCountS[k];
                }
                // A candidate carrying more modifications than allowed is rejected. With maxMods
                // 2, a peptide with two oxidations and one acetylation (total 3) gets -1.
                if (total > maxMods)
                {
                    scores[j] = -1;
                    mods[j] = null;
                    continue;
                }
                scores[j] = (float)AndromedaScore.CalcAndromedaScore(fragmentIonTol, inPpm,
                    sp.Topx, sp.TopxWindow,
                    sequences[j], peptideIndices[j],
                    fixedMods, varMods, modCountS, fragMasses, specTopx,
                    fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods[j], fragType,
                    sp.HigherCharges, true, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations,
                    massListCache, mass, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    inBinOfTen, ppmOverTolInv, false, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
            }
            // order lists candidate indices from highest to lowest score, and bestInd keeps this
            // full ordering for the caller.
            var order = ArrayUtils.Order(scores);
            ArrayUtils.Revert(order);
            bestInd = order;

            // Keep only the n best positions.
            if (order.Length > n)
            {
                Array.Resize(ref order, n);
            }
            if (order.Length != 0)
            {
                // A -1 at the last kept position means rejected candidates reached the top n, so
                // the list is cut at the first -1. Kept scores [35, -1] give newln 1 and keep only
                // the first, while [-1, -1] give newln 0 and an empty result.
                if (scores[order[order.Length - 1]] == -1)
                {
                    var newln = -1;
                    for (int i = 0; i < order.Length; i++)
                    {
                        if (scores[order[i]] == -1)
                        {
                            newln = i;
                            break;
                        }
                    }
                    Array.Resize(ref order, newln);
                }
            }
            // Reorders and trims every aligned array with the same index list so they stay in
            // step.
            scores = scores.SubArray(order);
            sequences = sequences.SubArray(order);
            mods = mods.SubArray(order);
            peptideIndices = peptideIndices.SubArray(order);
            var proteinIndsArr = new int[order.Length][];
            var isMutArr = new byte[order.Length][];
            var aaArr = new string[order.Length][];
            for (int i = 0; i < order.Length; i++)
            {
                // Loads each kept peptide again by index to reach its protein list, which decides
                // whether it is a decoy hit.
                var dp = AndromedaScore.GetDatabasePeptidePair(peptideIndices[i], peptideSet, peptideCache);
                proteinIndsArr[i] = dp.Peptide1.ProteinIndices.ToArray();
                isMutArr[i] = dp.Peptide1.IsMutated.ToArray();
                aaArr[i] = dp.Peptide1.BasePeptideArray;
            }
            // isReverse is sized to the kept candidates, so it lines up with the trimmed scores.
            isReverse = new bool[proteinIndsArr.Length];
            for (var i = 0; i < isReverse.Length; i++)
            {
                isReverse[i] = AndromedaScore.IsReverse(proteinIndsArr[i], proteinSet);
            }
        }

        /// <summary>
        /// Keeps only candidates whose sequence and modifications are judged compatible with this
        /// precursor's RetentionTime by rtPredictData. The surviving positions filter every array,
        /// so ranks are preserved but may no longer be contiguous.
        /// </summary>
        private void FilterRetentionTime(RtPredictData rtPredictData, ref float[] scores, ref string[] sequences, ref PeptideModificationState[] mods, ref bool[] isReverse, ref int[] bestInd)
        {
            var valids = new List<int>();
            for (var i = 0; i < sequences.Length; i++)
            {
                if(rtPredictData.IsValid(sequences[i], mods[i], RetentionTime))
                {
                    valids.Add(i);
                }
            }
            // If nothing passes, every array becomes empty, and CalcScore then sets mpep to null
            // and both scores to 0.
            var validInds = valids.ToArray();

            scores = scores.SubArray(validInds);
            sequences = sequences.SubArray(validInds);
            mods = mods.SubArray(validInds);
            isReverse = isReverse.SubArray(validInds);
            bestInd = bestInd.SubArray(validInds);
        }

        /// <summary>
        /// Rebuilds the spectrum from the current features and returns the ascending fragment
        /// masses matched by the best-scoring positioning of the stored best peptide. It returns an
        /// empty array when CalcScore found no peptide.
        /// </summary>
        private double[] GetMatchedMz(PeptideSet peptideSet, char[] aa, MaxQuantParams ap, bool singlet, AndromedaParams sp, Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, 
            Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            if (mpep == null) return new double[0];
            var spec = GetSpectrum(aa, ap, singlet);
            var matches = GetMatches(mpep, peptideSet, sp, spec.Masses, spec.Intensities, spec.Weights, spec.MultipletInds, spec.Aacounts, spec.IsCharge1, spec.Corrs, Charge,
                lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache,
                Mass, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            // Sorted ascending before the MassMatch checks in Remove use it.
            Array.Sort(matches);
            return matches;
        }



        /// <summary>
        /// Rebuilds the modification state of one peptide pair, turns it into modification names
        /// and counts, and hands these to CalcMatches to get the matched fragment masses.
        /// </summary>
        internal static double[] GetMatches(DatabaseModifiedPeptidePair mp1, PeptideSet peptideSet, AndromedaParams sp, double[] fragMasses, float[] fragIntensities, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorr, int charge,
            Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            double mass, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            var fragType = FragmentationType.FromName(sp.FragType);
            var fixedMods = Modification2.FromStrings(sp.FixedModifications);

            var dp = AndromedaScore.GetDatabasePeptide(peptideSet, mp1, peptideCache);
            var modpep = ReconstructMods.GetModPep(mp1, false, vmods, lMods, hasDependentMods, dependentMods,
                            hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp.Peptide1);
            var sequence = dp.Peptide1.Sequence;
            var peptideIndex = mp1.peptideIndex;
            bool consecutiveCleave = false;
            // Same rule as in GetBestN: cleavage information is only computed for specific
            // digestion.
            var ncleave = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out consecutiveCleave);
            var modCounts = modpep.modifications.ProjectToCounts();
            var modiTypes = modCounts.ModificationTypes;
            var varModNames = new string[modiTypes.Length];
            var modCountS = new int[modiTypes.Length];

            for (var k = 0; k < modiTypes.Length; k++)
            {
                // The modification type is used as an index into Tables.ModificationList to get
                // the name, which Modification2.FromStrings converts back into modification
                // objects below.
                varModNames[k] = Tables.ModificationList[modiTypes[k]].Name;
                modCountS[k] = modCounts.GetModificationCount(modiTypes[k]);
            }
            var matches = CalcMatches(sp, sp.FragmentIonTol, sp.FragmentIonTolUnit.Equals("ppm"),
                sequence, peptideIndex, fixedMods, Modification2.FromStrings(varModNames), modCountS,
                fragMasses, fragIntensities, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorr, charge, fragType,
                lmodShifts, massListCache, mass, ncleave, consecutiveCleave, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            return matches;
        }

        /// <summary>
        /// Enumerates placements of the given variable-modification counts along the sequence, up
        /// to sp.MaxCombinations, and scores each placement with ScoreMain. It returns the matched
        /// masses of the highest-scoring placement.
        /// </summary>
        private static double[] CalcMatches(AndromedaParams sp, double tolerance, bool inPpm, string sequence, long peptideIndex, Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge, FragmentationType fragType, Dictionary<char, double>[] lmodShifts, Cache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // Special modifications are taken from fixed and variable modifications together.
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));
            var specTopx = AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, sp.TopxWindow);
            double ppmOverTolInv;
            var inBinOfTen = AndromedaScorePositioning.CalcBins(out ppmOverTolInv, specMasses, tolerance, inPpm);
            var info = new PeptideModificationInfo(fixedMods, sequence, false, false);
            bool hasSpecialVarMods;
            var hasNlss = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out hasSpecialVarMods);
            var isAmbiguous = false;
            var modss = AndromedaScorePositioning.ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out isAmbiguous, sp.MaxCombinations);
            // Starting at double.MinValue makes the first placement with a finite score win. Later
            // placements replace it only on a strictly higher score, so ties keep the earlier one.
            var maxScore = double.MinValue;
            double[] matches = null;
            foreach (var mods in modss)
            {
                int dummy;
                PeakAnnotation[] annotInfo;
                float[] matchedWeights, matchedCorr;
                double[] tmpMatches;
                float[] specMatchedIntensities;
                float unusedValue1, unusedValue2;
                EtdSeriesType etdSeriesType;
                EthcdSeriesType ethcdSeriesType;
                var score = AndromedaScorePositioning.ScoreMain(specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, info, tolerance, inPpm,
                        charge, sp.Topx, mods, fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses,
                        out annotInfo, out matchedWeights, out matchedCorr, out tmpMatches, out specMatchedIntensities, hasNlss, hasSpecialVarMods, massListCache, mass, mods.CountNonlabel,
                        ncleave, consecutiveCleave, out dummy, true, AndromedaScore.Correction, out unusedValue1, out unusedValue2,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, out etdSeriesType, out ethcdSeriesType, specialMods, false, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
                if (score > maxScore)
                {
                    maxScore = score;
                    matches = tmpMatches;
                }
            }
            return matches;
        }

        /// <summary>
        /// Marks every raw peak index that belongs to this precursor's features with the precursor
        /// number i in aifParentmultipletInds, then writes the merged spectrum. An index already
        /// set by a precursor processed earlier is overwritten.
        /// </summary>
        internal void Process(char[] aas, PeakListLayer pl, int i, int[] aifParentmultipletInds, bool singlet, MaxQuantParams ap, RunLayer run, TextWriter writer, BinaryWriter writerBinary, long[] filePointers, bool useDeltaScore)
        {
            // Multiplets are expanded into their isotope clusters and each cluster into its member
            // peak indices, so every underlying peak is assigned.
            foreach (var index in Ms2Sil.Keys.SelectMany(
                s1 => pl.GetMultipletAif(s1.Index).IsotopeClusterIndices, (s1, i1) => new { s1, i1 }).SelectMany(
                    a => pl.GetIsotopeClusterAif(a.i1).Members, (a, p) => p))
            {
                aifParentmultipletInds[index] = i;
            }

            // Isotope features are expanded through their cluster into member peak indices.
            foreach (var index in Ms2Iso.Keys.SelectMany(i1 => pl.GetIsotopeClusterAif(i1.Index).Members))
            {
                aifParentmultipletInds[index] = i;
            }

            // Single peaks map directly through their own Index.
            foreach (var index in Ms2Peak.Keys)
            {
                aifParentmultipletInds[index.Index] = i;
            }
            var s = GetSpectrum(aas, ap, singlet);
            Write(aas, run, writer, writerBinary, filePointers, i, s);
        }

        /// <summary>
        /// Writes one text block and one binary record for precursor i, and stores the binary
        /// record's start offset in filePointers[i] so it can be located later.
        /// </summary>
        private void Write(IList<char> aas, RunLayer run, TextWriter writer, BinaryWriter writerBinary, IList<long> filePointers, int i, AifSpectrum s)
        {
            var aaso = new string[Aacounts.Length];
            for (var x = 0; x < aaso.Length; x++)
            {
                // Builds one label per amino acid. Symbols K and R with counts 2 and 1 give "K2"
                // and "R1", joined below into "K2;R1". This requires aas to have at least as many
                // entries as Aacounts.
                aaso[x] = aas[x] + Aacounts[x].ToString();
            }
            var aacounts = StringUtils.Concat(";", aaso);
            // Same formula as Mz: a Mass of 2000 at charge 2 gives 1000 plus one
            // Molecule.massProton.
            var mz = Mass / Charge + Molecule.massProton;
            var name = string.Format("RawFile: {0} Index: {1} _multi_", run.RawFileName, i);
            WriteBlockAif(writer, mz, Charge, name, s, aacounts, 0);

            // The offset is taken before the count is written, so it points at the start of this
            // record.
            filePointers[i] = writerBinary.BaseStream.Position;
            // The record layout is the peak count, then six fields per peak in a fixed order;
            // anything reading these records depends on that order.
            writerBinary.Write(s.Count);
            for (int j = 0; j < s.Count; j++)
            {
                writerBinary.Write(s.GetMass(j));
                writerBinary.Write(s.GetIntensity(j));
                writerBinary.Write(s.GetMultipletState(j));
                writerBinary.Write(s.GetWeight(j));
                // BinaryWriter.Write(string) throws on null, so a missing amino-acid label is
                // stored as an empty string.
                writerBinary.Write(s.GetAacounts(j) ?? "");
                writerBinary.Write(s.GetCorrelation(j));
            }
        }

        /// <summary>
        /// Writes one spectrum as a text block framed by "peaklist start" and "peaklist end", with
        /// header lines followed by one tab-separated line per peak. Peaks below minMass are
        /// skipped, and Write passes 0.
        /// </summary>
        public static void WriteBlockAif(TextWriter writer, double mz, int ch, string title, AifSpectrum spectrum, string aacounts, double minMass)
        {
            writer.WriteLine("peaklist start");
            writer.WriteLine("mz=" + mz);
            writer.WriteLine("charge=" + ch);
            writer.WriteLine("aacounts=" + aacounts);
            writer.WriteLine("header=" + title);
            for (var i = 0; i < spectrum.Count; i++)
            {
                var tmp = spectrum.GetMass(i);
                if (tmp < minMass) continue;
                // Column order is mass rounded to 8 significant digits, intensity, weight,
                // multiplet state, correlation, then amino-acid label. A null label prints as
                // nothing.
                writer.WriteLine(NumUtils.RoundSignificantDigits(tmp, 8) + "\t" + spectrum.GetIntensity(i) + "\t" + spectrum.GetWeight(i) + "\t" +
                    spectrum.GetMultipletState(i) + "\t" + spectrum.GetCorrelation(i) + "\t" + spectrum.GetAacounts(i));
            }
            writer.WriteLine("peaklist end");
            writer.WriteLine();
        }

        /// <summary>
        /// Gathers a peak from every feature into parallel lists, sorts them all by mass with one
        /// shared permutation, removes redundant peaks within ap.aifMsmsTol and applies TopX with
        /// ap.aifTopx and 100. Each call builds a new spectrum from the current dictionaries.
        /// </summary>
        internal AifSpectrum GetSpectrum(char[] aas, MaxQuantParams ap, bool singlet)
        {
            var masses = new List<double>();
            var intensities = new List<float>();
            var multipletInds = new List<int>();
            var weights = new List<int>();
            var aacountss = new List<string>();
            var correlations = new List<float>();
            var isCharge1 = new List<bool>();
            var nscans = new List<int>();

            foreach (var ms2Sil in Ms2Sil.Keys)
            {
                // In singlet mode a multiplet contributes only its first m/z and intensity, with
                // the isotope weight, no multiplet position (-1) and no amino-acid label.
                if (singlet)
                {
                    masses.Add(ms2Sil.Mz[0]);
                    intensities.Add(ms2Sil.Intensities[0]);
                    weights.Add(ap.aifIsoWeight);
                    multipletInds.Add(-1);
                    aacountss.Add(null);
                    correlations.Add(Ms2Sil[ms2Sil]);
                    isCharge1.Add(true);
                    nscans.Add(ms2Sil.Nscans);
                    continue;
                }

                var aacs = ms2Sil.AaCounts;
                var m = ms2Sil.Mz;
                var ints = ms2Sil.Intensities;
                var aass = new string[aacs.Length];
                for (var i = 0; i < aass.Length; i++)
                {
                    // The label is built from the multiplet's own amino-acid counts, in the same
                    // "K2;R1" form as in Write.
                    aass[i] = aas[i] + aacs[i].ToString();
                }
                var aacs1 = StringUtils.Concat(";", aass);
                // Otherwise every multiplet member becomes a peak with the multiplet weight. Its
                // position i in the multiplet is stored as the multiplet state, and all members
                // share the same label.
                for (var i = 0; i < m.Length; i++)
                {
                    masses.Add(m[i]);
                    intensities.Add(ints[i]);
                    weights.Add(ap.aifSilWeight);
                    multipletInds.Add(i);
                    aacountss.Add(aacs1);
                    correlations.Add(Ms2Sil[ms2Sil]);
                    isCharge1.Add(true);
                    nscans.Add(ms2Sil.Nscans);
                }
            }

            // Isotope features become single peaks that count as charge 1.
            foreach (var ms2Iso in Ms2Iso.Keys)
            {
                masses.Add(ms2Iso.Mz);
                intensities.Add(ms2Iso.Intensity);
                weights.Add(ap.aifIsoWeight);
                multipletInds.Add(-1);
                aacountss.Add(null);
                correlations.Add(Ms2Iso[ms2Iso]);
                isCharge1.Add(true);
                nscans.Add(ms2Iso.Nscans);
            }

            // Plain peaks get weight 1 and are the only peaks not flagged as charge 1.
            foreach (var ms2Peak in Ms2Peak.Keys)
            {
                masses.Add(ms2Peak.Mz);
                intensities.Add(ms2Peak.Intensity);
                weights.Add(1);
                multipletInds.Add(-1);
                aacountss.Add(null);
                correlations.Add(Ms2Peak[ms2Peak]);
                isCharge1.Add(false);
                nscans.Add(ms2Peak.Nscans);
            }

            var masses1 = masses.ToArray();
            // indices is the mass-sorting permutation, and it is applied to every list so each
            // column stays aligned with its mass.
            var indices = ArrayUtils.Order(masses1);
            var s = new AifSpectrum(ArrayUtils.SubArray(masses1, indices), ArrayUtils.SubArray(intensities.ToArray(), indices), ArrayUtils.SubArray(multipletInds.ToArray(), indices), ArrayUtils.SubArray(weights.ToArray(), indices), ArrayUtils.SubArray(aacountss.ToArray(), indices), ArrayUtils.SubArray(correlations.ToArray(), indices), ArrayUtils.SubArray(isCharge1.ToArray(), indices), ArrayUtils.SubArray(nscans.ToArray(), indices));
            s.RemoveRedundancies(ap.aifMsmsTol);
            s = s.TopX(ap.aifTopx, 100);
            return s;
        }

        /// <summary>
        /// Counts features, not peaks: a multiplet counts once however many m/z values it has.
        /// </summary>
        internal int Count { get { return Ms2Sil.Count + Ms2Iso.Count + Ms2Peak.Count; } }

        internal double Mz { get { return Mass / Charge + Molecule.massProton; } }

        /// <summary>
        /// Dictionary.Add throws if the feature is already present, so each feature can be attached
        /// only once. The same holds for AddIso and AddPeak.
        /// </summary>
        internal void Add(AifMs2Multi ms2Sil1, float corr)
        {
            Ms2Sil.Add(ms2Sil1, corr);
        }

        internal void AddIso(AifMs2IsoPeak ms2Iso1, float corr)
        {
            Ms2Iso.Add(ms2Iso1, corr);
        }

        internal void AddPeak(AifMs2IsoPeak ms2Peak1, float corr)
        {
            Ms2Peak.Add(ms2Peak1, corr);
        }

        /// <summary>
        /// Rescores the stored best peptide, detaches every feature that matches none of the
        /// resulting masses within the fragment tolerance (calling Remove2 on it), and then calls
        /// Remove1 with recalc on each feature that is kept.
        /// </summary>
        internal void Remove(HashSet<int> recalc, PeptideSet peptideSet, char[] aa, MaxQuantParams ap, bool singlet,
            AndromedaParams sp, Modification2[][] lMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, IDictionary<char, ushort> fmods, ushort ntermMod, ushort ctermMod, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, Cache<MassListKey, MassListValue> massListCache,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            var matchedMz = GetMatchedMz(peptideSet, aa, ap, singlet, sp, lMods, hasDependentMods, dependentMods, vmods, fmods, ntermMod, ctermMod, lmodShifts, peptideCache, massListCache, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, 
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            var tolerance = new Tolerance(sp.FragmentIonTol, sp.FragmentIonTolUnit);
            // The unmatched features come back as an array snapshot, so removing them from the
            // dictionary inside this loop does not disturb enumeration.
            foreach (var aifMs2 in GetUnmatchedSils(matchedMz, tolerance))
            {
                aifMs2.Remove2(this);
                Ms2Sil.Remove(aifMs2);
            }
            foreach (var aifMs2 in GetUnmatchedIsos(matchedMz, tolerance))
            {
                aifMs2.Remove2(this);
                Ms2Iso.Remove(aifMs2);
            }
            foreach (var aifMs2 in GetUnmatchedPeaks(matchedMz, tolerance))
            {
                aifMs2.Remove2(this);
                Ms2Peak.Remove(aifMs2);
            }
            // This second pass sees only the features that survived the removal above.
            foreach (var aifMs2 in Ms2Sil.Keys)
            {
                aifMs2.Remove1(this, recalc);
            }
            foreach (var aifMs2 in Ms2Iso.Keys)
            {
                aifMs2.Remove1(this, recalc);
            }
            foreach (var aifMs2 in Ms2Peak.Keys)
            {
                aifMs2.Remove1(this, recalc);
            }
        }
        /// <summary>
        /// Returns a materialised array rather than a lazy sequence so the caller can remove these
        /// keys from Ms2Sil while iterating.
        /// </summary>
        private IEnumerable<AifMs2Multi> GetUnmatchedSils(double[] matchedMz, Tolerance tolerance)
        {
            var sils = new List<AifMs2Multi>();
            foreach (var sil in Ms2Sil.Keys)
            {
                if (!sil.MassMatch(matchedMz, tolerance))
                {
                    sils.Add(sil);
                }
            }
            return sils.ToArray();
        }
        /// <summary>
        /// Isotope features are checked against the same matched masses and tolerance as the
        /// multiplets.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedIsos(double[] matchedMz, Tolerance tolerance)
        {
            var sils = new List<AifMs2IsoPeak>();
            foreach (var iso in Ms2Iso.Keys)
            {
                if (!iso.MassMatch(matchedMz, tolerance))
                {
                    sils.Add(iso);
                }
            }
            return sils.ToArray();
        }
        /// <summary>
        /// Same snapshot approach for single peaks.
        /// </summary>
        private IEnumerable<AifMs2IsoPeak> GetUnmatchedPeaks(double[] matchedMz, Tolerance tolerance)
        {
            var sils = new List<AifMs2IsoPeak>();
            foreach (var iso in Ms2Peak.Keys)
            {
                if (!iso.MassMatch(matchedMz, tolerance))
                {
                    sils.Add(iso);
                }
            }
            return sils.ToArray();
        }

        /// <summary>
        /// Dictionary.Remove does nothing when the key is absent.
        /// </summary>
        internal void Remove(AifMs2Multi aifMs2Sil)
        {
            Ms2Sil.Remove(aifMs2Sil);
        }

        /// <summary>
        /// One AifMs2IsoPeak type serves both isotope and single-peak features, so both
        /// dictionaries are checked.
        /// </summary>
        internal void Remove(AifMs2IsoPeak aifMs2)
        {
            if (Ms2Iso.ContainsKey(aifMs2))
            {
                Ms2Iso.Remove(aifMs2);
            }
            if (Ms2Peak.ContainsKey(aifMs2))
            {
                Ms2Peak.Remove(aifMs2);
            }
        }

        /// <summary>
        /// Disposes each feature and then nulls the dictionaries. After this, members such as Count
        /// or GetSpectrum throw NullReferenceException, so the instance must not be used again.
        /// </summary>
        public void Dispose()
        {
            foreach (var sil in Ms2Sil.Keys)
            {
                sil.Dispose();
            }
            foreach (var sil in Ms2Iso.Keys)
            {
                sil.Dispose();
            }
            foreach (var sil in Ms2Peak.Keys)
            {
                sil.Dispose();
            }
            Ms2Sil.Clear();
            Ms2Sil = null;
            Ms2Iso.Clear();
            Ms2Iso = null;
            Ms2Peak.Clear();
            Ms2Peak = null;
        }
    }
}
