/*
 * Computes a PEP for each top peptide-spectrum match (PSM), stored in each raw file's positive
 * layer, and filters the matches to the configured peptide FDR. FdrThresholding handles the normal
 * identifications. It collects score and log-length data per MS2 key, fits one Bayesian inversion
 * per key, writes and corrects the PEPs, and aligns file groups onto one limit. It then rescales
 * all PEPs, saves the limit and covariance to a "pepLimit" file, and drops PSMs above a threshold.
 * FdrThresholdingSp must run afterwards, because it reads that file to fit and align the Sp
 * identifications the same way. Per-file work runs through ThreadDistributor, and each task writes
 * only its own output slot.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MsLib.Util;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using Ms = BaseLibS.Ms;
using MsLib.Data.Peptide;

namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// The class holds no state besides one constant. Every step reopens a run's positive layer,
    /// reads or rewrites its identifications, and disposes it, so the run files on disk are the
    /// only thing passed between steps.
    /// </summary>
    public static class AndromedaEnhancement
    {
        /// <summary>
        /// When true, each file is filtered at its own FDR-derived PEP threshold. When false, all
        /// files of one call share the median of those thresholds. Because this is const, only the
        /// per-file branch is taken while it stays true.
        /// </summary>
        public const bool perFileThresholding = true;

        /// <summary>
        /// Builds the search databases from a parameter file. Peptide files for both the first
        /// search and the main search are registered on one wish list. Only then are the protein
        /// files and the remaining files created in the search folder, with the core count and info
        /// folder passed through.
        /// </summary>
        public static void PrepareSearches(string mqparFile, int nCores, string infoFolder)
        {
            // The parameters are read fresh from disk, so this step does not depend on any state
            // from earlier calls.
            var mqpar = MaxQuantParams.Read(mqparFile);
            var wishList = new DatabaseWishList();
            wishList.AddPeptideFilesFirstSearch(mqpar);
            wishList.AddPeptideFilesMainSearch(mqpar);
            wishList.CreateProteinFiles(mqpar.GetSearchFolder(), mqparFile, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore);
            wishList.CreateFiles(mqpar.GetSearchFolder(), mqpar, nCores, infoFolder);
        }

        public static void FdrThresholding(string mqparFile, int nthreads, string combinedFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            // One flag per raw file, indexed like mqpar.FilePaths. Every later split into
            // recalibrated and non-recalibrated files looks up this array by file index.
            var isRecal = new bool[mqpar.FilePaths.Length];
            for (var i = 0; i < mqpar.FilePaths.Length; i++)
            {
                // Each layer is opened only to read the recalibration flag of its peak list and is
                // disposed at once, so no file stays open through the longer steps below.
                var rfl = new Data.Run(mqpar.FilePaths[i]).GetPosLayer();
                isRecal[i] = rfl.PeakListLayer.IsRecalibrated;
                rfl.Dispose();
            }
            // Shared across all groups and query types. CountPepDataNormal adds every finite score
            // with its log sequence length here, and the resulting 2×2 covariance feeds every
            // Bayesian inversion fit below.
            var cc = new MsLib.Search.CovarianceCollector();
            // nSigma is the rounded median of the positive per-key counts, or int.MinValue when no
            // key yields a positive count. It is passed to every fit as ndata.
            var nSigma = CountPepDataNormal(mqpar, isRecal, cc, nthreads);
            var cov = cc.GetCovariance();
            // Writes fitted and corrected PEPs into every file and scales each group after the
            // first onto the first group's limit. It returns that limit.
            var pepLimit = PepCalcNormal(mqpar, nthreads, isRecal, nSigma, cov);
            // Scales every PEP so that the mean of those at or below the limit becomes 0.01. The
            // limit is then multiplied by the same factor, so it still separates the same PSMs.
            var globalCorrectionFactor = GlobalPepCalibration(mqpar, pepLimit, nthreads);
            pepLimit *= globalCorrectionFactor;
            // The file holds six lines in a fixed order: the limit, nSigma, then cov[0,0],
            // cov[0,1], cov[1,0] and cov[1,1]. FdrThresholdingSp reads them back in exactly this
            // order, so both sides must change together.
            var filename = combinedFolder + Path.DirectorySeparatorChar + "pepLimit";
            var sw = new StreamWriter(filename);
            sw.WriteLine(Parser.ToString(pepLimit));
            sw.WriteLine(Parser.ToString(nSigma));
            sw.WriteLine(Parser.ToString(cov[0, 0]));
            sw.WriteLine(Parser.ToString(cov[0, 1]));
            sw.WriteLine(Parser.ToString(cov[1, 0]));
            sw.WriteLine(Parser.ToString(cov[1, 1]));
            sw.Close();
            // Filtering comes last, after every PEP rewrite, because the thresholds are derived
            // from the PEP values as they finally stand on disk.
            FdrThresholdingNormal(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Requires the pepLimit file that FdrThresholding wrote into combinedFolder. The Sp fits
        /// reuse that pass's nSigma and covariance. The Sp PEPs are then scaled onto the stored
        /// limit and filtered per name-mapping group.
        /// </summary>
        public static void FdrThresholdingSp(string combinedFolder, string mqparFile, int nthreads)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var isRecal = new bool[mqpar.FilePaths.Length];
            for (var i = 0; i < mqpar.FilePaths.Length; i++)
            {
                var run = new Data.Run(mqpar.FilePaths[i]).GetPosLayer();
                isRecal[i] = run.PeakListLayer.IsRecalibrated;
                run.Dispose();
            }
            var filename = Path.Combine(combinedFolder, "pepLimit");
            var sr = new StreamReader(filename);
            var pepLimit = Parser.Double(sr.ReadLine());
            // Parsed with int.Parse because an integer was written. The int.MinValue no-data
            // marker round-trips as plain text.
            var nSigma= int.Parse(sr.ReadLine());
            var cov = new double[2, 2];
            cov[0, 0] = Parser.Double(sr.ReadLine());
            cov[0, 1] = Parser.Double(sr.ReadLine());
            cov[1, 0] = Parser.Double(sr.ReadLine());
            cov[1, 1] = Parser.Double(sr.ReadLine());
            sr.Close();
            // The value held here is the first group's Sp limit as returned by PepCalcSp, or NaN
            // when there are no groups.
            var globalCorrectionFactor = PepCalcSp(mqpar, nthreads, isRecal, nSigma, cov);
            // Every file's Sp PEPs are multiplied by stored limit / Sp limit, so the first group's
            // Sp limit lands on the normal one. Example: a stored limit of 0.02 and an Sp limit of
            // 0.04 give a factor of 0.5, which halves every Sp PEP.
            CorrectPepSp(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), pepLimit / globalCorrectionFactor, nthreads);
            FdrThresholdingSp(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Fits Sp PEPs for each name-mapping group. It then multiplies the PEPs of every group
        /// after the first by pepLimits[0] / pepLimits[i], so each group's limit maps onto the
        /// first group's. Example: limits of 0.03 and 0.06 scale the second group by 0.5.
        /// </summary>
        private static double PepCalcSp(MaxQuantParams mqpar, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileInds = nameMapping.Values.ToArray();
            var pepLimits = new double[fileInds.Length];
            for (int i = 0; i < fileInds.Length; i++) pepLimits[i] = CalcPep2Sp(mqpar, fileInds[i], nthreads, isRecal, ndata, cov);
            for (int i = 1; i < fileInds.Length; i++) CorrectPepSp(mqpar, fileInds[i], pepLimits[0] / pepLimits[i], nthreads);
            // With no groups there is no reference limit, so NaN is returned.
            return pepLimits.Length == 0 ? double.NaN : pepLimits[0];
        }

        /// <summary>
        /// Takes the mean PEP of all PSMs at or below pepLimit, over all files and the Multiplet,
        /// Isotope and Peak types, and sets the factor to 0.01 / mean. Example: 400 PSMs whose PEPs
        /// sum to 2 give a mean of 0.005 and a factor of 2, so every PEP in every file is doubled.
        /// The factor is returned so that the caller can scale the limit too.
        /// </summary>
        private static double GlobalPepCalibration(MaxQuantParams mqpar, double pepLimit, int nthreads)
        {
            var sumPep = 0.0;
            var count = 0.0;
            // Both accumulators start at zero here, because CountPepNormal adds to them rather
            // than resetting them.
            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads);
            var dist1 = sumPep / count;
            var dist2 = 0.01 / dist1;
            CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), dist2, nthreads);
            return dist2;
        }

        /// <summary>
        /// Applies one factor to the three query types in turn. Each call rewrites the
        /// identifications of every listed file.
        /// </summary>
        private static void CorrectPepNormal(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Isotope, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads);
        }

        /// <summary>
        /// Adds into the caller's sumPep and count instead of overwriting them, so the totals span
        /// Multiplet, Isotope and Peak together.
        /// </summary>
        public static void CountPepNormal(BasicParams mqpar, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads);
        }

        /// <summary>
        /// Splits the group by the recalibration flag of each file index before fitting. isRecal
        /// must cover every index that appears in fileInds.
        /// </summary>
        private static double CalcPep2Sp(MaxQuantParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileInd in fileInds) if (isRecal[fileInd]) recalFiles.Add(fileInd); else nonRecalFiles.Add(fileInd);
            return CalcPepSp(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cov);
        }

        /// <summary>
        /// Same split as CalcPep2Sp, here feeding the normal fit that works per query type.
        /// </summary>
        private static double CalcPep2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileInd in fileInds) if (isRecal[fileInd]) recalFiles.Add(fileInd); else nonRecalFiles.Add(fileInd);
            return CalcPepNormal(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cov);
        }

        /// <summary>
        /// Same split, here feeding data collection. The covariance collector cc is filled as a
        /// side effect.
        /// </summary>
        private static int CountPepData2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, bool[] isRecal, MsLib.Search.CovarianceCollector cc, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileInd in fileInds) if (isRecal[fileInd]) recalFiles.Add(fileInd); else nonRecalFiles.Add(fileInd);
            return CountPepDataNormal(mqpar, recalFiles, nonRecalFiles, cc, nthreads);
        }

        /// <summary>
        /// Each name-mapping group is filtered independently, so per-file thresholds and their
        /// medians never mix files from different groups.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<bool> isRecal, int nthreads)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileInds = nameMapping.Values.ToArray();
            foreach (var inds in fileInds) FdrThresholding2Normal(mqpar, inds, isRecal, nthreads);
        }

        /// <summary>
        /// Collects data from every group into cc and reduces each group to one count. Only
        /// positive group counts take part, and their median is rounded. Example: group counts 12,
        /// 0, 15 and 20 leave {12, 15, 20}, with median 15.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, bool[] isRecal, MsLib.Search.CovarianceCollector cc, int nthreads)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileInds = nameMapping.Values.ToArray();
            var nSigmas = new List<int>();
            foreach (var inds in fileInds)
            {
                int nSigma = CountPepData2Normal(mqpar, inds, isRecal, cc, nthreads);
                if (nSigma > 0)
                    nSigmas.Add(nSigma);
            }
            // int.MinValue stands for "no data". It is written to the pepLimit file unchanged.
            if (nSigmas.Count == 0) return int.MinValue;
            return (int)Math.Round((double)ArrayUtils.Median(nSigmas));
        }

        /// <summary>
        /// Same scheme as PepCalcSp for the normal identifications: fit each group, then scale the
        /// PEPs of every later group by the first group's limit divided by its own.
        /// </summary>
        private static double PepCalcNormal(MaxQuantParams mqpar, int nthreads, IList<bool> isRecal, int ndata, double[,] cov)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileInds = nameMapping.Values.ToArray();
            var pepLimits = new double[fileInds.Length];
            for (int i = 0; i < fileInds.Length; i++) pepLimits[i] = CalcPep2Normal(mqpar, fileInds[i], nthreads, isRecal, ndata, cov);
            for (int i = 1; i < fileInds.Length; i++) CorrectPepNormal(mqpar, fileInds[i], pepLimits[0] / pepLimits[i], nthreads);
            return pepLimits.Length == 0 ? double.NaN : pepLimits[0];
        }

        /// <summary>
        /// Sp counterpart of the group loop in FdrThresholdingNormal. It handles one name-mapping
        /// group at a time.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, IList<bool> isRecal, int nthreads)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileInds = nameMapping.Values.ToArray();
            foreach (var inds in fileInds) FdrThresholding2Sp(mqpar, inds, isRecal, nthreads);
        }

        /// <summary>
        /// Splits the group by recalibration and then filters it, using the compile-time
        /// perFileThresholding choice.
        /// </summary>
        private static void FdrThresholding2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileInd in fileInds) if (isRecal[fileInd]) recalFiles.Add(fileInd); else nonRecalFiles.Add(fileInd);
            FdrThresholdingNormal(mqpar, recalFiles, nonRecalFiles, perFileThresholding, nthreads);
        }

        /// <summary>
        /// Sp form of the split-then-filter step above.
        /// </summary>
        private static void FdrThresholding2Sp(MaxQuantParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileInd in fileInds) if (isRecal[fileInd]) recalFiles.Add(fileInd); else nonRecalFiles.Add(fileInd);
            FdrThresholdingSp(mqpar, recalFiles, nonRecalFiles, perFileThresholding, nthreads);
        }

        /// <summary>
        /// Returns the largest PEP at which the running ratio of false to true top hits, counted in
        /// ascending PEP order, stays within peptideFdr. Example with an FDR of 0.01 and
        /// correctness T, T, F, T: the ratios are 0/1, 0/2, 1/2 and 1/3, so only the first two
        /// qualify and the second PEP is returned. The largest qualifying PEP wins even if the
        /// ratio exceeded the FDR at an earlier position.
        /// </summary>
        public static double FindReverseHitThresholdValue(Identifications identifications, double peptideFdr)
        {
            int length = identifications.Count;
            // With no identifications the threshold is 1, so a later filter keeps any PSM whose
            // PEP is at most 1.
            if (length == 0) return 1;
            var pep = new double[length];
            var correct = new bool[length];
            for (int i = 0; i < length; i++)
            {
                pep[i] = identifications.GetPeptidesAt(i)[0].Pep;
                // Only the first peptide at each position is used, both for its PEP and alongside
                // the correctness flag of the highest-scoring hit.
                correct[i] = identifications.IsHighestScoringCorrect(i);
            }
            var order = ArrayUtils.Order(pep);
            double truePositives = 0;
            var allowed = new List<double>();
            for (int i = 0; i < length; i++)
            {
                int ind = order[i];
                if (correct[ind]) truePositives++;
                // Every PSM counted so far that is not correct counts as false. While
                // truePositives is 0, falsePositives / 0 is positive infinity and fails the check,
                // so leading false hits never qualify.
                double falsePositives = (i + 1) - truePositives;
                if (falsePositives / truePositives <= peptideFdr)
                {
                    allowed.Add(pep[ind]);
                }
            }
            // When nothing qualifies the result is 0, so ApplyReverseHitThreshold then keeps only
            // PSMs whose PEP is at or below 0.
            return allowed.Count > 0 ? allowed.ToArray().Max() : 0;
        }

        /// <summary>
        /// Same procedure as FindReverseHitThresholdValue over the Sp identifications.
        /// </summary>
        private static double FindReverseHitThresholdValueSp(IdentificationsSp identifications, double peptideFdr)
        {
            int length = identifications.Count;
            if (length == 0) return 1;
            var pep = new double[length];
            var correct = new bool[length];
            for (int i = 0; i < length; i++)
            {
                pep[i] = identifications.GetPeptidesAt(i)[0].Pep;
                correct[i] = identifications.IsHighestScoringCorrect(i);
            }
            var order = ArrayUtils.Order(pep);
            double truePositives = 0;
            var allowed = new List<double>();
            for (int i = 0; i < length; i++)
            {
                int ind = order[i];
                if (correct[ind]) truePositives++;
                double falsePositives = (i + 1) - truePositives;
                if (falsePositives / truePositives <= peptideFdr)
                {
                    allowed.Add(pep[ind]);
                }
            }
            return allowed.Count > 0 ? allowed.ToArray().Max() : 0;
        }

        /// <summary>
        /// Replaces the top peptide's PEP with the value of the inversion for its MS2 key. The
        /// inversion is evaluated at the score (the delta score when useDeltaScore is set) and the
        /// log of the sequence length. All identifications are then written back. With isTims every
        /// PSM uses the single TOF/CID/Profile key. Otherwise the key comes from the scan's MS2
        /// mass analyzer, fragmentation type and profile flag.
        /// </summary>
        private static void SetPep(MsLib.Raw.RawFileLayer rfl, Identifications identifications,
            IDictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D> inversions, bool useDeltaScore, bool isTims)
        {
            for (var i = 0; i < identifications.Count; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                var prec = identifications.ScanNumbers[i];
                Ms2Key ms2key;
                if (isTims)
                {
                    ms2key = new Ms2Key(Ms.MassAnalyzerEnum.TOF, MsLib.Fragment.FragmentationTypeEnum.COLLISIONINDUCEDDISSOCIATION, SignalType.Profile);
                }
                else
                {
                    var index = rfl.GetMs2IndexFromScanNumber(prec);
                    // A scan number with no MS2 index is skipped, and that PSM keeps its previous
                    // PEP.
                    if (index < 0) continue;
                    ms2key = new Ms2Key(rfl.GetMs2MassAnalyzer(index), rfl.GetMs2FragmentationType(index), rfl.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                }
                // Dictionary indexer, so a key with no fitted inversion throws
                // KeyNotFoundException. The inversions were built from the keys seen while
                // collecting data from the same files.
                var inv = inversions[ms2key];
                // The log of the sequence length matches the second coordinate gathered during
                // collection, so the fit and its evaluation use the same feature.
                pep.Pep = inv.GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : pep.Score,
                    Math.Log(pep.Peptide1.Sequence.Length));
            }
            identifications.Write();
        }

        /// <summary>
        /// Sp form of SetPep for IdentificationsSp. It takes the MS2 index straight from each PSM's
        /// scan number.
        /// </summary>
        private static void SetPepSp(MsLib.Raw.RawFileLayer rfl, IdentificationsSp identifications,
            IDictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D> inversions, bool useDeltaScore, bool hasTims)
        {
            for (var i = 0; i < identifications.Count; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                Ms2Key ms2key;
                if (hasTims)
                {
                    ms2key = new Ms2Key(Ms.MassAnalyzerEnum.TOF, MsLib.Fragment.FragmentationTypeEnum.COLLISIONINDUCEDDISSOCIATION,
                        SignalType.Profile);
                }
                else
                {
                    var index = rfl.GetMs2IndexFromScanNumber(identifications.ScanNumbers[i]);
                    ms2key = new Ms2Key(rfl.GetMs2MassAnalyzer(index), rfl.GetMs2FragmentationType(index),
                        rfl.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                }
                var inv = inversions[ms2key];
                pep.Pep = inv.GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : pep.Score,
                    Math.Log(pep.Peptide1.Sequence.Length));
            }
            identifications.Write();
        }
        /// <summary>
        /// Keeps only the positions whose top PEP is at or below the threshold, extracts them and
        /// writes the reduced set back. A NaN PEP fails the comparison and is removed. A threshold
        /// of double.MaxValue keeps every PSM with a PEP that is not NaN.
        /// </summary>
        public static void ApplyReverseHitThreshold(Identifications identifications, double pepThreshold)
        {
            int length = identifications.Count;
            var indices = new List<int>();
            for (int i = 0; i < length; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                if (pep.Pep <= pepThreshold)
                {
                    indices.Add(i);
                }
            }
            identifications.Extract(indices.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Sp counterpart of ApplyReverseHitThreshold.
        /// </summary>
        private static void ApplyReverseHitThresholdSp(IdentificationsSp identifications, double pepThreshold)
        {
            int length = identifications.Count;
            var indices = new List<int>();
            for (int i = 0; i < length; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                if (pep.Pep <= pepThreshold)
                {
                    indices.Add(i);
                }
            }
            identifications.Extract(indices.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Runs two parallel passes over the files. The first finds each file's threshold at
        /// mqpar.peptideFdr and takes their median. The second filters each file at its own
        /// threshold or at that median. With a peptideFdr of 1 or more nothing is computed, and
        /// every threshold becomes double.MaxValue.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type,
            bool perFileThreshold, int nthreads)
        {
            // The local array is indexed 0..n-1 in the order of fileInds, and every per-file slot
            // below uses the same position.
            var rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            var pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            if (mqpar.peptideFdr < 1.0)
            {
                var td1 = new ThreadDistributor(nthreads, rawFiles.Length,
                    (int i) => FdrThresholdingNormal1(i, type, pepThreshVals, mqpar.peptideFdr, rawFiles[i]));
                td1.Start();
                // Read as soon as Start returns. Each task writes only its own slot i, so the
                // array needs no locking.
                pepThreshVal = ArrayUtils.Median(pepThreshVals);
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            // The second pass starts only after every threshold is known, because the median
            // depends on all files.
            var td2 = new ThreadDistributor(nthreads, rawFiles.Length, (int i) => FdrThresholdingNormal2(type, pepThreshVals[i],
                perFileThreshold, pepThreshVal, rawFiles[i]));
            td2.Start();
        }

        /// <summary>
        /// Opens the file's positive layer, derives its threshold for one query type and disposes
        /// the layer before returning.
        /// </summary>
        private static void FdrThresholdingNormal1(int i, QueryType type, IList<double> pepThreshVals, double peptideFdr,
            string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            pepThreshVals[i] = FindReverseHitThresholdValue(rfl.GetIdentifications(type), peptideFdr);
            rfl.Dispose();
        }

        /// <summary>
        /// pepThreshVals here is one file's own threshold, chosen over the shared median when
        /// perFileThreshold is true.
        /// </summary>
        private static void FdrThresholdingNormal2(QueryType type, double pepThreshVals, bool perFileThreshold,
            double pepThreshVal, string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            ApplyReverseHitThreshold(rfl.GetIdentifications(type), perFileThreshold ? pepThreshVals : pepThreshVal);
            rfl.Dispose();
        }

        /// <summary>
        /// Sp form of the two-pass filtering. It uses one set of identifications per file instead
        /// of one per query type.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, IList<int> fileInds,
            bool perFileThreshold, int nthreads)
        {
            var rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            var pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            if (mqpar.peptideFdr < 1.0)
            {
                var td1 = new ThreadDistributor(nthreads, rawFiles.Length,
                    (int i) => FdrThresholdingSp1(i, mqpar, pepThreshVals, rawFiles));
                td1.Start();
                pepThreshVal = ArrayUtils.Median(pepThreshVals);
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            var td2 = new ThreadDistributor(nthreads, rawFiles.Length, (int i) => FdrThresholdingSp2(pepThreshVals[i], rawFiles[i],
                perFileThreshold, pepThreshVal));
            td2.Start();
        }

        /// <summary>
        /// Filters one file's Sp identifications and disposes its layer.
        /// </summary>
        private static void FdrThresholdingSp2(double pepThreshVals, string rawFile, bool perFileThreshold,
            double pepThreshVal)
        {
            var rfl = new Data.Run(rawFile).GetPosLayer();
            ApplyReverseHitThresholdSp(rfl.GetIdentificationsSp(), perFileThreshold ? pepThreshVals : pepThreshVal);
            rfl.Dispose();
        }

        /// <summary>
        /// Stores the Sp threshold of file i in slot i.
        /// </summary>
        private static void FdrThresholdingSp1(int i, MaxQuantParams mqpar, IList<double> pepThreshVals, IList<string> rawFiles)
        {
            var rfl = new Data.Run(rawFiles[i]).GetPosLayer();
            pepThreshVals[i] = FindReverseHitThresholdValueSp(rfl.GetIdentificationsSp(), mqpar.peptideFdr);
            rfl.Dispose();
        }

        /// <summary>
        /// Collects score and log-length data per file, in parallel, into one DataCollector per MS2
        /// key and one covariance collector per file. It then merges them: the first collector seen
        /// for a key becomes the merged one, and later ones are added into it. Returns the positive
        /// nSigma counts of the merged keys, so each key contributes at most one value.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, MsLib.Search.CovarianceCollector cc, int nthreads)
        {
            var useDeltaScore = mqpar.useDeltaScore;
            var num = fileInds.Count;
            // One dictionary and one covariance collector per file, so parallel tasks never share
            // a collection.
            var dicts = new Dictionary<Ms2Key, MsLib.Search.DataCollector>[num];
            var ccs = new MsLib.Search.CovarianceCollector[num];
            for (var i = 0; i < num; i++)
            {
                dicts[i] = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
                ccs[i] = new MsLib.Search.CovarianceCollector();
            }
            // Uses half the threads, at least 1, with DelayMs set to 5. Each task writes only
            // dicts[i] and ccs[i].
            var td1 = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count, i => CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims)) { DelayMs = 5 };
            td1.Start();
            var dict = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
            foreach (var currDict in dicts)
            {
                foreach (var curr in currDict)
                {
                    if (!dict.ContainsKey(curr.Key))
                    {
                        dict.Add(curr.Key, curr.Value);
                    }
                    else
                    {
                        // This changes the collector that came from the first file with this key.
                        // The per-file dictionaries are not used after the merge.
                        dict[curr.Key].Add(curr.Value);
                    }
                }
            }
            foreach (var curr in ccs)
            {
                // The per-file covariance collectors are folded into the caller's cc, which
                // accumulates across every call of this method.
                cc.Add(curr);
            }
            int nsFdr, nSigma;
            var nsigmas = new List<int>();
            foreach (var key in dict.Keys)
            {
                // Only nSigma is used; nsFdr is discarded.
                dict[key].GetCounts(out nsFdr, out nSigma);
                if (nSigma > 0)
                {
                    nsigmas.Add(nSigma);
                }
            }
            return nsigmas;
        }

        /// <summary>
        /// For each identification, records the correctness of the top hit, its score and the log
        /// of its best sequence length under the scan's MS2 key. The score and log length are also
        /// added to the file's covariance collector.
        /// </summary>
        private static void CountPepDataNormal1(QueryType type, bool useDeltaScore,
            IDictionary<Ms2Key, MsLib.Search.DataCollector> dict, MsLib.Search.CovarianceCollector cc,
            string filename, bool hasTims)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            // A second positive layer of the same run supplies the raw-file layer used for MS2
            // lookups. Both layers are disposed at the end.
            var raw = new Data.Run(filename).GetPosLayer().RawFileLayer;
            var n = identifications.Count;
            for (var i = 0; i < n; i++)
            {
                var highestCorrect = identifications.IsHighestScoringCorrect(i);
                var score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                var seq = identifications.GetBestSequence(i);
                var lenVal = Math.Log(seq.Length);
                // NaN or infinite scores are dropped before they reach any collector.
                if (double.IsNaN(score) || double.IsInfinity(score)) continue;
                var scanNumber = identifications.ScanNumbers[i];

                Ms2Key ms2key;
                if (hasTims)
                {
                    ms2key = new Ms2Key(Ms.MassAnalyzerEnum.TOF, MsLib.Fragment.FragmentationTypeEnum.COLLISIONINDUCEDDISSOCIATION,
                        SignalType.Profile);
                }
                else
                {
                    var index = raw.GetMs2IndexFromScanNumber(scanNumber);
                    // PSMs whose scan has no MS2 index are left out of the data.
                    if (index < 0) continue;
                    ms2key = new Ms2Key(raw.GetMs2MassAnalyzer(index), raw.GetMs2FragmentationType(index), raw.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                }
                if (!dict.ContainsKey(ms2key)) dict.Add(ms2key, new MsLib.Search.DataCollector());
                dict[ms2key].Add(highestCorrect, score, lenVal);
                cc.Add(score, lenVal);
            }
            raw.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// The order of steps matters. Data are collected and merged, one inversion is fitted per
        /// MS2 key, and new PEPs are written to every file. Those PEPs are then corrected by
        /// modification and cleavage features, and only after that is the limit read from the
        /// corrected values. When no file yields usable data, the method returns 1.0 and rewrites
        /// no PEP.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type,
            int nthreads, int ndata, double[,] cov)
        {
            var useDeltaScore = mqpar.useDeltaScore;
            var acc = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
            Dictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D> inversions;
            // One dictionary per file, filled in parallel and merged after Start returns.
            var dict1 = new Dictionary<Ms2Key, MsLib.Search.DataCollector>[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++) dict1[i] = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
            var td1 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => PepCalc(type, useDeltaScore,
                dict1[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims));
            td1.Start();
            foreach (var dict in dict1)
            {
                foreach (var curr in dict)
                {
                    if (!acc.ContainsKey(curr.Key)) acc.Add(curr.Key, curr.Value);
                    else
                    {
                        acc[curr.Key].Add(curr.Value);
                    }
                }
            }
            if (acc.Count == 0)
            {
                return 1.0;
            }
            inversions = new Dictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D>();
            foreach (var key in acc.Keys)
            {
                // Each key gets its own fit, using the shared ndata and covariance.
                inversions.Add(key, acc[key].GetResult(nthreads, ndata, cov, Utils.BuildType.debug));
            }
            var td2 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => SetPep1(mqpar.useDeltaScore, type, inversions,
                mqpar.FilePaths[fileInds[i]], mqpar.HasTims));
            td2.Start();
            // The correction reads the PEPs that SetPep1 has just written, so it must follow td2.
            CorrectNmodsNcleave(mqpar, fileInds, type, nthreads);
            return GetLimitPep(mqpar, fileInds, type, nthreads);
        }

        /// <summary>
        /// Opens the identifications of one query type and the raw-file layer from a second
        /// positive layer, rewrites the PEPs and disposes both layers.
        /// </summary>
        private static void SetPep1(bool useDeltaScore, QueryType type, IDictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D> inversions, string filename, bool hasTims)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var raw = new Data.Run(filename).GetPosLayer().RawFileLayer;
            SetPep(raw, identifications, inversions, useDeltaScore, hasTims);
            raw.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// Same collection as CountPepDataNormal1 but without the covariance collector; this is the
        /// data the fit uses.
        /// </summary>
        private static void PepCalc(QueryType type, bool useDeltaScore, IDictionary<Ms2Key, MsLib.Search.DataCollector> dict, string filename, bool hasTims)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var raw = new Data.Run(filename).GetPosLayer().RawFileLayer;
            var n = identifications.Count;
            for (var i = 0; i < n; i++)
            {
                var highestCorrect = identifications.IsHighestScoringCorrect(i);
                var score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                var seq = identifications.GetBestSequence(i);
                var lenVal = Math.Log(seq.Length);
                if (double.IsNaN(score) || double.IsInfinity(score)) continue;
                var scanNumber = identifications.ScanNumbers[i];

                Ms2Key ms2key;
                if (hasTims)
                {
                    ms2key = new Ms2Key(Ms.MassAnalyzerEnum.TOF, MsLib.Fragment.FragmentationTypeEnum.COLLISIONINDUCEDDISSOCIATION,
                        SignalType.Profile);
                }
                else
                {
                    var index = raw.GetMs2IndexFromScanNumber(scanNumber);
                    if (index < 0) continue;
                    ms2key = new Ms2Key(raw.GetMs2MassAnalyzer(index), raw.GetMs2FragmentationType(index), raw.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                }
                if (!dict.ContainsKey(ms2key)) dict.Add(ms2key, new MsLib.Search.DataCollector());
                dict[ms2key].Add(highestCorrect, score, lenVal);
            }
            rfl.Dispose();
            raw.Dispose();
        }

        /// <summary>
        /// Pass one gathers, per file, each top PSM's PEP, its correctness and a feature tuple. The
        /// tuple holds the modifications, the stored cleavage count, the charge, the mutation byte
        /// and the proteogenomic flag. The per-file lists are concatenated in the same file order,
        /// so entries stay aligned. PepCorrectionCombined is built from all of them, and pass two
        /// rewrites each PEP through it with a tuple built the same way.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, int nthreads)
        {
            var num = fileInds.Count;
            var corrects = new List<bool>[num];
            var peps = new List<double>[num];
            var nmodsNCleaves = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>[num];
            for (var i = 0; i < num; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>();
            }
            var td1 = new ThreadDistributor(nthreads, num, (int i) => Correct1(type, corrects[i], peps[i],
                nmodsNCleaves[i], mqpar.GetGroupParamsForFile(fileInds[i]), mqpar.independentEnzymes,
                mqpar.FilePaths[fileInds[i]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            td1.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            var nmodsNCleave = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>();
            foreach (var currCorrect in corrects)
                correct.AddRange(currCorrect);
            foreach (var currPep in peps) pep.AddRange(currPep);
            foreach (var curr in nmodsNCleaves) nmodsNCleave.AddRange(curr);
            // Built once from every listed file, so all files of this call share one correction.
            var pepCorrection = new PepCorrectionCombined(pep, correct, nmodsNCleave);
            var td2 = new ThreadDistributor(nthreads, num, (int i) => Correct2(type, pepCorrection,
                mqpar.GetGroupParamsForFile(fileInds[i]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[i]],
                mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            td2.Start();
        }

        /// <summary>
        /// In single-digest enzyme mode, the stored cleavage count comes from the enzymes and the
        /// peptide sequence; other modes store 0. The mutation byte is 0 unless
        /// mutatedPeptidesSeparately is set. The proteogenomic flag is false unless
        /// proteogenomicPeptidesSeparately is set.
        /// </summary>
        private static void Correct1(QueryType type, ICollection<bool> correcty, ICollection<double> peps,
            ICollection<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>> nmodsNCleaves,
            GroupParams gp, bool independentEnzymes, string filename,
            bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var n = identifications.Count;
            var mode = gp.enzymeMode;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                short ncleaveStored;
                if (mode == EnzymeMode.SingleDigest)
                {
                    string seq = psm.Peptide1.Sequence;
                    bool consecutiveCleave;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq,
                        out consecutiveCleave);
                    // The raw cleavage count is mapped through CalcNcleaveStored before it goes
                    // into the tuple.
                    ncleaveStored = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    ncleaveStored = 0;
                }
                var pepVal = psm.Pep;
                peps.Add(pepVal);
                var mods = identifications.GetMods(i);
                // Correct2 builds this tuple in the same way, so any change here must be mirrored
                // there.
                nmodsNCleaves.Add(new Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>(mods, ncleaveStored, (short)psm.Charge,
                    mutatedPeptidesSeparately ? psm.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && psm.Proteogenomic));
                var correct = identifications.IsHighestScoringCorrect(i);
                correcty.Add(correct);
            }
            rfl.Dispose();
        }

        /// <summary>
        /// Files whose enzyme mode is not single digest return before anything changes, so their
        /// PEPs stay as SetPep left them.
        /// </summary>
        private static void Correct2(QueryType type, PepCorrectionCombined pc,
            GroupParams gp, bool independentEnzymes, string filename,
            bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var mode = gp.enzymeMode;
            if (mode != EnzymeMode.SingleDigest) return;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < identifications.Count; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                var pepVal = psm.Pep;
                var seq = psm.Peptide1.Sequence;
                short ncleaveStored;
                if (mode == EnzymeMode.SingleDigest)
                {
                    bool consecutiveCleave;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq,
                        out consecutiveCleave);
                    ncleaveStored = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    ncleaveStored = 0;
                }
                var mods = identifications.GetMods(i);
                // The corrected PEP replaces the stored one. The file is written once, after the
                // loop.
                psm.Pep = pc.CorrectPep(pepVal, new Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>(mods,
                    ncleaveStored, (short)psm.Charge, mutatedPeptidesSeparately ? psm.IsAlwaysMutated : (byte)0,
                    proteogenomicPeptidesSeparately && psm.Proteogenomic));
            }
            identifications.Write();
            rfl.Dispose();
        }

        /// <summary>
        /// Sp counterpart of the CalcPepNormal that works per query type: collect, merge, fit one
        /// inversion per key, rewrite PEPs, correct them, then return the limit. It returns 1.0
        /// when there is no data.
        /// </summary>
        private static double CalcPepSp(MaxQuantParams mqpar, IList<int> fileInds, int nthreads,
            int ndata, double[,] cov)
        {
            var useDeltaScore = mqpar.useDeltaScore;
            var ncurr = fileInds.Count;
            var dicts = new Dictionary<Ms2Key, MsLib.Search.DataCollector>[ncurr];
            for (var i = 0; i < ncurr; i++) dicts[i] = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
            var td1 = new ThreadDistributor(nthreads, fileInds.Count, (int i) =>
            {
                CalcPepSp1(useDeltaScore, dicts[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims);
            });
            td1.Start();
            var dict = new Dictionary<Ms2Key, MsLib.Search.DataCollector>();
            foreach (var currDict in dicts)
            {
                foreach (var curr in currDict)
                {
                    if (!dict.ContainsKey(curr.Key))
                    {
                        dict.Add(curr.Key, curr.Value);
                    }
                    else
                    {
                        dict[curr.Key].Add(curr.Value);
                    }
                }
            }
            if (dict.Count == 0)
            {
                return 1.0;
            }
            var inversions = new Dictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D>();
            foreach (var key in dict.Keys)
            {
                inversions.Add(key, dict[key].GetResult(nthreads, ndata, cov,
                    Utils.BuildType.debug));
            }
            var td2 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => CalcPepSp2(inversions,
                mqpar.FilePaths[fileInds[i]], mqpar.useDeltaScore, mqpar.HasTims));
            td2.Start();
            // The correction and then the limit depend on the PEPs just written by td2.
            CorrectNmodsNcleaveSp(mqpar, fileInds, nthreads);
            return GetLimitPepSp(mqpar, fileInds, nthreads);
        }

        /// <summary>
        /// Rewrites one file's Sp PEPs, taking the raw-file layer from the same positive layer.
        /// </summary>
        private static void CalcPepSp2(IDictionary<Ms2Key, BaseLibS.Num.BayesianInversion2D> inversions,
            string filename, bool useDeltaScore, bool hasTims)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentificationsSp();
            var raw = rfl.RawFileLayer;
            SetPepSp(raw, identifications, inversions, useDeltaScore, hasTims);
            raw.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// Collects Sp score and log-length data for one file. NaN or infinite scores are skipped,
        /// as in PepCalc.
        /// </summary>
        private static void CalcPepSp1(bool useDeltaScore, IDictionary<Ms2Key, MsLib.Search.DataCollector> dict,
            string filename, bool hasTims)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var raw = rfl.RawFileLayer;
            var identifications = rfl.GetIdentificationsSp();
            var n = identifications.Count;
            for (var i = 0; i < n; i++)
            {
                var highestCorrect = identifications.IsHighestScoringCorrect(i);
                var score = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                var seq = identifications.GetBestSequence(i);
                var lenVal = Math.Log(seq.Length);
                if (double.IsNaN(score) || double.IsInfinity(score)) continue;
                var scanNumber = identifications.ScanNumbers[i];

                Ms2Key ms2key;
                if (hasTims)
                {
                    ms2key = new Ms2Key(Ms.MassAnalyzerEnum.TOF, MsLib.Fragment.FragmentationTypeEnum.COLLISIONINDUCEDDISSOCIATION,
                        SignalType.Profile);
                }
                else
                {
                    var index = raw.GetMs2IndexFromScanNumber(scanNumber);
                    ms2key = new Ms2Key(raw.GetMs2MassAnalyzer(index), raw.GetMs2FragmentationType(index), raw.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                }
                if (!dict.ContainsKey(ms2key)) dict.Add(ms2key, new MsLib.Search.DataCollector());
                dict[ms2key].Add(highestCorrect, score, lenVal);
            }
            raw.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// Same two-pass modification and cleavage correction, applied to the Sp identifications.
        /// </summary>
        private static void CorrectNmodsNcleaveSp(MaxQuantParams mqpar, IList<int> fileInds, int nthreads)
        {
            var num = fileInds.Count;
            var corrects = new List<bool>[num];
            var peps = new List<double>[num];
            var nmodsNCleaves = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>[num];
            for (var i = 0; i < num; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>();
            }
            var td1 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => CorrectNmodsNcleaveSp1(peps[i],
                corrects[i], nmodsNCleaves[i], mqpar.FilePaths[fileInds[i]], mqpar.GetGroupParamsForFile(fileInds[i]),
                mqpar.independentEnzymes, mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            td1.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            var nmodsNCleave = new List<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>>();
            foreach (var currCorrect in corrects)
                correct.AddRange(currCorrect);
            foreach (var currPep in peps) pep.AddRange(currPep);
            foreach (var curr in nmodsNCleaves) nmodsNCleave.AddRange(curr);
            var pepCorrection = new PepCorrectionCombined(pep, correct, nmodsNCleave);
            var td2 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => CorrectNmodsNcleaveSp2(pepCorrection,
                mqpar.FilePaths[fileInds[i]], mqpar.GetGroupParamsForFile(fileInds[i]), mqpar.independentEnzymes,
                mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            td2.Start();
        }

        /// <summary>
        /// Rewrites one file's Sp PEPs through the shared correction. It returns early unless the
        /// file's enzyme mode is single digest.
        /// </summary>
        private static void CorrectNmodsNcleaveSp2(PepCorrectionCombined pc, string filename, GroupParams gp,
            bool independentEnzymes, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentificationsSp();
            int n = identifications.Count;
            var mode = gp.enzymeMode;
            if (mode != EnzymeMode.SingleDigest) return;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                var mods = identifications.GetMods(i);
                var pepVal = pep.Pep;
                short ncleaveStored;
                if (mode == EnzymeMode.SingleDigest)
                {
                    string seq = pep.Peptide1.Sequence;
                    bool consecutiveCleave;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq,
                        out consecutiveCleave);
                    ncleaveStored = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    ncleaveStored = 0;
                }
                pep.Pep = pc.CorrectPep(pepVal, new Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>(mods,
                    ncleaveStored, (short)pep.Charge, mutatedPeptidesSeparately ? pep.IsAlwaysMutated : (byte)0,
                    proteogenomicPeptidesSeparately && pep.Proteogenomic));
            }
            identifications.Write();
            rfl.Dispose();
        }

        /// <summary>
        /// Collects one file's Sp PEPs, correctness flags and feature tuples for the combined
        /// correction, in the same position order.
        /// </summary>
        private static void CorrectNmodsNcleaveSp1(ICollection<double> peps,
            ICollection<bool> correcty, ICollection<Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>> nmodsNCleaves,
            string filename, GroupParams gp, bool independentEnzymes,
            bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var mode = gp.enzymeMode;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentificationsSp();
            var n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                var correct = identifications.IsHighestScoringCorrect(i);
                var mods = identifications.GetMods(i);
                var pepVal = psm.Pep;
                peps.Add(pepVal);
                short ncleaveStored;
                if (mode == EnzymeMode.SingleDigest)
                {
                    string seq = psm.Peptide1.Sequence;
                    bool consecutiveCleave;
                    var ncleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq,
                        out consecutiveCleave);
                    ncleaveStored = (short)CalcNcleaveStored(ncleave, consecutiveCleave);
                }
                else
                {
                    ncleaveStored = 0;
                }
                nmodsNCleaves.Add(new Tuple<MsLib.Search.ModificationKey, short, short, byte, bool>(mods, ncleaveStored,
                    (short)psm.Charge, mutatedPeptidesSeparately ? psm.IsAlwaysMutated : (byte)0,
                    proteogenomicPeptidesSeparately && psm.Proteogenomic));
                correcty.Add(correct);
            }
            rfl.Dispose();
        }

        /// <summary>
        /// Pools the top PSMs of all listed files and walks them in ascending PEP order, counting
        /// correct and incorrect hits. At the end of each run of equal PEPs, it returns the current
        /// PEP once the false hits reach 1% of the true hits. Example: 100 correct PSMs followed by
        /// one incorrect PSM with a new PEP give tp 100 and fp 1, and 1 ≥ 1 returns that PEP. An
        /// incorrect hit with a unique lowest PEP returns at once, since 1 ≥ 0.
        /// </summary>
        public static double GetLimitPep(BasicParams mqpar, IList<int> fileInds, QueryType type,
            int nthreads)
        {
            var num = fileInds.Count;
            var corrects = new List<bool>[num];
            var peps = new List<double>[num];
            for (var i = 0; i < num; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }
            var td1 = new ThreadDistributor(nthreads, num, (int i) => GetLimitPep1(type, corrects[i], peps[i],
                mqpar.FilePaths[fileInds[i]]));
            td1.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            foreach (var currCorrect in corrects) correct.AddRange(currCorrect);
            foreach (var currPep in peps) pep.AddRange(currPep);
            int n;
            n = correct.Count;
            // Empty input gives a limit of 1.0.
            if (n == 0) return 1.0;
            var order = ArrayUtils.Order(pep);
            var tp = 0.0;
            var fp = 0.0;
            var ret = double.NaN;
            for (var j = 0; j < n; j++)
            {
                var i = order[j];
                int i2;
                if (j < n - 1)
                {
                    i2 = order[j + 1];
                }
                else
                {
                    i2 = -1;
                }
                if (correct[i])
                {
                    tp++;
                }
                else
                {
                    fp++;
                }
                // Ties are never split. The check runs only where the next PEP differs or at the
                // last element.
                if ((i2 < 0 || pep[i2] != pep[i]) && fp >= 0.01 * tp)
                {
                    return pep[i];
                }
            }
            // Reached only if the check never passes; the largest PEP then becomes the limit.
            if (double.IsNaN(ret))
            {
                ret = pep[order[order.Length - 1]];
            }
            return ret;
        }

        private static void GetLimitPep1(QueryType type, ICollection<bool> correcty,
            ICollection<double> peps, string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var n = identifications.Count;
            for (var i = 0; i < n; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                var correct = identifications.IsHighestScoringCorrect(i);
                var pepVal = pep.Pep;
                peps.Add(pepVal);
                correcty.Add(correct);
            }
            rfl.Dispose();
        }

        /// <summary>
        /// Same walk as GetLimitPep over the Sp identifications. It leaves the loop with break
        /// instead of returning, which gives the same result.
        /// </summary>
        private static double GetLimitPepSp(BasicParams mqpar, IList<int> fileInds, int nthreads)
        {
            var num = fileInds.Count;
            var corrects = new List<bool>[num];
            var peps = new List<double>[num];
            for (var i = 0; i < num; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }
            var td1 = new ThreadDistributor(nthreads, fileInds.Count, (int i) => GetLimitPepSp1(corrects[i], peps[i],
                mqpar.FilePaths[fileInds[i]]));
            td1.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            foreach (var currPep in peps) pep.AddRange(currPep);
            foreach (var currCorrect in corrects)
                correct.AddRange(currCorrect);
            int n;
            n = correct.Count;
            if (n == 0) return 1.0;
            var order = ArrayUtils.Order(pep);
            var tp = 0.0;
            var fp = 0.0;
            var ret = double.NaN;
            for (var j = 0; j < n; j++)
            {
                var i = order[j];
                int i2;
                if (j < n - 1)
                {
                    i2 = order[j + 1];
                }
                else
                {
                    i2 = -1;
                }
                if (correct[i])
                {
                    tp++;
                }
                else
                {
                    fp++;
                }
                if ((i2 < 0 || pep[i2] != pep[i]) && fp >= 0.01 * tp)
                {
                    ret = pep[i];
                    break;
                }
            }
            if (double.IsNaN(ret))
            {
                ret = pep[order[order.Length - 1]];
            }
            return ret;
        }

        /// <summary>
        /// Collects one file's Sp PEPs and correctness flags in matching order.
        /// </summary>
        private static void GetLimitPepSp1(ICollection<bool> correcty, ICollection<double> peps,
            string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentificationsSp();
            var n = identifications.Count;
            for (var i = 0; i < n; i++)
            {
                var pep = identifications.GetPeptidesAt(i)[0];
                var correct = identifications.IsHighestScoringCorrect(i);
                var pepVal = pep.Pep;
                peps.Add(pepVal);
                correcty.Add(correct);
            }
            rfl.Dispose();
        }

        /// <summary>
        /// Maps a cleavage count to a stored code. 0 stays 0, 1 becomes 1 when consecutiveCleave is
        /// set and 2 otherwise, and any other count n becomes n + 1, so 2 becomes 3 and 3 becomes
        /// 4. The two kinds of single cleavage stay apart without colliding with higher counts.
        /// </summary>
        public static int CalcNcleaveStored(int ncleave, bool consecutiveCleave)
        {
            if (ncleave == 0) return 0;
            if (ncleave == 1) return consecutiveCleave ? 1 : 2;
            return ncleave + 1;
        }

        /// <summary>
        /// Fits, in order, Multiplet and Isotope for the recalibrated files, the same two for the
        /// non-recalibrated files, then Peak over every file in mqpar. The first entry is the
        /// recalibrated Multiplet fit when there are recalibrated files, otherwise the
        /// non-recalibrated Multiplet fit. The Peak entry guarantees the list is never empty.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, int nthreads, int ndata, double[,] cov)
        {
            var pepLimits = new List<Tuple<double, IList<int>, QueryType>>();
            if (recalFiles.Count > 0)
            {
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles,
                    QueryType.Multiplet, nthreads, ndata, cov), recalFiles, QueryType.Multiplet));
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles,
                    QueryType.Isotope, nthreads, ndata, cov), recalFiles, QueryType.Isotope));
            }
            if (nonRecalFiles.Count > 0)
            {
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles,
                    QueryType.Multiplet, nthreads, ndata, cov), nonRecalFiles, QueryType.Multiplet));
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles,
                    QueryType.Isotope, nthreads, ndata, cov), nonRecalFiles, QueryType.Isotope));
            }
            // Peak fits use every file index in mqpar, not only the files of this group.
            var all = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, all,
                QueryType.Peak, nthreads, ndata, cov), all, QueryType.Peak));
            // Set PEP for experiments with lower PEP threshold
            for (var i = 1; i < pepLimits.Count; i++) CorrectPep(mqpar, pepLimits[i].Item2, pepLimits[i].Item3,
                pepLimits[0].Item1 / pepLimits[i].Item1, nthreads);
            // Every entry after the first has already been scaled onto this limit. Example: limits
            // of 0.02 and then 0.05 scale the second entry's PEPs by 0.4.
            return pepLimits[0].Item1;
        }

        /// <summary>
        /// Gathers positive per-key counts from recalibrated Multiplet and Isotope data, Peak data
        /// over every file in mqpar, then non-recalibrated Multiplet and Isotope data. Every call
        /// also feeds cc. Returns the rounded median, or int.MinValue when no count is positive.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, MsLib.Search.CovarianceCollector cc, int nthreads)
        {
            var nsigmas = new List<int>();
            if (recalFiles.Count > 0)
            {
                nsigmas.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads));
                nsigmas.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Isotope, cc, nthreads));
            }
            var all = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            nsigmas.AddRange(CountPepDataNormal(mqpar, all, QueryType.Peak, cc, nthreads));
            if (nonRecalFiles.Count > 0)
            {
                nsigmas.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads));
                nsigmas.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads));
            }
            if (nsigmas.Count == 0) return int.MinValue;
            return (int)Math.Round((double)ArrayUtils.Median(nsigmas));
        }

        /// <summary>
        /// Runs one Sp fit per recalibration subset. When both subsets exist, the non-recalibrated
        /// subset's PEPs are scaled onto the recalibrated limit.
        /// </summary>
        private static double CalcPepSp(MaxQuantParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, int nthreads, int ndata, double[,] cov)
        {
            var pepLimits = new List<Tuple<double, IList<int>>>();
            if (recalFiles.Count > 0)
            {
                pepLimits.Add(new Tuple<double, IList<int>>(CalcPepSp(mqpar, recalFiles,
                    nthreads, ndata, cov), recalFiles));
            }
            if (nonRecalFiles.Count > 0)
            {
                pepLimits.Add(new Tuple<double, IList<int>>(CalcPepSp(mqpar, nonRecalFiles,
                    nthreads, ndata, cov), nonRecalFiles));
            }
            // Set PEP for experiments with lower PEP threshold
            for (var i = 1; i < pepLimits.Count; i++) CorrectPepSp(mqpar, pepLimits[i].Item2,
                pepLimits[0].Item1 / pepLimits[i].Item1, nthreads);
            return pepLimits[0].Item1;
        }

        /// <summary>
        /// Multiplies the top PEP of each PSM in every listed file by factor and writes it back. A
        /// factor of 1 leaves the values unchanged but still rewrites the files.
        /// </summary>
        private static void CorrectPep(BasicParams mqpar, IList<int> fileInds, QueryType type,
            double factor, int nthreads)
        {
            var num = fileInds.Count;
            var td = new ThreadDistributor(nthreads, num, (int j) => CorrectPep1(type, factor,
                mqpar.FilePaths[fileInds[j]]));
            td.Start();
        }

        private static void CorrectPep1(QueryType type, double factor, string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            var n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                var pepVal = psm.Pep;
                psm.Pep = pepVal * factor;
            }
            identifications.Write();
            rfl.Dispose();
        }

        /// <summary>
        /// Covers every file in mqpar, not a subset. Each file's sum and count go into their own
        /// array slots before being added to the ref accumulators.
        /// </summary>
        private static void CountPep(BasicParams mqpar, QueryType type, ref double sumPep, ref double count,
            double pepLimit, int nthreads)
        {
            var num = mqpar.FilePaths.Length;
            var sumPeps = new double[num];
            var counts = new double[num];
            var td = new ThreadDistributor(nthreads, num, (int j) =>
                CountPep1(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j]));
            td.Start();
            sumPep += ArrayUtils.Sum(sumPeps);
            count += ArrayUtils.Sum(counts);
        }

        /// <summary>
        /// Sums and counts the top PEPs at or below pepLimit for one file and one query type. A NaN
        /// PEP fails the comparison and is not counted.
        /// </summary>
        private static void CountPep1(QueryType type, out double sumPep, out double count, double pepLimit, string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentifications(type);
            int n;
            n = identifications.Count;
            sumPep = 0.0;
            count = 0.0;
            for (int i = 0; i < n; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                var pepVal = psm.Pep;
                if (pepVal <= pepLimit)
                {
                    sumPep += pepVal;
                    count++;
                }
            }
            rfl.Dispose();
        }

        /// <summary>
        /// Sp form of CorrectPep. It scales each listed file's Sp PEPs by factor in parallel.
        /// </summary>
        private static void CorrectPepSp(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            var num = fileInds.Count;
            var td = new ThreadDistributor(nthreads, num, (int j) => CorrectPepSp1(factor, mqpar.FilePaths[fileInds[j]]));
            td.Start();
        }

        /// <summary>
        /// Multiplies each top Sp PEP by factor and writes the file back once.
        /// </summary>
        private static void CorrectPepSp1(double factor, string filename)
        {
            var rfl = new Data.Run(filename).GetPosLayer();
            var identifications = rfl.GetIdentificationsSp();
            var n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var psm = identifications.GetPeptidesAt(i)[0];
                var pepVal = psm.Pep;
                psm.Pep = pepVal * factor;
            }
            identifications.Write();
            rfl.Dispose();
        }

        /// <summary>
        /// Multiplet and Isotope are filtered within each recalibration subset, so their medians
        /// stay inside a subset. Peak is filtered over both subsets together.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, bool perFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            // Recalibrated files come first, then non-recalibrated ones; this order only sets the
            // order of the per-file slots.
            var all = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            FdrThresholdingNormal(mqpar, all, QueryType.Peak, perFileThreshold, nthreads);
        }

        /// <summary>
        /// Each recalibration subset is filtered on its own; there is no combined pass.
        /// </summary>
        private static void FdrThresholdingSp(MaxQuantParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, bool perFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, recalFiles, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingSp(mqpar, nonRecalFiles, perFileThreshold, nthreads);
            }
        }
    }
}
