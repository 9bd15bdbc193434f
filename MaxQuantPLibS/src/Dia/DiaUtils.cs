/*
 * Runs a DIA search of one raw file and writes one result file per isolation window. For each
 * window it builds precursor and fragment peak profiles and links correlated fragment nodes into a
 * graph. It finds cliques of strongly linked nodes, scores every candidate peptide against each
 * clique's combined spectrum, and refines the best hits with peaks from neighbouring nodes. It
 * then greedily keeps matches whose nodes do not overlap. Windows are produced lazily, one per
 * enumeration step, and all windows of a run share one database-peptide cache. Result entry titles
 * encode raw file, window and node indices, and ParseAplEntryTitle reads them back.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Dia.Data;
using MaxQuantPLibS.Dia.Lib;
using MaxQuantPLibS.Dia.Search;
using MsLib.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MaxQuantPLibS.Dia
{
    using Utils = MaxQuantPLibS.Dia.Lib.Utils;
    public static class DiaUtils
    {
        /// <summary>
        /// Mass tolerance in ppm for joining, subtracting and tagging peak profiles; at m/z 500, 2
        /// ppm is 0.001.
        /// </summary>
        private const double tolPpm = 2;
        /// <summary>
        /// Minimum profile correlation passed to every PeakProfiles call, so that two profiles at
        /// matching m/z count as the same or related signal.
        /// </summary>
        private const double corrThreshold = 0.75;
        /// <summary>
        /// Margin in m/z added on both sides of the window when keeping MS1 precursors; a window of
        /// 500 to 525 keeps precursors from 499 to 526.
        /// </summary>
        private const double deltaMWindow = 1;

        /// <summary>
        /// Entry point for one file: parameters for that file index drive everything below, and the
        /// per-window matches are written as they are produced.
        /// </summary>
        internal static void ProcessDia(
            string mqparFile,
            int fileIndex,
            CalculationType calculationType,
            bool useDotNetCore)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);

            string rawFilePath = mqpar.RawFilePath(fileIndex);
            Run run = new Run(rawFilePath);
            RunLayer runLayer = run.GetLayer(true);
            var rawFileLayer = runLayer.RawFileLayer;

            // The search folder is ensured before the peptide lists are read from it below.
            AndromedaAnalysis.EnsureFolder(mqpar.GetSearchFolder());

            AndromedaParams andromedaParams = groupParams.GetSearchEngineParams(false, mqpar);

            // Fragmentation type and mass analyzer come from MS2 scan 0 only, and they configure
            // the search parameters before Andromeda is constructed from them.
            FragmentationType fragmentationType = FragmentationType.FromEnum(rawFileLayer.GetMs2FragmentationType(0));
            MassAnalyzerEnum massAnalyzer = rawFileLayer.GetMs2MassAnalyzer(0);
            FragmentSpectrumSettings fragmentSpectrumSettings = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
            andromedaParams.SetFromFragmentationType(fragmentSpectrumSettings, fragmentationType);

            string worksPath = mqpar.GetSearchFolder();
            PeptideListController peptideListController = new PeptideListController(worksPath);

            AndromedaAnalysis.CheckFixedModifications(andromedaParams.FixedModifications);
            Andromeda andromeda = new Andromeda(andromedaParams);
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modifiedPeptideSet;
            // Fills the protein, peptide and modified-peptide sets; proteinSet is kept only to
            // name proteins when writing results.
            peptideListController.GetData(
                out proteinSet,
                out peptideSet,
                out modifiedPeptideSet,
                andromedaParams,
                1,
                worksPath,
                calculationType,
                useDotNetCore);

            string andromedaFolder = Path.Combine(mqpar.CombinedFolder, "andromeda");
            // The window iterator is lazy, so each window's result file is written before the next
            // window is searched.
            foreach (var listValueTuple in ProcessDia(
                         peptideSet,
                         modifiedPeptideSet,
                         andromeda,
                         runLayer,
                         groupParams))
            {
                var slice = listValueTuple.Item1;
                var list = listValueTuple.Item2;
                // One result file per window, named by the raw file and the window index, inside
                // the combined andromeda folder.
                WriteResFile(andromedaFolder, Path.GetFileNameWithoutExtension(rawFilePath), slice, list, proteinSet);
            }
        }

        /// <summary>
        /// Reads the lower and upper m/z of every window as parallel arrays and yields each
        /// window's index with its matches. Nothing is computed until the caller enumerates, and
        /// one cache of database peptide pairs is shared by all windows.
        /// </summary>
        public static IEnumerable<(int slice, List<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide andromedaForPeptide) match)> matches)>
            ProcessDia(
                PeptideSet peptideSet,
                ModifiedPeptideSet modifiedPeptideSet,
                Andromeda andromeda,
                RunLayer runLayer,
                GroupParams groupParams)
        {
            ThreadSafeCache<long, DatabasePeptidePair> databasePeptidePairCache = new ThreadSafeCache<long, DatabasePeptidePair>();
            runLayer.RawFileLayer.GetDiaRanges(out double[] mzMin, out double[] mzMax);

            for (int slice = 0; slice < mzMin.Length; slice++)
            {
                yield return (
                    slice,
                    ProcessSlice(
                        peptideSet,
                        modifiedPeptideSet,
                        andromeda,
                        runLayer,
                        groupParams,
                        slice,
                        mzMin,
                        mzMax,
                        databasePeptidePairCache));
            }
        }

        /// <summary>
        /// Searches one window in rounds. Each round builds cliques from the remaining nodes,
        /// scores all candidate peptides, and keeps non-overlapping matches. Clique node indices in
        /// the result refer to the initial MinInd ordering of the window's nodes, not to the
        /// shrinking array of later rounds.
        /// </summary>
        private static List<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide dbPeptide) match)>
            ProcessSlice(
                PeptideSet peptideSet,
                ModifiedPeptideSet modifiedPeptideSet,
                Andromeda andromeda,
                RunLayer runLayer,
                GroupParams groupParams,
                int slice,
                double[] mzMin,
                double[] mzMax,
                ICache<long, DatabasePeptidePair> databasePeptidePairCache)
        {
            // Removes a per-window file in the working directory before the window is processed.
            File.Delete($"matching_{slice}.tsv");
            var returnValue =
                new List<(int[] clique,
                    (double score, PeptideModificationState state, AndromedaForPeptide dbPeptide)
                    match)>();

            Console.WriteLine($"Analyzing DIA slice {slice}/{mzMin.Length}");

            var data = CreateDiaData(slice, runLayer.PeakListLayer, tolPpm, corrThreshold, groupParams, mzMin[slice],
                mzMax[slice], deltaMWindow);
            // The window is in m/z: the peptides are those whose precursor at some charge falls in
            // it, in ascending mass, since the ranges of higher charges lie above.
            var peptides = Enumerable.Range(1, groupParams.maxCharge).SelectMany(z =>
                modifiedPeptideSet.GetPeptidesInRange((data.MzMin - Molecule.massProton) * z, (data.MzMax - Molecule.massProton) * z)).ToArray();
            // Nodes are ordered by MinInd, and nodeIds records each node's position in this first
            // ordering; ToDictionary throws if the same node appears twice.
            var nodes = data.Nodes().OrderBy(node => node.MinInd).ToArray();
            var nodeIds = nodes.Select((node, i) => (node, i)).ToDictionary(node => node.node, node => node.i);
            Console.WriteLine($"{nodes.Length} nodes");

            // One configured scorer per candidate peptide, built once per window and reused in
            // every round.
            var andromedaForPeptides = peptides.Select((peptide, i) =>
                    andromeda.ConfigureForPeptide(peptides, i, peptideSet, databasePeptidePairCache, 1))
                .ToArray();
            while (nodes.Length != 0)
            {
                // Edges and cliques index into the current nodes array, which shrinks from round
                // to round.
                var edges = Utils.Edges(nodes).ToArray();
                var cliques = CliqueSpectra(edges, nodes);
                Console.WriteLine($"Cliques: {cliques.Length}");
                var cliqueSpectra = cliques.Select(clique => (clique.mzs, clique.intensities)).ToArray();
                // The clique spectra are preprocessed once per round and shared by every peptide's
                // scoring.
                var specTopXandBins = andromeda.CalculateSpecTopXAndBins(cliqueSpectra);

                // Up to 10 best matches are kept per clique, one TopN list per clique index.
                var topMatches = Enumerable.Range(0, cliques.Length).Select(_ => new TopN<(double score, PeptideModificationState state, AndromedaForPeptide adbPeptide)>(10)).ToArray();
                var stopwatch = new Stopwatch();
                stopwatch.Restart();
                // Peptides are scored in parallel, but AsOrdered and the sequential foreach below
                // merge the results in peptide order, so the TopN lists are never updated
                // concurrently.
                var allMatches = Partitioner.Create(andromedaForPeptides).AsParallel().AsOrdered().Select(andromedaForPeptide =>
                            andromedaForPeptide.ScoreAll(cliqueSpectra, specTopXandBins)
                                .Select(match => (match.score, matchType: match.bestPeptideModificationState, adbPeptide: andromedaForPeptide))
                                .ToArray())
                        ;
                foreach (var matches in allMatches)
                {
                    Utils.UpdateTopMatches(matches, match => match.score, topMatches);
                }

                Console.WriteLine(stopwatch.Elapsed);
                // Only cliques with at least one match are kept, ordered by the score of the first
                // entry in their list.
                var bestMatches = topMatches.Select((matches, i) => (i, matches)).Where(indexedMatches => indexedMatches.matches.Count > 0)
                    .OrderByDescending(indexedMatches => indexedMatches.matches.FirstOrDefault().score);

                // explained holds indices into the current nodes array; the match cliques are
                // mapped through nodeIds to the first-round ordering before being stored.
                var (explained, peptideMatches) = ExplainedNodes(nodes, bestMatches, cliques);
                Console.WriteLine($"Nodes explained: {explained.Count}\tremaining: {nodes.Length - explained.Count}");
                returnValue.AddRange(peptideMatches.Select(match => (match.clique.Select(node => nodeIds[nodes[node]]).ToArray(), match.match)));

                // Searching stops when a round explains fewer than 500 nodes; the loop also ends
                // once no nodes remain.
                if (explained.Count < 500)
                {
                    break;
                }

                // Explained nodes leave the pool for the next round; the assert checks that the
                // remaining nodes are still in MinInd order, as nodeIds and edge building rely on.
                nodes = DiaNodeUtils.RemoveExplainedNodes(nodes, explained);
                Debug.Assert(nodes.SequenceEqual(nodes.OrderBy(node => node.MinInd)));
            }

            return returnValue;
        }

        /// <summary>
        /// Edge weight a link must exceed to enter the clique graph.
        /// </summary>
        private const double maxExplainedThreshold = 0.8;

        /// <summary>
        /// Refines the candidate matches, then accepts them greedily by descending score, skipping
        /// any match that shares a node with one already accepted, so each node is explained at
        /// most once. For example, A (score 50, nodes 1,2,3) is taken first, and B (40, nodes 3,4)
        /// is dropped because node 3 is used.
        /// </summary>
        private static (HashSet<int> explained,
            List<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide dbPeptide)
                match)>) ExplainedNodes(IDiaNode[] diaNodes,
                IEnumerable<(int i, TopN<(double score, PeptideModificationState state, AndromedaForPeptide
                    adbPeptide)> matches)> peptideMatches,
                (int[] clique, int[] inds, double[]
                mzs, double[] intensities, int[] neighbors)[] cliques)
        {
            var refinedMatches = BestRefinedHit(diaNodes, peptideMatches, cliques);
            var explainedNodes = new HashSet<int>();
            var deconvolutionResult = new List<(int[] clique,
                
                (double score, PeptideModificationState state, AndromedaForPeptide dbPeptide)
                match)>();

            foreach (var (clique, match) in refinedMatches.OrderByDescending(match => match.dbPeptide.score))
            {
                if (clique.Any(explainedNodes.Contains)) continue;
                
                deconvolutionResult.Add((clique, match));
                
                foreach (var node in clique) explainedNodes.Add(node);
            }

            return (explainedNodes, deconvolutionResult);
        }

        /// <summary>
        /// For each clique with matches, widens its spectrum with the peaks of neighbouring nodes
        /// and keeps, for each top match, only the peaks that fit that peptide's theoretical
        /// masses. The kept peaks are rescored and the clique's best refined result is returned.
        /// The reported node list is taken from the matched peaks, so it can include neighbours and
        /// leave out clique members.
        /// </summary>
        private static List<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide adbPeptide)
            dbPeptide)> BestRefinedHit(IDiaNode[] nodes,
                IEnumerable<(int i,
                    TopN<(double score, PeptideModificationState state, AndromedaForPeptide adbPeptide)> matches)>
                peptideMatches,
                (int[] clique, int[] inds, double[]
                mzs, double[] intensities, int[] neighbors)[] cliques)
        {
            var refinedMatches =
                new List<(int[] clique,
                    (double score, PeptideModificationState state, AndromedaForPeptide adbPeptide)
                    dbPeptide)>();

            foreach (var (cliqueInd, matches) in peptideMatches)
            {
                var (clique, inds, mzs, intensities, neighbors) = cliques[cliqueInd];
                // Neighbours are the nodes linked to the clique by confident edges but not inside
                // it.
                var cliqueSpec = Utils.UnZip(CreateSpectrum(neighbors, nodes));
                var (neighborInds, neighborMzs, neighborIntensities) = cliqueSpec;

                // Clique and neighbour peaks are merged by m/z; i is the index within each source
                // array, and isClique tells which index array maps it back to a node.
                var peaks = mzs.Select((m, i) => (m, intensities[i], i, isClique: true))
                    .Concat(neighborMzs.Select((m, i) => (m, neighborIntensities[i], i, isClique: false)))
                    .OrderBy(peak => peak.m)
                    .ToArray();

                var refinedScores =
                    new List<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide adbPeptide)
                        dbPeptide)>(matches.Count);

                foreach (var (topScore, state, andromedaForPeptide) in matches)
                {
                    // Theoretical masses are sorted ascending, like the peak m/z array, before the
                    // two are matched.
                    var peptideMasses = andromedaForPeptide.TheoreticalPeakMasses(state).OrderBy(mass => mass).ToArray();

                    // Tolerance is 20 * mz * 1e-5, i.e. 200 ppm, so 0.2 at m/z 1000; the results
                    // are indices into peaks.
                    var mis = Utils.MatchSorted(peaks.Select(peak => peak.m).ToArray(), peptideMasses,
                        mz => 20 * mz * 1e-5).ToList();

                    var ms = new List<int>();
                    var msMzs = new List<double>();
                    var msIntens = new List<double>();
                    foreach (var mi in mis)
                    {
                        var (m, intens, i, isClique) = peaks[mi];
                        // Stores the node index that produced the matched peak.
                        ms.Add(isClique ? inds[i] : neighborInds[i]);
                        msMzs.Add(m);
                        msIntens.Add(intens);
                    }

                    // Top-X and binning are recomputed for the reduced peak list, since it differs
                    // per peptide.
                    var bins = andromedaForPeptide.Andromeda.SpecTopxAndBins(msMzs.ToArray(), msIntens.ToArray());

                    var (score, matchState) = andromedaForPeptide.Score(msMzs.ToArray(), msIntens.ToArray(), (0, 0d),
                        bins.Item1, bins.Item2);

                    // The higher of the refined and original scores is kept, with ties going to
                    // the refined one; the node list is always from the matched peaks, even when
                    // the original score wins.
                    refinedScores.Add(
                        (ms.ToArray(),
                            score >= topScore ? (score, matchState, andromedaForPeptide) : (topScore, state, andromedaForPeptide)));
                }

                // First needs a non-empty list, which holds because only cliques with at least one
                // match reach here.
                var bestRefinedScore = refinedScores.OrderByDescending(match => match.dbPeptide.score).First();
                refinedMatches.Add(bestRefinedScore);
            }

            return refinedMatches;
        }

        /// <summary>
        /// For example, folder "a", raw file "run1" and slice 3 give "a/run1_slice_3.res".
        /// </summary>
        public static string ResFilePath(string andromedaFolder, string rawFile, int slice) =>
            Path.Combine(andromedaFolder, $"{rawFile}_slice_{slice}.res");

        /// <summary>
        /// Writes one entry per accepted match: a title line carrying raw file, window and node
        /// indices, then one tab-separated result line.
        /// </summary>
        private static void WriteResFile(
            string folder, string rawFile, int slice,
            IEnumerable<(int[] clique, (double score, PeptideModificationState state, AndromedaForPeptide dbPeptide)
                match)> peptideMatches,
                ProteinSet proteinSet)
        {
            // An existing file for the same raw file and window is overwritten.
            using (var writer = new StreamWriter(ResFilePath(folder, rawFile, slice)))
            {
                // The header line the parser reads first; DIA queries carry no fixed modifications.
                writer.WriteLine("FixedMods=");
                foreach (var (clique, (score, state, dbPeptide)) in peptideMatches)
                {
                    string header = AplEntryTitle(rawFile, slice, clique);
                    writer.WriteLine(">" + header);
                    var (score1, state1, andromedaForPeptide) = (score, state, dbPeptide);
                    var pepPep = andromedaForPeptide.DatabasePeptide;
                    // Protein indices of the database peptide are turned into names and combined
                    // into one field.
                    var proteins = pepPep.ProteinIndices.Select(proteinSet.GetName).ToArray();
                    var combinedName =
                        AndromedaAnalysisResults.CombinedProteinNames(proteins, pepPep.IsMutated, pepPep.BasePeptideArray);
                    // The columns of a search result line: no precursor mass to deviate from, and the
                    // charge the fragments were scored with; not proteogenomic.
                    var joined = string.Join("\t", pepPep.Sequence, score1, pepPep.MonoisotopicMass, 0, state1, combinedName,
                        1, false, DiaSpecType.Dia);
                    writer.WriteLine(joined);
                }
            }
        }

        /// <summary>
        /// Raw file and node list must be free of whitespace; a raw file name with spaces will not
        /// match.
        /// </summary>
        public static Regex AplEntryTitlePattern =
            new Regex(@"Raw file: (?<rawFile>\S+) Window: (?<window>\d+) Nodes: (?<nodes>\S+)");

        /// <summary>
        /// For example, raw file "run1", window 3 and nodes 4,7,9 give "Raw file: run1 Window: 3
        /// Nodes: 4;7;9".
        /// </summary>
        public static string AplEntryTitle(string rawFile, int window, int[] clique) =>
            $"Raw file: {rawFile} Window: {window} Nodes: {string.Join(";", clique)}";

        /// <summary>
        /// Reverses AplEntryTitle. It throws ArgumentException when the title does not match, which
        /// includes an empty node list because the nodes group needs at least one character.
        /// int.Parse throws on a node entry that is not an integer.
        /// </summary>
        public static (string rawFile, int window, int[] clique) ParseAplEntryTitle(string title)
        {
            var match = AplEntryTitlePattern.Match(title);
            if (!match.Success)
            {
                throw new ArgumentException($"Could not parse {title} using {AplEntryTitlePattern}.");
            }

            var groups = match.Groups;
            var rawFile = groups["rawFile"].Value;
            var window = int.Parse(groups["window"].Value);
            var clique = groups["nodes"].Value.Split(';').Select(int.Parse).ToArray();
            return (rawFile, window, clique);
        }

        /// <summary>
        /// Maps each directed (source, target) pair to its weight, and ToDictionary throws on a
        /// repeated pair. Only edges heavier than maxExplainedThreshold form the clique graph,
        /// while all weights are still used to rank cliques.
        /// </summary>
        public static (int[] clique, int[] inds, double[] mzs, double[] intensities, int[] neighbors)[] CliqueSpectra(
            (int source, int target, double w)[] edges, IDiaNode[] nodes)
        {
            var weights = edges.ToDictionary(edge => (edge.source, edge.target), edge => edge.w);
            var confidentEdges = weights.Where(edge => edge.Value > maxExplainedThreshold).Select(kv => kv.Key);
            return CliqueSpectra(nodes, confidentEdges, weights);
        }

        /// <summary>
        /// Finds cliques in the confident-edge graph and keeps those whose combined spectrum has
        /// more than 5 peaks. These are ordered by more peaks, then fewer nodes, then higher summed
        /// internal edge weight. The weight sum runs over ordered pairs in both directions, and a
        /// missing pair counts as 0.
        /// </summary>
        private static (int[] clique, int[] inds, double[] mzs, double[] intensities, int[] neighbors)[] CliqueSpectra(
            IDiaNode[] nodes, IEnumerable<(int source, int target)> confidentEdges,
            Dictionary<(int source, int target), double> edgeWeights)
        {
            var adj = Utils.CreateAdjacency(confidentEdges);

            var cliques = Cliques.FindCliques(adj);
            var selectedCliques = cliques.Select((clique, i) => (i, clique, spec: CreateSpectrum(clique, nodes)))
                .Where(clique => clique.spec.Length > 5).OrderByDescending(clique => clique.spec.Length)
                .ThenBy(clique => clique.clique.Length).ThenByDescending(clique => clique.clique.Sum(source =>
                    clique.clique.Sum((target) =>
                        edgeWeights.TryGetValue((source, target), out var weight) ? weight : 0))).ToArray();
            var unzipped = selectedCliques.Select(clique =>
            {
                var (inds, mzs, intensities) = Utils.UnZip(clique.spec);
                // Neighbours are the nodes adjacent to any member, minus the members themselves.
                var neighbors = Utils.Neighbors(adj, clique.clique).Except(clique.clique).ToArray();
                return (clique.clique, inds, mzs, intensities, neighbors);
            }).ToArray();
            return unzipped;
        }

        /// <summary>
        /// Flattens the fragment peaks of the given nodes, each tagged with its node index, and
        /// sorts them by m/z. For example, node 2 with peaks at 300 and 500 and node 5 with a peak
        /// at 400 give (2,300), (5,400), (2,500).
        /// </summary>
        public static (int ind, double mz, double intensity)[] CreateSpectrum(int[] clique, IDiaNode[] nodes)
        {
            return clique.SelectMany(i => nodes[i].FragmentPeaks.Select(peak => (i, peak.mz, peak.intensity)))
                .OrderBy(peak => peak.Item2).ToArray();
        }

        /// <param name="mzMin">min mz of the window</param>
        /// <param name="mzMax">max mz of the window</param>
        /// <param name="deltaMWindow">allowed delta between peak in window and MS1 scan</param>
        public static DiaData CreateDiaData(int ind, PeakListLayer peakList, double tolPpm, double corrThreshold,
            GroupParams gp, double mzMin, double mzMax, double deltaMWindow)
        {
            PrecursorPeakProfile[] precursors = GetPrecursors(peakList, mzMin, mzMax, tolPpm, corrThreshold, deltaMWindow, 1, gp.maxCharge);

            FragmentPeakProfile[] msmsPeaks = GetMsmsProfiles(ind, peakList, tolPpm, corrThreshold, minCharge: 1, gp.maxCharge);
            var except = PeakProfiles.Except(
                msmsPeaks.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray(),
                precursors.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray(), tolPpm,
                corrThreshold);
            // Keeps only the fragment profiles at the indices Except returned.
            msmsPeaks = msmsPeaks.SubArray(except);


            var tags = PeakProfiles.FindTags(
                msmsPeaks.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray(), tolPpm,
                corrThreshold, gp.GetFixedModificationMasses());
            var tagProfiles = new TagProfile[tags.Length];
            for (int i = 0; i < tags.Length; i++)
            {
                var (inds, tag) = tags[i];
                tagProfiles[i] = new TagProfile(msmsPeaks.SubArray(inds), tag);
            }

            // Tag paths index into the filtered msmsPeaks, which is why tags are found after the
            // subtraction above.
            var singles = GetSinglePeaks(msmsPeaks, tags.Select(tag => tag.path));
            return new DiaData(precursors, singles, tagProfiles, mzMin, mzMax);
        }

        /// <summary>
        /// Returns the profiles not used by any tag, sorted by m/z; with 5 profiles and tags using
        /// {1,3}, profiles 0, 2 and 4 are returned.
        /// </summary>
        private static FragmentPeakProfile[] GetSinglePeaks(IList<FragmentPeakProfile> msmsPeaks,
            IEnumerable<int[]> tagInds)
        {
            int[] used = tagInds.SelectMany(i => i).Distinct().ToArray();

            int[] rest = ArrayUtils.Complement(used, msmsPeaks.Count);

            var collect = ArrayUtils.SubList(msmsPeaks, rest);
            collect.Sort((peak, other) => peak.Mz.CompareTo(other.Mz));
            return collect.ToArray();
        }

        /// <summary>
        /// Builds precursor profiles from isotope clusters for each charge in range, then joins
        /// them across charges and adds the single peaks left over. Members are marked used only
        /// for clusters inside the widened window, so peaks of clusters outside it can still come
        /// back as single peaks if their own m/z is in range.
        /// </summary>
        private static PrecursorPeakProfile[] GetPrecursors(PeakListLayer peakList, double mzMin, double mzMax,
            double tolPpm,
            double corrThreshold, double deltaMWindow,
            int minCharge, int maxCharge)
        {
            PeakListLayerMs1 peakListLayerMs1 = new PeakListLayerMs1(peakList);

            HashSet<int> used = new HashSet<int>();
            List<List<PrecursorPeakProfile>> isoProfilesByCharge = new List<List<PrecursorPeakProfile>>();
            foreach (var isoClusterIdByCharge in peakListLayerMs1.GetIsoClusterIdsByCharge(minCharge, maxCharge))
            {
                List<PrecursorPeakProfile> isoProfiles = new List<PrecursorPeakProfile>();
                foreach (var idIsoCluster in isoClusterIdByCharge)
                {
                    IsotopeCluster isoCluster = peakListLayerMs1.GetIsotopeCluster(idIsoCluster);
                    var peakProfile = new PrecursorPeakProfile(isoCluster, idIsoCluster, peakListLayerMs1);
                    if (peakProfile.Mz >= mzMin - deltaMWindow && peakProfile.Mz <= mzMax + deltaMWindow)
                    {
                        isoProfiles.Add(peakProfile);
                        foreach (int member in isoCluster.Members)
                        {
                            used.Add(member);
                        }
                    }
                }

                isoProfiles.Sort((profile, other) => profile.Mz.CompareTo(other.Mz));
                isoProfilesByCharge.Add(isoProfiles);
            }

            // Folds the per-charge lists together, mutating and returning the first one.
            var isoProfiles1 = JoinIsos(isoProfilesByCharge, tolPpm, corrThreshold);

            List<PrecursorPeakProfile> others = new List<PrecursorPeakProfile>();
            // Every MS1 peak not in a kept cluster becomes its own profile if it lies in the
            // widened window.
            for (int i = 0; i < peakListLayerMs1.Count; i++)
            {
                if (used.Contains(i)) continue;
                var peakProfile = new PrecursorPeakProfile(peakListLayerMs1.GetPeak(i), i);
                if (peakProfile.Mz >= mzMin - deltaMWindow && peakProfile.Mz <= mzMax + deltaMWindow)
                {
                    others.Add(peakProfile);
                }
            }

            others.Sort((profile, other) => profile.Mz.CompareTo(other.Mz));

            // Union changes isoProfiles1 in place; the final sort restores m/z order after the
            // appends.
            Union(isoProfiles1, others, tolPpm, corrThreshold);
            return isoProfiles1.OrderBy(profile => profile.Mz).ToArray();
        }

        /// <summary>
        /// Same as GetPrecursors for the MS2 scans of window ind, except that every cluster and
        /// leftover peak is kept, with no m/z filter.
        /// </summary>
        private static FragmentPeakProfile[] GetMsmsProfiles(int ind, PeakListLayer peakList, double tolPpm,
            double corrThreshold,
            int minCharge, int maxCharge)
        {
            PeakListLayerMs2Dia peakListLayerMs2Dia = new PeakListLayerMs2Dia(peakList, ind);

            HashSet<int> used = new HashSet<int>();
            List<List<FragmentPeakProfile>> isoProfilesByCharge = new List<List<FragmentPeakProfile>>();
            foreach (var isoClusterIdByCharge in peakListLayerMs2Dia.GetIsoClusterIdsByCharge(minCharge, maxCharge))
            {
                List<FragmentPeakProfile> isoProfiles = new List<FragmentPeakProfile>();
                foreach (var idIsoCluster in isoClusterIdByCharge)
                {
                    IsotopeCluster isoCluster = peakListLayerMs2Dia.GetIsotopeCluster(idIsoCluster);
                    foreach (int member in isoCluster.Members)
                    {
                        used.Add(member);
                    }

                    isoProfiles.Add(new FragmentPeakProfile(isoCluster, idIsoCluster, peakListLayerMs2Dia));
                }

                isoProfiles.Sort((profile, other) => profile.Mz.CompareTo(other.Mz));
                isoProfilesByCharge.Add(isoProfiles);
            }

            var isoProfiles1 = JoinIsos(isoProfilesByCharge, tolPpm, corrThreshold);

            List<FragmentPeakProfile> others = new List<FragmentPeakProfile>();
            for (int i = 0; i < peakListLayerMs2Dia.Count; i++)
            {
                if (used.Contains(i)) continue;
                others.Add(new FragmentPeakProfile(peakListLayerMs2Dia.GetPeak(i), i));
            }

            others.Sort((profile, other) => profile.Mz.CompareTo(other.Mz));

            Union(isoProfiles1, others, tolPpm, corrThreshold);
            return isoProfiles1.OrderBy(profile => profile.Mz).ToArray();
        }

        /// <summary>
        /// Merges the per-charge lists into the first list, which is changed and returned; with no
        /// lists an empty list is returned, and with one list that list is returned as is.
        /// </summary>
        private static List<PrecursorPeakProfile> JoinIsos(List<List<PrecursorPeakProfile>> px, double tolPpm,
            double corrThreshold)
        {
            if (px.Count == 0)
            {
                return new List<PrecursorPeakProfile>();
            }

            if (px.Count == 1)
            {
                return px[0];
            }

            var profiles = px[0];

            for (int i = 1; i < px.Count; i++)
            {
                Union(profiles, px[i], tolPpm, corrThreshold);
            }

            return profiles;
        }

        private static List<FragmentPeakProfile> JoinIsos(List<List<FragmentPeakProfile>> px, double tolPpm,
            double corrThreshold)
        {
            if (px.Count == 0)
            {
                return new List<FragmentPeakProfile>();
            }

            if (px.Count == 1)
            {
                return px[0];
            }

            var profiles = px[0];

            for (int i = 1; i < px.Count; i++)
            {
                Union(profiles, px[i], tolPpm, corrThreshold);
            }

            return profiles;
        }

        /// <summary>
        /// Merges others into profiles in place. Pairs found by PeakProfiles.Union are combined
        /// into the existing profile, and unmatched others are appended after all merges, so the
        /// merge indices stay valid. The list is not re-sorted here.
        /// </summary>
        private static void Union(List<PrecursorPeakProfile> profiles,
            List<PrecursorPeakProfile> others, double tolPpm, double corrThreshold)
        {
            var tuples = profiles.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray();
            (double Mz, int MinInd, double[] Profile)[] otherTuples =
                others.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray();
            var union = PeakProfiles.Union(tuples, otherTuples, tolPpm, corrThreshold);
            var unionPx = union.unionPx;
            var distinctOthers = union.distinctOthers;

            foreach (var (px, res) in unionPx)
            {
                profiles[px].CombineWith(others[res]);
            }

            foreach (var other in distinctOthers)
            {
                profiles.Add(others[other]);
            }
        }

        /// <summary>
        /// Fragment version of the Union above, with the same in-place merge and append order.
        /// </summary>
        private static void Union(List<FragmentPeakProfile> profiles,
            List<FragmentPeakProfile> others, double tolPpm, double corrThreshold)
        {
            var tuples = profiles.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray();
            (double Mz, int MinInd, double[] Profile)[] otherTuples =
                others.Select(profile => (profile.Mz, profile.MinInd, profile.Profile)).ToArray();
            var union = PeakProfiles.Union(tuples, otherTuples, tolPpm, corrThreshold);
            var unionPx = union.unionPx;
            var distinctOthers = union.distinctOthers;
            foreach (var (px, res) in unionPx)
            {
                profiles[px].CombineWith(others[res]);
            }

            foreach (var other in distinctOthers)
            {
                profiles.Add(others[other]);
            }
        }
    }
}
