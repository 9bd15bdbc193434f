/*
 * Scores candidate peptides against one fragment spectrum and ranks them. GetBestN rebuilds each
 * candidate's modifications, rejects candidates whose residue counts or modification totals do not
 * fit, and hands the rest to CalcScores, which calls CalcAndromedaScore for single peptides or the
 * linked scorer for pairs, optionally on several threads. CalcAndromedaScore enumerates
 * variable-modification placements and dispatches by fragmentation type to CID, ETD, combined or
 * all-ion paths. Those paths build theoretical fragment masses, reusing them through a mass-list
 * cache keyed by peptide and placement, count matches per top-x peak level and keep the best
 * ScoreFunc value. GetBestN then sorts by score, cuts to n, attaches protein names and mutation
 * flags, and re-sorts after penalising mutated hits. Helpers that expand label modifications into
 * every combination of candidate positions sit alongside.
 */
using MsLib;
using MsLib.Annot;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Mol;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.ModPep;
using MsLib.Search;
using BaseLibS.Util;
using MsLib.Data;
using BaseLibS.Data;
using MsLib.Fragment;

namespace MsLib.Search {
    public static partial class AndromedaScore {
        /// <summary>
        /// Absolute mass tolerance used by SameMass: two candidate masses closer than 1e-10 count
        /// as identical, which in GetBestN decides whether a candidate shares its mass with a
        /// neighbouring entry of the candidate list.
        /// </summary>
        internal const double massMatchTol = 1e-10;

        /// <summary>
        /// Penalty subtracted in GetBestN from every hit flagged as proteogenomic, meaning every
        /// IsMutated entry of its peptide is non-zero. A mutated hit at 50.05 drops to 49.95 and so
        /// ranks below an unmutated hit at 50.0 after the re-sort.
        /// </summary>
        internal static float GetDeltaScoreMut() {
            return 0.1f;
        }

        /// <summary>
        /// Number of ETD series types that the ETD scorer loops over: the six-entry list when b
        /// ions are included, the four-entry list otherwise.
        /// </summary>
        internal static int GetEtdSeriesTypeCount(bool includeB) {
            return includeB ? etdSeriesTypesIncludeB.Length : etdSeriesTypes.Length;
        }

        /// <summary>
        /// Returns the ind-th series type from the same list whose length GetEtdSeriesTypeCount
        /// reports, so ind must stay below that count or the array access throws.
        /// </summary>
        internal static EtdSeriesType GetEtdSeriesTypeAt(bool includeB, int ind) {
            return includeB ? etdSeriesTypesIncludeB[ind] : etdSeriesTypes[ind];
        }

