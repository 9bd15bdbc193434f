using BaseLibS.Data;
using BaseLibS.Mol;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;

namespace MsLib.Search
{
    public static partial class AndromedaScore
    {
        /// <summary>
        /// The fixed modifications of the parameters, in their given order.
        /// </summary>
        public static Modification2[] FixedModifications(AndromedaParams sp)
        {
            var fixedModifications = new Modification2[sp.FixedModifications.Length];
            for (int j = 0; j < fixedModifications.Length; j++)
            {
                fixedModifications[j] = new Modification2(sp.FixedModifications[j]);
            }
            return fixedModifications;
        }

        /// <summary>
        /// True when a neighbour of the inner entry i of the mass-sorted list has the same mass as
        /// mod (then its modifications are reconstructed by their hash).
        /// </summary>
        public static bool AdjacentPeptidesHaveSameMass(DatabaseModifiedPeptidePair[] peptides, int i, DatabaseModifiedPeptidePair mod)
        {
            return i > 0 && SameMass(peptides[i - 1].mass, mod.mass) ||
                   i < peptides.Length - 1 && SameMass(peptides[i + 1].mass, mod.mass);
        }

        /// <summary>
        /// The database peptide of a modified peptide, from the cache when there (any cache, e.g.
        /// a thread-safe one shared by several windows).
        /// </summary>
        public static DatabasePeptidePair GetDatabasePeptide(PeptideSet peptideSet, DatabaseModifiedPeptidePair dmp,
            ICache<long, DatabasePeptidePair> peptideCache)
        {
            if (peptideCache != null && peptideCache.TryGetValue(dmp.peptideIndex, out DatabasePeptidePair cached))
            {
                return cached;
            }
            DatabasePeptidePair dp;
            lock (peptideSet)
            {
                dp = peptideSet.GetPeptide(dmp.peptideIndex);
            }
            if (peptideCache != null && !peptideCache.ContainsKey(dmp.peptideIndex))
            {
                peptideCache.Add(dmp.peptideIndex, dp);
            }
            return dp;
        }

        /// <summary>
        /// Scores the first nmasses theoretical masses against a spectrum with the cached score
        /// function. A mass with a predicted intensity of 0 (when intensities are given) is not
        /// tried, and a dependent mass (loss peak, dependent[i] = index of its parent, -1 for none)
        /// only when its parent matched. Row 0 of the caller's buffers receives the counts:
        /// mstc[0] = number of masses tried, mstt[0, t] = matched peaks among the top t+1 of each
        /// window. nmatched = matched spectrum peaks at full depth. With useCorrection, the
        /// mass/cleavage correction of the ordinary search is added.
        /// </summary>
        public static double ScoreQSearchEngineM(int nmasses, double[] masses, short[] intensities, short[] dependent,
            int nspec, double[] specMasses, int[] specTopx, bool[] used, double tolerance, bool isPpm, int topx, int[] mstc,
            double[,] mstt, double mass, bool[] bins, int nbins, int[] binInds, ICachedAndromedaScore cachedScore,
            int[] intensityPredictionEnd, out int nmatched, bool useCorrection, bool consecutiveCleave, int ncleave)
        {
            int[] k = new int[topx];
            bool[] matched = new bool[nmasses];
            for (int j = 0; j < nspec; j++)
            {
                used[j] = false;
            }
            int n = 0;
            nmatched = 0;
            if (specMasses != null && nspec > 0)
            {
                for (int i = 0; i < nmasses; i++)
                {
                    if (intensities != null && i < intensities.Length && intensities[i] <= 0)
                    {
                        continue;
                    }
                    if (dependent != null && dependent[i] >= 0 && !matched[dependent[i]])
                    {
                        continue;
                    }
                    n++;
                    int binInd = binInds[i];
                    if (binInd >= nbins || binInd >= 0 && !bins[binInd])
                    {
                        continue;
                    }
                    int ind = ClosestIndexM(specMasses, nspec, masses[i]);
                    if (ind < 0)
                    {
                        continue;
                    }
                    double t = isPpm ? tolerance * masses[i] * 1e-6 : tolerance;
                    if (System.Math.Abs(masses[i] - specMasses[ind]) >= t)
                    {
                        continue;
                    }
                    matched[i] = true;
                    if (used[ind])
                    {
                        continue;
                    }
                    used[ind] = true;
                    nmatched++;
                    for (int j = specTopx[ind]; j < topx; j++)
                    {
                        k[j]++;
                    }
                }
            }
            if (mstc != null && mstc.Length > 0)
            {
                mstc[0] = n;
            }
            if (mstt != null && mstt.GetLength(0) > 0)
            {
                for (int j = 0; j < topx && j < mstt.GetLength(1); j++)
                {
                    mstt[0, j] = k[j];
                }
            }
            double score = cachedScore.ScoreFunc(n, k, mass);
            if (useCorrection)
            {
                score += Correction(mass, 0, ncleave, consecutiveCleave);
            }
            return score;
        }
    }
}
