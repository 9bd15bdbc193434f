/*
 * Scores a spectrum against two cross-linked peptides. It tries every way the cross-linker's
 * saturated and unsaturated links can sit on the linkable sites of both sequences, and every
 * placement of the requested variable-modification counts. For each link pattern,
 * CalcAndromedaScoreImpl walks the modification candidates. ScoreSearchEngine shifts the fragment
 * masses by the partner peptide's mass, builds query masses for both peptides and merges them with
 * Join, which drops cross-peptide duplicates. The merged list is scored by AndromedaScore, and the
 * best pattern wins. Link-pattern layouts and pair templates are cached in two static dictionaries
 * that share one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Fragment;
using BaseLibS.Graph;

namespace MsLib.Search
{
    public static partial class AndromedaScoreLinked
    {
        /// <summary>
        /// Returns the best score over all link patterns and, through the out parameters, that
        /// pattern's two modification states and its link description. sequence2 feeds
        /// GetLinkableSites, the base mass m2 and the fixed-modification info for the second
        /// peptide. With no generated pattern it returns 0 and nulls.
        /// </summary>
        internal static double CalcAndromedaScore(double tolerance, bool isPpm, int topx, double topXWindow, string sequence1, string sequence2, ushort satLinkCount, ushort unsatLinkCount, Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses,
            int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge, out PeptideModificationState outMods1, out PeptideModificationState outMods2, FragmentationType fragType, bool higherCharges, bool allIonFrag,
            Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, int ncombinations, double mass, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
			bool[] bins, double f, CrossLinker crossLinker, bool etdIncludeB, out string linkInfo)
        {
            // Fixed and variable modifications are concatenated so that special modifications of
            // either kind are found in one lookup.
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));

            // m1 is the monoisotopic residue mass plus the fixed-modification delta. Linker deltas
            // are added per pattern and variable-modification deltas per candidate, so this base
            // must stay free of both.
            PeptideModificationInfo fixedModifications1 = new PeptideModificationInfo(fixedMods, sequence1, false, false);
            var m1 = AminoAcids.CalcMonoisotopicMass(sequence1) + fixedModifications1.GetDeltaMass();

            // A null second sequence gets no fixed-modification info and a base mass of 0.
            PeptideModificationInfo fixedModifications2 = (object)sequence2 != null ? new PeptideModificationInfo(fixedMods, sequence2, false, false) : null;
            var m2 = (object)sequence2 != null ? AminoAcids.CalcMonoisotopicMass(sequence2) + fixedModifications2.GetDeltaMass() : 0;

            bool secondNeutralLoss;
            bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out secondNeutralLoss);
            
            // Site arrays carry two extra slots for the protein termini, so site indices are
            // sequence positions shifted by one.
            var linkableSites1 = GetLinkableSites(sequence1, crossLinker);
            var linkableSites2 = GetLinkableSites(sequence2, crossLinker);

            // Patterns come back in site-array coordinates after the cached relative layout is
            // mapped onto the true linkable positions of each peptide.
            LinkPatternResult[] allLinkPatterns = GetAllLinkPatterns(linkableSites1, linkableSites2, unsatLinkCount, satLinkCount);
            PeptideModificationState[] outsMods1 = new PeptideModificationState[allLinkPatterns.Length];
            PeptideModificationState[] outsMods2 = new PeptideModificationState[allLinkPatterns.Length];
            double[] scores = new double[allLinkPatterns.Length];

            // Each pattern is scored on its own. The call returns that pattern's best score over
            // all modification placements and stores the winning state pair in the matching slot
            // of outsMods1 and outsMods2.
            for (int i = 0; i < allLinkPatterns.Length; i++)
            {
                allLinkPatterns[i].CalcFragmentation(sequence1.Length, sequence2.Length, crossLinker);
                scores[i] = CalcAndromedaScoreImpl(tolerance, isPpm, topx, sequence1, sequence2, variableMods, modCount, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, charge, fragType, higherCharges, allIonFrag,
                    lmodShifts, includeWater, includeAmmonia, dependentLosses, ncombinations, mass, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, bins, f, fixedModifications1, fixedModifications2,
                    hasNeutralLosses, secondNeutralLoss, out outsMods1[i], out outsMods2[i], allLinkPatterns[i], m1, m2, crossLinker, specialMods, etdIncludeB, topXWindow);
            }

            // scores is empty when no pattern was generated, for example when satLinkCount is
            // zero, because GetAllLinkPatternsImpl only builds patterns with at least one
            // inter-link. The negative-index branch below reports that case.
            int topInd = ArrayUtils.MaxInd(scores);
            if (topInd >= 0)
            {
                outMods1 = outsMods1[topInd];
                outMods2 = outsMods2[topInd];
                linkInfo = GetLinkInfo(allLinkPatterns[topInd], sequence1, sequence2, fixedModifications1, fixedModifications2, outMods1, outMods2, m1, m2, crossLinker, fragType, charge, higherCharges,
                    includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, specMasses, specTopx, tolerance, isPpm, topx, bins, f, mass, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);
                return scores[topInd];
            }
            else
            {
                // Callers receive null states and link info together with a score of 0 when there
                // was nothing to score.
                outMods1 = null;
                outMods2 = null;
                linkInfo = null;
                return 0;
            }
        }

        /// <summary>
        /// Marks the linkable positions of a sequence for the linker. Slot 0 stands for the protein
        /// N-terminus, slot i+1 for residue i, and the last slot for the protein C-terminus. A null
        /// sequence yields an empty array and so contributes no sites.
        /// </summary>
        private static bool[] GetLinkableSites(string sequence, CrossLinker linker)
        {
            if ((object)sequence == null)
            {
                return new bool[0];
            }

            // Example: sequence "PEKTK" with specificity "K" gives a length-7 array with slots 3
            // and 5 set. ProteinNterm would also set slot 0.
            var l = new bool[sequence.Length + 2];
            var asSites = new HashSet<char>(linker.Specificity.ToCharArray());
            for (int i = 0; i < sequence.Length; i++)
            {
                if (asSites.Contains(sequence[i]))
                {
                    l[i + 1] = true;
                }
            }

            // Terminal slots are set from the linker flags alone, whatever residue sits at the
            // end.
            if (linker.ProteinNterm)
            {
                l[0] = true;
            }

            if (linker.ProteinCterm)
            {
                l[l.Length - 1] = true;
            }

            return l;
        }

        /// <summary>
        /// Scores one link pattern. It adds the pattern's linker mass deltas to the base masses,
        /// enumerates variable-modification placements over both peptides, scores each, and keeps
        /// the first candidate reaching the highest score. Ties are resolved by the strict
        /// comparison.
        /// </summary>
        private static double CalcAndromedaScoreImpl(double tolerance, bool isPpm, int topx, string sequence1, string sequence2, IList<Modification2> variableMods, IList<int> modCount, 
            double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge, FragmentationType fragType, bool higherCharges, bool allIonFrag,
            Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, int ncombinations, double mass, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, PeptideModificationInfo fixedModifications1, PeptideModificationInfo fixedModifications2,
            bool hasNeutralLosses, bool hasSecondNeutralLoss, out PeptideModificationState outMods1, out PeptideModificationState outMods2, LinkPatternResult linkPattern, double m1, double m2, CrossLinker crossLinker, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow)
        {
            // m1 and m2 are value copies, so the linker delta applies only to this pattern's
            // scoring and does not leak into other patterns.
            m1 += linkPattern.GetDeltaMass1(crossLinker);
            m2 += linkPattern.GetDeltaMass2(crossLinker);

            bool incomplete;
            // Each candidate is a pair of states, one per peptide. The combined number of
            // placements is capped at ncombinations.
            var varMods = ApplyVariableModificationsFixedNumbers(sequence1, sequence2, variableMods, modCount, out incomplete, ncombinations);
            // Starting at double.MinValue lets the first candidate win even with a negative score.
            double maxScore = double.MinValue;
            Tuple<PeptideModificationState, PeptideModificationState> maxMods = null;

            // The all-ion path scores only the first peptide's sequence and its
            // variable-modification state through the single-peptide AIF scorer.
            if (allIonFrag)
            {
                // Scratch buffers of size topx are allocated once and handed to every AIF call in
                // the loop.
                int[] valids = new int[topx];
                int[] valids2 = new int[topx];
                int nspec = specMasses.Length;

                foreach (var varMod in varMods)
                {
                    var score = AndromedaScore.ScoreSearchEngineAif(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence1, -1, fixedModifications1, tolerance, isPpm,
                        charge, topx, valids, valids2, varMod.Item1, fragType, higherCharges,
                        lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, false, null, mass, varMod.Item1.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        specialMods, topxWindow);

                    if (score > maxScore)
                    {
                        maxScore = score;
                        maxMods = varMod;
                    }
                }
            }
            else
            {
                int nspec = specMasses.Length;
                int nbins = bins.Length;
                // used and ks are scratch arrays sized by the spectrum and topx. They are shared
                // by every candidate and every scoring pass below instead of being reallocated.
                bool[] used = new bool[nspec];
                float[] ks = new float[topx];

                foreach (var varMod in varMods)
                {
                    var varMod1 = varMod.Item1;
                    var varMod2 = varMod.Item2;

                    // Peptide masses passed on include the candidate's variable-modification
                    // delta. DetermineFragMasses uses them as the partner mass added to linked
                    // fragments.
                    var score = ScoreSearchEngine(nspec, specMasses, specTopx, used, ks,
                        sequence1, sequence2, fixedModifications1, fixedModifications2, tolerance,
                        isPpm, charge, topx, varMod1, varMod2, fragType, higherCharges, includeWater,
                        includeAmmonia, dependentLosses, hasNeutralLosses, mass, varMod1.CountNonlabel + varMod2.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        bins, nbins, f, linkPattern, m1 + varMod1.GetDeltaMass(), m2 + varMod2.GetDeltaMass(), specialMods, etdIncludeB, topxWindow);

                    if (score > maxScore)
                    {
                        maxScore = score;
                        maxMods = varMod;
                    }
                }
            }

            // The winning pair goes to the caller for this pattern, and the outer method picks
            // among patterns.
            outMods1 = maxMods.Item1;
            outMods2 = maxMods.Item2;

            return maxScore;
        }

        /// <summary>
        /// Builds modification placements for both peptides at once by applying each variable
        /// modification in turn with its exact count from counts. Each step expands every existing
        /// pair. The final list is subsampled down to limit when larger, and incomplete reports any
        /// truncation.
        /// </summary>
        private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> ApplyVariableModificationsFixedNumbers(string sequence1, string sequence2,
            IList<Modification2> modifications, IList<int> counts, out bool incomplete, int limit)
        {
            incomplete = false;
            // The seed is a single pair of unmodified states sized to each sequence.
            Tuple<PeptideModificationState, PeptideModificationState>[] mods = new[]
            {
                new Tuple<PeptideModificationState, PeptideModificationState>(new PeptideModificationState(sequence1.Length), new PeptideModificationState(sequence2.Length))
            };
            for (int i = 0; i < modifications.Count; i++)
            {
                bool incomplete2;
                // The per-step cap is looser than the final limit: max(1.5 × limit, 5000). For
                // limit 1000 that is 5000, and for limit 4000 it is 6000. This keeps intermediate
                // expansions from being cut to the final size too early.
                mods = ApplyVariableModificationFixedNumber(sequence1, sequence2, mods, modifications[i], counts[i], out incomplete2, Math.Max((int)(1.5 * limit), 5000));
                if (incomplete2)
				{
                    incomplete = true;
                }
            }
            // Subsampling keeps limit entries chosen by AndromedaScore.SubSample rather than the
            // first ones. Placements from late expansions therefore stay represented.
            if (mods.Length > limit)
            {
                mods = ArrayUtils.SubArray(mods, AndromedaScore.SubSample(mods.Length, limit));
                incomplete = true;
            }
            return mods;
        }
        
        /// <summary>
        /// Expands every incoming pair with n copies of one modification and concatenates the
        /// results. Stopping happens only after a whole pair's expansion has been added, so the
        /// list can exceed limit by up to one expansion.
        /// </summary>
        private static Tuple<PeptideModificationState, PeptideModificationState>[] ApplyVariableModificationFixedNumber(string sequence1, string sequence2,
            IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>> mods, Modification2 mod, int n, out bool incomplete, int limit)
        {
            incomplete = false;
            List<Tuple<PeptideModificationState, PeptideModificationState>> list =
                new List<Tuple<PeptideModificationState, PeptideModificationState>>();
            foreach (Tuple<PeptideModificationState, PeptideModificationState> peptides in mods)
            {
                bool incomplete2;
                var modss = ApplyVariableModificationFixedNumber(sequence1, sequence2, peptides, mod, n,
                    out incomplete2);
                if (incomplete2)
				{
                    incomplete = true;
                }
                list.AddRange(modss);
                if (list.Count > limit)
				{
                    incomplete = true;
                    break;
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Places exactly n copies of mod on one pair of states, returning every resulting pair. An
        /// empty array means the pair cannot take n copies, which drops that branch from further
        /// expansion. Every result is built on clones, so the incoming pair stays unchanged.
        /// </summary>
        private static IEnumerable<Tuple<PeptideModificationState, PeptideModificationState>>
            ApplyVariableModificationFixedNumber(string sequence1, string sequence2,
            Tuple<PeptideModificationState, PeptideModificationState> pms, Modification2 mod, int n,
			out bool incomplete)
        {
            ModificationPosition pos = mod.Position;
            incomplete = false;
            // A count of zero leaves the pair as it is, so modifications the candidate should not
            // carry pass through.
            if (n == 0)
			{
                return new[] { pms };
            }

            var pms1 = pms.Item1;
            var pms2 = pms.Item2;

            // Terminal modifications have one slot per peptide, with ushort.MaxValue marking a
            // free slot. Both peptides together can therefore take at most two copies.
            if(pos == ModificationPosition.anyNterm || pos == ModificationPosition.proteinNterm)
            {
                // Two copies fit only when both N-termini are free, giving exactly one result.
                if (n == 2 && pms1.NTermModification == ushort.MaxValue && pms2.NTermModification == ushort.MaxValue)
                {
                    PeptideModificationState p1 = pms1.Clone();
                    PeptideModificationState p2 = pms2.Clone();
                    p1.NTermModification = mod.Index;
                    p2.NTermModification = mod.Index;
                    return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(p1, p2) };
                }
                // One copy yields up to two results, one per peptide whose N-terminus is free.
                if (n == 1)
                {
                    List<Tuple<PeptideModificationState, PeptideModificationState>> res = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
                    if(pms1.NTermModification == ushort.MaxValue)
                    {
                        PeptideModificationState p11 = pms1.Clone();
                        p11.NTermModification = mod.Index;
                        res.Add(new Tuple<PeptideModificationState, PeptideModificationState>(p11, pms2.Clone()));
                    }
                    if (pms2.NTermModification == ushort.MaxValue)
                    {
                        PeptideModificationState p22 = pms2.Clone();
                        p22.NTermModification = mod.Index;
                        res.Add(new Tuple<PeptideModificationState, PeptideModificationState>(pms1.Clone(), p22));
                    }
                    return res.ToArray();
                }
                // Any other count, such as 3, or 2 with an occupied terminus, cannot be placed.
                return new Tuple<PeptideModificationState, PeptideModificationState>[0];
            }
            // The C-terminal branch mirrors the N-terminal one using the C-terminal slots.
            if (pos == ModificationPosition.anyCterm || pos == ModificationPosition.proteinCterm)      
            {
                if (n == 2 && pms1.CTermModification == ushort.MaxValue && pms2.CTermModification == ushort.MaxValue)
                {
                    PeptideModificationState p1 = pms1.Clone();
                    PeptideModificationState p2 = pms2.Clone();
                    p1.CTermModification = mod.Index;
                    p2.CTermModification = mod.Index;
                    return new[] { new Tuple<PeptideModificationState, PeptideModificationState>(p1, p2) };
                }
                else if (n == 1)
                {
                    List<Tuple<PeptideModificationState, PeptideModificationState>> res = new List<Tuple<PeptideModificationState, PeptideModificationState>>();
                    if (pms1.CTermModification == ushort.MaxValue)
                    {
                        PeptideModificationState p11 = pms1.Clone();
                        p11.CTermModification = mod.Index;
                        res.Add(new Tuple<PeptideModificationState, PeptideModificationState>(p11, pms2.Clone()));
                    }
                    if (pms2.CTermModification == ushort.MaxValue)
                    {
                        PeptideModificationState p22 = pms2.Clone();
                        p22.CTermModification = mod.Index;
                        res.Add(new Tuple<PeptideModificationState, PeptideModificationState>(pms1.Clone(), p22));
                    }
                    return res.ToArray();
                }
                return new Tuple<PeptideModificationState, PeptideModificationState>[0];
            }
            // Residue positions are collected per peptide and then treated as one combined index
            // space: peptide 1 positions first, then peptide 2 positions.
            int[] inds1 = GetIndices(pos, mod, sequence1, pms1);
            int[] inds2 = GetIndices(pos, mod, sequence2, pms2);
            // More copies than free matching residues across both peptides leaves no placement.
            if (inds1.Length + inds2.Length < n)
			{
                return new Tuple<PeptideModificationState, PeptideModificationState>[] { };
            }
            List<Tuple<PeptideModificationState, PeptideModificationState>> peptides =
                new List<Tuple<PeptideModificationState, PeptideModificationState>>();

            bool combosIncomplete;
            // Each combination picks n distinct indices from the combined space, so copies can be
            // split across the two peptides in any proportion. At most 10000 combinations are
            // produced, and the truncation flag marks the result incomplete.
            var fixedCombos = NumUtils.GetCombinations(inds1.Length + inds2.Length, n, 10000, out combosIncomplete);
            if (combosIncomplete)
            {
                incomplete = true;
            }
            foreach (var c in fixedCombos)
            {
                int[] x1, x2;
                // Example: inds1 = {2,5}, inds2 = {0,3,4} and combo {1,3}. x1 = {1} selects
                // residue 5 of peptide 1, and x2 = {1} (3 minus 2) selects residue 3 of peptide 2.
                Split(c, out x1, out x2, inds1.Length);
                var ii1 = ArrayUtils.SubArray(inds1, x1);
                var ii2 = ArrayUtils.SubArray(inds2, x2);
                // Cloning per combination keeps each result independent of its siblings and of the
                // input pair.
                PeptideModificationState mod1 = pms1.Clone();
                foreach (var mm1 in ii1)
                {
                    mod1.SetModificationAt(mm1, mod.Index);
                }
                PeptideModificationState mod2 = pms2.Clone();
                foreach (var mm2 in ii2)
                {
                    mod2.SetModificationAt(mm2, mod.Index);
                }
                peptides.Add(new Tuple<PeptideModificationState, PeptideModificationState>(mod1, mod2));
            }
            return peptides.ToArray();
        }

        /// <summary>
        /// Separates combined indices below len1 into the first array and shifts the rest down by
        /// len1 into the second. This undoes the concatenation used for combination picking.
        /// </summary>
        private static void Split(IEnumerable<int> ints, out int[] t1, out int[] t2, int len1)
        {
            List<int> l1 = new List<int>();
            List<int> l2 = new List<int>();
            foreach (int i in ints)
            {
                if (i < len1) l1.Add(i);
                else l2.Add(i - len1);
            }
            t1 = l1.ToArray();
            t2 = l2.ToArray();
        }

        /// <summary>
        /// Lists the residue positions where mod may go: the residue matches one of the
        /// modification's amino acids and has no modification yet. notNterm, notCterm and notTerm
        /// exclude the first residue, the last residue or both.
        /// </summary>
        private static int[] GetIndices(ModificationPosition pos, Modification2 mod, string sequence,
			PeptideModificationState peptide)
        {
            HashSet<int> hs = new HashSet<int>();
            for (int i = 0; i < sequence.Length; i++)
			{
                if ((pos == ModificationPosition.notNterm ||
                     pos == ModificationPosition.notTerm) && i == 0)
                {
                    continue;
                }
                if ((pos == ModificationPosition.notCterm ||
                     pos == ModificationPosition.notTerm) && i == sequence.Length - 1)
				{
                    continue;
                }
                // The set prevents a position being listed twice when the modification names the
                // same amino acid more than once.
                for (int j = 0; j < mod.AaCount; j++)
				{
                    if (sequence[i] == mod.GetAaAt(j) &&
                        peptide.GetModificationAt(i) == ushort.MaxValue)
                    {
                        hs.Add(i);
                    }
                }
            }
            return hs.ToArray();
        }

        /// <summary>
        /// Computes the pattern's fragment masses for this candidate and dispatches on the
        /// fragmentation type. ETD, EThcD/ETciD and everything else each take their own scoring
        /// path.
        /// </summary>
        private static double ScoreSearchEngine(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] ks,
            string sequence1, string sequence2, PeptideModificationInfo fixedMods1,
            PeptideModificationInfo fixedMods2, double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, bool hasNeutralLosses, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f, LinkPatternResult linkPattern, double m1, double m2, Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow)
        {
            double[] ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2;
            // Fresh per-candidate mass arrays are needed because the partner masses m1 and m2
            // change with each variable-modification candidate.
            DetermineFragMasses(linkPattern, m1, m2, out ntermFragMass1, out ctermFragMass1, out ntermFragMass2, out ctermFragMass2);

            if (fragType is FragmentationTypeEtd)
            {
                return ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, ks,
                    sequence1, sequence2, fixedMods1, fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, mass, nmods, ncleave, consecutiveCleave,
                    useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
                    linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow);
            }
            else if (fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid)
            {
                return ScoreSearchEngineEthcd(nspec, specMasses, specTopx, used, ks,
                    sequence1, sequence2, fixedMods1, fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, fragType, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods, ncleave, consecutiveCleave,
                    useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
                    linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow);
            }
            else
			{
                return ScoreSearchEngineCid(nspec, specMasses, specTopx, used, ks,
                    sequence1, sequence2, fixedMods1, fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, fragType, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods, ncleave, consecutiveCleave,
                    useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
                    linkPattern.ntermFragInds1, linkPattern.ctermFragInds1, linkPattern.ntermFragInds2, linkPattern.ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow);
            }
        }

        /// <summary>
        /// Produces fragment masses where every fragment flagged as carrying the linked partner
        /// gains the partner's whole mass. Flagged peptide 1 fragments get m2, and flagged peptide
        /// 2 fragments get m1. The cloning matters: the same linkPattern is reused for every
        /// candidate, so adding in place would pile up partner masses across candidates.
        /// </summary>
        private static void DetermineFragMasses(LinkPatternResult linkPattern, double m1, double m2,
            out double[] ntermFragMass1, out double[] ctermFragMass1, out double[] ntermFragMass2, out double[] ctermFragMass2)
        {
            ntermFragMass1 = (double[])linkPattern.ntermFragMass1.Clone();
            ctermFragMass1 = (double[])linkPattern.ctermFragMass1.Clone();
            ntermFragMass2 = (double[])linkPattern.ntermFragMass2.Clone();
            ctermFragMass2 = (double[])linkPattern.ctermFragMass2.Clone();

            // Example: a flagged N-terminal fragment of peptide 1 at mass 300 with m2 = 1200
            // becomes 1500, and unflagged fragments keep their mass.
            for (int i = 0; i < linkPattern.ntermFragP1.Length; i++)
            {
                if (linkPattern.ntermFragP1[i])
                {
                    ntermFragMass1[i] += m2;
                }
            }
            for (int i = 0; i < linkPattern.ctermFragP1.Length; i++)
            {
                if (linkPattern.ctermFragP1[i])
                {
                    ctermFragMass1[i] += m2;
                }
            }
            for (int i = 0; i < linkPattern.ntermFragP2.Length; i++)
            {
                if (linkPattern.ntermFragP2[i])
                {
                    ntermFragMass2[i] += m1;
                }
            }
            for (int i = 0; i < linkPattern.ctermFragP2.Length; i++)
            {
                if (linkPattern.ctermFragP2[i])
                {
                    ctermFragMass2[i] += m1;
                }
            }
        }

        /// <summary>
        /// Scores collision-type fragmentation. Query masses from both peptides are merged with
        /// Join, converted to bin indices and scored. When hasNeutralLosses is set, it does two
        /// further passes with the two flags after the annotation outputs set (first one, then
        /// both) and returns the best of the up to three scores.
        /// </summary>
        private static double ScoreSearchEngineCid(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] ks,
            string sequence1, string sequence2, PeptideModificationInfo fixedMods1,
            PeptideModificationInfo fixedMods2, double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, bool hasNeutralLosses, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
			double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2,
            Dictionary<ushort, Modification2> specialMods, double topxWindow)
        {
            short[] dependentSeq1, annotSeq1, annotSeq12;
            double[] massSeq1;
            // The count returned is the number of valid entries. The output arrays can be longer,
            // which is why Join trims them first.
            int c11 = fragType.GetQueryMassesNoAnnot(sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge, out massSeq1, out dependentSeq1, false, out annotSeq1, out annotSeq12, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);

            short[] dependentSeq21, annotSeq21, dependentSeq22;
            double[] massSeq2;
            int c12 = fragType.GetQueryMassesNoAnnot(sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge, out massSeq2, out dependentSeq21, false, out annotSeq21, out dependentSeq22, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);

            short[] dependent;
            double[] masses;
            // Joining removes fragment masses that coincide between the peptides, so a shared peak
            // is not counted twice.
            var massesCount = Join(massSeq1, dependentSeq1, c11, massSeq2, dependentSeq21, c12,
                out masses, out dependent);
            // Bin indices are derived from the merged list, so they must be recomputed after every
            // Join.
            int[] binInds = MassListValue.CalcBinInds(masses, massesCount, isPpm, f);
            var score = AndromedaScore.ScoreQSearchEngineM(massesCount, masses, dependent, nspec, specMasses, specTopx, used, tolerance,
                isPpm, topx, ks, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topxWindow);

            // Without neutral losses only the base pass is scored, saving two full regenerations.
            if (!hasNeutralLosses)
            {
                return score;
            }
            // Each later pass rebuilds both peptides' masses from scratch and reuses the same
            // scratch arrays used and ks.
            c11 = fragType.GetQueryMassesNoAnnot(sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge, out massSeq1, out dependentSeq1, false, out annotSeq1, out annotSeq12, true, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);
            c12 = fragType.GetQueryMassesNoAnnot(sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge, out massSeq2, out dependentSeq21, false, out annotSeq21, out dependentSeq22, true, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);
            massesCount = Join(massSeq1, dependentSeq1, c11, massSeq2, dependentSeq21, c12,
                out masses, out dependent);
            binInds = MassListValue.CalcBinInds(masses, massesCount, isPpm, f);
            var score2 = AndromedaScore.ScoreQSearchEngineM(massesCount, masses, dependent, nspec, specMasses, specTopx, used, tolerance,
                isPpm, topx, ks, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topxWindow);

            c11 = fragType.GetQueryMassesNoAnnot(sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge, out massSeq1, out dependentSeq1, false, out annotSeq1, out annotSeq12, true, true, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);
            c12 = fragType.GetQueryMassesNoAnnot(sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge, out massSeq2, out dependentSeq21, false, out annotSeq21, out dependentSeq22, true, true, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods);
            massesCount = Join(massSeq1, dependentSeq1, c11, massSeq2, dependentSeq21, c12,
                out masses, out dependent);
            binInds = MassListValue.CalcBinInds(masses, massesCount, isPpm, f);
            var score3 = AndromedaScore.ScoreQSearchEngineM(massesCount, masses, dependent, nspec, specMasses, specTopx, used, tolerance,
                isPpm, topx, ks, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topxWindow);

            // On equal scores the earlier pass is returned, the base pass before either loss pass.
            if (score >= score2 && score >= score3)
            {
                return score;
            }
            if (score2 >= score3 && score2 >= score)
            {
                return score2;
            }
            return score3;
        }

        /// <summary>
        /// Merges two fragment lists into one with dependency pointers. A non-negative dependent
        /// value is the index of the entry it depends on within its own list, and a negative value
        /// marks an independent entry. Masses matched across lists within 0.001 keep one copy.
        /// Peptide 2 pointers are shifted by list 1's length so they stay valid in the
        /// concatenation.
        /// </summary>
        private static int Join(double[] masses1, short[] dependent1, int massesLen1,
            double[] masses2, short[] dependent2, int massesLen2, out double[] masses, out short[] dependent)
        {
            masses1 = ArrayUtils.SubArray(masses1, massesLen1);
            dependent1 = ArrayUtils.SubArray(dependent1, massesLen1);
            masses2 = ArrayUtils.SubArray(masses2, massesLen2);
            dependent2 = ArrayUtils.SubArray(dependent2, massesLen2);

            int[] m1, m2;
            // m1 and m2 are parallel index arrays: m1[k] in list 1 matches m2[k] in list 2.
            GetMatches(masses1, masses2, out m1, out m2);
            if (m1.Length == 0)
            {
                masses = ArrayUtils.Concat(masses1, masses2);
                dependent = ArrayUtils.Concat(dependent1, dependent2);
                return masses.Length;
            }

            int[] onlyIndependent, others;
            // Matches between two independent entries are handled first. The second pass skips any
            // match whose entry is already scheduled for removal.
            SplitType(m1, m2, dependent1, dependent2, out onlyIndependent, out others);

            var map1 = CreateDependentMap(dependent1);
            var map2 = CreateDependentMap(dependent2);

            var remove1 = new HashSet<int>();
            var remove2 = new HashSet<int>();

            // For independent-independent matches, the copy with dependents survives. If both have
            // dependents, peptide 2's entry is removed together with all of its dependents. If
            // neither has any, peptide 2's copy goes.
            foreach (int match in onlyIndependent)
            {
                short ind1 = (short) m1[match];
                short ind2 = (short) m2[match];
                bool bdep1 = map1.ContainsKey(ind1);
                bool bdep2 = map2.ContainsKey(ind2);
                if (bdep1 && bdep2)
                {
                    remove2.Add(ind2);
                    foreach (short s in map2[ind2])
                    {
                        remove2.Add(s);
                    }
                }
                else if (bdep1)
                {
                    remove2.Add(ind2);
                }
                else if (bdep2)
                {
                    remove1.Add(ind1);
                }
                else
                {
                    remove2.Add(ind2);
                }
            }
            // When at least one side is dependent, the independent copy survives. If both are
            // dependent, peptide 2's copy goes.
            foreach (int match in others)
            {
                short ind1 = (short) m1[match];
                short ind2 = (short) m2[match];
                if (remove1.Contains(ind1) || remove2.Contains(ind2))
                {
                    continue;
                }
                bool bdep1 = dependent1[ind1] >= 0;
                bool bdep2 = dependent2[ind2] >= 0;
                if (bdep1 && bdep2)
                {
                    remove2.Add(ind2);
                }
                else if (bdep1)
                {
                    remove1.Add(ind1);
                }
                else if (bdep2)
                {
                    remove2.Add(ind2);
                }
            }
            // With nothing removed, the lists are simply concatenated.
            if (remove1.Count == 0 && remove2.Count == 0)
            {
                masses = ArrayUtils.Concat(masses1, masses2);
                dependent = ArrayUtils.Concat(dependent1, dependent2);
                return masses.Length;
            }
            if (remove1.Count > 0)
            {
                // ind lists the surviving old indices and map sends an old index to its new
                // position. Example: 5 entries with entry 1 removed gives ind = {0,2,3,4}, so a
                // pointer to old 3 becomes 2.
                int[] ind = ArrayUtils.Complement(remove1, masses1.Length);
                var map = ArrayUtils.InverseMap(ind);
                masses1 = ArrayUtils.SubArray(masses1, ind);
                dependent1 = ArrayUtils.SubArray(dependent1, ind);
                for (int i = 0; i < dependent1.Length; i++)
                {
                    if (dependent1[i] >= 0)
                    {
                        dependent1[i] = (short) map[dependent1[i]];
                    }
                }
            }
            if (remove2.Count > 0)
            {
                int[] ind = ArrayUtils.Complement(remove2, masses2.Length);
                var map = ArrayUtils.InverseMap(ind);
                masses2 = ArrayUtils.SubArray(masses2, ind);
                dependent2 = ArrayUtils.SubArray(dependent2, ind);
                for (int i = 0; i < dependent2.Length; i++)
                {
                    if (dependent2[i] >= 0)
                    {
                        dependent2[i] = (short) map[dependent2[i]];
                    }
                }
            }
            // On this path peptide 2's pointers are offset by the final length of list 1. With 10
            // kept list-1 entries, a pointer to 1 becomes 11.
            for (int i = 0; i < dependent2.Length; i++)
            {
                if (dependent2[i] >= 0)
                {
                    dependent2[i] += (short) dependent1.Length;
                }
            }
            masses = ArrayUtils.Concat(masses1, masses2);
            dependent = ArrayUtils.Concat(dependent1, dependent2);
            return masses.Length;
        }
        
        /// <summary>
        /// Inverts the pointer array into parent index → set of indices depending on it.
        /// Independent entries do not appear as keys unless something points to them.
        /// </summary>
        private static Dictionary<short, HashSet<short>> CreateDependentMap(short[] dependent)
        {
            Dictionary<short, HashSet<short>> map = new Dictionary<short, HashSet<short>>();
            for (short i = 0; i < dependent.Length; i++)
            {
                if (dependent[i] >= 0)
                {
                    if (!map.ContainsKey(dependent[i]))
                    {
                        map.Add(dependent[i], new HashSet<short>());
                    }
                    map[dependent[i]].Add(i);
                }
            }
            return map;
        }

		/// <summary>
		/// Splits match numbers (positions in m1/m2, not fragment indices) into those where both
		/// entries are independent and those where either side is dependent.
		/// </summary>
		private static void SplitType(int[] m1, int[] m2, short[] dependent1, short[] dependent2, 
            out int[] onlyIndependent, out int[] others)
        {
            var lOnlyIndependent = new List<int>();
            var lOthers = new List<int>();
            for (int i = 0; i < m1.Length; i++)
			{
                short ind1 = dependent1[m1[i]];
                short ind2 = dependent2[m2[i]];
                if (ind1 < 0 && ind2 < 0)
				{
                    lOnlyIndependent.Add(i);
                }
                else
				{
                    lOthers.Add(i);
                }
            }
            onlyIndependent = lOnlyIndependent.ToArray();
            others = lOthers.ToArray();
        }
        
        /// <summary>
        /// Pairs each list 1 mass with the closest list 2 mass when they differ by less than 0.001.
        /// The comparison works on a sorted copy of list 2, and positions are mapped back through
        /// order. A list 1 entry gets at most one partner, but one list 2 entry can be matched by
        /// several list 1 entries.
        /// </summary>
        private static void GetMatches(IList<double> masses1, IList<double> masses2, 
            out int[] m1, out int[] m2)
        {
            var order = ArrayUtils.Order(masses2);
            var mass2Ordered = ArrayUtils.SubArray(masses2, order);

            List<int> matches1 = new List<int>();
            List<int> matches2 = new List<int>();

            for (int i = 0; i < masses1.Count; i++)
			{
                var mass = masses1[i];
                // A negative index means there is no candidate, such as an empty list 2, and the
                // mass is skipped.
                var ind = ArrayUtils.ClosestIndex(mass2Ordered, mass);
                if (ind < 0)
				{
                    continue;
                }
                if (Match(mass, mass2Ordered[ind]))
                {
                    matches1.Add(i);
                    matches2.Add(ind);
                }
            }
            if (matches1.Count == 0)
			{
                m1 = new int[0];
                m2 = new int[0];
            }
            else
            {
                m1 = matches1.ToArray();
                // Matches hold positions in the sorted copy. order converts them back to indices
                // in the original masses2.
                m2 = new int[matches2.Count];
                for (int i = 0; i < m2.Length; i++)
                {
                    m2[i] = order[matches2[i]];
                }
            }
        }

        /// <summary>
        /// The tolerance is an absolute 0.001 mass difference, independent of the isPpm setting
        /// used for spectrum matching.
        /// </summary>
        private static bool Match(double m1, double m2)
		{
			return Math.Abs(m1 - m2) < 0.001;
        }

        /// <summary>
        /// Marks list 2 entries to report. An independent entry is marked when its mass is not
        /// exactly equal to the mass of a dependent entry in list 1, using HashSet equality on
        /// doubles with no tolerance. A dependent entry is marked when it points at an entry marked
        /// in the first loop. Returns the marked indices in ascending order.
        /// </summary>
        internal static int[] GetValids2(IList<double> masses1, IList<short> dependent1, int massesLen1,
            IList<double> masses2, IList<short> dependent2, int massesLen2)
        {
            HashSet<double> beta = new HashSet<double>();
            for (int i = 0; i < massesLen1; i++)
            {
                if (dependent1[i] >= 0)
                {
                    beta.Add(masses1[i]);
                }
            }
            HashSet<int> remove = new HashSet<int>();
            for (int i = 0; i < massesLen2; i++)
            {
                if (dependent2[i] < 0)
                {
                    if (!beta.Contains(masses2[i]))
                    {
                        remove.Add(i);
                    }
                }
            }
            // This loop runs after all independent entries are decided, so every parent lookup
            // sees the final first-loop marks.
            for (int i = 0; i < massesLen2; i++)
            {
                if (dependent2[i] >= 0)
                {
                    if (remove.Contains(dependent2[i]))
                    {
                        remove.Add(i);
                    }
                }
            }

            var valids = remove.ToArray();
            Array.Sort(valids);
            return valids;
        }

        /// <summary>
        /// Scores each ETD series type that GetEtdSeriesTypeCount reports for etdIncludeB and
        /// returns the highest. The series types compete rather than adding up.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses,
            int[] specTopx, bool[] used, float[] ks, string sequence1, string sequence2, PeptideModificationInfo fixedMods1,
            PeptideModificationInfo fixedMods2, double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods1, PeptideModificationState varMods2, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2,
            Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow)
        {
            double[] scores = new double[AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB)];
            for (int i = 0; i < scores.Length; i++)
            {
                scores[i] = ScoreSearchEngineEtd(nspec, specMasses,
                    specTopx, used, ks, sequence1, sequence2, fixedMods1,
                    fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, higherCharges, includeWater, includeAmmonia,
                    dependentLosses, mass, nmods, ncleave, consecutiveCleave,
                    useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f,
                    AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i),
                    ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                    ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow);
            }
            return scores.Max();
        }

        /// <summary>
        /// Scores one ETD series type with a single pass. It builds query masses for both peptides
        /// through the static ETD generator, merges them with Join, bins them and scores. Unlike
        /// the collision path it has no neutral-loss passes.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses,
            int[] specTopx, bool[] used, float[] ks, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, 
            PeptideModificationInfo fixedMods2, double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods1, PeptideModificationState varMods2, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f, EtdSeriesType type,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
			double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, 
            Dictionary<ushort, Modification2> specialMods, double topxWindow)
        {
            short[] dependentSeq, annotSeq1, annotSeq12;
            double[] massSeq;
            int c11 = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence1, ntermFragInds1, ctermFragInds1, ntermFragMass1, ctermFragMass1,
                fixedMods1, varMods1, charge, out massSeq, out dependentSeq, false, out annotSeq1, out annotSeq12, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);

            short[] dependentSeq21, annotSeq21, annotSeq22;
            double[] massSeq2;
            int c12 = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence2, ntermFragInds2, ctermFragInds2, ntermFragMass2, ctermFragMass2,
                fixedMods2, varMods2, charge, out massSeq2, out dependentSeq21, false, out annotSeq21, out annotSeq22, false, false, higherCharges,
                includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);

            short[] dependent;
            double[] masses;
            var lenCount = Join(massSeq, dependentSeq, c11, massSeq2, dependentSeq21, c12, out masses, out dependent);
            int[] binInds = MassListValue.CalcBinInds(masses, lenCount, isPpm, f);
            var score = AndromedaScore.ScoreQSearchEngineM(lenCount, masses, dependent, nspec, specMasses, specTopx, used, 
                tolerance, isPpm, topx, ks, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topxWindow);
            return score;
        }
        
        /// <summary>
        /// Mixed fragmentation is scored both ways, collision-style with its optional loss passes
        /// and ETD over all series types. The larger of the two is returned.
        /// </summary>
        private static double ScoreSearchEngineEthcd(int nspec, double[] specMasses,
            int[] specTopx, bool[] used, float[] ks, string sequence1, string sequence2, PeptideModificationInfo fixedMods1, 
            PeptideModificationInfo fixedMods2, double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods1, PeptideModificationState varMods2, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, bool hasNeutralLosses, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            int[] ntermFragInds1, int[] ctermFragInds1, int[] ntermFragInds2, int[] ctermFragInds2,
            double[] ntermFragMass1, double[] ctermFragMass1, double[] ntermFragMass2, double[] ctermFragMass2, 
            Dictionary<ushort, Modification2> specialMods, bool etdIncludeB, double topxWindow)
        {
            double score1 = ScoreSearchEngineCid(nspec, specMasses, specTopx, used, ks, sequence1, sequence2, 
                fixedMods1, fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, fragType, higherCharges, includeWater,
                includeAmmonia, dependentLosses, hasNeutralLosses, mass, nmods, ncleave, consecutiveCleave,
                useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, topxWindow);
            double score2 = ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, ks, sequence1, sequence2,
                fixedMods1, fixedMods2, tolerance, isPpm, charge, topx, varMods1, varMods2, higherCharges, includeWater, includeAmmonia,
                dependentLosses, mass, nmods, ncleave, consecutiveCleave,
                useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2,
                ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2, specialMods, etdIncludeB, topxWindow);
            return Math.Max(score1, score2);
        }
        

        /// <summary>
        /// A single lock guards both static caches. Monitor locks are reentrant, so GetPairs can
        /// take it while GetAllLinkPatterns already holds it on the same thread.
        /// </summary>
        private static readonly object locker = new object();
        
        /// <summary>
        /// Cached layouts depend only on the number of linkable sites per peptide and the two link
        /// counts. Peptides with equal site counts share one entry.
        /// </summary>
        private static readonly Dictionary<Tuple<int, int, int, int>, LinkPatternResult[]> linkPatternCache = new Dictionary<Tuple<int, int, int, int>, LinkPatternResult[]>();
        /// <summary>
        /// Converts the site flags into the ordered list of linkable positions, looks up the layout
        /// for those counts in relative site numbers 0..k-1, and maps it back. Example: flags
        /// F,T,F,T give inds1 = {1,3}, so relative site 0 means position 1.
        /// </summary>
        internal static LinkPatternResult[] GetAllLinkPatterns(IList<bool> seq1, IList<bool> seq2, int unsatCount,
            int satCount)
        {
            int[] inds1 = ArrayUtils.IndicesOf(seq1, true);
            int[] inds2 = ArrayUtils.IndicesOf(seq2, true);
            LinkPatternResult[] res = GetAllLinkPatterns(inds1.Length, inds2.Length, unsatCount, satCount);
            return TransformBack(res, inds1, inds2);
        }

        /// <summary>
        /// The cached array is not returned; a new array receives each pattern's transformed
        /// result.
        /// </summary>
        private static LinkPatternResult[] TransformBack(IList<LinkPatternResult> x, int[] inds1, int[] inds2)
        {
            LinkPatternResult[] newx = new LinkPatternResult[x.Count];
            for (int i = 0; i < newx.Length; i++)
            {
                newx[i] = x[i].TransformBack(inds1, inds2);
            }
            return newx;
        }

        /// <summary>
        /// Computation happens inside the lock, so concurrent callers with an uncached key wait
        /// instead of computing the same layout twice.
        /// </summary>
        private static LinkPatternResult[] GetAllLinkPatterns(int sum1, int sum2, int unsatCount, int satCount)
        {
            lock (locker)
            {
                var key = new Tuple<int, int, int, int>(sum1, sum2, unsatCount, satCount);
                if (!linkPatternCache.ContainsKey(key))
                {
                    var res = GetAllLinkPatternsImpl(sum1, sum2, unsatCount, satCount);
                    linkPatternCache.Add(key, res);
                    return res;
                }
                return linkPatternCache[key];
            }
        }
        
        /// <summary>
        /// Enumerates link layouts on sum1 and sum2 sites. Saturated links are either inter-links
        /// between the peptides (at least one) or intra-links pairing two sites of one peptide.
        /// Unsaturated links each occupy one leftover site. Every counted combination of
        /// inter-links, intra-pairs and single sites becomes one LinkPatternResult.
        /// </summary>
        private static LinkPatternResult[] GetAllLinkPatternsImpl(int sum1, int sum2, int unsatCount, int satCount)
        {
            int max = Math.Min(Math.Min(sum1, sum2), satCount);

            List<LinkPatternResult> patterns = new List<LinkPatternResult>();

            // Inter-link counts run from 1 to the smallest of the two site counts and
            // satLinkCount, so a pattern without an inter-link is never produced.
            for (int interCount = 1; interCount <= max; interCount++)
            {
                var Inters = GetInterLinks(sum1, sum2, interCount);
                int rest1 = sum1 - interCount;
                int rest2 = sum2 - interCount;
                // Rest is the number of saturated links left for intra-pairs after interCount
                // inter-links, and the loop below splits it between the two peptides.
                int Rest = satCount - interCount;
                int maxpairs1 = Math.Min(rest1 / 2, Rest);
                int maxpairs2 = Math.Min(rest2 / 2, Rest);

                // A split is skipped when either peptide lacks room. For example, rest1 = 3 allows
                // at most one pair on peptide 1, since maxpairs1 = 3/2 = 1.
                for (int pairs = 0; pairs <= Rest; pairs++)
                {
                    int resti = Rest - pairs;
                    if (pairs > maxpairs1 || resti > maxpairs2)
                    {
                        continue;
                    }
                    var r1 = GetPairs(pairs, rest1);
                    var r2 = GetPairs(resti, rest2);
                    int xrest1 = rest1 - 2 * pairs;
                    int xrest2 = rest2 - 2 * resti;

                    // Unsaturated links are split the same way, each needing one site left over
                    // after inter-links and intra-pairs. Example: xrest1 = 1, xrest2 = 0,
                    // unsatCount = 1 skips pairsx = 0 because restix = 1 exceeds 0, so the single
                    // link goes on peptide 1.
                    int maxpairs1x = Math.Min(xrest1, unsatCount);
                    int maxpairs2x = Math.Min(xrest2, unsatCount);
                    for (int pairsx = 0; pairsx <= unsatCount; pairsx++)
                    {
                        int restix = unsatCount - pairsx;
                        if (pairsx > maxpairs1x || restix > maxpairs2x)
                        {
                            continue;
                        }
                        bool b;
                        var c1 = NumUtils.GetCombinations(xrest1, pairsx, 10000, out b);
                        var c2 = NumUtils.GetCombinations(xrest2, restix, 10000, out b);
                        // For each inter-link set, intra-pair templates and single-site choices
                        // are expressed on the sites that set leaves free, and every combination
                        // of them is emitted.
                        foreach (Tuple<int, int>[] inter in Inters)
                        {
                            int[] remInds1;
                            int[] remInds2;
                            GetRemainingInds(inter, sum1, sum2, out remInds1, out remInds2);
                            var r1x = Transform(r1, remInds1);
                            var remind1x = GetRemainingIndsXx(remInds1, r1x);

                            var r2x = Transform(r2, remInds2);
                            var remind2x = GetRemainingIndsXx(remInds2, r2x);

                            for (int i1 = 0; i1 < r1x.Length; i1++)
                            {
                                var r1s = r1x[i1];
                                var remind1xs = remind1x[i1];

                                foreach (int[] cc1 in c1)
                                {
                                    var ccs1 = ArrayUtils.SubArray(remind1xs, cc1);
                                    for (int i2 = 0; i2 < r2x.Length; i2++)
                                    {
                                        var r2s = r2x[i2];
                                        var remind2xs = remind2x[i2];

                                        foreach (int[] cc2 in c2)
                                        {
                                            var ccs2 = ArrayUtils.SubArray(remind2xs, cc2);
                                            patterns.Add(new LinkPatternResult(inter, r1s, r2s, ccs1, ccs2));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return patterns.ToArray();
        }

        /// <summary>
        /// For each intra-pair layout, lists the sites that remain after removing the pair members,
        /// in order. These are the sites available for single-site links.
        /// </summary>
        private static int[][] GetRemainingIndsXx(int[] remInds1, IList<Tuple<int, int>[]> p1T)
        {
            int[][] remInds1x = new int[p1T.Count][];
            for (int i = 0; i < p1T.Count; i++)
            {
                remInds1x[i] = GetRemainingIndsX(remInds1, p1T[i]);
            }
            return remInds1x;
        }

        /// <summary>
        /// Removes both members of every pair from the available sites and returns the rest sorted,
        /// so combination indices map onto them consistently.
        /// </summary>
        private static int[] GetRemainingIndsX(IEnumerable<int> remInds1, IEnumerable<Tuple<int, int>> intraLinks1)
        {
            HashSet<int> hs = new HashSet<int>();
            foreach (int i in remInds1)
            {
                hs.Add(i);
            }
            foreach (var tup in intraLinks1)
            {
                hs.Remove(tup.Item1);
                hs.Remove(tup.Item2);
            }
            var res = hs.ToArray();
            Array.Sort(res);
            return res;
        }

        /// <summary>
        /// Applies the single-layout Transform to every layout in the list.
        /// </summary>
        private static Tuple<int, int>[][] Transform(IList<Tuple<int, int>[]> pairs, int[] co)
        {
            Tuple<int, int>[][] transformed = new Tuple<int, int>[pairs.Count][];
            for (int i = 0; i < transformed.Length; i++)
            {
                transformed[i] = Transform(pairs[i], co);
            }
            return transformed;
        }

        /// <summary>
        /// Lists every way to place npairs intra-pairs on n sites. It chooses 2 × npairs sites and
        /// applies each perfect-matching template for that many slots. Example: npairs = 1, n = 3
        /// gives (0,1), (0,2) and (1,2). Zero pairs yields one empty layout, so loops over it still
        /// run once.
        /// </summary>
        private static Tuple<int, int>[][] GetPairs(int npairs, int n)
        {
            if (npairs == 0)
            {
                return new[] {new Tuple<int, int>[0]};
            }
            var pairin = GetPairs(npairs);
            bool b;
            var indices = NumUtils.GetCombinations(n, 2*npairs, 10000, out b);

            List<Tuple<int, int>[]> x = new List<Tuple<int, int>[]>();
            foreach (int[] index in indices)
            {
                foreach (Tuple<int, int>[] p in pairin)
                {
                    x.Add(Transform(p, index));
                }
            }
            return x.ToArray();
        }

        /// <summary>
        /// Renames pair members through the lookup co. Example: pairs (0,1),(2,3) with co =
        /// {1,4,5,7} become (1,4),(5,7).
        /// </summary>
        private static Tuple<int, int>[] Transform(IList<Tuple<int, int>> pairs, IList<int> co)
        {
            Tuple<int, int>[] p = new Tuple<int, int>[pairs.Count];
            for (int i = 0; i < p.Length; i++)
            {
                p[i] = new Tuple<int, int>(co[pairs[i].Item1], co[pairs[i].Item2]);
            }
            return p;
        }

        /// <summary>
        /// Returns, sorted, the sites of each peptide not used by an inter-link. Item1 refers to
        /// peptide 1 and Item2 to peptide 2.
        /// </summary>
        private static void GetRemainingInds(IEnumerable<Tuple<int, int>> interLinks, int sum1, int sum2,
            out int[] remInds1, out int[] remInds2)
        {
            var rest1 = new HashSet<int>();
            for (int i = 0; i < sum1; i++)
            {
                rest1.Add(i);
            }
            var rest2 = new HashSet<int>();
            for (int i = 0; i < sum2; i++)
            {
                rest2.Add(i);
            }
            foreach (var ints in interLinks)
            {
                rest1.Remove(ints.Item1);
                rest2.Remove(ints.Item2);
            }
            remInds1 = rest1.ToArray();
            remInds2 = rest2.ToArray();
            Array.Sort(remInds1);
            Array.Sort(remInds2);
        }

        /// <summary>
        /// Lists every set of interCount inter-links. It chooses interCount sites on each peptide
        /// and pairs them under every permutation, giving C(sum1,k) × C(sum2,k) × k! sets. Example:
        /// sum1 = sum2 = 2, k = 2 gives (0,0),(1,1) and (0,1),(1,0).
        /// </summary>
        private static Tuple<int, int>[][] GetInterLinks(int sum1, int sum2, int interCount)
        {
            bool b1;
            var c1 = NumUtils.GetCombinations(sum1, interCount, 10000, out b1);
            var c2 = NumUtils.GetCombinations(sum2, interCount, 10000, out b1);
            var perms = Permutations<int>.AllFor(ArrayUtils.ConsecutiveInts(interCount));
            List<Tuple<int, int>[]> x = new List<Tuple<int, int>[]>();
            foreach (var ints1 in c1)
            {
                foreach (var ints2 in c2)
                {
                    foreach (var perm in perms)
                    {
                        var px = GetInterLinks(ints1, ints2, perm);
                        x.Add(px);
                    }
                }
            }
            return x.ToArray();
        }

        /// <summary>
        /// The i-th chosen site of peptide 1 is linked to the perm[i]-th chosen site of peptide 2.
        /// </summary>
        private static Tuple<int, int>[] GetInterLinks(int[] c1, int[] c2, int[] perm)
        {
            Tuple<int, int>[] a = new Tuple<int, int>[c1.Length];
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = new Tuple<int, int>(c1[i], c2[perm[i]]);
            }
            return a;
        }


        /// <summary>
        /// Caches perfect-matching templates by pair count under the shared lock. Each template
        /// pairs slot indices 0..2 × npairs − 1.
        /// </summary>
        private static readonly Dictionary<int, Tuple<int, int>[][]> pairList = new Dictionary<int, Tuple<int, int>[][]>();

        private static Tuple<int, int>[][] GetPairs(int npairs)
        {
            lock (locker)
            {
                if (!pairList.ContainsKey(npairs))
                {
                    var res = GetPairsImpl(npairs);
                    pairList.Add(npairs, res);
                    return res;
                }
                return pairList[npairs];
            }
        }

        /// <summary>
        /// Builds every perfect matching of 2 × npairs slots by labelling pairs 1..npairs in turn
        /// on an all-zero array. Example npairs = 2: (0,1)(2,3), (0,2)(1,3) and (0,3)(1,2), that is
        /// (2n−1)!! templates.
        /// </summary>
        private static Tuple<int, int>[][] GetPairsImpl(int npairs)
        {
            int len = 2*npairs;
            var p = new List<ushort[]> {new ushort[len]};
            for (ushort i = 1; i <= npairs; i++)
            {
                p = AddPatterns(p, i);
            }
            Tuple<int, int>[][] x = new Tuple<int, int>[p.Count][];
            for (int i = 0; i < x.Length; i++)
            {
                x[i] = ConvertPattern(p[i], npairs);
            }
            return x;
        }

        /// <summary>
        /// Turns a labelled array into pairs: the two slots holding label i become element i−1.
        /// </summary>
        private static Tuple<int, int>[] ConvertPattern(IList<ushort> pattern, int npairs)
        {
            Tuple<int, int>[] p = new Tuple<int, int>[npairs];
            for (ushort i = 1; i <= npairs; i++)
            {
                int[] ind = ArrayUtils.IndicesOf(pattern, i);
                p[i - 1] = new Tuple<int, int>(ind[0], ind[1]);
            }
            return p;
        }

        private static List<ushort[]> AddPatterns(IEnumerable<ushort[]> patterns, ushort i)
        {
            List<ushort[]> x = new List<ushort[]>();
            foreach (var pattern in patterns)
            {
                x.AddRange(CreateNewPatterns(pattern, i));
            }
            return x;
        }

        /// <summary>
        /// Always pairs the first free slot with each later free slot. Fixing the first member this
        /// way keeps the same matching from being produced in a different order, so no duplicates
        /// arise.
        /// </summary>
        private static IEnumerable<ushort[]> CreateNewPatterns(ushort[] pattern, ushort i)
        {
            int ind = -1;
            for (int k = 0; k < pattern.Length; k++)
            {
                if (pattern[k] == 0)
                {
                    ind = k;
                    break;
                }
            }
            var res = new List<ushort[]>();
            for (int j = ind + 1; j < pattern.Length; j++)
            {
                if (pattern[j] == 0)
                {
                    ushort[] p= (ushort[])pattern.Clone();
                    p[ind] = i;
                    p[j] = i;
                    res.Add(p);
                }
            }
            return res;
        }

        /// <summary>
        /// Generates permutations of an array by recursion on the first element.
        /// </summary>
        public class Permutations<T>
        {
            /// <summary>
            /// Each element in turn is put first, followed by every permutation of the others. A
            /// null or empty array yields one empty permutation. Example: [0,1,2] gives 0,1,2;
            /// 0,2,1; 1,0,2; 1,2,0; 2,0,1; 2,1,0. Each yielded array is newly built.
            /// </summary>
            public static IEnumerable<T[]> AllFor(T[] array)
            {
                if (array == null || array.Length == 0)
                {
                    yield return new T[0];
                }
                else
                {
                    for (var pick = 0; pick < array.Length; pick++)
                    {
                        var item = array[pick];

                        var i = -1;
                        // The shared counter i skips position pick. FindAll runs eagerly, so rest
                        // is fixed before i is reset below.
                        var rest = Array.FindAll(array, p => ++i != pick);

                        foreach (var restPermuted in AllFor(rest))
                        {
                            // i must be reset because the lambda reuses the same captured counter.
                            // ConvertAll then writes item at position 0 and restPermuted shifted
                            // by one.
                            i = -1;
                            yield return Array.ConvertAll(array, p => ++i == 0 ? item : restPermuted[i - 1]);
                        }
                    }
                }
            }
        }
    }
}