        /// <summary>
        /// Scores one peptide by trying every variable-modification placement that
        /// ApplyVariableModificationsFixedNumbers produces and keeping the highest. Ties keep the
        /// earlier placement because the comparison is strict. If no placement comes back, the
        /// result stays double.MinValue and outMods is null, so callers must expect both.
        /// </summary>
        public static double CalcAndromedaScore(double tolerance, bool isPpm, int topx, double topXWindow, string sequence, long peptideIndex, Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds,
            string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, int charge, out PeptideModificationState outMods, FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts,
            bool includeWater, bool includeAmmonia, bool dependentLosses, int ncombinations, ICache<MassListKey, MassListValue> massListCache, double mass, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB) {
            // Modifications whose index lies past the standard modification table are gathered by
            // index so the fragment-mass generators can resolve them; fixed and variable lists are
            // concatenated first, so both contribute.
            Dictionary<ushort, Modification2> specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));
            // Fixed modifications are turned into one shared info object before the loop, because
            // they are the same for every placement tried below.
            PeptideModificationInfo fixedMods2 = new PeptideModificationInfo(fixedMods, sequence, false, false);
            bool others_hasMods;
            // others_hasMods receives the second-loss flag; it later decides whether a third mass
            // list with both losses is generated and scored.
            bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out others_hasMods);
            bool incomplete2;
            // The placement list is capped at ncombinations states; when the full enumeration is
            // larger, an evenly spaced subset is kept.
            PeptideModificationState[] mods2 = AndromedaScore.ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out incomplete2, ncombinations);
            double score = double.MinValue;
            PeptideModificationState mods_best = null;
            // All-ion fragmentation takes the weighted, annotation-aware counting path; every
            // other mode takes the binned path that needs only masses.
            if (allIonFrag) {
                // These per-topx counters are allocated once and zeroed inside
                // CountMatchesFSearchEngineM for each placement, so they serve as scratch space
                // rather than running totals.
                int[] specCounter = new int[topx];
                int[] specCounterAll = new int[topx];
                int nspec = specMasses.Length;
                // Each placement's CountNonlabel is passed as the modification count, so label
                // modifications do not lower the correction term of the score.
                foreach (var m in mods2) {
                    var s2 = ScoreSearchEngineAif(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedMods2, tolerance, isPpm, charge, topx, specCounter, 
                         specCounterAll, m, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, others_hasMods, massListCache, mass, m.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction, 
                         fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, topXWindow);
                    if (s2 > score) {
                        score = s2;
                        mods_best = m;
                    }
                }
            }
            else {
                // used marks spectrum peaks already counted and specCounterAll receives the
                // per-topx hit counts; CountMatchesQSearchEngineM resets both for every placement,
                // so a single allocation serves the whole loop.
                int nspec = specMasses.Length;
                int nbins = bins.Length;
                bool[] used = new bool[nspec];
                float[] specCounterAll = new float[topx];
                foreach (var m in mods2) {
                    double s2;
                    s2 = ScoreSearchEngine(nspec, specMasses, specTopx, used, specCounterAll, sequence, peptideIndex, fixedMods2, tolerance, isPpm, charge, topx, m, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses,
                        hasNeutralLosses, others_hasMods, massListCache, mass, m.CountNonlabel, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins,
                        f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB, topXWindow);

                    if (s2 > score) {
                        score = s2;
                        mods_best = m;
                    }
                }
            }
            outMods = mods_best;
            return score;
        }

        /// <summary>
        /// Returns the modifications whose Index is at or beyond Tables.ModificationList.Length,
        /// keyed by that index. Dictionary.Add throws if two of them share an index, so the input
        /// must not list the same special modification twice.
        /// </summary>
        public static Dictionary<ushort, Modification2> GetSpecialMods(Modification2[] m) {
            Dictionary<ushort, Modification2> specialMods = new Dictionary<ushort, Modification2>();
            foreach (Modification2 mod in m) {
                if (mod.Index >= Tables.ModificationList.Length) {
                    specialMods.Add(mod.Index, mod);
                }
            }
            return specialMods;
        }

        /// <summary>
        /// Builds every placement of the variable modifications with exactly counts[j] copies of
        /// modifications[j], adding one modification type at a time to a list that starts with a
        /// single unmodified state the length of the sequence.
        /// </summary>
        public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(string sequence, Modification2[] modifications, int[] counts, out bool incomplete, int limit) {
            incomplete = false;
            PeptideModificationState[] result = new PeptideModificationState[] { new PeptideModificationState(sequence.Length) };
            for (int j = 0; j < modifications.Length; j++) {
                bool localIncomplete;
                // Intermediate steps use a looser cap of one and a half times limit, never below
                // 5000: limit 100 gives 5000, limit 10000 gives 15000. Any step that hits its cap
                // marks the result incomplete.
                result = AndromedaScorePositioning.ApplyVariableModificationFixedNumber(sequence, result, modifications[j], counts[j], out localIncomplete, Math.Max((int)(1.5 * limit), 5000));
                if (localIncomplete) {
                    incomplete = true;
                }
            }
            // The final list is thinned to exactly limit states by evenly spaced picks, so the
            // kept placements span the whole enumeration rather than only its beginning; the
            // result is then flagged incomplete.
            if (result.Length > limit) {
                result = result.SubArray(SubSample(result.Length, limit)); incomplete = true;
            }
            return result;
        }

        /// <summary>
        /// Index i becomes round((n-1)/(k-1)*i), so for k above one the picks run from 0 to n-1.
        /// Example: n=10 and k=4 give a step of 3 and the indices 0, 3, 6, 9.
        /// </summary>
        internal static int[] SubSample(int n, int k) { // sample k values equally spaced from 0..n-1
            int[] subsample = new int[k];
            for (int i = 0; i < k; i++) {
                subsample[i] = (int)Math.Round(((double)n - 1) / ((double)k - 1) * i);
            }
            return subsample;
        }

        /// <summary>
        /// Additive correction built from precursor mass, modification count and cleavage count,
        /// less a constant 100. Example: mass 1000, one modification and zero cleavages give 9.6 +
        /// 28 + 53.2 - 100 = -9.2.
        /// </summary>
        public static double Correction(double mass, int nmods, int ncleave, bool consecutiveCleave) {
            return MassCorrection(mass) + ModCorrection(nmods) + CleaveCorrection(ncleave, consecutiveCleave) - 1 * 100;
        }

        /// <summary>
        /// Linear in mass and zero at 600: a mass of 1600 adds 24, a mass of 350 subtracts 6.
        /// </summary>
        private static double MassCorrection(double mass) {
            return 0.024 * (mass - 600);
        }

        /// <summary>
        /// Bonus shrinks as the cleavage count grows; with exactly one, a consecutive cleavage
        /// earns 42.1 instead of 31.1. Three or more earn nothing, and so do negative counts.
        /// </summary>
        private static double CleaveCorrection(int ncleave, bool consecutiveCleave) {
            switch (ncleave) {
                case 0:
                    return 53.2;
                case 1:
                    return consecutiveCleave ? 42.1 : 31.1;
                case 2:
                    return 17;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Bonus drops with each added modification, from 42 for none to 2 for six; seven or more
        /// earn zero.
        /// </summary>
        private static double ModCorrection(int nmods) {
            switch (nmods) {
                case 0:
                    return 42;
                case 1:
                    return 28;
                case 2:
                    return 22;
                case 3:
                    return 16;
                case 4:
                    return 9;
                case 5:
                    return 5;
                case 6:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Counts matches with full annotation output through CountMatchesF and turns the resulting
        /// per-topx counts into the best score through ScoreFunc. The out arrays list, per matched
        /// theoretical fragment, its annotation, intensity, mass error, matched peak mass and
        /// correlation.
        /// </summary>
        internal static double ScoreF(double[] masses, PeakAnnotation[] annot, short[] dependent, int[] silInd, double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds,
            string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, int topx, string sequence, out PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, out float[] corrOut, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow) {
            int[] n;
            int[] k = CountMatchesF(masses, annot, dependent, silInd, specMasses, specIntensities, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, out n, sequence, out annotOut, out intensitiesOut, out massDiffsOut, out matchedMassesOut, out corrOut, topx);
            return ScoreFunc(n, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
        }

        /// <summary>
        /// Checks a SILAC peak's residue composition. aacounts holds semicolon-separated entries,
        /// each a residue letter followed by a count, and each listed residue must occur exactly
        /// that often inside the fragment range that GetStartEnd derives from the annotation; for
        /// instance "K2;R0" demands two K and no R. A malformed count makes int.Parse throw, and an
        /// empty entry makes s[0] throw.
        /// </summary>
        private static bool Fits(string aacounts, PeakAnnotation annotation, string sequence) {
            int start;
            int end;
            AndromedaScorePositioning.GetStartEnd(out start, out end, annotation, sequence);
            string[] split = aacounts.Split(new char[] { ';' });
            foreach (var s in split) {
                char aa = s[0];
                int n = int.Parse(s.Substring(1));
                int count = Count(aa, sequence, start, end);
                if (count != n) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts occurrences of aa in the half-open range from start up to but not including end.
        /// </summary>
        private static int Count(char aa, string sequence, int start, int end) {
            int count = 0;
            for (int i = start; i < end; i++) {
                if (sequence[i] == aa) {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// One lock shared by the CID and ETD binned mass-list lookups, so a ContainsKey check and
        /// the following Add happen as one step when several threads score at once.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Dispatches on the runtime fragmentation type: pure ETD first, then the combined EThcD
        /// and ETciD types, and any other type falls through to CID scoring. etdIncludeB reaches
        /// only the paths that score ETD series.
        /// </summary>
        private static double ScoreSearchEngine(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB, double topXWindow) {
            if (fragType is FragmentationTypeEtd) {
                return ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB, topXWindow);
            } else if (fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid) {
                return ScoreSearchEngineEthcd(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, hasSecondNeutralLoss, massListCache,
                    mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB, topXWindow);
            } else return ScoreSearchEngineCid(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses,
                   hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow);
        }

        /// <summary>
        /// Scores up to three theoretical spectra, with no loss, with the first neutral loss, and
        /// with both losses, and returns the best. Later variants are built only when the placement
        /// is known to carry such losses, which spares mass-list generation in the common case.
        /// connected selects the AndromedaScoreConnected implementation, which takes the three
        /// extra connected scores.
        /// </summary>
        private static double ScoreSearchEngineCid(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, double topXWindow) {
            double s1 = connected ? AndromedaScoreConnected.ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, 
                correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, false, false, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow) : ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, 
                nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, false, false, cacheBinInds, topXWindow);
            if (!hasNeutralLosses) {
                return s1;
            }
            double s2 = connected ? AndromedaScoreConnected.ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, 
                consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, false, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow) : ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, 
                includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, false, cacheBinInds, topXWindow);
            if (!hasSecondNeutralLoss) {
                return Math.Max(s1, s2);
            }
            double s3 = connected ? AndromedaScoreConnected.ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, 
                useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, true, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow) : ScoreSearchEngineCidImpl(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, 
                dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, true, cacheBinInds, topXWindow);
            return Math.Max(s1, Math.Max(s2, s3));
        }

        /// <summary>
        /// Gets the theoretical masses for one loss variant, from the cache or by generating them,
        /// computes each mass's bin index, and hands both to ScoreQSearchEngineM. silInd and iEnd
        /// are required out arguments of the generator and play no further part here.
        /// </summary>
        private static double ScoreSearchEngineCidImpl(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool neutralLoss, bool secondLoss, bool cacheBinInds, double topXWindow) {
            short[] dependent;
            short[] silInd;
            short[] iEnd;
            double[] massesArray1;
            int[] binInds;
            int massArray1Len;
            if (massListCache != null) {
                // The key separates mass lists by peptide index, placement, charge option, both
                // loss flags and fixed-mass residues, so each loss variant of a placement has its
                // own cache entry.
                MassListKeyCid key = new MassListKeyCid(peptideIndex, varMods, higherCharges, neutralLoss, secondLoss, fixedMassesAas);
                lock (locker) {
                    if (massListCache.ContainsKey(key)) {
                        MassListValue val = massListCache[key];
                        dependent = val.Dependent;
                        massesArray1 = val.Masses;
                        massArray1Len = val.MassesLen;
                        // Bin indices depend on isPpm and f, so when they are not stored in the
                        // cache they are recomputed from the cached masses on every hit.
                        binInds = cacheBinInds ? val.BinInds : MassListValue.CalcBinInds(massesArray1, massArray1Len, isPpm, f);
                    }
                    else {
                        massArray1Len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out massesArray1, out dependent, false, out silInd, out iEnd, neutralLoss, secondLoss, higherCharges, includeWater,
                            includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                        // Annotations are stored as null because binned scoring needs only masses
                        // and the dependency table.
                        MassListValue mlv = new MassListValue(massesArray1, massArray1Len, null, dependent);
                        // Bin indices are computed before the value is cached so they can be
                        // stored with it when cacheBinInds is set.
                        binInds = MassListValue.CalcBinInds(massesArray1, massArray1Len, isPpm, f);
                        if (cacheBinInds) {
                            mlv.BinInds = binInds;
                        }
                        massListCache.Add(key, mlv);
                    }
                }
            }
            else {
                // Without a cache the list is generated and binned anew on every call.
                massArray1Len = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge, out massesArray1, out dependent, false, out silInd, out iEnd, neutralLoss,
                        secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                binInds = MassListValue.CalcBinInds(massesArray1, massArray1Len, isPpm, f);
            }
            return ScoreQSearchEngineM(massArray1Len, massesArray1, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topXWindow);
        }

        /// <summary>
        /// Scores each ETD series type in turn and returns the highest; with connected set, the
        /// AndromedaScoreConnected variant scores each type instead.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB, double topXWindow) {
            double[] score = new double[GetEtdSeriesTypeCount(etdIncludeB)];
            for (int i = 0; i < score.Length; i++) {
                EtdSeriesType type = GetEtdSeriesTypeAt(etdIncludeB, i);
                score[i] = connected ? AndromedaScoreConnected.ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection,
                    correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, type, specialMods, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow) : ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, type, specialMods, cacheBinInds, topXWindow);
            }
            return score.Max();
        }

        /// <summary>
        /// Combined fragmentation: scores the spectrum once as CID, including its loss variants,
        /// and once as ETD over all series types, and keeps the larger. Both calls share the
        /// scratch arrays used and k, which each count rewrites before use.
        /// </summary>
        private static double ScoreSearchEngineEthcd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB, double topXWindow) {
            double scoreCid = ScoreSearchEngineCid(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, fragType, higherCharges, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, topXWindow);
            double scoreEtd = ScoreSearchEngineEtd(nspec, specMasses, specTopx, used, k, sequence, peptideIndex, fixedMods, tolerance, isPpm, charge, topx, varMods, higherCharges, includeWater, includeAmmonia, dependentLosses, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB, topXWindow);
            return Math.Max(scoreCid, scoreEtd);
        }

        /// <summary>
        /// Same cache-then-score pattern as the CID version, for one ETD series type.
        /// </summary>
        private static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, double tolerance, bool isPpm, int charge, int topx, PeptideModificationState varMods, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, double topXWindow) {
            short[] dependent;
            short[] silInd;
            short[] iEnd;
            double[] massesArray1;
            int[] binInds;
            int massesArray1Len;
            if (massListCache != null) {
                // Here the series type takes the place of the loss flags in the key, so each type
                // has its own cache entry and ETD lists never carry neutral losses.
                MassListKeyEtd key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, type);
                lock (locker) {
                    if (massListCache.ContainsKey(key)) {
                        MassListValue val = massListCache[key];
                        dependent = val.Dependent;
                        massesArray1 = val.Masses;
                        massesArray1Len = val.MassesLen;
                        binInds = cacheBinInds ? val.BinInds : MassListValue.CalcBinInds(massesArray1, massesArray1Len, isPpm, f);
                    }
                    else {
                        // Generated by the static ETD generator whatever fragType the caller
                        // holds, with both loss flags false, for the requested series type.
                        massesArray1Len = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, null, null, null, null, fixedMods, varMods, charge, out massesArray1, out dependent, false, out silInd, out iEnd, false, false, higherCharges, includeWater, 
                            includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);

                        MassListValue mlv = new MassListValue(massesArray1, massesArray1Len, null, dependent);
                        // Bin indices are computed for every generated list and stored with the
                        // value only when cacheBinInds is set.
                        binInds = MassListValue.CalcBinInds(massesArray1, massesArray1Len, isPpm, f);
                        if (cacheBinInds) {
                            mlv.BinInds = binInds;
                        }
                        massListCache.Add(key, mlv);
                    }
                }
            }
            else {
                massesArray1Len = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, null, null, null, null, fixedMods, varMods, charge, out massesArray1, out dependent, false, out silInd, out iEnd, false, false, higherCharges, includeWater, 
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);

                binInds = MassListValue.CalcBinInds(massesArray1, massesArray1Len, isPpm, f);
            }
            return ScoreQSearchEngineM(massesArray1Len, massesArray1, dependent, nspec, specMasses, specTopx, used, tolerance, isPpm, topx, k, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, bins, nbins, binInds, topXWindow);
        }

        /// <summary>
        /// All-ion scoring dispatch: ETD goes to the ETD variant and every other type to the CID
        /// variant. k and n are caller-owned per-topx buffers that each count resets.
        /// </summary>
        internal static double ScoreSearchEngineAif(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, double topXWindow) {
            if (fragType is FragmentationTypeEtd) {
                return ScoreSearchEngineAifEtd(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications, tolerance, isPpm, charge, topx, k, n, varMods, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses,
                    hasNeutralLosses, hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, topXWindow);
            } else return ScoreSearchEngineAifCid(nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, sequence, peptideIndex, fixedModifications, tolerance, isPpm, charge, topx, k, n, varMods, fragType, higherCharges, lmodShifts, includeWater, includeAmmonia, dependentLosses, hasNeutralLosses,
                hasSecondNeutralLoss, massListCache, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, topXWindow);
        }

        /// <summary>
        /// Same three-stage loss scheme as ScoreSearchEngineCid, but with annotated masses,
        /// optional labelled peaks and weighted counting. Each stage loads or generates a list,
        /// adds label peaks, and scores it; the first loss and second loss stages run only when
        /// hasNeutralLosses is set.
        /// </summary>
        private static double ScoreSearchEngineAifCid(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, double topXWindow) {
            short[] silInd1_noloss = null;
            short[] iEnd1_noloss = null;
            short[] dependentArray1;
            PeakAnnotation[] annotsArray1;
            double[] massesArray1;
            if (massListCache != null) {
                // Cached values here carry peak annotations as well, because the weighted counter
                // reads each fragment's charge and its residue range for SILAC checks.
                MassListKeyCid key = new MassListKeyCid(peptideIndex, varMods, higherCharges, false, false, fixedMassesAas);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    // silInd1_noloss and iEnd1_noloss are filled only on a cache miss; on a hit
                    // they remain null.
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, false, false, higherCharges, includeWater,
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, false, false, higherCharges, includeWater, 
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            // When label shifts are given, AddLabeledPeaks may replace all three arrays, which are
            // passed by ref, and outputs per-mass label indices. Those become silIndArray in
            // counting and so enable the SILAC matching rules; without shifts labelIndices stays
            // null and those rules are skipped.
            int[] labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            // Score of the no-loss list; returned at once when the placement carries no neutral
            // losses.
            double s = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, silInd1_noloss, iEnd1_noloss, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);
            if (!hasNeutralLosses) {
                return s;
            }
            // Second stage: the list with the first neutral loss, cached under its own loss flags.
            if (massListCache != null) {
                MassListKeyCid key = new MassListKeyCid(peptideIndex, varMods, higherCharges, true, false, fixedMassesAas);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, false, higherCharges, includeWater, 
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, false, higherCharges, includeWater, 
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            // Label indices are reset so the previous stage's indices are never paired with the
            // new mass list.
            labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            double s1 = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, null, null, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);

            // Third stage: the list with both losses applied.
            if (massListCache != null) {
                MassListKeyCid key = new MassListKeyCid(peptideIndex, varMods, higherCharges, true, true, fixedMassesAas);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, true, higherCharges, includeWater, 
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, true, higherCharges, includeWater, 
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            double s3 = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, null, null, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);
            // Returns the largest of the three scores; on ties the no-loss score wins, then the
            // single-loss score.
            if (s >= s1 && s >= s3) {
                return s;
            } else if (s1 >= s3 && s1 >= s) { // nl > base
                return s1;
            } else return s3;
        }

        /// <summary>
        /// ETD counterpart of the all-ion CID path, with the same three stages, label-peak
        /// handling, tie rules and weighted counting, drawing masses from fragType.GetQueryMasses.
        /// </summary>
        private static double ScoreSearchEngineAifEtd(int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, string sequence, long peptideIndex, PeptideModificationInfo fixedModifications, double tolerance, bool isPpm, int charge, int topx, int[] k, int[] n, PeptideModificationState varMods, FragmentationType fragType, bool higherCharges, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia, bool dependentLosses, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, double topXWindow) {
            short[] silInd1_noloss = null;
            short[] iEnd1_noloss = null;
            short[] dependentArray1;
            PeakAnnotation[] annotsArray1;
            double[] massesArray1;
            if (massListCache != null) {
                MassListKeyEtd key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, EtdSeriesType.RestrictedPlusY);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    // The loss flags passed here are false and false; the later stages pass true
                    // and false, then true and true.
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, false, false, higherCharges, includeWater,
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, false, false, higherCharges, includeWater, 
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            int[] labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            // Base score; when the placement has no neutral losses the other two stages are
            // skipped.
            double s = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, null, null, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);
            if (!hasNeutralLosses) {
                return s;
            }

            if (massListCache != null) {
                MassListKeyEtd key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, EtdSeriesType.RestrictedPlusY);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, false, higherCharges, includeWater,
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, false, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            double s1 = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, null, null, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);

            if (massListCache != null) {
                MassListKeyEtd key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, EtdSeriesType.RestrictedPlusY);
                if (massListCache.ContainsKey(key)) {
                    MassListValue val = massListCache[key];
                    annotsArray1 = val.PeakAnnotations;
                    dependentArray1 = val.Dependent;
                    massesArray1 = val.Masses;
                }
                else {
                    massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, true, higherCharges, includeWater,
                        includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);

                    massListCache.Add(key, new MassListValue(massesArray1, massesArray1.Length, annotsArray1, dependentArray1));
                }
            }
            else {
                massesArray1 = fragType.GetQueryMasses(sequence, null, null, null, null, fixedModifications, varMods, charge, out annotsArray1, out dependentArray1, false, out silInd1_noloss, out iEnd1_noloss, true, true, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
            }

            labelIndices = null;
            if (lmodShifts != null) {
                AndromedaScorePositioning.AddLabeledPeaks(ref massesArray1, ref annotsArray1, ref dependentArray1, lmodShifts, out labelIndices, sequence);
            }
            double s2 = ScoreFSearchEngineM(massesArray1, annotsArray1, dependentArray1, null, null, labelIndices, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, topx, k, n, sequence, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topXWindow);
            // Largest of the three wins, with ties resolved toward the no-loss score, then the
            // single-loss score.
            if (s >= s1 && s >= s2) {
                return s;
            } else if (s1 >= s2 && s1 >= s) { // nl > base
                return s1;
            } else return s2;
        }

        /// <summary>
        /// Empties the peptide cache and refills it with up to cache.MaxEntries peptides, whose
        /// indices ModifiedPeptideSet picks from the mass windows and the given mass; indices and
        /// peptides pair up by position.
        /// </summary>
        internal static void FillPeptideCache(ICache<long, DatabasePeptidePair> cache, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, double[] minMasses, IList<double> maxMasses, double mass) {
            cache.Clear();
            long[] indexArray1 = modifiedPeptideSet.GetPeptideIndices(cache.MaxEntries, minMasses, maxMasses, mass);
            var myPeptides = peptideSet.GetPeptides(indexArray1);
            for (int i = 0; i < myPeptides.Length; i++) {
                cache.Add(indexArray1[i], myPeptides[i]);
            }
        }

        /// <summary>
        /// Ranks candidate peptides for one spectrum. Each candidate is loaded through the peptide
        /// cache, its modifications are rebuilt, and it is either rejected with score -1 or queued
        /// for scoring; CalcScores then fills the queued scores. Outputs are ordered by descending
        /// score, cut to n, extended with protein names, base peptides and mutation flags, and
        /// re-sorted after the mutation penalty. Arrays for second peptides stay null unless some
        /// candidate is a cross-linked pair.
        /// </summary>
        internal static void GetBestN(IList<DatabaseModifiedPeptidePair> modPeptides, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet, AndromedaParams sp, double[] fragMasses, float[] fragIntensities, int[] fragWeights,
           int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation, int charge, out float[] scores, out string[] sequences1, out string[] sequences2, out bool[] proteogenomic1, out bool[] proteogenomic2, out ushort[] satLinkCount, out ushort[] unsatLinkCount, out double[] theorMasses, out PeptideModificationState[] mods1, out PeptideModificationState[] mods2, out string[][] protNames1, out string[][] protNames2, out byte[][] isMutated1, out byte[][] isMutated2, out string[][] basePeptides1, out string[][] basePeptides2, out string[] linkInfo, int n, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, Dictionary<char, double>[] lmodShifts, char[] aa, int[] aac, Cache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache, int maxMods, double mass, out int[] bestInd, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, bool useCorrection, Func<double, int, int, bool, double> correction, double[] minMasses, double[] maxMasses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, CrossLinker crossLinker, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB) {
            int m = modPeptides.Count;
            scores = new float[m];
            sequences1 = new string[m];
            sequences2 = null;
            proteogenomic1 = new bool[m];
            proteogenomic2 = null;
            satLinkCount = null;
            unsatLinkCount = null;
            theorMasses = new double[m];
            mods1 = new PeptideModificationState[m];
            mods2 = null;
            protNames2 = null;
            linkInfo = null;

            long[] peptideIndices = new long[m];

            // Fixed modifications are wrapped once here and shared by every candidate's scoring.
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);
            var fixedModifications = new Modification2[sp.FixedModifications.Length];
            for (int j = 0; j < sp.FixedModifications.Length; j++) {
                fixedModifications[j] = new Modification2(sp.FixedModifications[j]);
            }

            double tolerance = sp.FragmentIonTol;
            // Fragment tolerance is taken as ppm unless its unit reads "da" in any letter case.
            bool isPpm = !sp.FragmentIonTolUnit.ToLower().Equals("da");

            bool addedPeptidesToCache = false;

            // Per-spectrum lookups computed once and shared by all candidates: each peak's top-x
            // rank level, and occupancy bins with their scale f that let the binned counter reject
            // masses without a search.
            int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, sp.TopxWindow);
            bool[] bins = AndromedaScorePositioning.CalcBins(out double f, fragMasses, tolerance, isPpm);

            // valids collects indices of candidates that pass validation, and only these are
            // scored. The parallel per-candidate arrays below are filled at index i by
            // ProcessPeptidePair or ProcessSinglePeptide.
            List<int> valids = new List<int>();
            bool[] consecutiveCleavage = new bool[m];
            int[] ncleave = new int[m];
            Modification2[][] varMods = new Modification2[m][];
            int[][] tcounts = new int[m][]; // varmod counts
            bool[] linked = new bool[m];

            for (int i = 0; i < m; i++) {
                DatabaseModifiedPeptidePair dmp = modPeptides[i];

                // add peptides samples to cache
                if (!addedPeptidesToCache && peptideCache != null && minMasses != null && minMasses.Length > 0 && !peptideCache.ContainsKey(dmp.peptideIndex)) {
                    // Reached at most once per call, on the first candidate not already cached,
                    // and the first candidate's mass is used as the reference for filling.
                    FillPeptideCache(peptideCache, peptideSet, modifiedPeptideSet, minMasses, maxMasses, modPeptides[0].mass);
                    addedPeptidesToCache = true;
                }

                // A candidate counts as same-mass when it is first or last in the list or when a
                // neighbour's mass lies within massMatchTol; the flag is passed on as the
                // useModHash argument of modification reconstruction.
                bool sameMassPeptide = false;
                if (i == 0 || i == m - 1) {
                    sameMassPeptide = true;
                }
                else if (SameMass(modPeptides[i - 1].mass, dmp.mass) || SameMass(modPeptides[i + 1].mass, dmp.mass)) {
                    sameMassPeptide = true;
                }

                DatabasePeptidePair dp = GetDatabasePeptide(peptideSet, dmp, peptideCache);
                linked[i] = dp.IsLinked;
                peptideIndices[i] = dmp.peptideIndex;
                if (linked[i]) {
                    // Second-peptide arrays are allocated on the first linked pair, so a list
                    // without any linked pair leaves them null.
                    if (sequences2 == null) {
                        sequences2 = new string[modPeptides.Count];
                        satLinkCount = new ushort[modPeptides.Count];
                        unsatLinkCount = new ushort[modPeptides.Count];
                        proteogenomic2 = new bool[modPeptides.Count];
                        mods2 = new PeptideModificationState[m];
                        linkInfo = new string[m];
                    }
                    ProcessPeptidePair(dmp, scores, sequences1, sequences2, satLinkCount, unsatLinkCount, theorMasses, labelMods, hasDependentMods, dependentMods, vmods, aa, aac, maxMods, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods,
                        allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sameMassPeptide, peptideIndices, dp, i, consecutiveCleavage, ncleave, varMods, tcounts, valids);
                }
                else {
                    ProcessSinglePeptide(dmp, scores, sequences1, theorMasses, labelMods, hasDependentMods, dependentMods, vmods, aa, aac, maxMods, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods,
                        allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, sameMassPeptide, peptideIndices, dp.Peptide1, i, consecutiveCleavage, ncleave, varMods, tcounts, valids);
                }
            }
            // Scores only the indices in valids; rejected candidates keep their -1.
            CalcScores(nthreads, valids, scores, tolerance, isPpm, sp, sequences1, sequences2, peptideIndices, satLinkCount, unsatLinkCount, fixedModifications, varMods, tcounts, fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts,
                fragIsSinglyCharged, fragCorrelation, charge, mods1, mods2, lmodShifts, massListCache, mass, useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, fragType, ncleave, consecutiveCleavage, bins, f, linked,
                crossLinker, linkInfo,
                connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);

            // ORDER OF SCORES DESCENDING
            int[] ordered = scores.Order();
            // After Revert the indices run from highest to lowest score, as the comment above
            // states.
            ordered.Revert();
            // bestInd keeps this full ordering of all candidates, because the Array.Resize calls
            // below create new arrays and leave the one bestInd refers to unchanged.
            bestInd = ordered;
            if (ordered.Length > n) {
                Array.Resize(ref ordered, n);
            }
            // When the last kept entry scored -1, the list is cut at the first -1 so rejected
            // candidates drop out. Example: scores 30, 12, -1, -1 with n=4 keep two entries; if
            // the top entry is already -1, ind is 0 and nothing remains.
            if (ordered.Length > 0 && scores[ordered[ordered.Length - 1]] == -1) {
                int ind = -1;
                for (int i = 0; i < ordered.Length; i++) {
                    if (scores[ordered[i]] == -1) {
                        ind = i;
                        break;
                    }
                }
                Array.Resize(ref ordered, ind);
            }
            // Every parallel array is reordered with the same indices so position i still
            // describes one hit in all of them.
            scores = scores.SubArray(ordered);
            sequences1 = sequences1.SubArray(ordered);
            if (sequences2 != null) {
                sequences2 = sequences2.SubArray(ordered);
                satLinkCount = satLinkCount.SubArray(ordered);
                unsatLinkCount = unsatLinkCount.SubArray(ordered);
                mods2 = mods2.SubArray(ordered);
                linkInfo = linkInfo.SubArray(ordered);
            }

            theorMasses = theorMasses.SubArray(ordered);
            mods1 = mods1.SubArray(ordered);
            peptideIndices = peptideIndices.SubArray(ordered);

            // Protein data is gathered only for the kept hits, in ranked order; the second-peptide
            // arrays exist only when some candidate was linked.
            int[][] protIndices1 = new int[ordered.Length][];
            isMutated1 = new byte[ordered.Length][];
            isMutated2 = null;
            basePeptides1 = new string[ordered.Length][];
            int[][] protIndices2 = null;
            basePeptides2 = null;
            if (sequences2 != null) {
                protIndices2 = new int[ordered.Length][];
                isMutated2 = new byte[ordered.Length][];
                basePeptides2 = new string[ordered.Length][];
            }
            for (int i = 0; i < ordered.Length; i++) {
                // Reads through the peptide cache and adds any peptide not yet cached.
                DatabasePeptidePair dp = GetDatabasePeptidePair(peptideIndices[i], peptideSet, peptideCache);
                protIndices1[i] = dp.Peptide1.ProteinIndices.ToArray();
                isMutated1[i] = dp.Peptide1.IsMutated.ToArray();
                basePeptides1[i] = dp.Peptide1.BasePeptideArray;
                if (dp.Peptide2 != null) {
                    protIndices2[i] = dp.Peptide2.ProteinIndices.ToArray();
                    isMutated2[i] = dp.Peptide2.IsMutated.ToArray();
                    basePeptides2[i] = dp.Peptide2.BasePeptideArray;
                }
            }

            protNames1 = new string[protIndices1.Length][];
            for (int i = 0; i < protNames1.Length; i++) {
                protNames1[i] = new string[protIndices1[i].Length];
                for (int j = 0; j < protNames1[i].Length; j++) {
                    protNames1[i][j] = proteinSet.GetName(protIndices1[i][j]);
                }
            }
            if (protIndices2 != null) {
                protNames2 = new string[protIndices2.Length][];
                for (int i = 0; i < protNames2.Length; i++) {
                    if (protIndices2[i] != null) { // no index for non linked peptides
                        protNames2[i] = new string[protIndices2[i].Length];
                        for (int j = 0; j < protNames2[i].Length; j++) {
                            protNames2[i][j] = proteinSet.GetName(protIndices2[i][j]);
                        }
                    }
                }
            }

            // A hit is proteogenomic when And finds no zero in its IsMutated array: {1,1} counts,
            // {1,0} does not, and an empty array counts as well. Either peptide of a pair being
            // flagged marks the hit.
            proteogenomic1 = new bool[isMutated1.Length];
            proteogenomic2 = null;
            if (isMutated2 != null) {
                proteogenomic2 = new bool[isMutated2.Length];
            }
            bool hasMut = false;
            for (int i = 0; i < proteogenomic1.Length; i++) {
                bool p1 = And(isMutated1[i]);
                proteogenomic1[i] = p1;
                bool p2 = false;
                if (isMutated2 != null) {
                    if (isMutated2[i] != null) {
                        p2 = And(isMutated2[i]);
                    }
                    proteogenomic2[i] = p2;
                }
                if (p1 || p2) {
                    hasMut = true;
                }
            }

            // Penalty and re-sort run only when at least one hit is flagged; otherwise the earlier
            // order stands.
            if (hasMut) {
                for (int i = 0; i < scores.Length; i++) {
                    if (proteogenomic1[i] || (isMutated2 != null && proteogenomic2[i])) {
                        scores[i] -= GetDeltaScoreMut();
                    }
                }

                // Re-sorting is needed because the penalty can push a mutated hit below an
                // unmutated one that scored slightly lower.
                ordered = scores.Order();
                ordered.Revert();

                scores = scores.SubArray(ordered);
                sequences1 = sequences1.SubArray(ordered);
                if (sequences2 != null) {
                    sequences2 = sequences2.SubArray(ordered);
                    satLinkCount = satLinkCount.SubArray(ordered);
                    unsatLinkCount = unsatLinkCount.SubArray(ordered);
                    mods2 = mods2.SubArray(ordered);
                    protNames2 = protNames2.SubArray(ordered);
                    isMutated2 = isMutated2.SubArray(ordered);
                    basePeptides2 = basePeptides2.SubArray(ordered);
                    linkInfo = linkInfo.SubArray(ordered);
                }
                theorMasses = theorMasses.SubArray(ordered);
                mods1 = mods1.SubArray(ordered);
                protNames1 = protNames1.SubArray(ordered);
                isMutated1 = isMutated1.SubArray(ordered);
                basePeptides1 = basePeptides1.SubArray(ordered);
            }
        }

        /// <summary>
        /// Returns true when no element is zero; an empty list also returns true.
        /// </summary>
        public static bool And(IList<byte> x) {
            foreach (byte b in x) {
                if (b == 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills scores[e] for each index e in valids, using the linked scorer for cross-linked
        /// pairs and CalcAndromedaScore for single peptides, and writes the winning placements and
        /// link info to the same index. Indices outside valids keep their values. With nthreads of
        /// one or less the work runs in a plain loop.
        /// </summary>
        private static void CalcScores(int nthreads, IList<int> valids, float[] scores, double tolerance, bool isPpm, AndromedaParams sp, string[] sequences1, string[] sequences2, long[] peptideIndices, ushort[] satLinkCount, ushort[] unsatLinkCount,
                Modification2[] fixedModifications, IList<Modification2[]> varMods, IList<int[]> tcounts, double[] fragMasses, int[] specTopx, int[] fragWeights, int[] fragSilInds, string[] fragAacounts, bool[] fragIsSinglyCharged, float[] fragCorrelation, int charge, PeptideModificationState[] mods1, PeptideModificationState[] mods2, Dictionary<char, double>[] lmodShifts, ICache<MassListKey, MassListValue> massListCache, double mass, bool useCorrection, Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, FragmentationType fragType, IList<int> ncleave, IList<bool> consecutiveCleavage, bool[] bins, double f, IList<bool> linked, CrossLinker crossLinker, string[] linkInfo, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB) {
            if (nthreads <= 1) {
                foreach (int e in valids) {
                    scores[e] = linked[e] ? (float)AndromedaScoreLinked.CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences1[e], sequences2[e], satLinkCount[e], unsatLinkCount[e], fixedModifications, varMods[e], tcounts[e], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation,
                         charge, out mods1[e], out mods2[e], fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, mass, ncleave[e], consecutiveCleavage[e], useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, crossLinker, etdIncludeB, out linkInfo[e])
                         : (float)CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences1[e], peptideIndices[e], fixedModifications, varMods[e], tcounts[e], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods1[e], fragType, sp.HigherCharges, sp.AllIonFragmentation,
                         lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, massListCache, mass, ncleave[e], consecutiveCleavage[e], useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f,
                         connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
                }
            } else {
                // These locals refer to the same arrays as the parameters, so writes from worker
                // tasks land in the caller's arrays. Each task writes only slot valids[i], and
                // each index enters valids at most once, so no two tasks share a slot.
                float[] scoresC = scores;
                string[] sequences1C = sequences1, sequences2C = sequences2;
                long[] peptideIndicesC = peptideIndices;
                ushort[] satLinkCountC = satLinkCount, unsatLinkCountC = unsatLinkCount;
                var mods1C = mods1;
                var mods2C = mods2;
                ThreadDistributor th = new ThreadDistributor(nthreads, valids.Count, delegate (int i) {
                    int e = valids[i];
                    scoresC[e] = linked[e] ? (float)AndromedaScoreLinked.CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences1C[e], sequences2C[e], satLinkCountC[e], unsatLinkCountC[e], fixedModifications, varMods[e], tcounts[e], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation,
                        charge, out mods1C[e], out mods2C[e], fragType, sp.HigherCharges, sp.AllIonFragmentation, lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, mass, ncleave[e], consecutiveCleavage[e], useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, crossLinker, etdIncludeB, out linkInfo[e])
                        : (float)CalcAndromedaScore(tolerance, isPpm, sp.Topx, sp.TopxWindow, sequences1C[e], peptideIndicesC[e], fixedModifications, varMods[e], tcounts[e], fragMasses, specTopx, fragWeights, fragSilInds, fragAacounts, fragIsSinglyCharged, fragCorrelation, charge, out mods1C[e], fragType, sp.HigherCharges, sp.AllIonFragmentation, 
                        lmodShifts, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, massListCache, mass, ncleave[e], consecutiveCleavage[e], useCorrection, correction, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
                });
                th.Start();
            }
        }

        private static void ProcessPeptidePair(DatabaseModifiedPeptidePair dmp, IList<float> scores, IList<string> sequences1, IList<string> sequences2, IList<ushort> satLinkCount, IList<ushort> unsatLinkCount, IList<double> theorMasses, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods,
            IList<char> aa, IList<int> aac, int maxMods, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool useModHash,
            IList<long> peptideIndices, DatabasePeptidePair dp, int i, IList<bool> consecutiveCleavage, IList<int> ncleave, IList<Modification2[]> varMods, IList<int[]> tcounts, ICollection<int> valids) {
            // Rebuilds the modification states of both peptides of the pair and their combined
            // theoretical mass.
            var ret = ReconstructModsLinked.GetModPepPair(dmp, useModHash, vmods, labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp);
            sequences1[i] = dp.Peptide1.Sequence;
            if (dp.Peptide2 != null) {
                sequences2[i] = dp.Peptide2.Sequence;
            }
            satLinkCount[i] = dp.SaturatedLinkCount;
            unsatLinkCount[i] = dp.UnsaturatedLinkCount;
            theorMasses[i] = ret.mass;
            peptideIndices[i] = dmp.peptideIndex;

            // Both chains must have the required residue counts; a missing second sequence skips
            // its check.
            if (!IsValid(sequences1[i], aa, aac) || (sequences2[i] != null && !IsValid(sequences2[i], aa, aac))) {
                scores[i] = -1;
            }
            else {
                consecutiveCleavage[i] = false;
                bool consecutive1 = false, consecutive2 = false;
                // In non-specific enzyme modes the cleavage count is zero; otherwise the counts of
                // both chains are summed and the consecutive flag is set if either chain reports
                // one.
                if (enzymeMode != EnzymeMode.Specific) {
                    ncleave[i] = 0;
                }
                else {
                    ncleave[i] = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequences1[i], out consecutive1);
                    if (sequences2[i] != null) {
                        ncleave[i] += DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequences2[i], out consecutive2);
                    }
                }
                consecutiveCleavage[i] = consecutive1 || consecutive2;
                // Modification counts of both chains are merged, so a type present once on each
                // peptide ends up with a count of two.
                var counts = ret.modifications1.ProjectToCounts();
                if (ret.modifications2 != null) {
                    counts = counts.Add(ret.modifications2.ProjectToCounts());
                }

                ushort[] mTypes = counts.ModificationTypes;
                varMods[i] = new Modification2[mTypes.Length];
                tcounts[i] = new int[mTypes.Length];
                int n = 0;
                for (int k = 0; k < mTypes.Length; k++) {
                    varMods[i][k] = GetMod(mTypes[k], labelMods);
                    tcounts[i][k] = counts.GetModificationCount(mTypes[k]);
                    n = n + tcounts[i][k];
                }
                // The total counts every modification type together; with maxMods 3, counts {2, 2}
                // give 4 and reject the pair.
                if (n > maxMods) {
                    scores[i] = -1;
                }
                else valids.Add(i);
            }
        }

        /// <summary>
        /// Indices inside the standard table yield a new Modification2 built from it; higher
        /// indices are looked up among the label modifications, and an exception is thrown when
        /// none matches.
        /// </summary>
        public static Modification2 GetMod(ushort m, Modification2[][] labelMods) {
            if (m < Tables.ModificationList.Length) {
                return new Modification2(Tables.ModificationList[m]);
            }
            Modification2 mod = GetMod2(m, labelMods);
            if (mod == null) {
                throw new Exception("Could not find label mod.");
            }
            return mod;
        }

        /// <summary>
        /// Returns the first label modification with the given index, scanning the label sets in
        /// order, or null when none has it.
        /// </summary>
        private static Modification2 GetMod2(ushort ind, Modification2[][] labelMods) {
            foreach (Modification2[] a in labelMods) {
                foreach (Modification2 m in a) {
                    if (m.Index == ind) {
                        return m;
                    }
                }
            }
            return null;
        }

        private static void ProcessSinglePeptide(DatabaseModifiedPeptidePair dmp, IList<float> scores, string[] sequences, IList<double> theorMasses, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods,
            char[] aa, int[] aac, int maxMods, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool useModHash, IList<long> peptideIndices, DatabasePeptide dp, int i, bool[] consecutiveCleavage, IList<int> ncleave, IList<Modification2[]> varMods, IList<int[]> tcounts, ICollection<int> valids) {
            // Rebuilds the modification state and theoretical mass of the single peptide.
            ModifiedPeptide mpep = ReconstructMods.GetModPep(dmp, useModHash, vmods, labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp);
            sequences[i] = dp.Sequence;
            theorMasses[i] = mpep.mass;
            peptideIndices[i] = dmp.peptideIndex;

            if (!IsValid(sequences[i], aa, aac)) {
                scores[i] = -1;
            }
            else {
                consecutiveCleavage[i] = false;
                // The consecutive flag is written straight into the array; in non-specific modes
                // it stays false and the cleavage count is zero.
                ncleave[i] = enzymeMode != EnzymeMode.Specific ? 0 : DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequences[i], out consecutiveCleavage[i]);
                var counts = mpep.modifications.ProjectToCounts();
                ushort[] mTypes = counts.ModificationTypes;
                varMods[i] = new Modification2[mTypes.Length];
                tcounts[i] = new int[mTypes.Length];
                // k sums the counts over all modification types and is compared with maxMods to
                // reject over-modified candidates.
                int k = 0;
                for (int j = 0; j < mTypes.Length; j++) {
                    varMods[i][j] = GetMod(mTypes[j], labelMods);
                    tcounts[i][j] = counts.GetModificationCount(mTypes[j]);
                    k = k + tcounts[i][j];
                }
                if (k > maxMods) {
                    scores[i] = -1;
                }
                else valids.Add(i);
            }
        }

        /// <summary>
        /// Absolute difference below massMatchTol; 500.0 and 500.0 + 1e-11 are the same mass, 500.0
        /// and 500.001 are not.
        /// </summary>
        internal static bool SameMass(double m1, double m2) {
            return Math.Abs(m1 - m2) < massMatchTol;
        }

        /// <summary>
        /// Cache-first lookup by peptide index: a miss is loaded from peptideSet and stored when a
        /// cache is present, so later lookups of the same index hit.
        /// </summary>
        public static DatabasePeptidePair GetDatabasePeptidePair(long peptideIndex, PeptideSet peptideSet, Cache<long, DatabasePeptidePair> peptideCache) {
            DatabasePeptidePair dp;
            // get peptide
            if (peptideCache != null && peptideCache.ContainsKey(peptideIndex)) {
                dp = peptideCache[peptideIndex];
                return dp;
            }
            dp = peptideSet.GetPeptide(peptideIndex);
            peptideCache?.Add(peptideIndex, dp);
            return dp;
        }

        /// <summary>
        /// True when every listed protein is a decoy; a single target protein makes it false, and
        /// an empty list gives true.
        /// </summary>
        public static bool IsReverse(IEnumerable<int> protIndex, ProteinSet proteinSet) {
            foreach (int k in protIndex) {
                if (!proteinSet.GetIsDecoy(k)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each residue aa[i] must occur exactly aac[i] times, pairing the two lists by position.
        /// With aa {'K'} and aac {1}, "PEPKR" passes and "PEPKK" fails; an empty aa list accepts
        /// any sequence.
        /// </summary>
        public static bool IsValid(IEnumerable<char> sequence, IList<char> aa, IList<int> aac) {
            for (int i = 0; i < aa.Count; i++) {
                int n = 0;
                foreach (char c in sequence) {
                    if (c == aa[i]) {
                        n++;
                    }
                }
                if (n != aac[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same cache-first lookup as GetDatabasePeptidePair, keyed by the candidate's peptide
        /// index.
        /// </summary>
        public static DatabasePeptidePair GetDatabasePeptide(PeptideSet peptideSet, DatabaseModifiedPeptidePair dmp, Cache<long, DatabasePeptidePair> peptideCache) {
            if (peptideCache != null && peptideCache.ContainsKey(dmp.peptideIndex)) {
                return peptideCache[dmp.peptideIndex];
            }
            DatabasePeptidePair dp = peptideSet.GetPeptide(dmp.peptideIndex);
            peptideCache?.Add(dmp.peptideIndex, dp);
            return dp;
        }

        /// <summary>
        /// Weighted, annotated matching. Theoretical masses are visited in order; one that depends
        /// on another is skipped unless that other matched earlier, otherwise it counts as one
        /// trial at every top-x level and its nearest peak is tested against the tolerance, charge
        /// and SILAC rules. Returns the hit counts k per level, with the trial counts in n.
        /// </summary>
        private static int[] CountMatchesF(double[] massesArray, PeakAnnotation[] annotsArray, short[] dependentArray, int[] silIndArray, double[] specMasses, float[] specIntensities, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, out int[] n, string sequence, out PeakAnnotation[] annotOut, out float[] intensitiesOut, out float[] massDiffsOut, out double[] matchedMassesOut, out float[] corrOut, int topx) {
            // A null or empty spectrum yields zero counts and empty outputs, so callers get arrays
            // of the usual shapes.
            if (specMasses == null) {
                n = new int[topx];
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];
                corrOut = new float[0];
                return new int[topx];
            }
            int nspec = specMasses.Length;
            if (nspec == 0) {
                n = new int[topx];
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new float[0];
                massDiffsOut = new float[0];
                matchedMassesOut = new double[0];
                corrOut = new float[0];
                return new int[topx];
            }
            int[] k = new int[topx];
            n = new int[topx];
            HashSet<int> dependentSet = new HashSet<int>();
            List<PeakAnnotation> annot = new List<PeakAnnotation>();
            List<int> weights = new List<int>();
            List<int> ind = new List<int>();
            List<float> intensities = new List<float>();
            List<float> massDiffs = new List<float>();
            List<float> corr = new List<float>();
            List<double> matchedMasses = new List<double>();
            bool[] specIsMatched = new bool[specMasses.Length];
            for (int i = 0; i < massesArray.Length; i++) {
                // dependentSet holds indices of theoretical masses that already matched, so a
                // dependent mass can count only if the mass it refers to came earlier in the list
                // and matched.
                if (dependentArray != null && dependentArray[i] >= 0 && !dependentSet.Contains(dependentArray[i])) {
                    continue;
                }
                double mass = massesArray[i];
                for (int j = 0; j < n.Length; j++) {
                    n[j]++;
                }
                int ind1 = ClosestIndexM(specMasses, nspec, mass);
                if (ind1 == -1) {
                    continue;
                }

                // Ppm error is taken relative to the theoretical mass: a fragment at 1000 against
                // a peak at 1000.005 is 5 ppm and passes a tolerance of 10.
                if (isPpm ? Math.Abs(mass - specMasses[ind1]) / mass * 1e6 <= tolerance : Math.Abs(mass - specMasses[ind1]) <= tolerance) {
                    PeakAnnotation ann = annotsArray[i];
                    // Peaks known to be singly charged accept only fragments of charge one.
                    if (specIsSinglyCharged != null && ann.Charge != 1 && specIsSinglyCharged[ind1]) {
                        continue;
                    }
                    // silac peak has to match or not be silac at all
                    if (silIndArray != null && specSilInds[ind1] != silIndArray[i] && specSilInds[ind1] != -1) {
                        continue;
                    }
                    // peak is silac and needs to be considered as well
                    if (silIndArray != null && specSilInds[ind1] != -1) {
                        // For a SILAC peak, the residue composition of the annotated fragment must
                        // match the counts recorded for that peak.
                        string aacounts = specAacounts[ind1];
                        if (!Fits(aacounts, ann, sequence)) {
                            continue;
                        }
                    }
                    // The first match of a peak adds its weight to k at every level from its rank
                    // upward and adds weight minus one to n, so a peak of weight w acts as w
                    // trials with w hits. Example: weight 3, rank 1, topx 3 adds 3 to k[1] and
                    // k[2] and 2 to n[1] and n[2].
                    if (!specIsMatched[ind1]) {
                        for (int j = specTopx[ind1]; j < topx; j++) {
                            k[j] = k[j] + specWeights[ind1];
                            n[j] = n[j] + specWeights[ind1] - 1;
                        }
                        specIsMatched[ind1] = true;
                    }
                    // The annotation is recorded for every passing fragment, including a later
                    // fragment that hits a peak already counted.
                    annot.Add(ann);
                    intensities.Add(specIntensities[ind1]);
                    massDiffs.Add((float)(mass - specMasses[ind1]));
                    matchedMasses.Add(specMasses[ind1]);
                    weights.Add(specWeights[ind1]);
                    corr.Add(specCorrelation[ind1]);
                    ind.Add(i);
                    dependentSet.Add(i);
                }
            }
            dependentSet.Clear();
            annotOut = annot.ToArray();
            intensitiesOut = intensities.ToArray();
            massDiffsOut = massDiffs.ToArray();
            matchedMassesOut = matchedMasses.ToArray();
            corrOut = corr.ToArray();
            return k;
        }

        /// <summary>
        /// Same matching rules as CountMatchesF, but the results go into the caller's n and k
        /// buffers, which are zeroed first, and no annotation arrays are returned.
        /// </summary>
        private static void CountMatchesFSearchEngineM(double[] massesArray, PeakAnnotation[] annotsArray, short[] dependentArray, int[] silIndArray, int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts, bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, int[] n, int[] k, string sequence, int topx) {
            for (int j = 0; j < topx; j++) {
                n[j] = 0;
                k[j] = 0;
            }
            if (specMasses == null) {
                return;
            }
            if (nspec == 0) {
                return;
            }
            HashSet<int> dependentSet = new HashSet<int>();
            List<int> weights = new List<int>();
            List<int> ind = new List<int>();
            List<float> massDiffs = new List<float>();
            List<float> corr = new List<float>();
            List<double> matchedMasses = new List<double>();
            bool[] specIsMatched = new bool[nspec];
            for (int i = 0; i < massesArray.Length; i++) {
                // A dependent mass is skipped unless the mass it refers to has already matched, so
                // the generator must list each referenced mass before its dependents.
                if (dependentArray != null && dependentArray[i] >= 0 && !dependentSet.Contains(dependentArray[i])) {
                    continue;
                }
                double mass = massesArray[i];
                for (int j = 0; j < topx; j++) {
                    n[j]++;
                }
                int ind1 = ClosestIndexM(specMasses, nspec, mass);
                if (ind1 == -1) {
                    continue;
                }

                if (isPpm ? Math.Abs(mass - specMasses[ind1]) / mass * 1e6 <= tolerance : Math.Abs(mass - specMasses[ind1]) <= tolerance) {
                    PeakAnnotation ann = annotsArray[i];
                    if (specIsSinglyCharged != null && ann.Charge != 1 && specIsSinglyCharged[ind1]) {
                        continue;
                    }
                    // silac peak has to match or not be silac at all
                    if (silIndArray != null && specSilInds[ind1] != silIndArray[i] && specSilInds[ind1] != -1) {
                        continue;
                    }
                    // peak is silac and needs to be considered as well
                    if (silIndArray != null && specSilInds[ind1] != -1) {
                        string aacounts = specAacounts[ind1];
                        if (!Fits(aacounts, ann, sequence)) {
                            continue;
                        }
                    }
                    // First match of a peak adds its weight to every level from its rank up; a
                    // weight of one adds one hit and no extra trials.
                    if (!specIsMatched[ind1]) {
                        for (int j = specTopx[ind1]; j < topx; j++) {
                            k[j] = k[j] + specWeights[ind1];
                            n[j] = n[j] + specWeights[ind1] - 1;
                        }
                        specIsMatched[ind1] = true;
                    }
                    massDiffs.Add((float)(mass - specMasses[ind1]));
                    matchedMasses.Add(specMasses[ind1]);
                    weights.Add(specWeights[ind1]);
                    corr.Add(specCorrelation[ind1]);
                    ind.Add(i);
                    dependentSet.Add(i);
                }
            }
            dependentSet.Clear();
        }

        /// <summary>
        /// Expands each modified peptide into its labelled versions, one per label set in simple
        /// mode or one per combination in dependent mode, concatenated in input order.
        /// </summary>
        internal static MsLib.Data.ModPep.ModifiedPeptide[] ApplyLabelModifications(IEnumerable<MsLib.Data.ModPep.ModifiedPeptide> mpeps, BaseLibS.Mol.Modification2[][] labelMods, bool hasDependentMods, BaseLibS.Mol.Modification2[][][] dependentMods, MsLib.Data.Peptide.DatabasePeptide p) {
            List<MsLib.Data.ModPep.ModifiedPeptide> ls = new List<MsLib.Data.ModPep.ModifiedPeptide>();
            foreach (MsLib.Data.ModPep.ModifiedPeptide mpep in mpeps) {
                ls.AddRange(ApplyLabelModifications(mpep, labelMods, hasDependentMods, dependentMods, p));
            }
            return ls.ToArray();
        }

        /// <summary>
        /// Applies each label set in turn to the same input peptide; the dependent variant may
        /// yield several peptides per set, the simple one exactly one.
        /// </summary>
        private static IEnumerable<MsLib.Data.ModPep.ModifiedPeptide> ApplyLabelModifications(MsLib.Data.ModPep.ModifiedPeptide mpep, BaseLibS.Mol.Modification2[][] labelMods, bool hasDependentMods, BaseLibS.Mol.Modification2[][][] dependentMods, MsLib.Data.Peptide.DatabasePeptide p) {
            List<MsLib.Data.ModPep.ModifiedPeptide> pl = new List<MsLib.Data.ModPep.ModifiedPeptide>();
            for (int j = 0; j < labelMods.Length; j++) {
                if (hasDependentMods) {
                    pl.AddRange(ApplyLabelModificationsDependent(mpep, labelMods[j], dependentMods[j], p));
                } else {
                    pl.Add(ApplyLabelModificationsSimple(mpep, labelMods[j], p.Sequence));
                }
            }
            return pl;
        }

        /// <summary>
        /// Collects, per position, every candidate label or dependent modification, using 0 for the
        /// N-terminus, 1 to length for residues and length plus one for the C-terminus. It then
        /// emits one copy of the peptide per combination that picks one candidate at each position.
        /// Example: two free K residues, each with a label and one dependent modification, give two
        /// choices per position and so four peptides.
        /// </summary>
        private static MsLib.Data.ModPep.ModifiedPeptide[] ApplyLabelModificationsDependent(MsLib.Data.ModPep.ModifiedPeptide peptide, BaseLibS.Mol.Modification2[] labelMods, BaseLibS.Mol.Modification2[][] dependentModifications, MsLib.Data.Peptide.DatabasePeptide p) {
            string seq = p.Sequence;
            bool proteinNTerm = p.IsProteinNterm;
            bool proteinCTerm = p.IsProteinCterm;
            Dictionary<int, List<BaseLibS.Mol.Modification2>> posToMods = new Dictionary<int, List<BaseLibS.Mol.Modification2>>();
            for (int k = 0; k < labelMods.Length; k++) { // label modification
                BaseLibS.Mol.Modification2 labelMod = labelMods[k];
                BaseLibS.Mol.Modification2[] depMods = dependentModifications[k];

                if (labelMod.IsInternal) {
                    for (int i = 0; i < labelMod.AaCount; i++) {
                        for (int j = 0; j < seq.Length; j++) {
                            // Only residues still without a modification, marked by
                            // ushort.MaxValue, receive the label and its dependents.
                            if (seq[j] == labelMod.GetAaAt(i) && peptide.modifications.GetModificationAt(j) == ushort.MaxValue) {
                                Add(posToMods, j + 1, labelMod);
                                foreach (BaseLibS.Mol.Modification2 dependentMod in depMods) {
                                    // Dependent modifications barred from the N-terminus skip the
                                    // first residue, and those barred from the C-terminus skip the
                                    // last.
                                    if ((dependentMod.Position == BaseLibS.Mol.ModificationPosition.notNterm || dependentMod.Position == BaseLibS.Mol.ModificationPosition.notTerm) && j == 0) {
                                        continue;
                                    }
                                    if ((dependentMod.Position == BaseLibS.Mol.ModificationPosition.notCterm || dependentMod.Position == BaseLibS.Mol.ModificationPosition.notTerm) && j == seq.Length - 1) {
                                        continue;
                                    }
                                    Add(posToMods, j + 1, dependentMod);
                                }
                            }
                        }
                    }
                } else {
                    if (labelMod.IsNterminal) {
                        Add(posToMods, 0, labelMod);
                        foreach (BaseLibS.Mol.Modification2 dependentMod in depMods) {
                            // A dependent modification restricted to the protein N-terminus is
                            // offered only when the peptide starts the protein.
                            if (dependentMod.Position != BaseLibS.Mol.ModificationPosition.proteinNterm || proteinNTerm) {
                                Add(posToMods, 0, dependentMod);
                            }
                        }
                    } else {
                        Add(posToMods, seq.Length + 1, labelMod);
                        foreach (BaseLibS.Mol.Modification2 dependentMod in depMods) {
                            // A dependent modification restricted to the protein C-terminus is
                            // offered only when the peptide ends the protein.
                            if (dependentMod.Position != BaseLibS.Mol.ModificationPosition.proteinCterm || proteinCTerm) {
                                Add(posToMods, seq.Length + 1, dependentMod);
                            }
                        }
                    }
                }
            }

            // The key order fixes which position each digit of a combination refers to; posArray
            // and the chosen modifications are paired by index in ApplyMods.
            int[] posArray = posToMods.Keys.ToArray();
            int[] posCount = new int[posArray.Length];
            for (int i = 0; i < posArray.Length; i++) {
                posCount[i] = posToMods[posArray[i]].Count;
            }
            // Each position contributes as many choices as it has candidates, so the number of
            // peptides is the product of those counts.
            int[][] indices = GetAllCombinations(posCount);

            List<MsLib.Data.ModPep.ModifiedPeptide> peps = new List<MsLib.Data.ModPep.ModifiedPeptide>();
            foreach (int[] combination in indices) {
                BaseLibS.Mol.Modification2[] mods = new BaseLibS.Mol.Modification2[combination.Length];
                for (int j = 0; j < mods.Length; j++) {
                    mods[j] = posToMods[posArray[j]][combination[j]];
                }
                // Every combination is applied to a fresh copy, so one combination's modifications
                // never leak into another.
                peps.Add(ApplyMods(posArray, mods, peptide.Copy(), seq.Length));
            }
            return peps.ToArray();
        }

        /// <summary>
        /// Applies mods[i] at position keys[i] for each pair and returns the same peptide object,
        /// now modified.
        /// </summary>
        private static MsLib.Data.ModPep.ModifiedPeptide ApplyMods(int[] keys, BaseLibS.Mol.Modification2[] mods, MsLib.Data.ModPep.ModifiedPeptide p, int seqLen) {
            for (int i = 0; i < keys.Length; i++) {
                ApplyMod(keys[i], mods[i], p, seqLen);
            }
            return p;
        }

        /// <summary>
        /// Uses the position convention of ApplyLabelModificationsDependent: 0 is the N-terminus,
        /// length plus one the C-terminus, anything between a residue at index minus one. The mass
        /// grows by DeltaMass, and the index overwrites whatever modification the position held.
        /// </summary>
        private static void ApplyMod(int index, BaseLibS.Mol.Modification2 mod, MsLib.Data.ModPep.ModifiedPeptide p, int seqLen) {
            p.mass += mod.DeltaMass;
            if (index == 0) {
                p.modifications.NTermModification = mod.Index;
            } else if (index == seqLen + 1) {
                p.modifications.CTermModification = mod.Index;
            } else {
                int pos = index - 1;
                p.modifications.SetModificationAt(pos, mod.Index);
            }
        }

        /// <summary>
        /// Lists every index vector with 0 &lt;= x[i] &lt; n[i] in odometer order, rightmost digit
        /// fastest: n = {2, 3} gives 00, 01, 02, 10, 11, 12. The all-zero vector is added first
        /// without a check, so an empty n yields one empty vector.
        /// </summary>
        private static int[][] GetAllCombinations(int[] n) { // index vectors
            List<int[]> result = new List<int[]>();
            int[] current = new int[n.Length];
            while (true) {
                if (current != null) {
                    result.Add((int[])current.Clone());
                } else {
                    break;
                }
                current = GetNext(current, n);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Next vector in odometer order: digits left of the increment position are copied, that
        /// digit rises by one, and all digits to its right reset to zero. With n {2, 3}, {0, 2}
        /// becomes {1, 0}; null signals that the enumeration is complete.
        /// </summary>
        private static int[] GetNext(int[] x, int[] n) {
            int pos = GetIncrementPos(x, n); // increment position
            if (pos < 0) {
                return null;
            }
            int[] next = new int[x.Length];
            // set positions before
            for (int i = 0; i < pos; i++) {
                next[i] = x[i];
            }
            // increase
            next[pos] = x[pos] + 1;

            // set positions after
            for (int i = pos + 1; i < x.Length; i++) {
                next[i] = 0;
            }
            return next;
        }

        /// <summary>
        /// Finds the rightmost digit still below its maximum; -1 means every digit is at its last
        /// value.
        /// </summary>
        private static int GetIncrementPos(int[] x, int[] n) {
            for (int i = n.Length - 1; i >= 0; i--) {
                if (x[i] < n[i] - 1) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends mod to the list for index, creating the list on first use; insertion order is
        /// kept and decides which combination index selects which modification.
        /// </summary>
        private static void Add(IDictionary<int, List<BaseLibS.Mol.Modification2>> map, int index, BaseLibS.Mol.Modification2 mod) {
            if (!map.ContainsKey(index)) {
                map.Add(index, new List<BaseLibS.Mol.Modification2>());
            }
            map[index].Add(mod);
        }

        /// <summary>
        /// Applies a whole label set to one copy of the peptide: internal labels go on every
        /// matching unmodified residue, terminal labels set the N- or C-terminal modification,
        /// replacing any present one, and every placement adds its DeltaMass.
        /// </summary>
        private static MsLib.Data.ModPep.ModifiedPeptide ApplyLabelModificationsSimple(MsLib.Data.ModPep.ModifiedPeptide peptide, BaseLibS.Mol.Modification2[] labelMods, string sequence) {
            MsLib.Data.ModPep.ModifiedPeptide p = peptide.Copy();
            foreach (BaseLibS.Mol.Modification2 labelMod in labelMods) {
                if (labelMod.IsInternal) {
                    for (int i = 0; i < labelMod.AaCount; i++) {
                        for (int j = 0; j < sequence.Length; j++) {
                            if (sequence[j] == labelMod.GetAaAt(i) && p.modifications.GetModificationAt(j) == ushort.MaxValue) {
                                p.mass += labelMod.DeltaMass;
                                p.modifications.SetModificationAt(j, labelMod.Index);
                            }
                        }
                    }
                } else {
                    if (labelMod.IsNterminal) {
                        p.mass += labelMod.DeltaMass;
                        p.modifications.NTermModification = labelMod.Index;
                    } else {
                        p.mass += labelMod.DeltaMass;
                        p.modifications.CTermModification = labelMod.Index;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Binned scoring: allocates fresh matched flags for this list, counts hits per level into
        /// k through CountMatchesQSearchEngineM, and converts them into the best level score.
        /// </summary>
        internal static double ScoreQSearchEngineM(int nmasses, double[] masses, short[] dependent, int nspec, double[] specMasses, int[] specTopx, bool[] used, double tolerance, bool isPpm, int topx, float[] k, double mass, int nmods, int ncleave, 
            bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, bool[] bins, int nbins, int[] binInds, double topxWindow) {
            bool[] matched = new bool[nmasses];
            int n;
            CountMatchesQSearchEngineM(nmasses, masses, dependent, nspec, specMasses, specTopx, tolerance, isPpm, out n, topx, k, matched, used, bins, nbins, binInds);
            return ScoreFuncM(n, k, topx, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
        }

        /// <summary>
        /// Weighted scoring: counts into the caller's n and k buffers, then takes the best score
        /// over the top-x levels.
        /// </summary>
        internal static double ScoreFSearchEngineM(double[] masses, PeakAnnotation[] annot, short[] dependent, short[] left, short[] right, int[] silInd, int nspec, double[] specMasses, int[] specTopx, int[] specWeights, int[] specSilInds, string[] specAacounts,
            bool[] specIsSinglyCharged, float[] specCorrelation, double tolerance, bool isPpm, int topx, int[] k, int[] n, string sequence, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow) {
            CountMatchesFSearchEngineM(masses, annot, dependent, silInd, nspec, specMasses, specTopx, specWeights, specSilInds, specAacounts, specIsSinglyCharged, specCorrelation, tolerance, isPpm, n, k, sequence, topx);
            return ScoreFuncM(n, k, topx, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
        }

        /// <summary>
        /// Tries top-x levels from topx down to the smaller of GetMinTopx(mass) and topx and
        /// returns the best; if GetMinTopx returned 4 with topx 12, levels 12 to 4 are scored. The
        /// float counts are rounded first, one trial count n serves every level, and starting from
        /// 0 means the result is never negative.
        /// </summary>
        internal static double ScoreFuncM(int n, float[] k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow) {
            double max = 0; // maxtopx
            int i = Math.Min((AndromedaScorePositioning.GetMinTopx(mass) - 1), topx - 1);
            for (int j = topx - 1; j >= i; j--) {
                double topxMax = AndromedaScorePositioning.ScoreFunc(n, (int)Math.Round(k[j]), j + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                if (topxMax > max) {
                    max = topxMax;
                }
            }
            return max;
        }

        /// <summary>
        /// Same level scan as the float version, but each level uses its own trial count n[j].
        /// </summary>
        private static double ScoreFuncM(int[] n, int[] k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow) {
            double max = 0; // maxtopx
            int i = Math.Min((AndromedaScorePositioning.GetMinTopx(mass) - 1), topx - 1);
            for (int j = topx - 1; j >= i; j--) {
                double topxMax = AndromedaScorePositioning.ScoreFunc(n[j], k[j], j + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                if (topxMax > max) {
                    max = topxMax;
                }
            }
            return max;
        }

        /// <summary>
        /// Same scan, with topx taken from the length of k.
        /// </summary>
        private static double ScoreFunc(int[] n, int[] k, double mass, int nmods, int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow) {
            double max = 0; // maxtopx
            int i = Math.Min((AndromedaScorePositioning.GetMinTopx(mass) - 1), k.Length - 1);
            for (int j = k.Length - 1; j >= i; j--) {
                double topxMax = AndromedaScorePositioning.ScoreFunc(n[j], k[j], j + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                if (topxMax > max) {
                    max = topxMax;
                }
            }
            return max;
        }

        /// <summary>
        /// Resets k, matched and used, then counts hits per top-x level in k. n counts theoretical
        /// masses not skipped as dependents, including those later rejected by the bin test or the
        /// tolerance, and is the single trial count shared by all levels.
        /// </summary>
        internal static void CountMatchesQSearchEngineM(int nmasses, double[] massesArray, short[] dependentArray, int nspec, double[] specMasses, int[] specTopx, double tolerance, bool isPpm, out int n, int topx, float[] k, bool[] matched, bool[] used, bool[] bins, int nbins, int[] binInds) {
            for (int j = 0; j < topx; j++) {
                k[j] = 0;
            }
            for (int j = 0; j < nmasses; j++) {
                matched[j] = false;
            }
            for (int j = 0; j < nspec; j++) {
                used[j] = false;
            }
            if (specMasses == null || nspec == 0) {
                n = 0;
                return;
            }
            n = 0;
            for (int i = 0; i < nmasses; i += 1) {
                // A dependent mass counts only if the mass it refers to has matched, so each
                // referenced mass must come before its dependents.
                if (dependentArray != null && dependentArray[i] >= 0 && !matched[dependentArray[i]]) {
                    continue;
                }
                n = n + 1;
                double mass = massesArray[i];
                int massBinInd = binInds[i];
                // The occupancy bins reject masses cheaply: an index at or past nbins, or a bin
                // with no peak, skips the nearest-peak search, while a negative index still
                // proceeds to the search.
                if (massBinInd >= nbins) {
                    continue;
                }
                if (massBinInd >= 0 && massBinInd < nbins && !bins[massBinInd]) {
                    continue;
                }
                int ind1 = ClosestIndexM(specMasses, nspec, mass);
                if (ind1 < 0) {
                    continue;
                }
                // Ppm tolerance is converted to daltons at this mass: 20 ppm at 500 gives 0.01,
                // and the distance must be strictly smaller.
                double d = Math.Abs(mass - specMasses[ind1]);
                double t = isPpm ? tolerance * mass * 1e-6 : tolerance;
                if (d < t) {
                    // used lets each peak count once; a peak of rank level 3 with topx 5 adds one
                    // hit to k[3] and k[4].
                    if (!used[ind1]) {
                        for (int j = specTopx[ind1]; j < topx; j++) {
                            k[j] = k[j] + 1;
                        }
                        used[ind1] = true;
                    }
                    // Recording the match lets later dependent masses that refer to this one be
                    // counted.
                    matched[i] = true;
                }
            }
        }

        /// <summary>
        /// Returns the index of the element of the ascending array[0..n) nearest to value, or -1
        /// when n is zero. Binary search leaves i at the insertion point, both ends clamp, and
        /// otherwise the two neighbours are compared against the midpoint. With {100, 200, 300}:
        /// 240 gives 200, 260 gives 300, and 250 ties toward the lower, 200.
        /// </summary>
        internal static int ClosestIndexM(double[] array, int n, double value) {
            if (n == 0) {
                return -1;
            }
            int i = 0, j = n;
            while (i < j) {
                int mid = (i + j) / 2;
                if (value < array[mid]) {
                    j = mid;
                } else if (value > array[mid]) {
                    i = mid + 1;
                } else {
                    return mid;
                }
            }
            if (i == 0) {
                return 0;
            }
            if (i == n) {
                return n - 1;
            }
            int lower = i - 1;

            return array[i] + array[lower] < (2 * value) ? i : lower;
        }

        /// <summary>
        /// Series types scored when b ions are not included, in scoring order; the ETD score is the
        /// maximum over them.
        /// </summary>
        internal static EtdSeriesType[] etdSeriesTypes = new EtdSeriesType[] { EtdSeriesType.Restricted, EtdSeriesType.RestrictedPlusY, EtdSeriesType.Complete, EtdSeriesType.CompletePlusY };

        /// <summary>
        /// Series types scored when b ions are included; this list has six entries, and each one is
        /// scored in this order.
        /// </summary>
        internal static EtdSeriesType[] etdSeriesTypesIncludeB = new EtdSeriesType[] { EtdSeriesType.Restricted, EtdSeriesType.RestrictedPlusY, EtdSeriesType.CompletePlusYb, EtdSeriesType.Complete, EtdSeriesType.CompletePlusY, EtdSeriesType.CompletePlusYb };

    }
}
