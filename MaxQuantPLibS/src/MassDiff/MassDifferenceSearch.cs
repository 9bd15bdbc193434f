/*
 * Runs the mass difference search for one raw file and writes its results next to the run's other
 * data. FindDifferences reads the parameters, resolves the chosen modifications and loads the
 * run's positive layer. It then asks FindBases for the identified multiplets and their best
 * identification rows. Every other multiplet is compared against each base and modification, and
 * the winners are gathered into parallel lists that become a MassDiffIdentifications written to
 * disk. FitsSequence drops modifications that have no site in the base sequence.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Search;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.MassDiff {
    /// <summary>
    /// Explains unidentified MS1 multiplets of a run as identified base peptides carrying one of
    /// the selected modifications, from the mass difference alone (no score, no FDR). A
    /// modification is only considered when the base sequence offers one of its sites
    /// (terminal modifications always fit). The mass tolerance is the group's main search
    /// tolerance; among all fitting explanations the one with the smallest mass error wins, on
    /// ties the one closest in time.
    /// </summary>
    public static class MassDifferenceSearch {
        /// <summary>
        /// fileIndex selects both the raw file path and its parameter group; the run is disposed
        /// only after the results file is written.
        /// </summary>
        public static void FindDifferences(int fileIndex, string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            // When the search is off or no modifications are chosen, no file is written; a later
            // MassDiffIdentifications.Read then finds no file and reports an empty result.
            if (!mqpar.massDifferenceSearch || mqpar.massDifferenceMods == null || mqpar.massDifferenceMods.Length == 0) {
                return;
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Modification[] modifications = new Modification[mqpar.massDifferenceMods.Length];
            for (int i = 0; i < modifications.Length; i++) {
                // massDifferenceMods holds keys into the global modification table, looked up in
                // the order given.
                modifications[i] = Tables.Modifications[mqpar.massDifferenceMods[i]];
            }
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakList = layer.PeakListLayer;
            Identifications iden = layer.MultiIdentifications;
            FindBases(iden, peakList, out int[] baseMultiplets, out int[] baseRows);
            // Multiplets that already serve as bases are skipped below, so they are never
            // explained as modified forms.
            HashSet<int> identified = new HashSet<int>(baseMultiplets);
            // Base masses and times are looked up once here rather than inside the nested loop
            // over every unidentified multiplet.
            double[] baseMasses = new double[baseMultiplets.Length];
            double[] baseTimes = new double[baseMultiplets.Length];
            for (int b = 0; b < baseMultiplets.Length; b++) {
                baseMasses[b] = peakList.GetMultiplet(baseMultiplets[b]).Mass;
                baseTimes[b] = peakList.GetMultipletRetentionTime(baseMultiplets[b]);
            }
            List<int> index = new List<int>();
            List<ushort> mods = new List<ushort>();
            List<double> deltaMass = new List<double>();
            List<double> deltaTs = new List<double>();
            List<AndromedaPeptide> peptides = new List<AndromedaPeptide>();
            List<object> fixedMods = new List<object>();
            List<int> baseScans = new List<int>();
            int n = peakList.MultipletCount;
            for (int u = 0; u < n; u++) {
                if (identified.Contains(u)) {
                    continue;
                }
                double mass = peakList.GetMultiplet(u).Mass;
                double time = peakList.GetMultipletRetentionTime(u);
                // Tolerance in mass units: with ppm on, 4.5 ppm at mass 2000 gives 4.5e-6 * 2000 =
                // 0.009; otherwise mainSearchTol is used as it stands.
                double tol = param.searchTolInPpm ? param.mainSearchTol * 1e-6 * mass : param.mainSearchTol;
                int bestBase = -1;
                int bestMod = -1;
                double bestErr = double.MaxValue;
                double bestDt = double.MaxValue;
                for (int b = 0; b < baseMultiplets.Length; b++) {
                    double diff = mass - baseMasses[b];
                    // Only the first peptide stored at the base row serves as the base.
                    AndromedaPeptide basePeptide = iden.GetPeptidesAt(baseRows[b])[0];
                    for (int m = 0; m < modifications.Length; m++) {
                        // Example: a base at 1000.0, a multiplet at 1015.996 and a modification of
                        // 15.9949 give diff 15.996 and err 0.0011, which is kept if the tolerance
                        // is at least that.
                        double err = diff - modifications[m].DeltaMass;
                        if (Math.Abs(err) > tol || !FitsSequence(modifications[m], basePeptide.Peptide1.Sequence)) {
                            continue;
                        }
                        double dt = Math.Abs(time - baseTimes[b]);
                        // A smaller absolute error wins, and the time difference decides only
                        // exact ties. On a full tie the earlier base and modification keep their
                        // place, because both comparisons are strict.
                        if (Math.Abs(err) < Math.Abs(bestErr) || Math.Abs(err) == Math.Abs(bestErr) && dt < bestDt) {
                            bestErr = err;
                            bestDt = dt;
                            bestBase = b;
                            bestMod = m;
                        }
                    }
                }
                // Multiplets without any fitting base and modification are left out of the
                // results.
                if (bestBase < 0) {
                    continue;
                }
                int row = baseRows[bestBase];
                // u only grows, so index comes out ascending, as the binary search in
                // GetRowByIndex requires.
                index.Add(u);
                mods.Add(modifications[bestMod].Index);
                // The signed error is stored, not its absolute value.
                deltaMass.Add(bestErr);
                // This difference is signed and is positive when the explained multiplet elutes
                // after its base, whereas the tie-break above used the absolute value.
                deltaTs.Add(time - baseTimes[bestBase]);
                peptides.Add(iden.GetPeptidesAt(row)[0]);
                fixedMods.Add(iden.FixedModifications[row]);
                baseScans.Add(iden.ScanNumbers[row]);
            }
            new MassDiffIdentifications(layer.BasePath + Suffix.mDiff, index.ToArray(), mods.ToArray(), deltaMass.ToArray(),
                deltaTs.ToArray(), peptides.ToArray(), fixedMods.ToArray(), baseScans.ToArray()).Write();
            run.DeepDispose();
        }

        /// <summary>
        /// The identified multiplets with, for each, the identification row of its best-scoring
        /// forward MS/MS. Reverse hits are no bases.
        /// </summary>
        private static void FindBases(Identifications iden, GenericPeakListLayer peakList, out int[] multiplets, out int[] rows) {
            Dictionary<int, int> best = new Dictionary<int, int>();
            for (int i = 0; i < iden.Count; i++) {
                if (!iden.IsHighestScoringCorrect(i)) {
                    continue;
                }
                // A null result means the scan belongs to no multiplet; otherwise the first entry
                // is the multiplet index.
                int[] info = peakList.GetMultipletInfoForMsmsScanNumber(iden.ScanNumbers[i]);
                if (info == null) {
                    continue;
                }
                int multiplet = info[0];
                // Keeps the higher-scoring row per multiplet; on equal scores the row seen first
                // stays.
                if (!best.TryGetValue(multiplet, out int row) || iden.GetHighestScore(i) > iden.GetHighestScore(row)) {
                    best[multiplet] = i;
                }
            }
            multiplets = new int[best.Count];
            rows = new int[best.Count];
            int k = 0;
            foreach (KeyValuePair<int, int> kv in best) {
                multiplets[k] = kv.Key;
                rows[k] = kv.Value;
                k++;
            }
            // Dictionary enumeration order is not guaranteed, so multiplets are sorted ascending
            // and the rows are reordered with them to stay paired.
            Array.Sort(multiplets, rows);
        }

        private static bool FitsSequence(Modification mod, string sequence) {
            // Internal modifications without any listed site are also accepted for every sequence.
            if (!mod.IsInternal || mod.AaCount == 0) {
                return true;
            }
            // One matching residue anywhere in the sequence is enough; an empty sequence fits no
            // internal modification that has sites.
            foreach (char c in sequence) {
                if (mod.HasAa(c)) {
                    return true;
                }
            }
            return false;
        }
    }
}
