/*
 * Finds modification sites on protein groups, scores how well each is localized and filters them
 * by a target-decoy FDR. For each internal modification, DetermineSites places every modified
 * peptide on the first protein of its group and makes one site per occurrence of each target amino
 * acid. It scores each site overall and per experiment, keeps the well-localized ones and merges
 * duplicates before storing them in CombinedData. UpdateSites recomputes those scores for stored
 * sites. FilterSites reads the sites back, ranks them by the PEP of their best evidence and keeps,
 * per amino acid, the largest prefix whose reverse-to-target ratio stays within the site FDR.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Base;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;

namespace MaxQuantPLibS.ProteinTasks
{
    public static class SiteDetection
    {
        /// <summary>
        /// Each site array is passed with its modification position i and the total count. With no
        /// modifications the loop does nothing and InitSites is called instead.
        /// </summary>
        public static void DetermineSites(CombinedData cdata, MaxQuantParams mqpar, ProteinSet proteinSet)
        {
            var mods = cdata.GetInternalModifications();
            for (var i = 0; i < mods.Length; i++)
            {
                var modification = mods[i];
                var sites = DetermineSites(cdata, Tables.Modifications[modification], mqpar, proteinSet);
                cdata.SetSites(sites, i, mods.Length);
            }

            if (mods.Length == 0)
            {
                cdata.InitSites();
            }
        }

        /// <summary>
        /// Recomputes only the overall and per-experiment best-localization values of sites already
        /// held for each modification; no site is added or removed.
        /// </summary>
        public static void UpdateSites(CombinedData cdata, MaxQuantParams mqpar)
        {
            var mods = cdata.GetInternalModifications();
            var nmods = mods.Length;
            for (var j = 0; j < nmods; j++)
            {
                var modification = Tables.Modifications[mods[j]];
                for (var i = 0; i < cdata.GetSiteCount(j); i++)
                {
                    var site = cdata.GetSiteAt(i, j);
                    // This map holds only the site's own peptides, which CalcBestLocalization
                    // looks up by peptide id.
                    var pepMap = site.GetPeptideMapSmall(cdata.GetPeptides());
                    CalcBestLocalization(site, modification.Index, pepMap);
                    if (mqpar.HasExperiments)
                    {
                        foreach (var exp in mqpar.AllExperimentValues)
                        {
                            CalcBestLocalization(site, modification.Index, exp, mqpar.GetFileIndices(exp), pepMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the sites of one modification. Each target amino acid is handled separately, and
        /// the results are joined in amino acid order.
        /// </summary>
        private static Site[] DetermineSites(CombinedData cdata, Modification mod, BasicParams mqpar, ProteinSet proteinSet)
        {
            var nPg = cdata.ProteinGroupCount;
            var allSites = new List<Site>();
            var pepList = cdata.GetPeptides();
            for (var j = 0; j < mod.AaCount; j++)
            {
                var sites = new List<Site>();
                for (var i = 0; i < nPg; i++)
                {
                    var pg = cdata.GetProteinGroupAt(i);
                    var pepMap = pg.GetPeptideMap(pepList);
                    // Site positions are measured in the sequence of the group's first protein
                    // only.
                    var prId = pg.GetProteinId(0);
                    var seq = proteinSet.Get(prId).AaSequence;
                    var siteMap = new Dictionary<int, Site>();

                    // Several modified forms can share one peptide; this set makes each peptide
                    // add to a group's sites only once.
                    var removed = new HashSet<int>();
                    foreach (var modPepId in pg.GetModifiedPeptideIds(pepMap))
                    {
                        var modPep = cdata.GetModifiedPeptideAt(modPepId, pepMap);
                        // Only modified peptides that carry this modification at least once are
                        // considered.
                        var isModified = modPep.Counts.GetModificationCount(mod.Index) != 0;
                        if (!isModified)
                        {
                            continue;
                        }
                        if (removed.Contains(modPep.PeptideId))
                        {
                            continue;
                        }
                        removed.Add(modPep.PeptideId);
                        var pep = pepMap[modPep.PeptideId];
                        var pepSeq = pep.Sequence;
                        // Only the first ordinal match of the peptide in the protein sequence is
                        // used, and peptides not found there add no site. For example, peptide
                        // PEPSTIDES found at index 10 with target S gives sites at positions 13
                        // and 18.
                        var index = seq.IndexOf(pepSeq, System.StringComparison.InvariantCulture);
                        if (index < 0)
                        {
                            continue;
                        }
                        var pos = GetPositions(pepSeq, mod.GetAaAt(j));
                        foreach (var positionWithinPeptide in pos)
                        {
                            var posWithinPg = index + positionWithinPeptide;
                            if (!siteMap.ContainsKey(posWithinPg))
                            {
                                siteMap.Add(posWithinPg, new Site(i, posWithinPg, mod.GetAaAt(j), mod.Index));
                            }
                            // A site gathers every peptide covering it, each with the site's own
                            // position within that peptide.
                            siteMap[posWithinPg].AddPeptide(modPep.PeptideId, positionWithinPeptide);
                        }
                    }

                    var siteArr = siteMap.Values.ToArray();
                    foreach (var site in siteArr)
                    {
                        var peptideMap = site.GetPeptideMapSmall(pepList);
                        CalcBestLocalization(site, mod.Index, peptideMap);
                        if (mqpar.HasExperiments)
                        {
                            foreach (var exp in mqpar.AllExperimentValues)
                            {
                                CalcBestLocalization(site, mod.Index, exp, mqpar.GetFileIndices(exp), peptideMap);
                            }
                        }
                        // BestLocScoreDiff starts as NaN and becomes a number only when some
                        // evidence qualifies. Sites without qualifying evidence therefore fail
                        // this comparison and are dropped, as are sites with a clearly negative
                        // score difference.
                        if (site.BestLocScoreDiff >= -0.0000001) sites.Add(site);
                    }

                }
                // Sites collected from all protein groups for this amino acid are compared
                // pairwise. A later site that is SameAs an earlier one is merged into the earlier
                // one, and its slot is set to null so it is skipped from then on and not returned.
                foreach (var site in sites) site.Sort2();
                for (var i = 0; i < sites.Count; i++)
                {
                    if (sites[i] == null)
                        continue;
                    for (var k = i + 1; k < sites.Count; k++)
                    {
                        if (sites[k] == null)
                            continue;
                        if (sites[i].SameAs(sites[k]))
                        {
                            sites[i].Incorporate(sites[k]);
                            sites[k] = null;
                        }
                    }
                }

                foreach (var site in sites)
                {
                    if (site != null) allSites.Add(site);
                }
            }
            return allSites.ToArray();
        }

        /// <summary>
        /// Computes the overall best values. A null raw-file set lets evidence from every raw file
        /// count, and the results are written straight onto the site.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double bestLocProb, bestScoreDiff;
            int bestLocEvidenceIndex, bestScoreEvidenceIndex, bestDeltaScoreEvidenceIndex, bestPepEvidenceIndex;
            CalcBestLocalization(site, modIndex, null, out bestLocProb, out bestScoreDiff, out bestLocEvidenceIndex, out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex, peptideMap);
            site.BestLocProb = bestLocProb;
            site.BestLocScoreDiff = bestScoreDiff;
            site.BestLocEvidenceIndex = bestLocEvidenceIndex;
            site.BestScoreEvidenceIndex = bestScoreEvidenceIndex;
            site.BestDeltaScoreEvidenceIndex = bestDeltaScoreEvidenceIndex;
            site.BestPepEvidenceIndex = bestPepEvidenceIndex;
        }

        /// <summary>
        /// Per-experiment variant: only evidence from the experiment's raw files counts, and the
        /// results are stored on the site under the experiment name.
        /// </summary>
        private static void CalcBestLocalization(Site site, ushort modIndex, string exp, ICollection<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            double bestLocProb, bestScoreDiff;
            int bestLocEvidenceIndex, bestScoreEvidenceIndex, bestDeltaScoreEvidenceIndex, bestPepEvidenceIndex;
            CalcBestLocalization(site, modIndex, rawFileIndices, out bestLocProb, out bestScoreDiff, out bestLocEvidenceIndex, out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex, peptideMap);
            site.AddLocalization(exp, bestLocProb, bestScoreDiff, bestLocEvidenceIndex);
            site.AddBestScore(exp, bestScoreEvidenceIndex, bestPepEvidenceIndex);
        }

        private static void CalcBestLocalization(
            Site site,
            ushort modIndex,
            ICollection<int> rawFileIndices,
            out double bestProb,
            out double bestScoreDiff,
            out int bestLocEvidenceIndex,
            out int bestScoreEvidenceIndex,
            out int bestDeltaScoreEvidenceIndex,
            out int bestPepEvidenceIndex,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            // With nmod set to 1, a modification-specific peptide must carry this modification at
            // least once.
            CalcBestLocalizationGeN(site, modIndex, rawFileIndices, out bestProb, out bestScoreDiff, out bestLocEvidenceIndex, out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex, 1, peptideMap);
        }

        /// <summary>
        /// Scans every evidence of every modified form of the site's peptides. It picks, each on
        /// its own, the evidence with the highest localization probability, the highest score, the
        /// highest delta score and the lowest PEP. The comparisons use &gt;= and &lt;=, so a later
        /// evidence wins ties. Each pick needs a score difference at the site of at least -0.0001.
        /// </summary>
        private static void CalcBestLocalizationGeN(
            Site site,
            ushort modIndex,
            ICollection<int> rawFileIndices,
            out double bestProb,
            out double bestScoreDiff,
            out int bestLocEvidenceIndex,
            out int bestScoreEvidenceIndex,
            out int bestDeltaScoreEvidenceIndex,
            out int bestPepEvidenceIndex,
            int nmod,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            bestProb = 0;
            // NaN marks that no evidence was chosen for localization; DetermineSites drops such
            // sites.
            bestScoreDiff = double.NaN;
            bestLocEvidenceIndex = -1;
            bestScoreEvidenceIndex = -1;
            bestDeltaScoreEvidenceIndex = -1;
            bestPepEvidenceIndex = -1;
            double bestScore = 0, bestDeltaScore = 0, bestPep = double.MaxValue;
            var pepIds = site.PepIds;
            var positions = site.PosWithinPep;
            for (var index = 0; index < pepIds.Count; index++)
            {
                // pepIds and positions are parallel lists: positions[index] is the site's position
                // within peptide pepIds[index].
                var peptide = peptideMap[pepIds[index]];
                foreach (var modPep in peptide.ModificationSpecificPeptides)
                {
                    var gln = modPep.Counts.GetModificationCount(modIndex);
                    if (gln < nmod) continue;
                    foreach (var evidence in modPep.Evidence)
                    {
                        if (rawFileIndices != null && !rawFileIndices.Contains(evidence.RawFileIndex)) continue;
                        var best = evidence.GetBestScoreMsmsHit();
                        var bestDelta = evidence.GetBestDeltaScoreMsmsHit();
                        var bestBestPep = evidence.GetBestPepMsmsHit();
                        if (best != null)
                        {
                            var score = best.Score;
                            var deltascore = bestDelta.Score;
                            // Probability and score difference come from the best-scoring hit, for
                            // this modification at the site's position within the peptide.
                            var prob = best.GetPositionalProbability(modIndex, positions[index]);
                            var scorediff = best.GetScoreDiff(modIndex, positions[index]);
                            if (prob >= bestProb && scorediff >= -0.0001)
                            {
                                bestProb = prob;
                                bestLocEvidenceIndex = evidence.Id;
                                bestScoreDiff = scorediff;
                            }
                            if (score >= bestScore && scorediff >= -0.0001)
                            {
                                bestScore = score;
                                bestScoreEvidenceIndex = evidence.Id;
                            }
                            if (deltascore >= bestDeltaScore && scorediff >= -0.0001)
                            {
                                bestDeltaScore = deltascore;
                                bestDeltaScoreEvidenceIndex = evidence.Id;
                            }
                            if (bestBestPep != null)
                            {
                                var pep = bestBestPep.Pep;
                                if (pep <= bestPep && scorediff >= -0.0001)
                                {
                                    bestPep = pep;
                                    bestPepEvidenceIndex = evidence.Id;
                                }
                            }
                        }
                        else
                        {
                            // Evidence without an MS/MS hit counts only as a zero-valued fallback.
                            // It is taken while the running best is still 0, so any later evidence
                            // with a positive value replaces it.
                            if (0 >= bestProb)
                            {
                                bestProb = 0;
                                bestLocEvidenceIndex = evidence.Id;
                                bestScoreDiff = 0;
                            }
                            if (0 >= bestScore)
                            {
                                bestScore = 0;
                                bestScoreEvidenceIndex = evidence.Id;
                            }
                            if (0 >= bestDeltaScore)
                            {
                                bestDeltaScore = 0;
                                bestDeltaScoreEvidenceIndex = evidence.Id;
                            }
                            // fallback solution when there is no msms information
                            if (bestPep == double.MaxValue)
                            {
                                // bestPep stays at MaxValue here, so any later evidence with an
                                // MS/MS PEP takes over this index.
                                bestPepEvidenceIndex = evidence.Id;
                            }                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the zero-based indices where c occurs, e.g. PEPSTIDES with S gives 3 and 8; the
        /// array is empty if c does not occur.
        /// </summary>
        private static IEnumerable<int> GetPositions(string seq, char c)
        {
            var list = new List<int>();
            for (var i = 0; i < seq.Length; i++)
            {
                var ch = seq[i];
                if (ch == c)
                {
                    list.Add(i);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reads the sites back first. For each modification, it keeps the sites whose best-PEP
        /// evidence passes the per-amino-acid FDR and passes ExtractSites both the kept old indices
        /// and their new positions.
        /// </summary>
        internal static void FilterSites(MaxQuantParams mqpar, CombinedData cData)
        {
            cData.ReadSites();
            var mods = cData.GetInternalModifications();
            var nmod = mods.Length;
            for (var j = 0; j < nmod; j++)
            {
                var modification = Tables.Modifications[mods[j]];
                // Each target amino acid gets its own group index, so FDR is estimated separately
                // per amino acid. A site residue missing from the modification's list would throw
                // on lookup.
                var aa2ind = GetAa2Ind(modification, true);

                var siteCount = cData.GetSiteCount(j);
                var scores = new double[siteCount];
                var peps = new double[siteCount];
                var aa = new int[siteCount];
                var rev = new bool[siteCount];
                for (var i = 0; i < siteCount; i++)
                {
                    var site = cData.GetSiteAt(i, j);
                    var evidence = cData.GetEvidenceAt(site.BestPepEvidenceIndex);
                    // When no evidence is returned for the site, it is ranked with score 0 and PEP
                    // 1.
                    scores[i] = evidence?.GetScore() ?? 0;
                    peps[i] = evidence?.GetPep() ?? 1;
                    aa[i] = aa2ind[site.Aa];
                    rev[i] = IsReverse(site, cData);
                }

                var valids = GetValidSites(mqpar.siteFdr, scores, peps, aa, rev);
                var inv = CreateInverse(valids);
                cData.ExtractSites(j, valids, inv);
            }
        }

        /// <summary>
        /// A site counts as reverse only if every one of its peptides is reverse; a single forward
        /// peptide makes it a target. A site with no peptides returns true.
        /// </summary>
        public static bool IsReverse(Site site, CombinedData combinedData)
        {
            foreach (var pepId in site.PepIds)
            {
                var pep = combinedData.GetPeptideAt(pepId);
                if (!pep.Reverse)
                {
                    return false;
                }
            }
            return true;
        }

        private static Dictionary<char, int> GetAa2Ind(Modification m, bool separateAas)
        {
            var aa2ind = new Dictionary<char, int>();
            for (var i = 0; i < m.AaCount; i++)
            {
                aa2ind.Add(m.GetAaAt(i), separateAas ? i : 0);
            }
            return aa2ind;
        }

        /// <summary>
        /// Maps each kept old site index to its position in the kept list, e.g. valids 2, 5, 9 give
        /// 2→0, 5→1, 9→2. A repeated value would make Add throw.
        /// </summary>
        internal static Dictionary<int, int> CreateInverse(IList<int> valids)
        {
            var inv = new Dictionary<int, int>();
            for (var i = 0; i < valids.Count; i++)
            {
                inv.Add(valids[i], i);
            }
            return inv;
        }

        /// <summary>
        /// Runs the FDR cut within each amino acid group, maps the winners back from group-local to
        /// site indices and returns them sorted ascending.
        /// </summary>
        private static int[] GetValidSites(double fdr, IList<double> scores, IList<double> peps, IList<int> aa, IList<bool> reverse)
        {
            var valids = new List<int>();
            var u = ArrayUtils.UniqueValues(aa);
            foreach (var a in u)
            {
                var inda = ArrayUtils.IndicesOf(aa, a);
                var subvalid = GetValidsScores(fdr, ArrayUtils.SubArray(scores, inda), ArrayUtils.SubArray(peps, inda), ArrayUtils.SubArray(reverse, inda));
                valids.AddRange(ArrayUtils.SubArray(inda, subvalid));
            }
            valids.Sort();
            return valids.ToArray();
        }

        /// <summary>
        /// Ranks sites by PEP with ArrayUtils.Order and computes a running reverse/target ratio at
        /// each rank. fdr is indexed by rank, not by site.
        /// </summary>
        private static int[] GetValidsScores(double fdrThresh, IList<double> scores, IList<double> peps, IList<bool> reverse)
        {
            var pepArr = ArrayUtils.Order(peps);
            var fdr = new double[scores.Count];
            var nrev = 0;
            var ntarget = 0;
            for (var i = 0; i < pepArr.Length; i++)
            {
                // Sites with a NaN score count as neither target nor reverse and are never
                // returned.
                if (double.IsNaN(scores[pepArr[i]]))
                {
                    fdr[i] = double.NaN;
                    continue;
                }
                if (reverse[pepArr[i]])
                {
                    nrev++;
                }
                else
                {
                    ntarget++;
                }
                // Example with ranks target, target, reverse: the ratios are 0/1, 0/2 and 1/2 =
                // 0.5. A reverse at the first rank, with no target yet, gives 1/0 = infinity.
                fdr[i] = nrev / (double)ntarget;
            }
            // Scanning from the worst rank, the first rank whose ratio is within the threshold
            // marks the cut. With threshold 0.01 in the example above, ranks 0 and 1 are kept. NaN
            // ratios never pass.
            for (var i = pepArr.Length - 1; i >= 0; i--)
            {
                if (fdr[i] <= fdrThresh)
                {
                    System.Array.Resize(ref pepArr, i + 1);
                    var newValidList = new List<int>();
                    foreach (var j in pepArr)
                    {
                        if (double.IsNaN(scores[j])) continue;
                        newValidList.Add(j);
                    }
                    return newValidList.ToArray();
                }
            }
            // The result is empty when no rank passes the threshold, which includes the case of no
            // sites.
            return new int[0];
        }
    }
}
