/*
 * Builds protein groups from identified peptides in stages that pass data through files in a
 * combined folder. PrepareProteinAssembly writes temporary groups (tpg) and peptide chunks
 * (nsplits, peptideSplit_i). Parallel jobs in ProcessPeptidesX and ProcessUPeptidesX score and
 * match each chunk across all runs and write identifiedPeptides_i. FinishProteinAssembly merges
 * those outputs, assigns razor peptides, filters groups and builds the final ones, applies site,
 * protein and peptide filters, and writes pepSeqs. UpdateIdentifications then prunes each run's
 * identification tables to those sequences, so the stages must run in this order. Razor peptides
 * always go to the group with most peptides, with ties broken by summed peptide score.
 */
using BaseLibS.Param;
using BaseLibS.Parse;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.Reporter;
using MaxQuantPLibS.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using MsLib.Predict;
using Utils.Num;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Mol;
using RunTypes = MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.ProteinTasks
{
    public static class ProteinAssembly
    {
        //Split peptides relevant in for the following 3 steps in 4000 blocks. Otherwise upper heap is limit is reached on main node in all datasets on galaxy
        internal const int nPeptideSplit = 4000;

        /// <summary>
        /// Prunes one run's identification tables, chosen by index into the run file list, to the
        /// peptide sequences that FinishProteinAssembly wrote to pepSeqs. It reads that file, so it
        /// can only run after the final assembly stage. Each filter keeps only rows whose first
        /// candidate sequence is in the set, then writes the table back.
        /// </summary>
        public static void UpdateIdentifications(string combinedFolder, string mqparFile, int index)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            string folder = combinedFolder;
            var reader = FileUtils.GetBinaryReader(folder + Path.DirectorySeparatorChar + "pepSeqs");
            string[] pepSeqs = FileUtils.ReadStringArray(reader);
            reader.Close();
            // A hash set gives a constant-time membership test for every identification row
            // checked below; repeated sequences in the file collapse into one entry.
            var pepSet = new HashSet<string>(pepSeqs);
            string fileName = mqpar.FilePaths[index];
            var run = new Run(fileName);
            RunLayer posLayer = run.GetPosLayer();
            // The multi, isotope and peak tables are all filtered against the same sequence set,
            // one after another, through the same layer.
            FilterBySequenceNormal(posLayer.MultiIdentifications, pepSet);
            FilterBySequenceNormal(posLayer.IsotopeIdentifications, pepSet);
            FilterBySequenceNormal(posLayer.PeakIdentifications, pepSet);
            var gp = mqpar.GetGroupParamsForFile(index);

            // The second-peptide table is filtered only when that search is enabled and the run is
            // not of the timsDda type; otherwise that table is not touched here.
            if (mqpar.secondPeptide && !gp.lcmsRunType.Equals(RunTypes.LcmsRunTypes.timsDda))
            {
                FilterBySequenceSp(posLayer.MultiIdentificationsSp, pepSet);
            }
            posLayer.Dispose();
        }

        /// <summary>
        /// Creates the temporary protein groups and peptides from all runs and writes them to the
        /// combined folder. nsplits holds the chunk count, peptideSplit_0 to peptideSplit_n-1 hold
        /// the peptide chunks, and tpg holds the groups. When unidentified features are matched, it
        /// also writes nsplitsU and upeptideSplit_i. ReadNfiles, ReadPeptides, ReadTmpProteinGroups
        /// and their U counterparts read these exact names and layouts, so both sides must change
        /// together.
        /// </summary>
        public static void PrepareProteinAssembly(string combinedFolder, string mqparFile, int nthreads)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            // When a main temp folder is configured, a proteins1 subfolder under it is created and
            // given to GetProteinSet. The subfolder is removed again at the end of this method.
            // Without a main temp folder, null is passed on.
            string mainTmpFolder = mqpar.GetMainTempFolder();
            if (mainTmpFolder != null)
            {
                mainTmpFolder = Path.Combine(mqpar.GetMainTempFolder(), "proteins1");
                if (!Directory.Exists(mainTmpFolder)) Directory.CreateDirectory(mainTmpFolder);
            }
            var controller = new PeptideListController(mqpar.GetSearchFolder());
            var proteinSet = controller.GetProteinSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(),
                mqpar.includeContamiants, mainTmpFolder, true, mqpar.disableMd5);

            string[][] proteinNames, peptideSequences;
            byte[][] isMutated;
            // Rows of proteinNames, peptideSequences and isMutated stay aligned: row i describes
            // one group, with one mutation byte per peptide sequence.
            CreateProteinAndPeptideList(out proteinNames, out peptideSequences, out isMutated, proteinSet, mqpar, mqpar.HasCrosslink);
            var tmpProteinGroups = new TmpProteinGroup[proteinNames.Length];
            // A group's position in this array becomes its group id. Both CreatePeptides and
            // ProcessPeptides refer to groups by that index.
            for (int i = 0; i < tmpProteinGroups.Length; i++) tmpProteinGroups[i] = new TmpProteinGroup(proteinNames[i], peptideSequences[i], isMutated[i]);
            // Mutation names are filled only in known-mutation mode; in other modes this method
            // leaves them as TmpProteinGroup created them.
            if (mqpar.variationMode == VariationMode.KnownMutations) SetVariationNames(tmpProteinGroups, proteinSet, mqpar, nthreads);
            var peptides = CreatePeptides(tmpProteinGroups, mqpar, cdata);
            // The peptides are cut into chunks of nPeptideSplit. For example, 9000 peptides give
            // chunks of 4000, 4000 and 1000, stored as peptideSplit_0 to peptideSplit_2.
            var peptidesSplit = NumUtil.Cut(peptides, nPeptideSplit);
            // The chunk count is written first. ProcessPeptidesX, ProcessPeptides and
            // AssemblePeptideList read it to know how many chunk files exist or will exist.
            var writer = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "nsplits");
            writer.Write(peptidesSplit.Length);
            writer.Close();
            for (int i = 0; i < peptidesSplit.Length; i++)
            {
                // Each chunk file holds its peptide count followed by the peptides, which is the
                // layout ReadPeptides reads back.
                var writer2 = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + i);
                writer2.Write(peptidesSplit[i].Length);
                for (int j = 0; j < peptidesSplit[i].Length; j++)
                {
                    peptidesSplit[i][j].Write(writer2);
                }
                writer2.Close();
            }

            // Disposing the protein set and deleting its temp folder happens only when a temp
            // folder was set up above.
            if (mainTmpFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(mainTmpFolder);
            }
            // tpg stores the group count and then each group in array order. ReadTmpProteinGroups
            // restores that order in ProcessPeptides and in FinishProteinAssembly, so group ids
            // stay valid across the stages.
            string file = combinedFolder + Path.DirectorySeparatorChar + "tpg";
            var writer4 = FileUtils.GetBinaryWriter(file);
            writer4.Write(tmpProteinGroups.Length);
            foreach (var tmpProteinGroup in tmpProteinGroups) tmpProteinGroup.Write(writer4);
            writer4.Close();

            // Unidentified features are prepared only when both matching options are on, the same
            // condition that ProcessUPeptidesX and FinishProteinAssembly test.
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)
            {
                var upeptides = CreateUnidentifiedPeptides(cdata);
                // The chunk size of 100000 must match the offset ProcessUnidentifiedPeptides
                // computes as fileIndex * 100000. For example, chunk 2 starts at global index
                // 200000.
                var upeptidesSplit = NumUtil.Cut(upeptides, 100000);
                var writer5 = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "nsplitsU");
                writer5.Write(upeptidesSplit.Length);
                writer5.Close();
                for (int i = 0; i < upeptidesSplit.Length; i++)
                {
                    var writer6 = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + i);
                    writer6.Write(upeptidesSplit[i].Length);
                    for (int j = 0; j < upeptidesSplit[i].Length; j++) upeptidesSplit[i][j].Write(writer6);
                    writer6.Close();
                }
            }
        }

        /// <summary>
        /// For each mutated peptide position in each group, collects the variation names of that
        /// sequence from every protein of the group, splits entries on ';', drops empty entries and
        /// duplicates, and stores the joined set. For example, name arrays {"a;b"} and {"b"} from
        /// two proteins give the set {a, b}, joined in set enumeration order. Positions whose
        /// Mutated byte is zero receive the join of an empty set.
        /// </summary>
        private static void SetVariationNames(IList<TmpProteinGroup> tmpProteinGroups, ProteinSet proteinSet, MaxQuantParams mqpar, int nthreads)
        {
            // GetInfo builds a ProtInfo for every protein id of every group. The lookup
            // info[proteinId] below therefore finds each id, and it would throw
            // KeyNotFoundException for an id outside the groups.
            var info = GetInfo(tmpProteinGroups, proteinSet, mqpar, nthreads);
            foreach (var tmpProteinGroup in tmpProteinGroups)
            {
                for (int j = 0; j < tmpProteinGroup.Mutated.Length; j++)
                {
                    var variationNames = new HashSet<string>();
                    if (tmpProteinGroup.Mutated[j] > 0)
                    {
                        foreach (var proteinId in tmpProteinGroup.ProteinIds)
                        {
                            ProtInfo protInfo = info[proteinId];
                            // A sequence missing from a protein's digest is skipped, so that
                            // protein adds no names for this position.
                            if (protInfo.AllPeptides.ContainsKey(tmpProteinGroup.PeptideSequences[j]))
                            {
                                var names = protInfo.AllPeptides[tmpProteinGroup.PeptideSequences[j]];
                                if (names != null && names.Length > 0)
                                {
                                    foreach (var variationName in names)
                                    {
                                        if (string.IsNullOrEmpty(variationName)) continue;
                                        // One stored entry can pack several names separated by
                                        // ';'. Each piece is added separately, so a name shared by
                                        // two proteins is kept once.
                                        var names2 = variationName.Split(';');
                                        foreach (string name in names2)
                                        {
                                            if (string.IsNullOrEmpty(name)) continue;
                                            variationNames.Add(name);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    tmpProteinGroup.MutationNames[j] = StringUtils.Concat(";", variationNames);
                }
            }
        }

        /// <summary>
        /// The final stage, run once after all chunk jobs. It merges the chunk outputs, builds the
        /// final protein groups, determines sites and writes the combined data. It then reads that
        /// data back, applies the site, protein and peptide filters, writes again, and stores the
        /// surviving sequences in pepSeqs. AssemblePeptideList polls until every chunk output
        /// exists, so this call blocks while any chunk job is unfinished.
        /// </summary>
        public static void FinishProteinAssembly(string combinedFolder, string mqparFile, int nthreads)
        {
            System.Threading.Thread.Sleep(1000); //fixes missing MatchBetween files bug(hopefully)
            var mqpar = MaxQuantParams.Read(mqparFile);
            UnidentifiedPeptideList upeptides = null;
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)
            {
                // Unidentified chunk outputs are merged, finalised and closed before the
                // identified ones. The filled list, or null when matching is off, is handed to
                // FinishAssembly, and Link stores it in the combined data.
                upeptides = AssembleUnidentifiedPeptideList(combinedFolder);
                upeptides.FillingFinished();
                upeptides.CloseIo();
            }
            var peptides = AssemblePeptideList(combinedFolder);
            peptides.FillingFinished();
            // The groups come back in the order PrepareProteinAssembly wrote them, which is the
            // order of the group ids that the merged peptides carry.
            var tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);
            var cdata = new CombinedData(combinedFolder);
            // A separate proteins3 temp subfolder follows the same create-then-remove pattern as
            // in PrepareProteinAssembly.
            string mainTmpFolder = mqpar.GetMainTempFolder();
            if (mainTmpFolder != null)
            {
                mainTmpFolder = Path.Combine(mqpar.GetMainTempFolder(), "proteins3");
                if (!Directory.Exists(mainTmpFolder)) Directory.CreateDirectory(mainTmpFolder);
            }
            var controller = new PeptideListController(mqpar.GetSearchFolder());
            var proteinSet = controller.GetProteinSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(),
                mqpar.includeContamiants, mainTmpFolder, true, mqpar.disableMd5);
            // info holds each protein's sorted digested sequences. It supplies the
            // protein-by-sequence lookups for peptide counts and is passed on to the FDR steps.
            var info = GetInfo2(tmpProteinGroups, proteinSet, mqpar, combinedFolder);
            // info3 holds per-protein properties read by Init and GetAnnotations: length,
            // description, decoy and contaminant flags.
            var info3 = GetInfo3(tmpProteinGroups, proteinSet, nthreads);
            FinishAssembly(peptides, upeptides, tmpProteinGroups, mqpar, combinedFolder, cdata, nthreads, info, info3);
            peptides.CloseIo();
            // Sites are determined on the newly built groups and written with them. ApplyFdrs
            // below then works on a CombinedData read back from the folder, not on this instance.
            SiteDetection.DetermineSites(cdata, mqpar, proteinSet);
            cdata.Write();
            upeptides?.Dispose();

            // Peptide IO of the old instance is closed before a new CombinedData opens the same
            // folder.
            cdata.Peptides.CloseIo();
            cdata = new CombinedData(combinedFolder);

            // The filters run on the reloaded data, and the result is written again before pepSeqs
            // is produced.
            ApplyFdrs(cdata, mqpar, info, info3);
            cdata.Write();

            if (mainTmpFolder != null)
            {
                proteinSet.Dispose();
                FileUtils.Rmdir(mainTmpFolder);
            }

            // These are the sequences of the peptides left after every filter, in final peptide
            // order. UpdateIdentifications builds its keep-set from this list.
            string[] pepSeqs = GetAllPepSeqs(cdata);
            var writer = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "pepSeqs");
            FileUtils.Write(pepSeqs, writer);
            writer.Close();
        }

        /// <summary>
        /// Job jobIndex handles chunks jobIndex, jobIndex + R, jobIndex + 2R and so on, where R is
        /// the number of runs. For example, with 3 runs and 7 chunks, job 1 takes chunks 1 and 4. A
        /// job whose index is at or beyond the chunk count does nothing.
        /// </summary>
        public static void ProcessPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            int nsplits = ReadNfiles(combinedFolder);
            int nfiles = mqpar.FilePaths.Length;
            //Andromeda caching for effectivity
            var cache = new ConcurrentDictionary<string, ICachedAndromedaScore>();
            for (int i = jobIndex; i < nsplits; i += nfiles)
            {
                ProcessPeptides(combinedFolder, mqpar, i, cache);
            }
        }
        /// <summary>
        /// Same striding as ProcessPeptidesX over the unidentified chunks. It returns at once
        /// unless both matching options are on, the condition under which nsplitsU was written.
        /// </summary>
        public static void ProcessUPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            if (!mqpar.matchBetweenRuns || !mqpar.matchUnidentifiedFeatures) return;
            int nsplits = ReadNfilesU(combinedFolder);
            int nfiles = mqpar.FilePaths.Length;
            for (int i = jobIndex; i < nsplits; i += nfiles)
            {
                ProcessUnidentifiedPeptides(combinedFolder, mqpar, i);
            }
        }

        /// <summary>
        /// The order of steps matters. Sites are filtered first, so FilterProteins reads HasSite
        /// after site filtering when deciding which failing groups to keep. Next, peptides are
        /// reduced to those still in a group. Sites are then updated against the new data, and
        /// finally razor flags are reassigned among the surviving groups.
        /// </summary>
        private static void ApplyFdrs(CombinedData cdata, MaxQuantParams mqpar, ProtInfo1 info, Dictionary<string, ProtInfo3> info3)
        {
            SiteDetection.FilterSites(mqpar, cdata);
            FilterProteins(mqpar, cdata);
            GC.Collect();
            FilterPeptides(cdata, mqpar, info, info3);
            SiteDetection.UpdateSites(cdata, mqpar);
            CorrectRazors(cdata, info);
        }

        /// <summary>
        /// Collects PEPs only of peptides flagged razor for this group. A group whose peptides are
        /// all razor elsewhere yields an empty array, and GetValids turns that into a combined
        /// value of 1.
        /// </summary>
        public static double[] GetRazorPeptidePeps(ProteinGroup pg, CombinedData cData)
        {
            var list = new List<double>();
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                if (pg.RazorPeptide[i])
                {
                    var peptide = cData.GetPeptideAt(pg.PeptideIds[i]);
                    list.Add(peptide.GetPep());
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// One PEP per peptide of the group, in PeptideIds order; used when razor-only protein FDR
        /// is off.
        /// </summary>
        public static double[] GetPeptidePeps(ProteinGroup pg, CombinedData cData)
        {
            var peps = new double[pg.PeptideIds.Length];
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                var peptide = cData.GetPeptideAt(pg.PeptideIds[i]);
                peps[i] = peptide.GetPep();
            }
            return peps;
        }

        /// <summary>
        /// Protein-level FDR. Each group's peptide PEPs (razor-only or all, per razorProteinFdr)
        /// are combined into one score. Groups that pass the threshold are kept, and failing groups
        /// that have a site are kept as well, flagged SavedBySite. The kept indices, their q-values
        /// and scores go sorted by old index into ExtractProteinGroups.
        /// </summary>
        private static void FilterProteins(MaxQuantParams mqpar, CombinedData cData)
        {
            int n = cData.ProteinGroupCount;
            var peptidePeps = new double[n][];
            var reverse = new bool[n];
            var hasSite = new bool[n];
            for (int i = 0; i < n; i++)
            {
                var pg = cData.GetProteinGroupAt(i);
                // Reverse flags and site flags are gathered alongside the PEPs, so the three
                // arrays share one index per group.
                peptidePeps[i] = mqpar.razorProteinFdr ? GetRazorPeptidePeps(pg, cData) : GetPeptidePeps(pg, cData);
                reverse[i] = pg.IsReverse;
                hasSite[i] = pg.HasSite;
            }
            GC.Collect();
            double[] peps, scores;
            // peps here receives the q-values from GetValids, and scores receives the combined PEP
            // products. All three arrays are aligned by position.
            int[] valids = GetValids(mqpar.proteinFdr, peptidePeps, reverse, out peps, out scores);
            // GetValids returns indices in ascending score order. Sorting by group index here lets
            // Array.BinarySearch below test membership.
            int[] order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            peps = ArrayUtils.SubArray(peps, order);
            scores = ArrayUtils.SubArray(scores, order);

            var list = new List<int>();
            for (int i = 0; i < n; i++)
            {

                // Groups that already passed are skipped; any other group stays only when it has a
                // site.
                if (Array.BinarySearch(valids, i) >= 0) continue;
                if (!hasSite[i]) continue;
                list.Add(i);
                var pg = cData.GetProteinGroupAt(i);
                pg.SavedBySite = true;

            }
            // Site-rescued groups are appended with q-value 1 and score 100, and all three arrays
            // are re-sorted by group index so they stay aligned.
            valids = ArrayUtils.Concat(valids, list.ToArray());
            peps = ArrayUtils.Concat(peps, ArrayUtils.FillArray(1d, list.Count));
            scores = ArrayUtils.Concat(scores, ArrayUtils.FillArray(100d, list.Count));
            order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            peps = ArrayUtils.SubArray(peps, order);
            scores = ArrayUtils.SubArray(scores, order);
            Dictionary<int, int> inverse = SiteDetection.CreateInverse(valids);
            cData.ExtractProteinGroups(valids, inverse, peps, scores);
        }
        
        /// <summary>
        /// Chooses the per-peptide factor f that maximises the number of groups passing a fixed 1%
        /// FDR, then reruns at fdrThresh with that f. f starts at 1e-4 and grows by a factor of
        /// 1.003 while below 1e4, about 6150 trials. Only a strictly larger count replaces bestf,
        /// so among equal counts the smallest f wins. If no trial passes any group, f stays 1.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, out double[] qvals, out double[] scores)
        {
            double bestf = 1;
            int bestValidN = 0;
            for (double f = 1e-4; f < 1e4; f *= 1.003)
            {
                // The search always uses 0.01, whatever fdrThresh is; only the final call below
                // uses fdrThresh.
                int n = GetValids(0.01, peptidePeps, reverse, f, out qvals, out scores).Length;
                if (n > bestValidN)
                {
                    bestValidN = n;
                    bestf = f;
                }
            }

            return GetValids(fdrThresh, peptidePeps, reverse, bestf, out qvals, out scores);
        }

        /// <summary>
        /// A group's combined score is the product of pep * f over its peptides, which is f^n times
        /// the product of the PEPs. An f below 1 therefore favours groups with more peptides. For
        /// example, PEPs 0.1 and 0.2 give 0.05 * 0.1 = 0.005 with f = 0.5, and 0.2 * 0.4 = 0.08
        /// with f = 2. An empty PEP list gives 1. Lower values rank better.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, double f, out double[] qvals, out double[] scores)
        {
            var peps = new double[peptidePeps.Count];
            for (int i = 0; i < peps.Length; i++)
            {
                peps[i] = 1;
                for (int j = 0; j < peptidePeps[i].Length; j++) peps[i] *= peptidePeps[i][j] * f;
            }
            var valids = GetValids(fdrThresh, peps, reverse, out qvals);
            // scores holds the combined values of the kept groups, in the same ascending order as
            // the returned indices.
            scores = ArrayUtils.SubArray(peps, valids);
            return valids;
        }

        /// <summary>
        /// Computes target-decoy ratios. Groups are sorted by ascending combined score, and at each
        /// rank the running ratio of reverse to forward groups is recorded. The list is cut after
        /// the last rank whose ratio is within fdrThresh, so a decoy-rich stretch earlier does not
        /// stop the cut. For example, flags F, F, R, F give ratios 0, 0, 0.5 and 0.333; a threshold
        /// of 0.4 keeps all four, including the reverse group.
        /// </summary>
        private static int[] GetValids(double fdrThresh, IList<double> peps, IList<bool> reverse, out double[] qvals)
        {
            int[] idx = ArrayUtils.Order(peps);
            qvals = new double[peps.Count];
            int nreverse = 0;
            int nforward = 0;
            for (int i = 0; i < idx.Length; i++)
            {
                // Each group counts as exactly one of reverse or forward. If the first ranked
                // group is reverse, its ratio is 1 / 0.0, which is positive infinity and so fails
                // any threshold.
                if (reverse[idx[i]]) nreverse++;
                else nforward++;
                // qvals is filled by rank, not by group index, so qvals[i] belongs to the group
                // idx[i].
                qvals[i] = nreverse / (double)nforward;
            }
            for (int i = idx.Length - 1; i >= 0; i--)
            {
                if (qvals[i] <= fdrThresh)
                {
                    // Truncating both arrays at the same length keeps each index paired with its
                    // ratio.
                    Array.Resize(ref idx, i + 1);
                    Array.Resize(ref qvals, i + 1);
                    return idx;
                }

            }
            // When no rank meets the threshold, including empty input, both results are empty.
            qvals = new double[0];
            return new int[0];
        }

        /// <summary>
        /// Creates one unidentified peptide per entry of matchesFilePosU and numbers each by its
        /// position. The mass lists are read back to back from the start of the unidentified
        /// mass-list file without seeking, so the stored offsets only set the count. If either file
        /// is missing, the result is an empty array.
        /// </summary>
        private static UnidentifiedPeptide[] CreateUnidentifiedPeptides(BasicCombinedData cdata)
        {
            string massListFile = Path.Combine(cdata.Folder, Suffix.tmpMassLists + "_unidentified");
            string specFile = cdata.Folder + Path.DirectorySeparatorChar + "matchesFilePosU";
            if (!File.Exists(massListFile) || !File.Exists(specFile)) return new UnidentifiedPeptide[0];
            var reader = FileUtils.GetBinaryReader(specFile);
            long[] specFilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
            var upeptides = new UnidentifiedPeptide[specFilePos.Length];
            var reader2 = FileUtils.GetBinaryReader(massListFile);
            for (int i = 0; i < upeptides.Length; i++)
            {
                var massList = new MassList(reader2);
                upeptides[i] = new UnidentifiedPeptide(massList, i);
            }
            return upeptides;
        }

        /// <summary>
        /// Drops peptides that no longer belong to any protein group and renumbers the survivors
        /// densely, together with their modified peptides, evidences and MS/MS hits. At each level,
        /// one list records the parent id and another records the child's position within its
        /// parent. For example, the third evidence of modified peptide 7 adds 7 to
        /// evidenceMswRunIds and 2 to modPepEvidenceIds. The renumbered list replaces
        /// identifiedPeptides on disk before ExtractPeptides receives the old indices that were
        /// kept.
        /// </summary>
        private static void FilterPeptides(CombinedData cData, MaxQuantParams mqpar, ProtInfo1 info, Dictionary<string, ProtInfo3> info3)
        {
            var peptides = cData.GetPeptides();
            var msmsEvidenceIds = new List<int>();
            var evidenceMswRunIds = new List<int>();
            var modPepEvidenceIds = new List<int>();
            var pepModPepIds = new List<int>();
            var peptideModPepIds = new List<int>();
            var modPepPepIds = new List<int>();
            string mainTmpFolder = mqpar.GetMainTempFolder();
            // The temporary list goes in the main temp folder when one is configured, otherwise in
            // the combined folder.
            if (mainTmpFolder == null) mainTmpFolder = cData.Folder;
            var newPeptides = new IdentifiedPeptideList(mainTmpFolder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp");
            var peptideIds = new List<int>();
            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                if (peptide.ProteinGroupIds.Length == 0) continue;
                // The new id is the number of peptides kept so far, so ids run 0, 1, 2, ... over
                // survivors only, while peptideIds records each survivor's old index.
                peptide.Id = peptideIds.Count;
                var modPeps = peptide.ModificationSpecificPeptides;
                for (int j = 0; j < modPeps.Length; j++)
                {
                    var modPep = modPeps[j];
                    // Modified peptide ids are global and consecutive across all peptides, because
                    // the parent list grows by one for each.
                    modPep.Id = modPepPepIds.Count;
                    modPep.PeptideId = peptideIds.Count;
                    var evidences = modPep.Evidence;
                    modPepPepIds.Add(peptide.Id);
                    peptideModPepIds.Add(j);
                    for (int k = 0; k < evidences.Count; k++)
                    {
                        var evidence = evidences[k];
                        // Evidence ids are global in the same way; the id of each MS/MS hit below
                        // is the count of hits seen so far.
                        evidence.Id = evidenceMswRunIds.Count;
                        evidence.ModifiedPeptideId = modPep.Id;
                        var msmsHits = evidence.MsmsHits;
                        evidenceMswRunIds.Add(modPep.Id);
                        modPepEvidenceIds.Add(k);
                        for (int l = 0; l < msmsHits.Count; l++)
                        {
                            var msmsHit = msmsHits[l];
                            msmsHit.Id = msmsEvidenceIds.Count;
                            msmsHit.EvidenceId = evidence.Id;
                            msmsEvidenceIds.Add(evidence.Id);
                            pepModPepIds.Add(l);
                        }
                    }
                }
                peptideIds.Add(i);
                newPeptides.Add(peptide);
            }
            newPeptides.FillingFinished();
            // The old list is deleted before the new one is moved onto the identifiedPeptides
            // name.
            peptides.Delete();
            newPeptides.Move(cData.Folder + Path.DirectorySeparatorChar + "identifiedPeptides");
            // Protein groups and unidentified peptides are passed as null here, while the peptide
            // list and the six id arrays are replaced.
            cData.SetData(null, newPeptides, null, modPepPepIds.ToArray(), peptideModPepIds.ToArray(), evidenceMswRunIds.ToArray(),
                modPepEvidenceIds.ToArray(), msmsEvidenceIds.ToArray(), pepModPepIds.ToArray());
            // Old indices of the survivors, in ascending order; CreateInverse maps each one to its
            // new position for ExtractPeptides.
            int[] valids = peptideIds.ToArray();
            var inverse = SiteDetection.CreateInverse(valids);
            cData.ExtractPeptides(valids, inverse, mqpar, info, info3);
        }

        /// <summary>
        /// Sum of the scores of every peptide in the group; used to break razor ties between groups
        /// with equal peptide counts.
        /// </summary>
        public static double GetScore(ProteinGroup pg, CombinedData combinedData)
        {
            double score = 0;
            foreach (int peptideId in pg.PeptideIds)
            {
                score += combinedData.GetPeptideAt(peptideId).GetScore();
            }
            return score;
        }

        /// <summary>
        /// Reassigns each peptide's razor flag to one of its groups. The group with the most
        /// peptides wins; equal counts go to the higher summed score; full ties keep the first
        /// group in the peptide's ProteinGroupIds. For example, groups with (5 peptides, score
        /// 300), (5, 350) and (3, 900) pick the second. Afterwards the per-protein unique and razor
        /// counts are recomputed from the new flags.
        /// </summary>
        private static void CorrectRazors(CombinedData cdata, ProtInfo1 info)
        {
            var scores = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                // Razor flags of every group are cleared before any are set, so flags from the
                // assignment made before filtering do not carry over.
                pg.EmptyRazors();
                // Scores are computed once per group up front and reused for every peptide below.
                scores[i] = GetScore(pg, cdata);
            }
            for (int i = 0; i < cdata.PeptideCount; i++)
            {
                var peptide = cdata.GetPeptideAt(i);
                int maxCount = 0;
                double maxScore = 0;
                int maxIdx = -1;
                foreach (int proteinGroupId in peptide.ProteinGroupIds)
                {
                    var proteinGroup = cdata.GetProteinGroupAt(proteinGroupId);
                    int count = proteinGroup.PeptideIds.Length;
                    double score = scores[proteinGroupId];
                    // The count comparison is strict and maxCount starts at 0, so a group is first
                    // taken on its count, and a later group replaces it only with more peptides or
                    // an equal count and a higher score.
                    if (count > maxCount)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                    else if (count == maxCount && score > maxScore)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                }
                var proteinGroup2 = cdata.GetProteinGroupAt(maxIdx);
                proteinGroup2.SetRazorPeptide(peptide.Id);
            }
            var peptides = cdata.GetPeptides();
            // Maps each protein id to the sequences that are unique or razor in its groups.
            // info.Contains(map) yields the protein-by-sequence lookup that CountPeptides indexes.
            var map = new Dictionary<string, HashSet<string>>();
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                CollectProt2Pep(cdata.GetProteinGroupAt(i), peptides, map);
            }
            var contains = info.Contains(map);
            for (int i = 0; i < cdata.ProteinGroupCount; i++)
            {
                CountPeptides(cdata.GetProteinGroupAt(i), peptides, contains);
            }
        }

        /// <summary>
        /// Concatenates the chunk outputs identifiedPeptides_0 to identifiedPeptides_n-1, in chunk
        /// order, into one list and deletes each chunk list after copying. Before reading a chunk
        /// it polls once per second until both the index file and its .Data file exist, so a chunk
        /// that is never produced blocks this call indefinitely.
        /// </summary>
        private static IdentifiedPeptideList AssemblePeptideList(string combinedFolder)
        {
            var peptides = new IdentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides");
            int nfiles = ReadNfiles(combinedFolder);
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides_" + i;
                while (!File.Exists(fileName) || !File.Exists(fileName + ".Data")) Thread.Sleep(1000); //fixes missing files bug
                var reader = FileUtils.GetBinaryReader(fileName);
                var tmpPeptides = new IdentifiedPeptideList(reader, fileName);
                reader.Close();
                for (int j = 0; j < tmpPeptides.Count; j++)
                {
                    peptides.Add(tmpPeptides.Get(j));
                }
                // Each chunk list is deleted as soon as its peptides are copied, so this merge
                // cannot be repeated from the same files.
                tmpPeptides.Delete();
                
            }
            return peptides;
        }

        /// <summary>
        /// Same merge for the unidentified chunks, waiting on the .DataU companion file instead of
        /// .Data.
        /// </summary>
        private static UnidentifiedPeptideList AssembleUnidentifiedPeptideList(string combinedFolder)
        {
            var peptides = new UnidentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides");
            int nfiles = ReadNfilesU(combinedFolder);
            for (int i = 0; i < nfiles; i++)
            {
                string fileName = combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides_" + i;
                while (!File.Exists(fileName) || !File.Exists(fileName + ".DataU")) Thread.Sleep(1000); //fixes missing files bug
                var reader = FileUtils.GetBinaryReader(fileName);
                var tmpPeptides = new UnidentifiedPeptideList(reader, fileName);
                reader.Close();
                for (int j = 0; j < tmpPeptides.Count; j++)
                {
                    peptides.Add(tmpPeptides.Get(j));
                }
                tmpPeptides.Delete();
            }
            return peptides;
        }

        /// <summary>
        /// Processes one unidentified chunk. It reads and deletes upeptideSplit_fileIndex, matches
        /// its features against every run, and writes the results to
        /// unidentifiedPeptides_fileIndex. The offset fileIndex * 100000 is the global index of the
        /// chunk's first feature (chunk 3 starts at 300000) and matches the chunk size used when
        /// the splits were written.
        /// </summary>
        private static void ProcessUnidentifiedPeptides(string combinedFolder, MaxQuantParams mqpar, int fileIndex)
        {
            int nsplits = ReadNfilesU(combinedFolder);
            // An index past the chunk count returns without touching any file.
            if (fileIndex >= nsplits) return;
            string massListFile = Path.Combine(combinedFolder, Suffix.tmpMassLists + "_unidentified");
            string specFile = combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU";
            var reader = FileUtils.GetBinaryReader(specFile);
            long[] specFilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
            var idp = new UnidentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides" + "_" + fileIndex);

            var peptides = ReadPeptidesU(combinedFolder, fileIndex);

            if (specFilePos != null)
            {
                ProcessMatches(peptides, specFilePos, massListFile, mqpar, fileIndex * 100000);
            }

            foreach (var peptide in peptides)
            {
                idp.Add(peptide);
                peptide.Dispose();
            }
            for (int i = 0; i < peptides.Length; i++) peptides[i] = null;
            idp.Write();
            idp.FillingFinished();
        }

        /// <summary>
        /// Processes one identified-peptide chunk. The peptides are first updated from every run's
        /// search-engine results. When match between runs is on, matches are then applied from the
        /// stored mass lists. The results are written to identifiedPeptides_fileIndex, which
        /// AssemblePeptideList waits for. The chunk file is deleted when read, so each chunk can be
        /// processed only once.
        /// </summary>
        private static void ProcessPeptides(string combinedFolder, MaxQuantParams mqpar, int fileIndex,
            IDictionary<string, ICachedAndromedaScore> andromedaScorePositioningCache)
        {
            int nsplits = ReadNfiles(combinedFolder);
            if (fileIndex >= nsplits) return;
            var proteinGroups = ReadTmpProteinGroups(combinedFolder);
            ProteinSet proteinSet = mqpar.GetProteinSet();

            string massListFile = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            long[] specFilePos = null;
            // Match positions are read only with match between runs on; otherwise specFilePos
            // stays null and matching is skipped.
            if (mqpar.matchBetweenRuns)
            {
                string specFile = Path.Combine(combinedFolder, Suffix.matchesFilePos);
                var reader = FileUtils.GetBinaryReader(specFile);
                specFilePos = FileUtils.ReadInt64Array(reader);
                reader.Close();
            }
            var idp = new IdentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides" + "_" + fileIndex);

            // Maps each protein id to the index of its temporary group, the same group ids the
            // peptides carry. Dictionary.Add throws if a protein id occurs in two groups, so each
            // protein must belong to exactly one group.
            var allPeptideSequencesX = new Dictionary<string, int>();
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                foreach (string proteinId in proteinGroups[i].ProteinIds)
                {
                    allPeptideSequencesX.Add(proteinId, i);
                }
            }

            var peptides = ReadPeptides(combinedFolder, fileIndex);
            ProcessSearchEnginePeptides(allPeptideSequencesX, peptides, proteinSet, mqpar, andromedaScorePositioningCache);
            if (specFilePos != null)
            {
                ProcessMatches(peptides, specFilePos, massListFile, mqpar);
            }

            foreach (var peptide in peptides)
            {
                idp.Add(peptide);
                peptide.Dispose();
            }
            for (int i = 0; i < peptides.Length; i++) peptides[i] = null;
            allPeptideSequencesX.Clear();
            idp.Write();
            idp.FillingFinished();
            // This method disposes the protein set it obtained from mqpar once the chunk is
            // written.
            proteinSet.Dispose();
        }

        /// <summary>
        /// Reads a chunk in the layout PrepareProteinAssembly wrote (count, then items) and deletes
        /// the file afterwards.
        /// </summary>
        private static UnidentifiedPeptide[] ReadPeptidesU(string combinedFolder, int fileIndex)
        {
            var reader = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            int num = reader.ReadInt32();
            var peptides = new UnidentifiedPeptide[num];
            for (int i = 0; i < peptides.Length; i++) peptides[i] = new UnidentifiedPeptide(reader);
            reader.Close();
            File.Delete(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Same as ReadPeptidesU, for identified peptides. Deleting the file makes a second read of
        /// the same chunk fail.
        /// </summary>
        private static IdentifiedPeptide[] ReadPeptides(string combinedFolder, int fileIndex)
        {
            var reader = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + fileIndex);
            int num = reader.ReadInt32();
            var peptides = new IdentifiedPeptide[num];
            for (int i = 0; i < peptides.Length; i++) peptides[i] = new IdentifiedPeptide(reader);
            reader.Close();
            File.Delete(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Chunk count for identified peptides, written once by PrepareProteinAssembly and read by
        /// every job and by the final merge.
        /// </summary>
        private static int ReadNfiles(string combinedFolder)
        {
            var reader = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "nsplits");
            int nsplits = reader.ReadInt32();
            reader.Close();
            return nsplits;
        }

        private static int ReadNfilesU(string combinedFolder)
        {
            var reader = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "nsplitsU");
            int nsplits = reader.ReadInt32();
            reader.Close();
            return nsplits;
        }

        /// <summary>
        /// Returns the groups in the order they were written, so array positions equal the group
        /// ids held by peptides and by the protein-to-group map.
        /// </summary>
        private static TmpProteinGroup[] ReadTmpProteinGroups(string combinedFolder)
        {
            string file = combinedFolder + Path.DirectorySeparatorChar + "tpg";
            var reader = FileUtils.GetBinaryReader(file);
            int nTmpProteinGroups = reader.ReadInt32();
            var tmpProteinGroups = new TmpProteinGroup[nTmpProteinGroups];
            for (int i = 0; i < tmpProteinGroups.Length; i++) tmpProteinGroups[i] = new TmpProteinGroup(reader);
            reader.Close();
            return tmpProteinGroups;
        }

        /// <summary>
        /// Turns temporary groups into final protein groups. A first razor pass on the temporary
        /// groups feeds the minimum peptide, razor and unique checks. Surviving groups are
        /// renumbered in order of their first protein id, peptides are remapped, and peptides left
        /// without a group are dropped. The groups are then built in parallel and linked to peptide
        /// and evidence ids, and razor flags and per-protein counts are computed again on the final
        /// groups.
        /// </summary>
        private static void FinishAssembly(IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides,
            TmpProteinGroup[] tmpProteinGroups, MaxQuantParams mqpar, string combinedFolder, CombinedData cdata, int nthreads, ProtInfo1 info,
            Dictionary<string, ProtInfo3> info3)
        {
            // Score per peptide sequence for razor tie-breaking. Sequences must be unique in the
            // list, or Dictionary.Add throws.
            var pepSeq2Score = FillPepSeq2Score(peptides);
            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                int maxCount = 0;
                double maxScore = 0;
                int maxIdx = -1;
                foreach (int proteinGroupId in peptide.ProteinGroupIds)
                {
                    var tpg = tmpProteinGroups[proteinGroupId];
                    int count = tpg.PeptideSequences.Length;
                    // Here a group's count is its number of sequences and its score comes from the
                    // sequence table; the selection rule is the same as in CorrectRazors.
                    double score = tpg.GetScore(pepSeq2Score);
                    if (count > maxCount)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                    else if (count == maxCount && score > maxScore)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                }
                var tpg2 = tmpProteinGroups[maxIdx];
                tpg2.SetRazorPeptide(peptide.Sequence);
            }
            // order lists the surviving old group indices in their new order, and inverseOrder
            // maps old index to new. For example, order {4, 1, 7} gives 4→0, 1→1 and 7→2.
            int[] order = ExtractProteinGroups(mqpar, tmpProteinGroups, peptides);
            var inverseOrder = new Dictionary<int, int>();
            for (int i = 0; i < order.Length; i++) inverseOrder.Add(order[i], i);
            // After this, the position of a temporary group equals its final group id, so
            // tmpProteinGroups[i] builds proteinGroups[i] below.
            tmpProteinGroups = ArrayUtils.SubArray(tmpProteinGroups, order);
            string tempFile = combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp";
            string mainTmpFolder = mqpar.GetMainTempFolder();
            if (mainTmpFolder != null)
            {
                // With a main temp folder, the temporary list is written there instead of the
                // combined folder.
                tempFile = mainTmpFolder + Path.DirectorySeparatorChar + "peptides";
            }
            var newPeptides = new IdentifiedPeptideList(tempFile);
            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                peptide.ApplyProteinGroupIdMapping(inverseOrder);
                // Peptides left with no group ids after the mapping are not copied, so every
                // remaining peptide points only at surviving groups.
                if (peptide.ProteinGroupIds.Length == 0) continue;
                newPeptides.Add(peptide);
            }
            newPeptides.FillingFinished();
            peptides.Delete();
            newPeptides.Move(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides");
            peptides = newPeptides;
            var proteinGroups = new ProteinGroup[tmpProteinGroups.Length];
            // Sequences in list order. Init finds peptide ids by binary search in this array, so
            // the list must stay sorted by sequence, as CreatePeptides produced it. Copying in
            // order and dropping peptides both keep that order.
            var pepSeqs = AllPeptideSequences(peptides);
            int nmod = cdata.GetInternalModifications().Length;
            var annotations = GetAnnotations(tmpProteinGroups, info3);
            ProteinAnnotation.FillInAnnotation(annotations);
            // The map here records every sequence of each group under each of its proteins, before
            // any final razor flags exist.
            var map = new Dictionary<string, HashSet<string>>();
            foreach (var tpg in tmpProteinGroups)
            {
                CollectProt2Pep(tpg, map);
            }
            var contains = info.Contains(map);
            // Groups are built in parallel. Each task writes only its own slot i of proteinGroups,
            // and Init reads the shared tables.
            var tpd = new ThreadDistributor(nthreads, proteinGroups.Length, i =>
            {
                proteinGroups[i] = new ProteinGroup();
                Init(proteinGroups[i], tmpProteinGroups[i], pepSeqs, annotations, nmod, contains, info3);
            });
            tpd.Start();
            // Link sets peptide ids and the reverse and contaminant flags, stores groups, peptides
            // and unidentified peptides in cdata, and returns the list that replaces
            // identifiedPeptides on disk.
            peptides = Link(cdata, proteinGroups, peptides, upeptides);

            // razor assignment
            var scores = new double[proteinGroups.Length];
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                scores[i] = GetScore(proteinGroups[i], cdata);
            }
            // Same rule as the first pass, now on final groups and peptide ids: peptide count
            // first, then summed peptide score.
            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                int maxCount = 0;
                double maxScore = 0;
                int maxIdx = -1;
                foreach (int proteinGroupId in peptide.ProteinGroupIds)
                {
                    var proteinGroup = proteinGroups[proteinGroupId];
                    int count = proteinGroup.PeptideIds.Length;
                    double score = scores[proteinGroupId];
                    if (count > maxCount)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                    else if (count == maxCount && score > maxScore)
                    {
                        maxCount = count;
                        maxIdx = proteinGroupId;
                        maxScore = score;
                    }
                }
                var proteinGroup2 = proteinGroups[maxIdx];
                proteinGroup2.SetRazorPeptide(peptide.Id);
            }

            // Unique and razor counts per protein are filled only now, after the razor flags above
            // are set.
            foreach (var proteinGroup in proteinGroups)
            {
                CountPeptides(proteinGroup, peptides, contains);
            }

            SetCustomProteinGroups(mqpar);
        }

        /// <summary>
        /// Reads the custom protein-to-peptide mapping and builds one single-protein group per
        /// mapped protein, in sorted protein order. When the option is off, CreateMap returns an
        /// empty map and the loop runs zero times.
        /// </summary>
        private static void SetCustomProteinGroups(MaxQuantParams mqpar)
        {
            var combPepToProt = CreateMap(mqpar);
            // no custom grouping
            if (combPepToProt == null) return;
            var proteinGroups = new ProteinGroup[combPepToProt.Count];
            string[] proteins = combPepToProt.Keys.ToArray();
            Array.Sort(proteins);
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                string protein = proteins[i];
                string[] peptideSequences = combPepToProt[protein].ToArray();
                Array.Sort(peptideSequences);
                var pg = new ProteinGroup() { ProteinIds = new string[] { protein } };
                proteinGroups[i] = pg;
            }
        }

        /// <summary>
        /// Reads a tab-separated protein-to-peptide table. Headers are matched in lower case, and
        /// if several columns match, the last one named Protein or Peptide wins; a missing column
        /// throws. Rows with an empty protein are skipped. Peptides are trimmed, upper-cased and
        /// skipped when AminoAcids.ValidSequence rejects them, and duplicates per protein collapse
        /// in the set. For example, a row with " P1 " and " aak " adds AAK under P1 if that
        /// sequence is valid.
        /// </summary>
        private static Dictionary<string, HashSet<string>> CreateMap(MaxQuantParams mqpar)
        {
            var map = new Dictionary<string, HashSet<string>>();
            if (!mqpar.customProteinQuantification) return map;
            string mappingFile = mqpar.customProteinQuantificationFile;
            string[] columns = TabSep.GetColumnNames(mappingFile);
            int proteinIndex = -1;
            int peptideIndex = -1;
            for (int i = 0; i < columns.Length; i++)
            {
                string col = columns[i].ToLower();
                if (col.Equals("protein")) proteinIndex = i;
                if (col.Equals("peptide")) peptideIndex = i;
            }
            if (proteinIndex == -1) throw new Exception(String.Format("The file {0} does not contain a column with the name 'Protein'", mappingFile));
            if (peptideIndex == -1) throw new Exception(String.Format("The file {0} does not contain a column with the name 'Peptide'", mappingFile));
            string[][] columns2 = TabSep.GetColumns(new string[]{columns[proteinIndex], columns[peptideIndex]}, mappingFile, 0);
            string[] proteins = columns2[0];
            string[] peptides = columns2[1];
            for (int i = 0; i < proteins.Length; i++)
            {
                string protein = proteins[i].Trim();
                if (string.IsNullOrEmpty(protein)) continue;
                // A peptide cell that is blank after trimming becomes an empty string and is
                // passed to ValidSequence like any other.
                string peptide = peptides[i].Trim().ToUpper();
                if (!AminoAcids.ValidSequence(peptide))
                {
                    continue;
                }
                if (!map.ContainsKey(protein)) map.Add(protein, new HashSet<string>());
                map[protein].Add(peptide);
            }
            return map;
        }

        /// <summary>
        /// Builds a ProtInfo for every protein of every group in parallel. Each worker thread keeps
        /// its own dictionary and its own ProteinSet: thread 0 reuses the given set, and the others
        /// open one on the same folder. Results are merged with the first entry per protein kept,
        /// so a protein handled by several threads is built more than once but stored once.
        /// </summary>
        private static Dictionary<string, ProtInfo> GetInfo(IList<TmpProteinGroup> proteinGroups, ProteinSet set,
            MaxQuantParams mqpar, int nthreads)
        {
            var infos = new Dictionary<string, ProtInfo>[nthreads];
            for (int i = 0; i < infos.Length; i++) infos[i] = new Dictionary<string, ProtInfo>();
            var sets = new ProteinSet[nthreads];
            var tpd = new ThreadDistributor(nthreads, proteinGroups.Count, (itask, ithread) =>
            {
                var proteinGroup = proteinGroups[itask];
                var info = infos[ithread];
                if (sets[ithread] == null)
                {
                    sets[ithread] = ithread == 0 ? set : new ProteinSet(set.folderName);
                }
                foreach (string proteinId in proteinGroup.ProteinIds)
                {
                    if (!info.ContainsKey(proteinId))
                    {
                        // Each protein is digested once per thread, through GetPeptideToIndex
                        // inside ProtInfo with the settings passed in.
                        info.Add(proteinId, new ProtInfo(sets[ithread].Get(proteinId), mqpar));
                    }
                }
            });
            tpd.Start();
            var ret = new Dictionary<string, ProtInfo>();
            foreach (var info in infos)
            {
                foreach (var kv in info)
                {
                    if (!ret.ContainsKey(kv.Key)) ret.Add(kv.Key, kv.Value);
                }
            }
            return ret;
        }

        /// <summary>
        /// Sequential: for each protein, the sorted array of its digested sequences is added once
        /// per protein id, and Finish is called only after all proteins are in.
        /// </summary>
        private static ProtInfo1 GetInfo2(IEnumerable<TmpProteinGroup> proteinGroups, ProteinSet set,
            MaxQuantParams mqpar, string combinedFolder)
        {
            var info = new ProtInfo1(combinedFolder);
            foreach (var proteinGroup in proteinGroups)
            {
                foreach (string proteinId in proteinGroup.ProteinIds)
                {
                    if (!info.ContainsKey(proteinId)) info.Add(proteinId, GetPeptideToIndex2(set.Get(proteinId), mqpar));
                }
            }
            info.Finish();
            return info;
        }

        /// <summary>
        /// Same per-thread pattern as GetInfo, storing only the per-protein properties that
        /// ProtInfo3 derives from each protein.
        /// </summary>
        private static Dictionary<string, ProtInfo3> GetInfo3(IList<TmpProteinGroup> proteinGroups, ProteinSet set, int nthreads)
        {
            var infos = new Dictionary<string, ProtInfo3>[nthreads];
            for (int i = 0; i < infos.Length; i++) infos[i] = new Dictionary<string, ProtInfo3>();
            var sets = new ProteinSet[nthreads];
            var tpd = new ThreadDistributor(nthreads, proteinGroups.Count, (itask, ithread) =>
            {
                var proteinGroup = proteinGroups[itask];
                var info = infos[ithread];
                if (sets[ithread] == null)
                {
                    sets[ithread] = ithread == 0 ? set : new ProteinSet(set.folderName);
                }
                foreach (string proteinId in proteinGroup.ProteinIds)
                {
                    if (!info.ContainsKey(proteinId))
                    {
                        info.Add(proteinId, new ProtInfo3(sets[ithread].Get(proteinId)));
                    }
                }
            });
            tpd.Start();
            var ret = new Dictionary<string, ProtInfo3>();
            foreach (var info in infos)
            {
                foreach (var kv in info)
                {
                    if (!ret.ContainsKey(kv.Key)) ret.Add(kv.Key, kv.Value);
                }
            }
            return ret;
        }

        private static string[] AllPeptideSequences(IdentifiedPeptideList peptides)
        {
            var pepSeqs = new string[peptides.Count];
            for (int i = 0; i < pepSeqs.Length; i++) pepSeqs[i] = peptides.GetSequence(i);
            return pepSeqs;
        }

        /// <summary>
        /// Keeps groups meeting all three minimum counts from the settings and returns their
        /// indices sorted by the first protein id of each group. For example, with minPeptides 2, a
        /// single-peptide group is dropped whatever its razor and unique counts are.
        /// </summary>
        private static int[] ExtractProteinGroups(MaxQuantParams mqpar, IList<TmpProteinGroup> tmpProteinGroups,
            IdentifiedPeptideList peptides)
        {
            var pepSeqs = AllPeptideSequences(peptides);
            var valids = new List<int>();
            for (int i = 0; i < tmpProteinGroups.Count; i++)
            {
                // check if protein group is valid
                int pepCount, razorCount, uniquePepCount;
                GetCounts(out pepCount, out razorCount, out uniquePepCount, peptides, pepSeqs, tmpProteinGroups[i]);
                if (pepCount < mqpar.minPeptides || razorCount < mqpar.minRazorPeptides || uniquePepCount < mqpar.minUniquePeptides) continue;
                valids.Add(i);
            }
            var proteins = new string[valids.Count];
            for (int i = 0; i < valids.Count; i++)
            {
                proteins[i] = tmpProteinGroups[valids[i]].ProteinIds[0];
            }
            int[] order = ArrayUtils.Order(proteins);
            return ArrayUtils.SubArray(valids, order);
        }

        /// <summary>
        /// Counts are taken over the group's sequences: all of them, those flagged razor in the
        /// first pass, and those whose peptide the list reports as IsUniqueGroup. Sequences are
        /// located by binary search, which relies on the sorted sequence array.
        /// </summary>
        private static void GetCounts(out int pepCount, out int razorPepCount, out int uniquePepCount,
            IdentifiedPeptideList peptides, string[] sequences, TmpProteinGroup pg)
        {
            pepCount = pg.PeptideSequences.Length;
            uniquePepCount = 0;
            razorPepCount = pg.CountRazors;
            foreach (string pepSeq in pg.PeptideSequences)
            {
                int idx = Array.BinarySearch(sequences, pepSeq);
                if (peptides.IsUniqueGroup(idx)) uniquePepCount++;
            }
        }

        /// <summary>
        /// Creates one annotation per protein id from its description in info3. Dictionary.Add
        /// throws if a protein id occurs in more than one temporary group.
        /// </summary>
        private static Dictionary<string, ProteinAnnotation> GetAnnotations(IEnumerable<TmpProteinGroup> tmpProteinGroups,
            Dictionary<string, ProtInfo3> info3)
        {
            var annotations = new Dictionary<string, ProteinAnnotation>();
            foreach (var tmpProteinGroup in tmpProteinGroups)
            {
                foreach (string proteinId in tmpProteinGroup.ProteinIds)
                {
                    annotations.Add(proteinId, new ProteinAnnotation(proteinId, info3[proteinId].Description));
                }
            }
            return annotations;
        }

        /// <summary>
        /// Sets each peptide's id to its list position. A peptide is marked reverse only when every
        /// one of its groups is reverse, and contaminant when any group is. Nested ids are assigned
        /// as in FilterPeptides, and modified peptides take the peptide's reverse flag. The
        /// rewritten list replaces identifiedPeptides and is stored in cdata together with the
        /// groups and the unidentified peptides.
        /// </summary>
        private static IdentifiedPeptideList Link(CombinedData cdata, ProteinGroup[] proteinGroups,
            IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides)
        {
            var evidenceMswRunIds = new List<int>();
            var evidenceMsmsHitIds = new List<int>();
            var modPepEvidenceIds = new List<int>();
            var modPepIds = new List<int>();
            var peptideModPepIds = new List<int>();
            var msmsHitEvidenceIds = new List<int>();
            var newPeptides = new IdentifiedPeptideList(cdata.Folder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp");

            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                peptide.Id = i;
                // Reverse starts true and any non-reverse group clears it, which makes it an
                // all-groups test; contaminant starts false and any contaminant group sets it.
                bool reverse = true;
                bool contaminant = false;
                foreach (int proteinGroupId in peptide.ProteinGroupIds)
                {
                    var proteinGroup = proteinGroups[proteinGroupId];
                    if (!proteinGroup.IsReverse) reverse = false;
                    if (proteinGroup.IsContaminant) contaminant = true;
                }
                peptide.Reverse = reverse;
                peptide.Contaminant = contaminant;

                var modPeps = peptide.ModificationSpecificPeptides;
                for (int j = 0; j < modPeps.Length; j++)
                {
                    var modPep = modPeps[j];
                    modPep.Id = modPepIds.Count;
                    modPep.PeptideId = i;
                    modPep.Reverse = reverse;
                    var evidences = modPep.Evidence;
                    modPepIds.Add(peptide.Id);
                    peptideModPepIds.Add(j);
                    for (int k = 0; k < evidences.Count; k++)
                    {
                        var evidence = evidences[k];
                        evidence.Id = evidenceMswRunIds.Count;
                        evidence.ModifiedPeptideId = modPep.Id;
                        var msmsHits = evidence.MsmsHits;
                        evidenceMswRunIds.Add(modPep.Id);
                        modPepEvidenceIds.Add(k);
                        for (int l = 0; l < msmsHits.Count; l++)
                        {
                            var msmsHit = msmsHits[l];
                            msmsHit.Id = evidenceMsmsHitIds.Count;
                            msmsHit.EvidenceId = evidence.Id;
                            evidenceMsmsHitIds.Add(evidence.Id);
                            msmsHitEvidenceIds.Add(l);
                        }
                    }
                }
                //ProteinGroupIds pointer indices are already updated, see calling method
                newPeptides.Add(peptide);
            }
            newPeptides.FillingFinished();
            peptides.Delete();
            newPeptides.Move(cdata.Folder + Path.DirectorySeparatorChar + "identifiedPeptides");
            cdata.SetData(proteinGroups, newPeptides, upeptides, modPepIds.ToArray(), peptideModPepIds.ToArray(), evidenceMswRunIds.ToArray(),
                modPepEvidenceIds.ToArray(), evidenceMsmsHitIds.ToArray(), msmsHitEvidenceIds.ToArray());
            return newPeptides;
        }

        /// <summary>
        /// Fills a final group from its temporary group. Peptide ids are positions in the sorted
        /// sequence array, and a missing sequence throws. Protein ids are reordered by a series of
        /// sorts: descending length, then reviewed first, then fewer ModPosPsp entries first, and
        /// finally descending count of the group's peptides each protein contains. The last of
        /// these sorts is the primary key. Decoy and contaminant flags consider only proteins that
        /// IncludeProtein accepts.
        /// </summary>
        private static void Init(ProteinGroup pg, TmpProteinGroup x, string[] allPeptideSequences,
            IDictionary<string, ProteinAnnotation> annotations, int nmod, IDictionary<string, Dictionary<string, bool>> contains,
            Dictionary<string, ProtInfo3> info3)
        {
            pg.ProteinIds = x.ProteinIds;
            pg.ProteinAnnotations = new ProteinAnnotation[pg.ProteinIds.Length];
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                string q = pg.ProteinIds[i];
                // A protein without a prepared annotation gets one with an empty description
                // instead of failing the lookup.
                pg.ProteinAnnotations[i] = annotations.ContainsKey(q) ? annotations[q] : new ProteinAnnotation(q, "");
            }
            pg.PeptideIds = new int[x.PeptideSequences.Length];
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                int j = Array.BinarySearch(allPeptideSequences, x.PeptideSequences[i]);
                if (j < 0) throw new Exception("Peptide sequence is not contained.");
                pg.PeptideIds[i] = j;
            }
            pg.RazorPeptide = new bool[pg.PeptideIds.Length];
            pg.siteIds = new int[nmod][];
            // One empty site list per internal modification; sites are added later during site
            // detection.
            for (int i = 0; i < nmod; i++) pg.siteIds[i] = new int[0];

            var lengths = new int[pg.ProteinIds.Length];
            for (int i = 0; i < lengths.Length; i++)
                lengths[i] = -info3[pg.ProteinIds[i]].Length;
            int[] order = ArrayUtils.Order(lengths);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order);

            var reviewed = new int[pg.ProteinIds.Length];
            // Reviewed proteins get key 0 and others 1, so the ascending sort puts reviewed
            // proteins first.
            for (int i = 0; i < reviewed.Length; i++) reviewed[i] = pg.GetProteinAnnotation(i).IsReviewed ? 0 : 1;
            order = ArrayUtils.Order(reviewed);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order);

            var psps = new int[pg.ProteinIds.Length];
            for (int i = 0; i < psps.Length; i++) psps[i] = pg.GetProteinAnnotation(i).ModPosPsp.Length;
            order = ArrayUtils.Order(psps);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order);

            pg.PeptideCountsAll = new int[pg.ProteinIds.Length];
            pg.PeptideCountsRazor = new int[pg.ProteinIds.Length];
            pg.PeptideCountsUnique = new int[pg.ProteinIds.Length];
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                foreach (string seq in x.PeptideSequences)
                {
                    // contains must hold an entry for every protein and each of the group's
                    // sequences; the nested indexer throws otherwise.
                    if (contains[pg.ProteinIds[i]][seq]) pg.PeptideCountsAll[i]++;
                }
            }
            // Order is ascending, so reversing it gives descending counts. PeptideCountsRazor and
            // PeptideCountsUnique are still zero here; CountPeptides fills them after the razors
            // are set.
            order = ArrayUtils.Order(pg.PeptideCountsAll);
            ArrayUtils.Revert(order);
            pg.ProteinIds = ArrayUtils.SubArray(pg.ProteinIds, order);
            pg.PeptideCountsAll = ArrayUtils.SubArray(pg.PeptideCountsAll, order);
            pg.ProteinAnnotations = ArrayUtils.SubArray(pg.ProteinAnnotations, order);
            // Evaluated on the final protein order, since IncludeProtein is asked by position.
            pg.IsReverse = CalcDecoy(pg, info3);
            for (int i = 0; i < pg.ProteinIds.Length; i++) if (pg.IncludeProtein(i))
            {
                if (info3[pg.ProteinIds[i]].Contaminant)
                {
                    pg.IsContaminant = true;
                    break;
                }
            }
            // Per-protein peptide lists start empty, and the reverse flags and taxonomy ids start
            // at their defaults.
            pg.PeptideIdsPerProtein = new int[pg.ProteinIds.Length][];
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                pg.PeptideIdsPerProtein[i] = new int[0];
            }
            pg.Reverse = new bool[pg.ProteinIds.Length];
            pg.TaxonomyIds = new int[pg.ProteinIds.Length];
        }

        /// <summary>
        /// Returns true only when every protein accepted by IncludeProtein is a decoy. One included
        /// target protein makes it false, and a group with no included protein counts as decoy.
        /// </summary>
        public static bool CalcDecoy(ProteinGroup pg, Dictionary<string, ProtInfo3> info3)
        {
            for (int i = 0; i < pg.ProteinIds.Length; i++)
            {
                if (pg.IncludeProtein(i)) if (!info3[pg.ProteinIds[i]].Decoy) return false;
            }
            return true;
        }

        /// <summary>
        /// Records, under every protein of the group, the sequences that are unique or razor in
        /// this group; other shared peptides are left out.
        /// </summary>
        private static void CollectProt2Pep(ProteinGroup pg, IdentifiedPeptideList peptides, IDictionary<string, HashSet<string>> map)
        {
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                var peptide = peptides.Get(pg.PeptideIds[i]);
                string seq = peptide.Sequence;
                if (!peptide.UniqueGroup && !pg.RazorPeptide[i]) continue;
                foreach (string proteinId in pg.ProteinIds)
                {
                    if (!map.ContainsKey(proteinId)) map.Add(proteinId, new HashSet<string>());
                    map[proteinId].Add(seq);
                }
            }
        }

        private static void CollectProt2Pep(TmpProteinGroup pg, IDictionary<string, HashSet<string>> map)
        {
            foreach (string seq in pg.PeptideSequences)
            {
                foreach (string proteinId in pg.ProteinIds)
                {
                    if (!map.ContainsKey(proteinId)) map.Add(proteinId, new HashSet<string>());
                    map[proteinId].Add(seq);
                }
            }
        }

        /// <summary>
        /// Resets and recounts, for each protein, the group's unique and razor peptides that the
        /// protein contains according to contains. A peptide that is both unique and razor adds to
        /// both counts.
        /// </summary>
        private static void CountPeptides(ProteinGroup pg, IdentifiedPeptideList peptides, IDictionary<string, Dictionary<string, bool>> contains)
        {
            for (int i = 0; i < pg.PeptideCountsUnique.Length; i++) pg.PeptideCountsUnique[i] = 0;
            for (int i = 0; i < pg.PeptideCountsRazor.Length; i++) pg.PeptideCountsRazor[i] = 0;
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                var peptide = peptides.Get(pg.PeptideIds[i]);
                string seq = peptide.Sequence;
                if (peptide.UniqueGroup)
                {
                    for (int k = 0; k < pg.ProteinIds.Length; k++)
                    {
                        if (contains[pg.ProteinIds[k]][seq]) pg.PeptideCountsUnique[k]++;
                    }
                }
                if (pg.RazorPeptide[i])
                {
                    for (int k = 0; k < pg.ProteinIds.Length; k++)
                    {
                        if (contains[pg.ProteinIds[k]][seq]) pg.PeptideCountsRazor[k]++;
                    }
                }
            }
        }

        /// <summary>
        /// Throws on a repeated sequence, so each sequence may occur only once in the list.
        /// </summary>
        private static Dictionary<string, double> FillPepSeq2Score(IdentifiedPeptideList peptides)
        {
            var pepSeq2Score = new Dictionary<string, double>();
            for (int i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides.Get(i);
                pepSeq2Score.Add(peptide.Sequence, peptide.GetScore());
            }
            return pepSeq2Score;
        }


        /// <summary>
        /// Keeps rows whose first peptide candidate has a sequence in sequences, preserving row
        /// order, then writes the table. Only candidate 0 is checked, so lower-ranked candidates
        /// never keep a row.
        /// </summary>
        public static void FilterBySequenceNormal(Identifications identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            var valids = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var pepX = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(pepX.Peptide1.Sequence)) valids.Add(i);
            }
            identifications.Extract(valids.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Same filter for the second-peptide table type.
        /// </summary>
        private static void FilterBySequenceSp(IdentificationsSp identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            var valids = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var pepX = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(pepX.Peptide1.Sequence)) valids.Add(i);
            }
            identifications.Extract(valids.ToArray());
            identifications.Write();

        }

        /// <summary>
        /// Loads the intensity prediction model once, then visits every run in turn: a timsDda run
        /// opens through TimsRun and any other through Run. The run's positive layer then updates
        /// the peptides with that run's results. The cache passed in is shared by all runs of this
        /// call and across the chunks of one ProcessPeptidesX job. Each run is fully disposed
        /// before the next one is opened.
        /// </summary>
        public static void ProcessSearchEnginePeptides(Dictionary<string, int> proteinIdToGroupIndex, IdentifiedPeptide[] peptides, 
            ProteinSet proteinSet, MaxQuantParams mqpar, IDictionary<string, ICachedAndromedaScore> andromedaScorePositioningCache)
        {
            string[] allPeptideSequences = AllPeptideSequences(peptides);
            (IntensityPredictionModel intensityModel, int[] productCharges) = AndromedaAnalysis.IntensityPredictionModel(mqpar.intensityPredictionsFile, false);
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var gp = mqpar.GetGroupParamsForFile(i);
                GenericRun run = !gp.lcmsRunType.Equals(MaxQuantPLibS.Data.RunTypes.LcmsRunTypes.timsDda) ? (GenericRun)new Run(mqpar.FilePaths[i]) : new TimsRun(mqpar.FilePaths[i]);                
                var layer = run.GetPosLayerGeneric();
                layer.ProcessSearchEnginePeptides(intensityModel, i, proteinIdToGroupIndex, peptides, allPeptideSequences, proteinSet, gp, mqpar, productCharges, andromedaScorePositioningCache);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Loads the mass lists at the given file positions in pieces of up to 2000000, seeking to
        /// each position, and passes each piece with its running start index. For example, pieces
        /// of 2000000 and 500 start at 0 and 2000000.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName,
            MaxQuantParams mqpar, int peptideSplitStartInd)
        {
            // Processing will crash, if too many spectra are saved in memory. Thus, split in smaller pieces.
            long[][] split = NumUtil.Cut(matchesFilePos, 2000000);
            var reader = FileUtils.GetBinaryReader(tmpFileName);
            int ind = 0;
            foreach (long[] subMassLists in split)
            {
                var massLists = new MassList[subMassLists.Length];
                for (int i = 0; i < massLists.Length; i++)
                {
                    reader.BaseStream.Seek(subMassLists[i], SeekOrigin.Begin);
                    massLists[i] = new MassList(reader);
                }
                ProcessMatches(peptides, massLists, ind, mqpar, peptideSplitStartInd);
                ind += massLists.Length;
            }
            reader.Close();
        }

        /// <summary>
        /// Same piecewise loading for identified peptides; no running start index is passed, so
        /// each piece is handed on on its own.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName, MaxQuantParams mqpar)
        {
            // Processing will crash, if too many spectra are saved in memory. Thus, split in smaller pieces.
            long[][] split = NumUtil.Cut(matchesFilePos, 2000000);
            var reader = FileUtils.GetBinaryReader(tmpFileName);
            foreach (long[] subMassLists in split)
            {
                var massLists = new MassList[subMassLists.Length];
                for (int i = 0; i < massLists.Length; i++)
                {
                    reader.BaseStream.Seek(subMassLists[i], SeekOrigin.Begin);
                    massLists[i] = new MassList(reader);
                }
                ProcessMatches(peptides, massLists, mqpar);
            }
            reader.Close();
        }

        /// <summary>
        /// Runs each piece of matched features through every run's positive layer. Reporter-ion
        /// runs first load their .repQuant results; other runs pass null.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, MassList[] matches,
            int startInd, MaxQuantParams mqpar, int peptideSplitStartInd)
        {
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var run = new Run(mqpar.FilePaths[i]);
                var layer = run.GetPosLayer();
                var gp = mqpar.GetGroupParamsForFile(i);
                ReporterQuantResult reporterQuantResult = null;
                if (gp.lcmsRunType is RunTypes.ReporterIon)
                {
                    reporterQuantResult = new ReporterQuantResult(layer.BasePath + ".repQuant");
                    reporterQuantResult.Read();
                }

                layer.ProcessMatchedPeptides(i, peptides, matches, startInd, gp.Multiplicity, mqpar.matchingTimeWindow, mqpar,
                    reporterQuantResult, gp, peptideSplitStartInd);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// The sequence array is built once per piece and passed to every run, together with that
        /// run's multiplicity.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, MassList[] matches, MaxQuantParams mqpar)
        {
            string[] pepSeqs = AllPeptideSequences(peptides);
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var run = new Run(mqpar.FilePaths[i]);
                var layer = run.GetPosLayer();
                var gp = mqpar.GetGroupParamsForFile(i);
                layer.ProcessMatchedPeptides(i, peptides, pepSeqs, matches, gp.Multiplicity, mqpar);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Builds a protein-to-peptide table from all runs, converts it into aligned arrays of
        /// protein names, peptide sequences and mutation bytes, then clusters proteins into groups
        /// in place. Taxonomy rank is parsed from the settings only when splitting by taxonomy;
        /// otherwise it keeps its species default.
        /// </summary>
        public static void CreateProteinAndPeptideList(out string[][] proteinNames, out string[][] peptideSequences,
            out byte[][] isMutated, ProteinSet proteinSet, MaxQuantParams mqpar, bool isCrosslinkSearch)
        {
            bool splitByTaxonomy = mqpar.splitProteinGroupsByTaxonomy;
            var taxonomyRank = TaxonomyRank.Species;
            if (splitByTaxonomy)
            {
                taxonomyRank = TaxonomyRanks.FromString(mqpar.taxonomyLevel);
            }
            var proteinNameToPepSeqAndMass = GetProtein2PeptideTable(proteinSet, mqpar);
            AndromedaAnalysis.CreateProteinAndPeptideLists(proteinNameToPepSeqAndMass, out proteinNames, out peptideSequences,
                out isMutated, splitByTaxonomy, taxonomyRank, proteinSet);
            AndromedaAnalysis.ClusterProteins(ref proteinNames, ref peptideSequences, ref isMutated, splitByTaxonomy, taxonomyRank, proteinSet);
        }

        /// <summary>
        /// Every run adds to the same dictionary, so a protein seen in several runs accumulates
        /// peptides from all of them.
        /// </summary>
        private static Dictionary<string, Dictionary<string, byte>> GetProtein2PeptideTable(ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            var proteinNameToPepSeqAndMass = new Dictionary<string, Dictionary<string, byte>>();
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var gp = mqpar.GetGroupParamsForFile(i);
                var run = new Run(mqpar.FilePaths[i]);
                var layer = run.GetPosLayer();
                layer.FillProteinToPepTable(proteinNameToPepSeqAndMass, proteinSet, gp, mqpar);
                layer.Dispose();
            }
            return proteinNameToPepSeqAndMass;
        }

        private static string[] GetAllPepSeqs(CombinedData data)
        {
            var pepSeqs = new List<string>();
            for (int i = 0; i < data.PeptideCount; i++)
            {
                var pep = data.GetPeptideAt(i);
                pepSeqs.Add(pep.Sequence);
            }
            return pepSeqs.ToArray();
        }

        private static string[] AllPeptideSequences(IList<IdentifiedPeptide> peptides)
        {
            var ret = new string[peptides.Count];
            for (int i = 0; i < ret.Length; i++) ret[i] = peptides[i].Sequence;
            return ret;
        }

        /// <summary>
        /// Inverts groups to peptides: each distinct sequence gets a list of (group index, mutation
        /// byte, mutation names) with one entry for every group containing it. For example, AAK in
        /// groups 0 and 2 yields two tuples in group order. Sequences are sorted, so peptide
        /// positions follow sequence order, which later binary searches on sequence arrays rely on.
        /// </summary>
        private static IdentifiedPeptide[] CreatePeptides(IList<TmpProteinGroup> tmpProteinGroups, MaxQuantParams mqpar,
            ICombinedDataProvider cdata)
        {
            var enzymes = cdata.AllEnzymes;
            var pepSeq2PgIdsAndMutationStatus = new Dictionary<string, List<Tuple<int, byte, string>>>();
            for (int i = 0; i < tmpProteinGroups.Count; i++)
            {
                for (int j = 0; j < tmpProteinGroups[i].PeptideSequences.Length; j++)
                {
                    string pepSeq = tmpProteinGroups[i].PeptideSequences[j];
                    if (!pepSeq2PgIdsAndMutationStatus.ContainsKey(pepSeq))
                        pepSeq2PgIdsAndMutationStatus.Add(pepSeq, new List<Tuple<int, byte, string>>());
                    pepSeq2PgIdsAndMutationStatus[pepSeq].Add(new Tuple<int, byte, string>(i,
                        tmpProteinGroups[i].Mutated[j], tmpProteinGroups[i].MutationNames[j]));
                }
            }
            string[] pepSeqs = pepSeq2PgIdsAndMutationStatus.Keys.ToArray();
            Array.Sort(pepSeqs);
            var peptides = new IdentifiedPeptide[pepSeqs.Length];
            for (int i = 0; i < peptides.Length; i++)
            {
                string seq = pepSeqs[i];
                var pgIdsAndMutationStatus = pepSeq2PgIdsAndMutationStatus[seq].ToArray();
                peptides[i] = new IdentifiedPeptide(seq, pgIdsAndMutationStatus, Tables.FromStrings(mqpar.GetCanonicalFixedMods()), enzymes, mqpar.independentEnzymes);
            }
            return peptides;
        }

        /// <summary>
        /// Digests the protein with each parameter group's enzyme settings and maps each resulting
        /// sequence to its variation names, keeping the first names seen for a repeated sequence.
        /// For decoy proteins with a decoy strategy, sequences pass through ProcessPeptide before
        /// being stored. The length cap is maxPeptideLengthForUnspecificSearch for non-specific
        /// modes and 65535 for specific digestion.
        /// </summary>
        internal static Dictionary<string, string[]> GetPeptideToIndex(Protein p, MaxQuantParams mqpar)
        {
            var decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new Dictionary<string, string[]>();
            Action<string, bool, bool, byte, string[], string> act =
                (s, a1, a2, b, names, basePep) =>
                {
                    if (p.Decoy && decoyStrategy != null) s = decoyStrategy.ProcessPeptide(s);
                    if (!allPeptides.ContainsKey(s)) allPeptides.Add(s, names);
                };
            foreach (var gp in mqpar.groups)
            {
                p.Digest(gp.enzymeMode, mqpar.minPepLen, gp.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : 65535, gp.maxMissedCleavages,
                    Tables.ToEnzymes(gp.enzymes), mqpar.independentEnzymes, act, mqpar.variationMode, mqpar.variationParseRule, true);
            }
            return allPeptides;
        }

        /// <summary>
        /// Same digestion, collecting only distinct sequences, and returns them sorted.
        /// </summary>
        internal static string[] GetPeptideToIndex2(Protein p, MaxQuantParams mqpar)
        {
            var decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new HashSet<string>();
            Action<string, bool, bool, byte, string[], string> act =
                (s, a1, a2, b, names, basePep) =>
                {
                    if (p.Decoy && decoyStrategy != null) s = decoyStrategy.ProcessPeptide(s);
                    if (!allPeptides.Contains(s)) allPeptides.Add(s);
                };
            foreach (var gp in mqpar.groups)
            {
                p.Digest(gp.enzymeMode, mqpar.minPepLen, gp.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : 65535, gp.maxMissedCleavages,
                    Tables.ToEnzymes(gp.enzymes), mqpar.independentEnzymes, act, mqpar.variationMode, mqpar.variationParseRule, false);
            }
            var ret = allPeptides.ToArray();
            Array.Sort(ret);
            return ret;
        }
    }
}
