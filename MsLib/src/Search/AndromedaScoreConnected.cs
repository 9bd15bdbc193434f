/*
 * Scores a candidate peptide against a measured MS/MS peak list using the peptide's theoretical
 * fragment masses and a binomial model in which each matched spectrum peak adds a weight chosen by
 * how many of its neighbouring fragments also matched. The CID and ETD entry points get the
 * fragment masses, with their dependency and neighbour links and bin indices, from a shared cache
 * or by generating them. Both then call ScoreQSearchEngineM. That method first runs
 * CountMatchesQSearchEngineM, which sets n and overwrites the caller's k array with a summed
 * weight for each topx level. ScoreFuncM then takes the best binomial score over a range of topx
 * levels.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using MsLib.Annot;
using MsLib.Fragment;
using BaseLibS.Param;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Search
{
    /// <summary>
    /// Holds no instance state; the only shared state is the static locker that guards the
    /// fragment-mass cache for every caller.
    /// </summary>
    public static class AndromedaScoreConnected
    {
        /// <summary>
        /// Returns the connection-weighted score of one peptide under CID-type fragmentation. Side
        /// effects: it overwrites used and k for the caller, and on a cache miss it adds an entry
        /// to massListCache.
        /// </summary>
        internal static double ScoreSearchEngineCidImpl(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k,
     string sequence, long peptideIndex, PeptideModificationInfo fixedMods,
     double tolerance, bool isPpm, int charge, int topx,
     PeptideModificationState varMods, FragmentationType fragType,
     bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
     ICache<MassListKey, MassListValue> massListCache, double mass, int nmods,
     int ncleave, bool consecutiveCleave, bool useCorrection,
     Func<double, int, int, bool, double> correction,
     double[] fixedMasses, char[] fixedMassesAas,
     Modification fixedNtermMod, Modification fixedCtermMod,
     bool[] bins, int nbins, double f,
     Dictionary<ushort, Modification2> specialMods, bool neutralLoss,
     bool secondLoss, float connectedScore0, float connectedScore1, float connectedScore2,
     bool cacheBinInds, double topxWindow)
        {
            double[] massesArray;
            int nmasses;
            short[] dependentArray, leftArray, rightArray;
            int[] binInds;
            // A null cache means fragment masses and bin indices are generated afresh on every
            // call.
            if (massListCache != null)
            {
                var key = new MassListKeyCid(peptideIndex, varMods, higherCharges, neutralLoss, secondLoss, fixedMassesAas);
                // The lookup, the generation on a miss and the insert all run inside one lock.
                // This keeps two threads from adding the same key, but it also means fragment
                // generation on a miss blocks every other scoring thread, including ETD ones.
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue value = massListCache[key];
                        dependentArray = value.Dependent;
                        massesArray = value.Masses;
                        nmasses = value.MassesLen;
                        leftArray = value.Left;
                        rightArray = value.Right;
                        // With cacheBinInds off, bin indices are recomputed from the current isPpm
                        // and f on each hit. With it on, the stored indices are reused as computed
                        // when the entry was created.
                        binInds = cacheBinInds ? value.BinInds :
                            MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
                    }
                    else
                    {
                        nmasses = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge,
                             out massesArray, out dependentArray, true, out leftArray, out rightArray,
                             neutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses,
                             fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
                        // The value keeps the mass array together with its dependent, left and
                        // right links, because the scoring step indexes all four by the same
                        // fragment position.
                        MassListValue value = new MassListValue(massesArray, nmasses, null, dependentArray, leftArray, rightArray);
                        binInds = MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
                        if (cacheBinInds)
                        {
                            value.BinInds = binInds;
                        }
                        massListCache.Add(key, value);
                    }
                }
            }
            else
            {
                nmasses = fragType.GetQueryMassesNoAnnot(sequence, fixedMods, varMods, charge,
                     out massesArray, out dependentArray, true, out leftArray, out rightArray,
                     neutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses,
                     fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
                binInds = MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
            }

            // Both the cached and uncached paths reach this call with masses, link arrays and
            // binInds aligned over the first nmasses entries.
            double r = ScoreQSearchEngineM(nmasses, massesArray, dependentArray, leftArray, rightArray,
                nspec, specMasses, specTopx, used, tolerance, isPpm,
                topx, k, mass, nmods, ncleave, consecutiveCleave,
                useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            return r;
        }

        /// <summary>
        /// ETD counterpart of ScoreSearchEngineCidImpl. Its cache key also includes the ETD series
        /// type, neutral-loss and second-loss generation are always passed as false, and fragments
        /// come from the static FragmentationTypeEtd generator instead of a fragType instance.
        /// </summary>
        internal static double ScoreSearchEngineEtd(int nspec, double[] specMasses, int[] specTopx, bool[] used, float[] k,
            string sequence, long peptideIndex, PeptideModificationInfo fixedMods,
            double tolerance, bool isPpm, int charge, int topx,
            PeptideModificationState varMods, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            ICache<MassListKey, MassListValue> massListCache, double mass, int nmods,
            int ncleave, bool consecutiveCleave, bool useCorrection,
            Func<double, int, int, bool, double> correction, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods,
            float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, double topxWindow)
        {
            double[] massesArray;
            int nmasses;
            short[] dependentArray, leftArray, rightArray;
            int[] binInds;
            if (massListCache != null)
            {
                var key = new MassListKeyEtd(peptideIndex, varMods, higherCharges, fixedMassesAas, type);
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue value = massListCache[key];
                        dependentArray = value.Dependent;
                        leftArray = value.Left;
                        rightArray = value.Right;
                        massesArray = value.Masses;
                        nmasses = value.MassesLen;
                        binInds = cacheBinInds ? value.BinInds :
                            MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
                    }
                    else
                    {
                        // The two false arguments after rightArray are in the positions that the
                        // CID path fills with neutralLoss and secondLoss.
                        nmasses = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, null, null, null, null,
                            fixedMods, varMods, charge, out massesArray, out dependentArray, true, out leftArray, out rightArray, false, false,
                            higherCharges, includeWater, includeAmmonia, dependentLosses,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
                        MassListValue value = new MassListValue(massesArray, nmasses, null, dependentArray, leftArray, rightArray);
                        binInds = MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
                        if (cacheBinInds)
                        {
                            value.BinInds = binInds;
                        }
                        massListCache.Add(key, value);
                    }
                }
            }
            else
            {
                nmasses = FragmentationTypeEtd.GetQueryMassesNoAnnot(sequence, null, null, null, null,
                    fixedMods, varMods, charge, out massesArray, out dependentArray, true, out leftArray, out rightArray, false, false,
                    higherCharges, includeWater, includeAmmonia, dependentLosses,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
                binInds = MassListValue.CalcBinInds(massesArray, nmasses, isPpm, f);
            }

            double r = ScoreQSearchEngineM(nmasses, massesArray, dependentArray, leftArray, rightArray,
                nspec, specMasses, specTopx, used, tolerance, isPpm,
                topx, k, mass, nmods, ncleave, consecutiveCleave,
                useCorrection, correction, bins, nbins, binInds,
                connectedScore0, connectedScore1, connectedScore2, topxWindow);
            return r;
        }

        /// <summary>
        /// Two-step pipeline: matching fills k and n, then scoring reads them. k is both an output
        /// of the first step and an input to the second.
        /// </summary>
        internal static double ScoreQSearchEngineM(int nmasses, double[] masses, short[] dependent, short[] left, short[] right, int nspec, double[] specMasses,
    int[] specTopx, bool[] used, double tolerance, bool isPpm, int topx, float[] k, double mass, int nmods,
    int ncleave, bool consecutiveCleave, bool useCorrection, Func<double, int, int, bool, double> correction,
    bool[] bins, int nbins, int[] binInds, float connectedScore0, float connectedScore1, float connectedScore2,
    double topxWindow)
        {
            int n;
            CountMatchesQSearchEngineM(nmasses, masses, dependent, left, right, nspec, specMasses,
                specTopx, tolerance, isPpm, out n, topx, k, used, bins, nbins, binInds, connectedScore0,
                connectedScore1, connectedScore2);
            return ScoreFuncM(n, k, topx, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, 
                topxWindow);
        }
        /// <summary>
        /// Tries each topx level from topx down to the mass-dependent minimum, using k[i] as the
        /// weight at level i + 1, and keeps the largest score. Because max starts at 0, a peptide
        /// whose every candidate score is zero or negative returns 0.
        /// </summary>
        internal static double ScoreFuncM(int n, float[] k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave,
            bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow)
        {
            // The lower bound is the smaller of the two limits. For example, if GetMinTopx gives 4
            // and topx is 10, levels 3 through 9 in k are tried, which is topx 4 to 10.
            int minTopx = Math.Min(AndromedaScorePositioning.GetMinTopx(mass) - 1, topx - 1);
            double max = 0;
            for (int i = topx - 1; i >= minTopx; i--)
            {
                double score = ScoreFunc(n, k[i], i + 1, mass, nmods, ncleave, consecutiveCleave, useCorrection, correction, topxWindow);
                if (score > max)
                {
                    max = score;
                }
            }
            return max;
        }
        /// <summary>
        /// Adds the caller's correction term, built from mass, modification count and missed
        /// cleavages, on top of the binomial score only when useCorrection is set. correction is
        /// not called otherwise, so it may be null then.
        /// </summary>
        public static double ScoreFunc(int n, float k, int topx, double mass, int nmods, int ncleave, bool consecutiveCleave,
    bool useCorrection, Func<double, int, int, bool, double> correction, double topxWindow)
        {
            if (useCorrection)
                return ScoreFuncImpl(n, k, topx, topxWindow) + correction(mass, nmods, ncleave, consecutiveCleave);
            else
                return ScoreFuncImpl(n, k, topx, topxWindow);
        }
        /// <summary>
        /// Computes a tail probability over i from floor(k) to n with per-peak success probability
        /// p, then returns -ln(prob) times 10 divided by AndromedaScorePositioning.log10. A smaller
        /// tail probability therefore gives a higher score.
        /// </summary>
        internal static double ScoreFuncImpl(int n, float k, int topx, double topxWindow)
        {
            // p is capped at 0.5. With topxWindow 100, topx 10 gives p = 0.1, while topx 60 would
            // give 0.6 and is clamped to 0.5.
            double p = Math.Min(topx / topxWindow, 0.5);
            double logP = Math.Log(p);
            double logQ = Math.Log(1 - p);
            double prob;
            int k1;
            {
                prob = 0;
                // k here is a summed connection weight, not an integer count. Terms strictly above
                // floor(k) get full weight in the loop below.
                k1 = (int)Math.Floor(k);
                for (int i = k1 + 1; i <= n; i++)
                {
                    prob += Math.Exp(-AndromedaScorePositioning.LnProb(n, i, logP, logQ));
                }
                // The term at floor(k) is weighted by one minus the fractional part of k. So
                // k = 3.4 weights the i = 3 term by 0.6 instead of 1, which makes the
                // score vary smoothly with fractional connection weights.
                prob += (k1 + 1 - k) * Math.Exp(-AndromedaScorePositioning.LnProb(n, k1, logP, logQ));
                // If prob is 0, for example when k exceeds n and the fractional term vanishes, the
                // log makes the score infinite.
                prob = -Math.Log(prob);
            }
            return 10 * prob / AndromedaScorePositioning.log10;
        }

        /// <summary>
        /// For every theoretical fragment, finds the nearest spectrum peak within tolerance. n ends
        /// as the number of fragments considered, which is not the number matched. k[0..topx-1]
        /// ends as the summed connection weights of matched peaks at each topx level.
        /// </summary>
        private static void CountMatchesQSearchEngineM(int nmasses, double[] massesArray, short[] dependentArray, short[] left, short[] right, int nspec,
            double[] specMasses, int[] specTopx, double tolerance, bool isPpm, out int n, int topx, float[] k, bool[] used, bool[] bins, int nbins, int[] binInds,
            float connectedScore0, float connectedScore1, float connectedScore2)
        {
            // For each spectrum peak, this holds the fragment positions matched to it. An entry
            // stays null until its first match.
            HashSet<short>[] matches = new HashSet<short>[nspec];
            bool[] peakMatched = new bool[nmasses];
            // Needs topx <= k.Length, because levels up to topx - 1 are written here and copied
            // into k.
            float[] connectScore = new float[k.Length]; // for each topx
            // used is cleared before the empty-spectrum check, so it is reset even when nothing is
            // matched. In that empty case n is 0 and k keeps whatever values it had.
            for (int i = 0; i < nspec; i++)
            {
                used[i] = false;
            }
            if (specMasses == null || nspec == 0)
            {
                n = 0;
            }
            else
            {
                n = 0;
                for (int i = 0; i < nmasses; i++)
                {
                    // A dependent fragment is skipped, and not counted in n, unless the fragment
                    // it depends on has already matched. This relies on the parent appearing
                    // earlier in the mass array; a parent listed later is still unmatched at this
                    // point.
                    if (dependentArray != null && dependentArray[i] >= 0 && !peakMatched[dependentArray[i]])
                    {
                        continue;
                    }
                    // n is incremented before the bin test, so fragments rejected by the bin
                    // filter still count toward the number of trials.
                    n++;
                    double measuredMass = massesArray[i];

                    int binind = binInds[i];
                    // An index at or beyond nbins, or an in-range bin that is false, skips the
                    // match attempt. A negative index passes through to matching.
                    if (binind >= nbins || binind >= 0 && binind < nbins && !bins[binind])
                    {
                        continue;
                    }
                    // A negative index from ClosestIndexM means no candidate peak was found, so
                    // the fragment cannot match.
                    int ind = AndromedaScore.ClosestIndexM(specMasses, nspec, measuredMass);
                    if (ind < 0)
                    {
                        continue;
                    }
                    double error = Math.Abs(measuredMass - specMasses[ind]);
                    // A ppm tolerance scales with the fragment mass. For example, 20 ppm at 1000
                    // gives an absolute tolerance of 0.02.
                    double tol = isPpm ? tolerance * measuredMass * 1e-6 : tolerance;
                    if (error < tol)
                    {
                        used[ind] = true;
                        peakMatched[i] = true;
                        if (matches[ind] == null)
                        {
                            matches[ind] = new HashSet<short>();
                        }
                        // Several fragments can land on the same spectrum peak; the set collects
                        // them all so connectivity can be judged from any of them.
                        matches[ind].Add((short)i);
                    }
                }
                for (int i = 0; i < nspec; i++)
                {
                    if (used[i])
                    {
                        // Only peaks with used set reach this call, and each of those got a
                        // non-null set at match time.
                        int conn = IsConnected(matches[i], left, right, peakMatched);
                        // A peak of rank specTopx[i] contributes to every topx level at or above
                        // its rank. A peak ranked 3 with topx 10 therefore adds its weight to
                        // levels 3 through 9.
                        for (int j = specTopx[i]; j < topx; j++)
                        {
                            //scores multiply in regular prob space
                            //  so they add in log space
                            if (conn == 0)
                                connectScore[j] += connectedScore0;
                            else if (conn == 1)
                                connectScore[j] += connectedScore1;
                            else
                                connectScore[j] += connectedScore2;
                        }
                    }
                }
                // k is overwritten only up to topx; entries at or beyond topx keep their earlier
                // values.
                for (int i = 0; i < topx; i++)
                {
                    k[i] = connectScore[i];
                }
            }
        }

        /// <summary>
        /// Returns the best connection count, 0 to 2, among all fragments matched to one peak. Any
        /// exception, such as from a null set or a null or short link array, is reported as 0
        /// connections.
        /// </summary>
        internal static int IsConnected(HashSet<short> s, short[] left, short[] right, bool[] matched)
        {
            try
            {
                //each fragment can count twice since it could have up to two connections
                int c = 0;
                foreach (short i in s)
                {
                    c = Math.Max(IsConnected(left[i], right[i], matched), c);
                }
                return c;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts how many of a fragment's neighbours matched. A negative left or right index means
        /// there is no neighbour on that side, so the result is 0, 1 or 2.
        /// </summary>
        internal static int IsConnected(short left, short right, bool[] matched)
        {
            int c = 0;
            if (left >= 0)
            {
                if (matched[left])
                {
                    c++;
                }
            }
            if (right >= 0)
            {
                if (matched[right])
                {
                    c++;
                }
            }
            return c;
        }

        /// <summary>
        /// Static and shared by the CID and ETD methods, so cache access is serialized across both
        /// fragmentation types.
        /// </summary>
        static readonly object locker = new object();
    }
}
