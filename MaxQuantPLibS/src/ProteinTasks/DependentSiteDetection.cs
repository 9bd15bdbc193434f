/*
 * Runs a pass over the combined data's protein groups for each cluster and stores the resulting
 * dependent sites back on the combined data, one cluster index at a time. For each group, the
 * first protein id is looked up in the protein set. The sequence of each of the group's modified
 * peptides is checked against that protein's peptide index, and a miss stops the run with an
 * exception. The candidate sites from a round are sorted, merged pairwise where SameAs holds, and
 * the survivors are appended to the cluster's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Parse;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Table;
using MsLib.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;

#pragma warning disable 162

namespace MaxQuantPLibS.ProteinTasks
{
    public static class DependentSiteDetection
    {
        /// <summary>
        /// Calls SetDependentSites once per cluster, passing the index and the total count; when
        /// nclusters is zero the loop does nothing and InitDependentSites runs instead.
        /// </summary>
        public static void DetermineSites(CombinedData cdata, MaxQuantParams mqpar, 
            ProteinSet proteinSet, int nclusters)
        {
            for (int icluster = 0; icluster < nclusters; icluster++)
            {
                var sites = DetermineSites(cdata, icluster, proteinSet, mqpar);
                cdata.SetDependentSites(sites, icluster, nclusters);
            }
            if (nclusters == 0)
            {
                cdata.InitDependentSites();
            }
        }

        /// <summary>
        /// Repeats the scan over all protein groups 20 times and returns every round's merged sites
        /// as one array; the peptide list is fetched once and shared by all groups and rounds.
        /// </summary>
        private static DependentSite[] DetermineSites(CombinedData cdata, int icluster, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            int nproteinGroups = cdata.ProteinGroupCount;
            var sitesList = new List<DependentSite>();
            var pepList = cdata.GetPeptides();
            for (int round = 0; round < 20; round++)
            {
                var tempList = new List<DependentSite>();
                for (int i = 0; i < nproteinGroups; i++)
                {
                    var pg = cdata.GetProteinGroupAt(i);
                    var peptideMap = pg.GetPeptideMap(pepList);
                    // Only the group's first protein id is used to find the sequence.
                    string id = pg.GetProteinId(0);
                    var protein = proteinSet.Get(id);
                    if (protein == null)
                    {
                        throw new Exception("The fasta file does not contain a sequence for " + id + ".");
                    }
                    var peptideToIndex = ProteinAssembly.GetPeptideToIndex(protein, mqpar);
                    var sitesMap = new Dictionary<int, DependentSite>();
                    var peptideIdHash = new HashSet<int>();
                    foreach (int modPepId in pg.GetModifiedPeptideIds(peptideMap))
                    {
                        var modp = cdata.GetModifiedPeptideAt(modPepId, peptideMap);
                        foreach (var e in modp.MultipletDependentEvidence)
                        {
                        }
                        var pep = peptideMap[modp.PeptideId];
                        string seq = pep.Sequence;
                        // A modified peptide whose sequence is not a key of the protein's peptide
                        // index aborts the whole detection, naming the accession and sequence.
                        if (!peptideToIndex.ContainsKey(seq))
                        {
                            throw new Exception(protein.Accession + " does not contain " + seq);
                        }
                    }
                    var sitess = sitesMap.Values.ToArray();
                    foreach (var siteLoop in sitess)
                    {
                        var dict = siteLoop.GetPeptideMapSmall(pepList);
                    }
                }
                foreach (var site in tempList)
                {
                    site.Sort2();
                }
                // Pairwise merge: each later site that SameAs reports equal to site i is folded
                // into i and set to null, so it is skipped from then on. For example, with sites
                // A, B, C where A matches C, C is merged into A and only A and B remain.
                for (int i = 0; i < tempList.Count; i++)
                {
                    if (tempList[i] == null)
                    {
                        continue;
                    }
                    for (int j = i + 1; j < tempList.Count; j++)
                    {
                        if (tempList[j] == null)
                        {
                            continue;
                        }
                        if (tempList[i].SameAs(tempList[j]))
                        {
                            tempList[i].Incorporate(tempList[j]);
                            tempList[j] = null;
                        }
                    }
                }
                // Null slots left by merging are dropped, and the survivors join the list that
                // accumulates across rounds.
                foreach (var site in tempList)
                {
                    if (site != null)
                        sitesList.Add(site);
                }
            }
            return sitesList.ToArray();
        }
    }
}
