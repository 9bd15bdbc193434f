using BaseLibS.Mol;
using BaseLibS.Num;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Search
{
    public static partial class AndromedaScoreLinkedConnected
    {
        internal static double CalcAndromedaScore(double tolerance, bool isPpm, int topx, double topXWindow,
            string sequence1, string sequence2, ushort satLinkCount, ushort unsatLinkCount,
            Modification2[] fixedMods, Modification2[] variableMods, int[] modCount,
            double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation,
            int charge, out PeptideModificationState outMods1, out PeptideModificationState outMods2,
            Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag,
            Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses,
            int ncombinations, double mass, int ncleave, bool consecutiveCleave,
            bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, double f, CrossLinker crossLinker, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // The special modifications are taken from the fixed and variable modifications
            // together, then passed to every fragment-mass query.
            var specialMods = AndromedaScore.GetSpecialMods(fixedMods.Concat(variableMods).ToArray());
            var fixedMods1 = new PeptideModificationInfo(fixedMods, sequence1, false, false);
            var m1 = AminoAcids.CalcMonoisotopicMass(sequence1) + fixedMods1.GetDeltaMass();
            var fixedMods2 = sequence2 == null ? null : new PeptideModificationInfo(fixedMods, sequence2, false, false);
            var m2 = sequence2 == null ? 0 : AminoAcids.CalcMonoisotopicMass(sequence2) + fixedMods2.GetDeltaMass();

            bool hasDiff;
            var hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out hasDiff);
            var linkingPattern1 = GetLinkingPattern(sequence1, crossLinker);
            var linkingPattern2 = GetLinkingPattern(sequence2, crossLinker);
            var linkPatterns = AndromedaScoreLinked.GetAllLinkPatterns(linkingPattern1, linkingPattern2, unsatLinkCount, satLinkCount);
            var mods1s = new PeptideModificationState[linkPatterns.Length];
            var mods2s = new PeptideModificationState[linkPatterns.Length];
            var scores = new double[linkPatterns.Length];
            for (var i = 0; i < linkPatterns.Length; i++)
            {
                // This fills in the pattern's fragment indices and masses, which
                // DetermineFragMasses and the scorers read later. It dereferences
                // sequence2.Length, so a null sequence2 fails here whenever any link pattern
                // exists.
                linkPatterns[i].CalcFragmentation(sequence1.Length, sequence2.Length, crossLinker);
                scores[i] = CalcAndromedaScoreImpl(tolerance, isPpm, topx,
                    sequence1, sequence2, variableMods, modCount,
                    specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged,
                    specCorrelation, charge, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                    ncombinations, mass,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f,
                    fixedMods1, fixedMods2, hasNeutralLosses, out mods1s[i], out mods2s[i],
                    linkPatterns[i], m1, m2, crossLinker, specialMods, connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            }
            // A negative index is treated as having no link patterns; in that case both states
            // come back null and the score is 0.
            var ind = ArrayUtils.MaxInd(scores);
            if (ind >= 0)
            {
                outMods1 = mods1s[ind];
                outMods2 = mods2s[ind];
                return scores[ind];
            }
            outMods1 = null;
            outMods2 = null;
            return 0;
        }

        /// <summary>
        /// The pattern has length+2 slots. Slot 0 is the protein N-terminus, slots 1..length are
        /// residues, and the last slot is the protein C-terminus. A null sequence gives an empty
        /// pattern.
        /// </summary>
        private static bool[] GetLinkingPattern(string sequence, CrossLinker linker)
        {
            if (sequence == null)
                return new bool[0];
            var pattern = new bool[sequence.Length + 2];
            var aas = new HashSet<char>(linker.Specificity.ToCharArray());
            for (var i = 0; i < sequence.Length; i++)
                if (aas.Contains(sequence[i]))
                    pattern[i + 1] = true;
            if (linker.ProteinNterm)
                pattern[0] = true;
            if (linker.ProteinCterm)
                pattern[pattern.Length - 1] = true;
            return pattern;
        }

        private static double CalcAndromedaScoreImpl(double tolerance, bool isPpm, int topx,
            string sequence1, string sequence2, IList<Modification2> variableMods, IList<int> modCount,
            double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation,
            int charge, Fragment.FragmentationType fragType, bool higherCharges, bool allIonFrag,
            Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, int ncombinations, double mass, int ncleave, bool consecutiveCleave,
            bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, double f, PeptideModificationInfo fixedModifications1, PeptideModificationInfo fixedModifications2, bool hasNeutralLosses,
            out PeptideModificationState outMods1, out PeptideModificationState outMods2,
            LinkPatternResult linkPattern, double m1, double m2, CrossLinker crossLinker, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // The linker's mass contribution for this link pattern is added to the peptide masses
            // here. Variable modification deltas are added later, per combination, in the call to
            // ScoreSearchEngine.
            m1 += linkPattern.GetDeltaMass1(crossLinker);
            m2 += linkPattern.GetDeltaMass2(crossLinker);
            bool incomplete;
            var varModifications1AndModifications2 = ApplyVariableModificationsFixedNumbers(sequence1, sequence2, variableMods, modCount, out incomplete, ncombinations);

            var bestScore = double.MinValue;
            Tuple<PeptideModificationState, PeptideModificationState> winningModifications = null;
            // In all-ion mode only peptide 1 and its modification state are scored. The link
            // pattern, peptide 2 and the cross-linked masses are not used in that branch.
            if (allIonFrag)
            {
                var ks = new int[topx];
                var ns = new int[topx];
                var nspec = specMasses.Length;
                foreach (var pms in varModifications1AndModifications2)
                {
                    var score = AndromedaScore.ScoreSearchEngineAif(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence1, -1, fixedModifications1, tolerance, isPpm, charge, topx, ks, ns,
                        pms.Item1, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, false, null, mass, pms.Item1.CountNonlabel,
                        ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, topxWindow);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        winningModifications = pms;
                    }
                }
            }
            else
            {
                var nspec = specMasses.Length;
                var nbins = bins.Length;
                // The used and k buffers are allocated once and passed to every combination's
                // scoring call. This avoids allocating them per combination, but it means scoring
                // depends on ScoreQSearchEngineM resetting or overwriting them.
                var used = new bool[nspec];
                var k = new float[topx];
                foreach (var pms in varModifications1AndModifications2)
                {
                    var mod1 = pms.Item1;
                    var mod2 = pms.Item2;
                    var score = ScoreSearchEngine(nspec, specMasses, specTopx, used, k, sequence1, sequence2, fixedModifications1, fixedModifications2,
                        tolerance, isPpm, charge, topx, mod1, mod2,
                        fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, mass, mod1.CountNonlabel + mod2.CountNonlabel,
                        ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
                        linkPattern, m1 + mod1.GetDeltaMass(), m2 + mod2.GetDeltaMass(), specialMods,
                        connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        winningModifications = pms;
                    }
                }
            }
            // The winner is assumed non-null. If no combination was produced, or every score
            // equals double.MinValue, winningModifications stays null and this line throws.
            outMods1 = winningModifications.Item1;
            outMods2 = winningModifications.Item2;
            return bestScore;
        }

        /// <summary>
        /// Builds every joint placement of the variable modifications on both peptides. It applies
        /// one modification type at a time, with each type's count spread across the two peptides.
        /// While building, each intermediate list is capped at max(1.5 × limit, 5000); for example,
        /// limit 4000 gives a cap of 6000. At the end the list is subsampled down to limit. The
        /// incomplete flag is set when either truncation happens.
        /// </summary>
        private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> ApplyVariableModificationsFixedNumbers(
            string sequence1, string sequence2, IList<Modification2> modifications, IList<int> counts, out bool incomplete, int limit)
        {
            incomplete = false;
            // The search starts from a single pair with no modifications.
            var result = new[] { new Tuple<PeptideModificationState, PeptideModificationState>(new PeptideModificationState(sequence1.Length), new PeptideModificationState(sequence2.Length)) };
            for (var i = 0; i < modifications.Count; i++)
            {
                bool newIncomplete;
                result = ApplyVariableModificationFixedNumber(sequence1, sequence2, result, modifications[i], counts[i], out newIncomplete, Math.Max((int)(1.5 * limit), 5000));
                if (newIncomplete)
                    incomplete = true;
            }
            if (result.Length > limit)
            {
                result = result.SubArray(AndromedaScore.SubSample(result.Length, limit)).ToArray();
                incomplete = true;
            }
            return result;
        }

        private static Tuple<PeptideModificationState, PeptideModificationState>[] ApplyVariableModificationFixedNumber(
            string sequence1, string sequence2, IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> mods, Modification2 mod, int n, out bool incomplete, int limit)
        {
            incomplete = false;
            var result = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
            foreach (var mod1AndMod2 in mods)
            {
                bool newIncomplete;
                var resMods = ApplyVariableModificationFixedNumber(sequence1, sequence2, mod1AndMod2, mod, n, out newIncomplete);
                if (newIncomplete)
                    incomplete = true;
                result.AddRange(resMods);
                // The cap is checked only after a whole input pair has been expanded, so the
                // result can exceed limit by one pair's expansion before the loop stops.
                if (result.Count > limit)
                {
                    incomplete = true;
                    break;
                }
            }
            return result.ToArray();
        }

        private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> ApplyVariableModificationFixedNumber(
            string sequence1, string sequence2, Tuple<PeptideModificationState, PeptideModificationState> pms, Modification2 mod, int n, out bool incomplete)
        {
            var pos = mod.Position;
            incomplete = false;
            // A count of 0 leaves the input pair unchanged.
            if (n == 0)
                return new[] { pms };

            var peptide1 = pms.Item1;
            var peptide2 = pms.Item2;
            // ushort.MaxValue marks a terminus that is still free. With n = 2 the modification
            // goes on both peptides' termini; with n = 1 it goes on either free one. Any other n,
            // or a count that the free termini cannot hold, returns empty.
            if ((pos == ModificationPosition.NTermProtein) || (pos == ModificationPosition.NTermPeptide))
            {
                if (n == 2 && peptide1.NTermModification == ushort.MaxValue && peptide2.NTermModification == ushort.MaxValue)
                {
                    var resPeptide1 = peptide1.Clone();
                    var resPeptide2 = peptide2.Clone();
                    resPeptide1.NTermModification = mod.Index;
                    resPeptide2.NTermModification = mod.Index;
                    return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(resPeptide1, resPeptide2) };
                }
                if (n == 1)
                {
                    var result = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
                    if (peptide1.NTermModification == ushort.MaxValue)
                    {
                        var resPeptide1 = peptide1.Clone();
                        resPeptide1.NTermModification = mod.Index;
                        result.Add(new Tuple<PeptideModificationState, PeptideModificationState>(resPeptide1, peptide2.Clone()));
                    }
                    if (peptide2.NTermModification == ushort.MaxValue)
                    {
                        var resPeptide2 = peptide2.Clone();
                        resPeptide2.NTermModification = mod.Index;
                        result.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), resPeptide2));
                    }
                    return result.ToArray();
                }
                return new Tuple<PeptideModificationState, PeptideModificationState>[0];
            }
            if ((pos == ModificationPosition.CTermProtein) || (pos == ModificationPosition.CTermPeptide))
            {
                if (n == 2 && peptide1.CTermModification == ushort.MaxValue && peptide2.CTermModification == ushort.MaxValue)
                {
                    var resPeptide1 = peptide1.Clone();
                    var resPeptide2 = peptide2.Clone();
                    resPeptide1.CTermModification = mod.Index;
                    resPeptide2.CTermModification = mod.Index;
                    return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(resPeptide1, resPeptide2) };
                }
                if (n == 1)
                {
                    var result = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
                    if (peptide1.CTermModification == ushort.MaxValue)
                    {
                        var resPeptide1 = peptide1.Clone();
                        resPeptide1.CTermModification = mod.Index;
                        result.Add(new Tuple<PeptideModificationState, PeptideModificationState>(resPeptide1, peptide2.Clone()));
                    }
                    if (peptide2.CTermModification == ushort.MaxValue)
                    {
                        var resPeptide2 = peptide2.Clone();
                        resPeptide2.CTermModification = mod.Index;
                        result.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1.Clone(), resPeptide2));
                    }
                    return result.ToArray();
                }
                return new Tuple<PeptideModificationState, PeptideModificationState>[0];
            }
            var ind1 = GetIndices(pos, mod, sequence1, peptide1);
            var ind2 = GetIndices(pos, mod, sequence2, peptide2);
            // The residue sites from both peptides are pooled together. When there are fewer sites
            // than the count, this modification cannot be placed and the pair is dropped.
            if (ind1.Length + ind2.Length < n)
                return new Tuple<PeptideModificationState, PeptideModificationState>[0];

            var result2 = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
            // Combinations are drawn over the pooled site list, capped at 10000. Indices below
            // ind1.Length refer to peptide 1 and the rest to peptide 2. For example, with 3 sites
            // on peptide 1, pooled index 4 is site 1 of peptide 2.
            var combinations = NumUtils.GetCombinations(ind1.Length + ind2.Length, n, 10000, out incomplete);
            foreach (var combination in combinations)
            {
                int[] combination1;
                int[] combination2;
                Split(combination, out combination1, out combination2, ind1.Length);
                var indices1 = ind1.SubArray(combination1);
                var indices2 = ind2.SubArray(combination2);
                var peptide1Res = peptide1.Clone();
                foreach (var ind in indices1)
                    peptide1Res.SetModificationAt(ind, mod.Index);
                var peptide2Res = peptide2.Clone();
                foreach (var ind in indices2)
                    peptide2Res.SetModificationAt(ind, mod.Index);
                result2.Add(new Tuple<PeptideModificationState, PeptideModificationState>(peptide1Res, peptide2Res));
            }
            return result2.ToArray();
        }

        /// <summary>
        /// Splits pooled combination indices back into per-peptide index lists. The second list is
        /// rebased by subtracting len1.
        /// </summary>
        private static void Split(IEnumerable<int> ints, out int[] t1, out int[] t2, int len1)
        {
            var l1 = new List<int>();
            var l2 = new List<int>();
            foreach (var i in ints)
            {
                if (i < len1)
                    l1.Add(i);
                else
                    l2.Add(i - len1);
            }
            t1 = l1.ToArray();
            t2 = l2.ToArray();
        }

        /// <summary>
        /// Lists the residue positions where mod can still go: the residue must match one of the
        /// mod's amino acids and have no modification yet. NotNTerm and NotTerm skip the first
        /// residue, and NotCTerm and NotTerm skip the last. The HashSet removes duplicates when mod
        /// lists the same amino acid more than once.
        /// </summary>
        private static int[] GetIndices(ModificationPosition pos, Modification2 mod, string sequence, PeptideModificationState peptide)
        {
            HashSet<int> indices = new HashSet<int>();
            for (var i = 0; i < sequence.Length; i++)
            {
                if ((pos == ModificationPosition.NotNTerm || pos == ModificationPosition.NotTerm) && i == 0)
                    continue;
                if ((pos == ModificationPosition.NotCTerm || pos == ModificationPosition.NotTerm) && i == (sequence.Length - 1))
                    continue;
                for (int j = 0; j < mod.AaCount; j++)
                    if (sequence[i] == mod.GetAaAt(j) && peptide.GetModificationAt(i) == ushort.MaxValue)
                        indices.Add(i);
            }
            return indices.ToArray();
        }

        private static double ScoreSearchEngine(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence1, string sequence2,
            PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods1, PeptideModificationState varMods2,
            Fragment.FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f, LinkPatternResult linkPattern, double m1, double m2,
            Dictionary<ushort, Modification2> specialMods, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            double[] ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2;
            DetermineFragMasses(linkPattern, m1, m2, out ntermFragMass1, out ctermFragMass1, out ntermFragMass2, out ctermFragMass2);

            // The fragmentation type selects the scorer. ETD is checked first, then the mixed
            // types ETHCD and ETCID; anything else falls through to the CID scorer.
            if (fragType is Fragment.FragmentationTypeEtd)
                return ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence1, sequence2, fixedMods1, fixedMods2,
                    tolerance, isPpm, charge, topx, varMods1, varMods2,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    bins, nbins, f,
                    linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                    connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            if (fragType is Fragment.FragmentationTypeEthcd || fragType is Fragment.FragmentationTypeEtcid)
                return ScoreSearchEngineEthcd(nspec, specMasses, specTopx, used, k, sequence1, sequence2, fixedMods1, fixedMods2,
                    tolerance, isPpm, charge, topx, varMods1, varMods2, fragType,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    bins, nbins, f,
                    linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                    connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            return ScoreSearchEngineCid(nspec, specMasses, specTopx, used, k, sequence1, sequence2, fixedMods1, fixedMods2,
                tolerance, isPpm, charge, topx, varMods1, varMods2, fragType,
                higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods,
                ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                bins, nbins, f,
                linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
        }

        private static void DetermineFragMasses(LinkPatternResult linkPattern, double m1, double m2,
            out double[] ntermFragMass1, out double[] ctermFragMass1, out double[] ntermFragMass2, out double[] ctermFragMass2)
        {
            // The per-pattern fragment masses are cloned before the partner peptide's mass is
            // added. Without the clone, each modification combination would add m1 or m2 again to
            // arrays owned by the shared LinkPatternResult.
            ntermFragMass1 = (double[])linkPattern.ntermFragMass1.Clone();
            ctermFragMass1 = (double[])linkPattern.ctermFragMass1.Clone();
            ntermFragMass2 = (double[])linkPattern.ntermFragMass2.Clone();
            ctermFragMass2 = (double[])linkPattern.ctermFragMass2.Clone();
            // A fragment flagged in ntermFragP1 or ctermFragP1 still carries the cross-link, so
            // the whole other peptide (m2) rides on it. The same holds the other way round for
            // peptide 2 and m1.
            for (var i = 0; i < linkPattern.ntermFragP1.Length; i++)
                if (linkPattern.ntermFragP1[i])
                    ntermFragMass1[i] += m2;
            for (var i = 0; i < linkPattern.ctermFragP1.Length; i++)
                if (linkPattern.ctermFragP1[i])
                    ctermFragMass1[i] += m2;
            for (var i = 0; i < linkPattern.ntermFragP2.Length; i++)
                if (linkPattern.ntermFragP2[i])
                    ntermFragMass2[i] += m1;
            for (var i = 0; i < linkPattern.ctermFragP2.Length; i++)
                if (linkPattern.ctermFragP2[i])
                    ctermFragMass2[i] += m1;
        }

        private static double ScoreSearchEngineCid(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence1, string sequence2,
            PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods1, PeptideModificationState varMods2,
            Fragment.FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
        {
            short[] annot1, isDependent1, isLeftOfLink1;
            double[] masses1;
            var masses1Len = fragType.GetQueryMassesNoAnnot(sequence1,
                ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge,
                out masses1, out annot1, true, out isDependent1, out isLeftOfLink1, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            short[] annot2, isDependent2, isLeftOfLink2;
            double[] masses2;
            var masses2Len = fragType.GetQueryMassesNoAnnot(sequence2,
                ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge,
                out masses2, out annot2, true, out isDependent2, out isLeftOfLink2, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

            double[] masses;
            short[] annot, isDependent, isLeftOfLink;
            var massesLen = Join(masses1, annot1, isDependent1, isLeftOfLink1, masses1Len, masses2, annot2, isDependent2, isLeftOfLink2, masses2Len,
                out masses, out annot, out isDependent, out isLeftOfLink);
            var binInds = MassListValue.CalcBinInds(masses, massesLen, isPpm, f);
            var regular = AndromedaScoreConnected.ScoreQSearchEngineM(massesLen, masses, annot, isDependent, isLeftOfLink, nspec, specMasses, specTopx, used,
                tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            // Without neutral-loss modifications only the plain ion series is scored. Otherwise
            // two more passes are run with the loss flags set, and the best of the three scores is
            // kept.
            if (!hasNeutralLosses)
                return regular;
            masses1Len = fragType.GetQueryMassesNoAnnot(sequence1,
                ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge,
                out masses1, out annot1, true, out isDependent1, out isLeftOfLink1, true, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            masses2Len = fragType.GetQueryMassesNoAnnot(sequence2,
                ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge,
                out masses2, out annot2, true, out isDependent2, out isLeftOfLink2, true, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            massesLen = Join(masses1, annot1, isDependent1, isLeftOfLink1, masses1Len, masses2, annot2, isDependent2, isLeftOfLink2, masses2Len,
                out masses, out annot, out isDependent, out isLeftOfLink);
            binInds = MassListValue.CalcBinInds(masses, massesLen, isPpm, f);
            var nterm = AndromedaScoreConnected.ScoreQSearchEngineM(massesLen, masses, annot, isDependent, isLeftOfLink, nspec, specMasses, specTopx, used,
                tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            masses1Len = fragType.GetQueryMassesNoAnnot(sequence1,
                ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge,
                out masses1, out annot1, true, out isDependent1, out isLeftOfLink1, true, true, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            masses2Len = fragType.GetQueryMassesNoAnnot(sequence2,
                ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge,
                out masses2, out annot2, true, out isDependent2, out isLeftOfLink2, true, true, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            massesLen = Join(masses1, annot1, isDependent1, isLeftOfLink1, masses1Len, masses2, annot2, isDependent2, isLeftOfLink2, masses2Len,
                out masses, out annot, out isDependent, out isLeftOfLink);
            binInds = MassListValue.CalcBinInds(masses, massesLen, isPpm, f);
            var cterm = AndromedaScoreConnected.ScoreQSearchEngineM(massesLen, masses, annot, isDependent, isLeftOfLink, nspec, specMasses, specTopx, used,
                tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            // Returns the largest of regular, nterm and cterm; on ties, regular is preferred
            // first, then nterm.
            return regular >= nterm && regular >= cterm ? regular : (nterm >= cterm && nterm >= regular ? nterm : cterm);
        }

        /// <summary>
        /// Merges the two peptides' query mass lists into one. All of peptide 1's entries come
        /// first, unchanged. After them come only the peptide 2 entries that GetValids2 keeps. A
        /// peptide 2 dependency index d is remapped through newInds and then shifted by massesLen1.
        /// For example, with massesLen1 = 40, a kept entry that pointed at old index 7, now the
        /// third kept entry, points at 42.
        /// </summary>
        private static int Join(double[] masses1, short[] dependent1, short[] left1, short[] right1, int massesLen1,
            double[] masses2, short[] dependent2, short[] left2, short[] right2, int massesLen2,
            out double[] masses, out short[] dependent, out short[] left, out short[] right)
        {
            var isValid = AndromedaScoreLinked.GetValids2(masses1, dependent1, massesLen1, masses2, dependent2, massesLen2);
            var newInds = isValid.InverseMap();
            masses = new double[massesLen1 + isValid.Length];
            dependent = new short[massesLen1 + isValid.Length];
            left = new short[massesLen1 + isValid.Length];
            right = new short[massesLen1 + isValid.Length];
            for (var i = 0; i < massesLen1; i++)
            {
                masses[i] = masses1[i];
                dependent[i] = dependent1[i];
                left[i] = left1[i];
                right[i] = right1[i];
            }
            for (var i = 0; i < isValid.Length; i++)
            {
                masses[i + massesLen1] = masses2[isValid[i]];
                var d = dependent2[isValid[i]];
                // newInds[d] assumes every dependency target of a kept peptide 2 entry was also
                // kept. A dropped target makes this lookup fail.
                dependent[i + massesLen1] = d == -1 ? (short)-1 : (short)(newInds[d] + massesLen1);
                var l = left2[isValid[i]];
                // The left and right neighbours are remapped through their own indices l and r. A
                // link is kept only when its neighbour survived the filtering; otherwise it
                // becomes -1.
                left[i + massesLen1] = l == -1 ? (short)-1 : (newInds.ContainsKey(l) ? (short)(newInds[l] + massesLen1) : (short)-1);
                var r = right2[isValid[i]];
                right[i + massesLen1] = r == -1 ? (short)-1 : (newInds.ContainsKey(r) ? (short)(newInds[r] + massesLen1) : (short)-1);
            }
            // The returned length is the full merged array length, massesLen1 plus the kept count.
            // Callers pass it on as massesLen.
            return masses.Length;
        }

        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence1, string sequence2,
            PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods1, PeptideModificationState varMods2,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            // Each ETD ion series type is scored separately, and the maximum is taken. etdIncludeB
            // changes how many series types there are.
            var ks = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
            for (var i = 0; i < ks.Length; i++)
            {
                var type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);
                ks[i] = ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence1, sequence2,
                    fixedMods1, fixedMods2,
                    tolerance, isPpm, charge, topx, varMods1, varMods2,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, mass, nmods,
                    ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    bins, nbins, f, type,
                    ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                    connectedScore0, connectedScore1, connectedScore2, topxWindow);
            }
            return ks.Max();
        }

        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence1, string sequence2,
            PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods1, PeptideModificationState varMods2,
            bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Fragment.EtdSeriesType type,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, double topxWindow)
        {
            short[] annot1, isDependent1, isLeftOfLink1;
            double[] masses1;
            var masses1Len = Fragment.FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence1,
                ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge,
                out masses1, out annot1, true, out isDependent1, out isLeftOfLink1, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            short[] annot2, isDependent2, isLeftOfLink2;
            double[] masses2;
            var masses2Len = Fragment.FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence2,
                ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge,
                out masses2, out annot2, true, out isDependent2, out isLeftOfLink2, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            double[] masses;
            short[] annot, isDependent, isLeftOfLink;
            var massesLen = Join(masses1, annot1, isDependent1, isLeftOfLink1, masses1Len, masses2, annot2, isDependent2, isLeftOfLink2, masses2Len,
                out masses, out annot, out isDependent, out isLeftOfLink);
            var binInds = MassListValue.CalcBinInds(masses, massesLen, isPpm, f);
            return AndromedaScoreConnected.ScoreQSearchEngineM(massesLen, masses, annot, isDependent, isLeftOfLink,
                nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods,
                ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
        }

        private static double ScoreSearchEngineEthcd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence1, string sequence2,
            PeptideModificationInfo fixedMods1, PeptideModificationInfo fixedMods2,
            double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods1, PeptideModificationState varMods2,
            Fragment.FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB, double topxWindow)
        {
            var cid = ScoreSearchEngineCid(nspec, specMasses, specTopx, used, k, sequence1, sequence2,
                fixedMods1, fixedMods2,
                tolerance, isPpm, charge, topx, varMods1, varMods2, fragType,
                higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods,
                ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                bins, nbins, f,
                ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            var etd = ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence1, sequence2,
                fixedMods1, fixedMods2,
                tolerance, isPpm, charge, topx, varMods1, varMods2,
                higherCharges, includeWater, includeAmmonia, dependentLosses, mass, nmods,
                ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                bins, nbins, f,
                ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods,
                connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topxWindow);
            // The mixed fragmentation types take the better of the CID-style score and the
            // ETD-style score.
            return Math.Max(cid, etd);
        }
    }
}
