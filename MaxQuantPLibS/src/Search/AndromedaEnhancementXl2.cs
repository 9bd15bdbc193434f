/*
 * Assigns posterior error probabilities (PEPs) to cross-link identifications stored with each raw
 * file, then removes those above an FDR-derived threshold. FdrThresholding runs four passes in a
 * fixed order. First it collects per-key target counts and score/second-dimension covariance. Next
 * it fits a 2D Bayesian inversion per key, writes PEPs and adjusts them by modification/cleavage
 * class, then rescales every query type and file set to one PEP limit. Finally it scales all PEPs
 * globally and filters them. Each pass reopens the runs and writes results back, so later passes
 * read PEPs written by earlier ones.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;
using MsLib.Raw;
using MsLib.Fragment;
using MsLib.Data.Peptide;

namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Holds no instance state; the only shared state is the covariance collector and the
    /// identification data written to and reread from each run between passes.
    /// </summary>
    public class AndromedaEnhancementXl2 {
        /// <summary>
        /// When true, each raw file is filtered by the PEP threshold computed from its own
        /// identifications rather than the threshold pooled over all files of the same query type
        /// and file set.
        /// </summary>
        private const bool perFileThresholding = true;
        /// <summary>
        /// Entry point; the passes must run in this order because PEP calculation reads the
        /// covariance and median count produced by the counting pass, and calibration reads the
        /// PEPs written by calculation.
        /// </summary>
        public static void FdrThresholding(string mqparFile, int nthreads, string combinedFolder) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            // Recalibration status is read once per file so later passes can fit recalibrated and
            // non-recalibrated files apart for multiplet and isotope queries.
            bool[] isRecalibrated = new bool[mqpar.FilePaths.Length];
            for (int raw = 0; raw < mqpar.FilePaths.Length; raw++) {
                RunLayer rl = new Run(mqpar.FilePaths[raw]).GetPosLayer();
                isRecalibrated[raw] = rl.PeakListLayer.IsRecalibrated;
                rl.Dispose();
            }

            // Filled by the counting pass and read during PEP calculation, where it supplies one
            // covariance matrix per identification class.
            CovarianceCollectorCross cc = new CovarianceCollectorCross();
            // Median number of target hits per spectrum key across all file sets, or int.MinValue
            // when no key has any target.
            int ndata = CountPepDataNormal(mqpar, isRecalibrated, cc, nthreads);
            double pepLimit = PepCalcNormal(mqpar, nthreads, isRecalibrated, ndata, cc);

            // Scales all PEPs so that those within the limit average 0.01; the limit is scaled by
            // the same factor so it stays consistent with the rescaled values.
            double pepCalibFactor = GlobalPepCalibration(mqpar, pepLimit, nthreads);
            pepLimit *= pepCalibFactor;

            string pepLimitFile = combinedFolder + Path.DirectorySeparatorChar + "pepLimit";
            
            
            FdrThresholdingNormal(mqpar, isRecalibrated, nthreads);
        }
        /// <summary>
        /// Despite the variable name, medianPep is the arithmetic mean of every PEP at or below
        /// pepLimit, over all files and all three query types. Example: 400 qualifying PEPs summing
        /// to 2 give a mean of 0.005 and a factor of 2, so every PEP is doubled.
        /// </summary>
        private static double GlobalPepCalibration(BasicParams mqpar, double pepLimit, int nthreads) {
            double sumPep = 0;
            double count = 0;
            int[] fileInds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            // The accumulators start at zero here, because CountPep adds to them rather than
            // overwriting them.
            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads);
            double medianPep = sumPep / count;
            double factor = 0.01 / medianPep;
            CorrectPepNormal(mqpar, fileInds, factor, nthreads);
            return factor;
        }
        /// <summary>
        /// Multiplies the PEP of the top peptide of each identification by factor for all three
        /// query types of the given files.
        /// </summary>
        private static void CorrectPepNormal(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads) {
            CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Isotope, factor, nthreads);
            CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads);
        }
        /// <summary>
        /// Adds the sum and count of PEPs at or below pepLimit for every file and all three query
        /// types into the caller's accumulators.
        /// </summary>
        private static void CountPepNormal(BasicParams mqpar, ref double sumPep, ref double count, double pepLimit, int nthreads) {
            CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads);
        }
        /// <summary>
        /// Splits the set into recalibrated and non-recalibrated files, keeping the input order,
        /// then computes and aligns PEPs for the set and returns its reference limit.
        /// </summary>
        private static double CalcPep2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, CovarianceCollectorCross cc) {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
                if (isRecal[fileInd]) recalFiles.Add(fileInd);
                else nonRecalFiles.Add(fileInd);
            return CalcPepNormal(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cc);
        }
        /// <summary>
        /// Splits the set by recalibration status and returns the rounded median target count over
        /// the set's spectrum keys.
        /// </summary>
        private static int CountPepData2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, bool[] isRecal, CovarianceCollectorCross cc, int nthreads) {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
                if (isRecal[fileInd]) recalFiles.Add(fileInd);
                else nonRecalFiles.Add(fileInd);
            return CountPepDataNormal(mqpar, recalFiles, nonRecalFiles, cc, nthreads);
        }
        /// <summary>
        /// Each value array of the name mapping is one set of file indices, and FDR filtering is
        /// done independently per set.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<bool> isRecal, int nthreads) {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileSets = nameMapping.Values.ToArray();
            foreach (int[] fileInds in fileSets)
                FdrThresholding2Normal(mqpar, fileInds, isRecal, nthreads);
        }
        /// <summary>
        /// Sets that yield no count (int.MinValue) or a non-positive median are left out of the
        /// overall median. cc keeps accumulating across all sets.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, bool[] isRecal, CovarianceCollectorCross cc, int nthreads) {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileSets = nameMapping.Values.ToArray();
            List<int> ndatas = new List<int>();
            foreach (int[] fileInds in fileSets) {
                int ndata = CountPepData2Normal(mqpar, fileInds, isRecal, cc, nthreads);
                if (ndata > 0) ndatas.Add(ndata);
            }
            // With no usable set the result is int.MinValue, and that value is passed on unchanged
            // to the inversion fits.
            if (ndatas.Count == 0) return int.MinValue;
            return (int)Math.Round(ndatas.Median());
        }
        /// <summary>
        /// Computes PEPs set by set, then scales every later set so its limit equals the first
        /// set's. Example: limits 0.2 and 0.1 give the second set a factor of 2. Returns NaN when
        /// there are no sets.
        /// </summary>
        private static double PepCalcNormal(MaxQuantParams mqpar, int nthreads, IList<bool> isRecal, int ndata, CovarianceCollectorCross cc)
        {
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileSets = nameMapping.Values.ToArray();
            double[] pepLimits = new double[fileSets.Length];            
            for (int f = 0; f < fileSets.Length; f++)
                pepLimits[f] = CalcPep2Normal(mqpar, fileSets[f], nthreads, isRecal, ndata, cc);
            for (int f = 1; f < fileSets.Length; f++) {
                CorrectPepNormal(mqpar, fileSets[f], pepLimits[0] / pepLimits[f], nthreads);
            }
            return pepLimits.Length > 0 ? pepLimits[0] : double.NaN;
        }
        /// <summary>
        /// Splits the set by recalibration status and applies FDR filtering with the per-file
        /// setting.
        /// </summary>
        private static void FdrThresholding2Normal(MaxQuantParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads) {
            List<int> recalFiles = new List<int>();
            List<int> nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
                if (isRecal[fileInd]) recalFiles.Add(fileInd);
                else nonRecalFiles.Add(fileInd);
            FdrThresholdingNormal(mqpar, recalFiles, nonRecalFiles, perFileThresholding,  nthreads);
        }
        /// <summary>
        /// Writes a PEP to the top peptide of every identification by evaluating the inversion for
        /// its spectrum key at the score (or delta score) and the second dimension. The key must be
        /// built exactly as in PepCalc, or the dictionary lookup fails.
        /// </summary>
        private static void SetPep(RawFileLayer rfl, IdentificationsCross identifications, IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims) {
            for (int i = 0; i < identifications.Count; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                int scanNumber = identifications.ScanNumbers[i];
                // TIMS data uses one fixed analyzer, fragmentation and signal combination, so only
                // the cross-link identification type varies the key.
                if (isTims) {
                    Ms2KeyCross ms2Key = new Ms2KeyCross(MassAnalyzerEnum.Tof, FragmentationTypeEnum.DissociationHigh, SignalType.Profile, identifications.GetCrosslinkIdentificationType(i));
                    pepMatch.Pep = inversions[ms2Key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : pepMatch.Score, pepMatch.GetSecondDimension());
                } else {
                    int ms2Index = rfl.GetMs2IndexFromScanNumber(scanNumber);
                    // Scans that cannot be mapped to an MS2 index keep their previous PEP.
                    if (ms2Index < 0)
                        continue;
                    Ms2KeyCross ms2Key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index), rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(i));
                    pepMatch.Pep = inversions[ms2Key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : pepMatch.Score, pepMatch.GetSecondDimension());
                }
            }
            // Persists the new PEPs so later passes that reopen the run see them.
            identifications.Write();
        }
        /// <summary>
        /// Keeps only identifications whose top PEP is at or below the threshold and writes the
        /// reduced set back. A NaN PEP fails the comparison and is dropped, even when the threshold
        /// is double.MaxValue.
        /// </summary>
        private static void ApplyReverseHitThreshold(IdentificationsCross identifications, double pepThreshold) {
            int n = identifications.Count;
            List<int> accepted = new List<int>();
            for (int i = 0; i < n; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                if (pepMatch.Pep <= pepThreshold)
                    accepted.Add(i);
            }
            identifications.Extract(accepted.ToArray());
            identifications.Write();
        }
        /// <summary>
        /// Filters one query type over one list of files. A pooled threshold and per-file
        /// thresholds are both computed, and perFileThreshold picks which one each file receives.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, bool perFileThreshold, int nthreads) {
            double pepThreshVal;
            string[] rawFiles = mqpar.FilePaths.SubArray(fileInds);
            double[][] pepVals = new double[rawFiles.Length][];
            double[] pepThreshVals = new double[rawFiles.Length];
            bool[][] correct = new bool[rawFiles.Length][];
            // An FDR of 1 or more turns filtering off: every threshold becomes double.MaxValue, so
            // only NaN PEPs are removed.
            if (mqpar.peptideFdr < 1) {
                ThreadDistributor dist = new ThreadDistributor(nthreads, rawFiles.Length,
                    i => GetPepVals(i, type, pepVals, correct, rawFiles[i]));                
                dist.Start();

                // Concat joins the per-file arrays in the same file order for both PEPs and flags,
                // so their indices stay aligned.
                pepThreshVal = GetPepThreshVal(pepVals.Concat(), correct.Concat(), mqpar.peptideFdr);
                for (int i = 0; i < pepThreshVals.Length; i++) {
                    pepThreshVals[i] = GetPepThreshVal(pepVals[i], correct[i], mqpar.peptideFdr);
                }
            } else {
                for (int i = 0; i < rawFiles.Length; i++) {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            ThreadDistributor dist2 = new ThreadDistributor(nthreads, rawFiles.Length,
                i => FdrThresholdingNormal2(type, pepThreshVals[i], perFileThreshold, pepThreshVal, rawFiles[i]));
            dist2.Start();
        }

        /// <summary>
        /// Walks PEPs in ascending order, counting targets and treating every other hit as a decoy.
        /// It records each PEP where decoys/targets is within peptideFdr and returns the largest of
        /// them. Example: with FDR 0.01, 100 targets followed by one decoy gives 1/100 at that
        /// decoy, so its PEP is still accepted. With no accepted position the result is 0, and only
        /// PEPs at or below 0 survive.
        /// </summary>
        private static double GetPepThreshVal(double[] peps, bool[] correct, double peptideFdr) {
            int n = peps.Length;
            int[] inds = peps.Order();
            double target = 0;
            List<double> accepted = new List<double>();
            for (int i = 0; i < n; i++) {
                int ind = inds[i];
                if (correct[ind])
                    target += 1;
                double decoy = i + 1 - target;
                // A prefix with no targets yields infinity and is never accepted; decoy is at
                // least 1 whenever target is 0, so 0/0 cannot occur.
                double pepThreshold = decoy / target;
                if (pepThreshold <= peptideFdr)
                    accepted.Add(peps[ind]);
            }
            // Accepted positions need not be contiguous, so the maximum can lie past a position
            // that exceeded the FDR.
            return accepted.Count > 0 ? accepted.ToArray().Max() : 0;
        }

        /// <summary>
        /// Fills slot i of the shared arrays, so parallel workers never write to the same element.
        /// </summary>
        private static void GetPepVals(int i, QueryType type, double[][] pepVals, bool[][] correct, string filename) {
            RunLayer rl = new Run(filename).GetPosLayer();
            pepVals[i] = FindReverseHitThresholdValue(rl.GetIdentificationsCross(type), out correct[i]);
            rl.Dispose();
        }

        /// <summary>
        /// Reads the top peptide's PEP and whether the highest-scoring hit is correct for each
        /// identification, as two aligned arrays.
        /// </summary>
        private static double[] FindReverseHitThresholdValue(IdentificationsCross identifications, out bool[] correct) {
            int n = identifications.Count;
            double[] pepVals = new double[n];
            correct = new bool[n];
            for (int i = 0; i < n; i++) {
                pepVals[i] = identifications.GetPeptidesAt(i)[0].Pep;
                correct[i] = identifications.IsHighestScoringCorrect(i);
            }
            return pepVals;
        }

        /// <summary>
        /// Opens one run, applies either its own threshold or the pooled one, and disposes the run.
        /// </summary>
        private static void FdrThresholdingNormal2(QueryType type, double pepThreshVals, bool perFileThreshold, double pepThreshVal, string filename) {
            RunLayer rl = new Run(filename).GetPosLayer();
            ApplyReverseHitThreshold(rl.GetIdentificationsCross(type), perFileThreshold ? pepThreshVals : pepThreshVal);
            rl.Dispose();
        }
        /// <summary>
        /// Fits nothing; it only collects data. Each file gets its own dictionary and covariance
        /// collector so parallel workers share nothing. These are merged afterwards, and one target
        /// count is returned per key that has any target. Half the threads are used, at least one.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, CovarianceCollectorCross cc, int nthreads) {
            bool useDeltaScore = mqpar.useDeltaScore;
            int ndata = fileInds.Count;
            Dictionary<Ms2KeyCross, DataCollector>[] dicts = new Dictionary<Ms2KeyCross, DataCollector>[ndata];
            CovarianceCollectorCross[] ccs = new CovarianceCollectorCross[ndata];
            for (int i = 0; i < ndata; i++) {
                dicts[i] = new Dictionary<Ms2KeyCross, DataCollector>();
                ccs[i] = new CovarianceCollectorCross();
            }
            ThreadDistributor dist = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count, i => CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims)) { DelayMs = 5 };
            dist.Start();
            var dict = new Dictionary<Ms2KeyCross, DataCollector>();
            foreach (var dict1 in dicts) {
                foreach (var pair in dict1) {
                    // The first collector seen for a key is adopted as the merge target, and
                    // collectors from later files are added into it.
                    if (!dict.ContainsKey(pair.Key))
                        dict.Add(pair.Key, pair.Value);
                    else
                        dict[pair.Key].Add(pair.Value);
                }
            }
            // Per-file covariance data is added into the caller's collector, which accumulates
            // across every query type and file set.
            foreach (var cc1 in ccs) {
                cc.Add(cc1);
            }
            var list = new List<int>();
            foreach (Ms2KeyCross key in dict.Keys) {
                dict[key].GetCounts(out int decoyCount, out int targetCount);
                if (targetCount > 0)
                    list.Add(targetCount);
            }
            return list;
        }
        /// <summary>
        /// Sorts every usable identification of one file into a data collector keyed by analyzer,
        /// fragmentation, signal type and cross-link identification type. It also feeds the score
        /// and second dimension into the covariance collector for that identification class.
        /// </summary>
        private static void CountPepDataNormal1(QueryType type, bool useDeltaScore, IDictionary<Ms2KeyCross, DataCollector> dict, CovarianceCollectorCross cc, string filename, bool hasTims) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            // The raw-file layer comes from a second Run on the same file; both layers are
            // disposed at the end.
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            int n = identifications.Count;
            for (int i = 0; i < n; i++) {
                bool correct = identifications.IsHighestScoringCorrect(i);
                double di = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                double secDim = identifications.GetSecondDimension(i);
                // Non-finite scores are skipped before keying, so they reach neither the collector
                // nor the covariance.
                if (double.IsNaN(di) || double.IsInfinity(di)) continue;
                int scanNumber = identifications.ScanNumbers[i];
                Ms2KeyCross ms2Key;
                if (hasTims) {
                    ms2Key = new Ms2KeyCross(MassAnalyzerEnum.Tof, FragmentationTypeEnum.DissociationHigh, SignalType.Profile, identifications.GetCrosslinkIdentificationType(i));
                } else {
                    int ms2Index = rfl.GetMs2IndexFromScanNumber(scanNumber);
                    if (ms2Index < 0)
                        continue;
                    ms2Key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index), rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(i));
                }
                if (!dict.ContainsKey(ms2Key))
                    dict.Add(ms2Key, new DataCollector());
                dict[ms2Key].Add(correct, di, secDim);
                cc.Add(di, secDim, ms2Key.IdentificationClass);
            }
            rfl.Dispose();
            rl.Dispose();
        }
        /// <summary>
        /// Builds the per-key score data again, fits one inversion per key and writes PEPs to every
        /// file. It then applies the modification/cleavage correction and returns the PEP limit of
        /// the result. Returns 1 without touching PEPs when no identification could be keyed.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, int nthreads, int ndata, CovarianceCollectorCross cc) {
            bool useDeltaScore = mqpar.useDeltaScore;
            var dict = new Dictionary<Ms2KeyCross, DataCollector>();
            var dict1 = new Dictionary<Ms2KeyCross, DataCollector>[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++) {
                dict1[i] = new Dictionary<Ms2KeyCross, DataCollector>();
            }
            ThreadDistributor dist = new ThreadDistributor(nthreads, fileInds.Count, i => PepCalc(type, useDeltaScore, dict1[i], mqpar.FilePaths[fileInds[i]], mqpar.HasTims));
            dist.Start();
            foreach (var dict10 in dict1) {
                foreach (var pair in dict10) {
                if (!dict.ContainsKey(pair.Key))
                    dict.Add(pair.Key, pair.Value);
                else
                    dict[pair.Key].Add(pair.Value);
            }
            }
            if (dict.Count == 0)
                return 1;
            Dictionary<Ms2KeyCross, BayesianInversion2D> inversions = new Dictionary<Ms2KeyCross, BayesianInversion2D>();
            foreach (Ms2KeyCross key in dict.Keys) {
                double[,] covariance = cc.GetCovariance(key.IdentificationClass);
                // Each fit uses the covariance of the key's identification class gathered during
                // counting, and the median target count ndata.
                inversions.Add(key, dict[key].GetResult(nthreads, ndata, covariance, Utils.BuildType.debug));
            }
            ThreadDistributor dist2 = new ThreadDistributor(nthreads, fileInds.Count, j => SetPep1(mqpar.useDeltaScore, type, inversions, mqpar.FilePaths[fileInds[j]], mqpar.HasTims));
            dist2.Start();
            // Must run after the PEPs are written, because it groups and rescales the freshly
            // written values.
            CorrectNmodsNcleave(mqpar, fileInds, type, nthreads);
            double pepLimit = GetLimitPep(mqpar, fileInds, type, nthreads);
            return pepLimit;
        }

        /// <summary>
        /// Opens one run, computes PEPs for one query type from the shared inversions and disposes
        /// both layers; the inversions are only read here.
        /// </summary>
        private static void SetPep1(bool useDeltaScore, QueryType type, IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, string filename, bool hasTims) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);    
             RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            SetPep(rfl, identifications, inversions, useDeltaScore, hasTims);
            rfl.Dispose();
            rl.Dispose();
        }

        /// <summary>
        /// Uses the same skipping and keying rules as CountPepDataNormal1, so the keys here match
        /// those the inversions were fitted on.
        /// </summary>
        private static void PepCalc(QueryType type, bool useDeltaScore, IDictionary<Ms2KeyCross, DataCollector> dict, string filename, bool hasTims) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++) {
                bool correct = identifications.IsHighestScoringCorrect(i);
                double di = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                double secDim = identifications.GetSecondDimension(i);
                if (double.IsNaN(di) || double.IsInfinity(di)) continue;
                int scanNumber = identifications.ScanNumbers[i];
                Ms2KeyCross ms2Key;
                if (hasTims) {
                    ms2Key = new Ms2KeyCross(MassAnalyzerEnum.Tof, FragmentationTypeEnum.DissociationHigh, SignalType.Profile, identifications.GetCrosslinkIdentificationType(i));
                } else {
                    int ms2Index = rfl.GetMs2IndexFromScanNumber(scanNumber);
                    if (ms2Index < 0)
                        continue;
                    ms2Key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index), rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(i));
                }
                if (!dict.ContainsKey(ms2Key))
                    dict.Add(ms2Key, new DataCollector());
                dict[ms2Key].Add(correct, di, secDim);                
            }
            rl.Dispose();
            rfl.Dispose();
        }
        /// <summary>
        /// Gathers PEPs, correctness flags and grouping tuples from all files, builds a single
        /// combined correction, then rewrites each file's PEPs with it. All three lists are filled
        /// and joined in the same file order, so index k refers to one identification in each.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, int nthreads) {
            var corrects = new List<bool>[fileInds.Count];
            var peps = new List<double>[fileInds.Count];
            var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[fileInds.Count];
            for (int i = 0; i < nmodsNCleaves.Length; i++) {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            }
            ThreadDistributor dist = new ThreadDistributor(nthreads, fileInds.Count, j => Correct1(type, corrects[j], peps[j], nmodsNCleaves[j],
                mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            dist.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            var nmodsNCleave = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (var corrects1 in corrects) {
                correct.AddRange(corrects1);
            }
            foreach (var peps1 in peps) {
                pep.AddRange(peps1);
            }
            foreach (var nmodsNCleave1 in nmodsNCleaves) {
                nmodsNCleave.AddRange(nmodsNCleave1);
            }
            var pc = new PepCorrectionCombined(pep, correct, nmodsNCleave);
            ThreadDistributor dist2 = new ThreadDistributor(nthreads, fileInds.Count, j => Correct2(type, pc, mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
            dist2.Start();
        }

        /// <summary>
        /// The tuple is (modification key, missed cleavages, charge, mutation marker, proteogenomic
        /// flag). The mutation and proteogenomic parts are zeroed or false unless their
        /// separate-handling options are set.
        /// </summary>
        private static void Correct1(QueryType type, ICollection<bool> correcty, ICollection<double> peps, ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves,
                GroupParams gp, bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately) {

            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            EnzymeMode enzymeMode = gp.enzymeMode;
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                short ncleave;
                // Cleavage counts are only derived for fully specific digestion; for a cross-link
                // both peptides' counts are summed.
                if (enzymeMode == EnzymeMode.Full) {
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, pepMatch.Peptide1.Sequence, out bool _);
                    if (pepMatch.Peptide2 != null)
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, pepMatch.Peptide2.Sequence, out bool _);
                }
                else
                    ncleave = 0;
                double pep = pepMatch.Pep;
                peps.Add(pep);
                ModificationKey nmod = identifications.GetMods(i);
                    
                nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(nmod, ncleave, (short)pepMatch.Charge,
                    mutatedPeptidesSeparately ? pepMatch.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && pepMatch.Proteogenomic));
                bool correct = identifications.IsHighestScoringCorrect(i);
                correcty.Add(correct);
            }
            rl.Dispose();
        }

        /// <summary>
        /// Rebuilds the same tuple as Correct1 for each identification, so the combined correction
        /// finds the group it learned from, then replaces the PEP and writes the run.
        /// </summary>
        private static void Correct2(QueryType type, PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes,
                    string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            
                    EnzymeMode enzymeMode = gp.enzymeMode;
            // For any mode other than Full, PEPs are left as they are and nothing is written.
            if (enzymeMode != EnzymeMode.Full)
                return; // no stats
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < identifications.Count; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                double pep = pepMatch.Pep;
                short ncleave;
                if (enzymeMode == EnzymeMode.Full) {
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, pepMatch.Peptide1.Sequence, out bool _);
                    if (pepMatch.Peptide2 != null)
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes, pepMatch.Peptide2.Sequence, out bool _);
                } else
                    ncleave = 0;
                ModificationKey nmod = identifications.GetMods(i);
                pepMatch.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(nmod, ncleave, (short)pepMatch.Charge, 
                                        mutatedPeptidesSeparately ? pepMatch.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && pepMatch.Proteogenomic));
            }
            identifications.Write();
            rl.Dispose();
        }
        /// <summary>
        /// Pools PEPs and correctness flags over the files and walks them in ascending order. It
        /// returns the first PEP, at the end of a run of equal values, where decoys reach 1% of
        /// targets. Example: 99 targets then one decoy gives 1 ≥ 0.99, so that decoy's PEP is
        /// returned. Returns 1 with no data.
        /// </summary>
        public static double GetLimitPep(BasicParams mqpar, IList<int> fileInds, QueryType type, int nthreads) {
            var corrects = new List<bool>[fileInds.Count];
            var peps = new List<double>[fileInds.Count];
            for (int i = 0; i < corrects.Length; i++) {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }
            ThreadDistributor dist = new ThreadDistributor(nthreads, fileInds.Count, j => GetLimitPep1(type, corrects[j], peps[j], mqpar.FilePaths[fileInds[j]]));
            dist.Start();
            var correct = new List<bool>();
            var pep = new List<double>();
            foreach (var corrects1 in corrects) {
                correct.AddRange(corrects1);
            }
            foreach (var peps1 in peps) {
                pep.AddRange(peps1);
            }
            if (correct.Count == 0)
                return 1;
            int[] inds = pep.Order();
            double nTargets = 0;
            double nDecoys = 0;
            double retPep = double.NaN;
            for (int i = 0; i < inds.Length; i++) {
                int ind = inds[i];
                int ind2 = i < inds.Length - 1 ? inds[i + 1] : -1;
                if (correct[ind])
                    nTargets += 1;
                else
                    nDecoys += 1;
                // Checking only at the last of tied PEPs keeps the limit from falling inside a run
                // of equal values.
                if ((ind2 < 0 || pep[ind2] != pep[ind]) && (nDecoys >= 0.01 * nTargets))
                    return pep[ind];
            }
            // retPep is only assigned here, so when the 1% ratio is never reached the largest PEP
            // is the limit.
            if (double.IsNaN(retPep))
                retPep = pep[inds[inds.Length - 1]];

            return retPep;
        }
        /// <summary>
        /// Appends the top PEP and correctness flag of every identification of one file to that
        /// file's own lists.
        /// </summary>
        private static void GetLimitPep1(QueryType type, ICollection<bool> correcty, ICollection<double> peps, string filename) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                bool correct = identifications.IsHighestScoringCorrect(i);
                double pep = pepMatch.Pep;
                peps.Add(pep);
                correcty.Add(correct);
            }
            rl.Dispose();
        }

        /// <summary>
        /// Computes limits for multiplet and isotope queries separately for recalibrated and
        /// non-recalibrated files. Peak queries are done once over every file in the parameters,
        /// not just this set. Each later entry's PEPs are scaled so its limit matches the first
        /// entry's. Example: first limit 0.05 and an isotope limit of 0.1 scale those isotope PEPs
        /// by 0.5.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads, int ndata, CovarianceCollectorCross cc) {
            var pepLimits = new List<Tuple<double, IList<int>, QueryType>>();
            if (recalFiles.Count > 0) {
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, cc), recalFiles, QueryType.Multiplet));
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, recalFiles, QueryType.Isotope, nthreads, ndata, cc), recalFiles, QueryType.Isotope));
            }
            if (nonRecalFiles.Count > 0) {
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, cc), nonRecalFiles, QueryType.Multiplet));
                pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Isotope, nthreads, ndata, cc), nonRecalFiles, QueryType.Isotope));
            }
            var fileInds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            pepLimits.Add(new Tuple<double, IList<int>, QueryType>(CalcPepNormal(mqpar, fileInds , QueryType.Peak, nthreads, ndata, cc), fileInds, QueryType.Peak));
            
            for (int i = 1; i < pepLimits.Count; i++) {
                CorrectPep(mqpar, pepLimits[i].Item2, pepLimits[i].Item3, pepLimits[0].Item1 / pepLimits[i].Item1, nthreads);
            }
            // The list always has at least the Peak entry, so the first entry exists. It is the
            // recalibrated multiplet limit when recalibrated files exist, else the
            // non-recalibrated one, else Peak.
            return pepLimits[0].Item1;
        }
        /// <summary>
        /// Pools target counts per key from every query type and subset, and returns their rounded
        /// median or int.MinValue when empty. The order of the calls changes only what cc
        /// accumulates, not the median.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, CovarianceCollectorCross cc, int nthreads) {
            var ndata = new List<int>();

            if (recalFiles.Count > 0) {
                ndata.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads));
                ndata.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Isotope, cc, nthreads));
            }
            var fileInds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            // Peak data is always counted over every file in the parameters.
            ndata.AddRange(CountPepDataNormal(mqpar, fileInds, QueryType.Peak, cc, nthreads));
            if (nonRecalFiles.Count > 0) {
                ndata.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads));
                ndata.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads));
            }

            if (ndata.Count == 0) return int.MinValue;
            return (int)Math.Round(ndata.Median());
        }
        /// <summary>
        /// Scales PEPs in parallel, one file per work item. The product is not clamped, so scaled
        /// PEPs can exceed 1.
        /// </summary>
        private static void CorrectPep(BasicParams mqpar, IList<int> fileInds, QueryType type, double factor, int nthreads) {
            ThreadDistributor dist = new ThreadDistributor(nthreads, fileInds.Count,
                j => CorrectPep1(type, factor, mqpar.FilePaths[fileInds[j]]));
            dist.Start();
        }
        private static void CorrectPep1(QueryType type, double factor, string filename) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                double pep = pepMatch.Pep;
                pepMatch.Pep = pep * factor;
            }
            identifications.Write();
            rl.Dispose();
        }
        /// <summary>
        /// Each file writes only its own slot of sumPeps and counts; the totals are added to the
        /// caller's accumulators once Start returns.
        /// </summary>
        private static void CountPep(BasicParams mqpar, QueryType type, ref double sumPep, ref double count, double pepLimit, int nthreads) {
            int n = mqpar.FilePaths.Length;
            double[] sumPeps = new double[n];
            double[] counts = new double[n];
            ThreadDistributor dist = new ThreadDistributor(nthreads, n, j => CountPep1(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j]));
            dist.Start();
            sumPep += sumPeps.Sum();
            count += counts.Sum();
        }

        private static void CountPep1(QueryType type, out double sumPep, out double count, double pepLimit, string filename) {
            RunLayer rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            sumPep = 0;
            count = 0;
            for (int i = 0; i < n; i++) {
                AndromedaPeptide pepMatch = identifications.GetPeptidesAt(i)[0];
                double pep = pepMatch.Pep;
                // NaN PEPs fail this comparison and are left out of both the sum and the count.
                if (pep <= pepLimit) {
                    sumPep += pep;
                    count++;
                }
            }
            rl.Dispose();
        }
        /// <summary>
        /// Filters multiplet and isotope queries separately within recalibrated and
        /// non-recalibrated files. Peak queries are then thresholded once over both lists together,
        /// so Peak shares a pooled threshold across the whole set.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool perFileThreshold, int nthreads) {
            if (recalFiles.Count > 0) {
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0) {
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Isotope, perFileThreshold, nthreads);
            }
            var fileInds = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            FdrThresholdingNormal(mqpar, fileInds, QueryType.Peak, perFileThreshold, nthreads);
        }
    }
}
