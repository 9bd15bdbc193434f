/*
 * Recomputes and filters the peptide posterior error probabilities (PEPs) of DIA identifications
 * stored per raw file, for the two spectrum types A and A1. First, scores from all files are
 * pooled per Ms2Key (MS2 analyzer, fragmentation, profile or centroid) to get a data count and a
 * score/length covariance. Then, for each group of files, a 2D Bayesian inversion assigns new
 * PEPs, these are refined by modification, cleavage and charge class, and they are rescaled so the
 * limits agree across types and groups. A global factor next scales PEPs so that their mean under
 * the limit becomes 0.01. Finally, each file is cut at the PEP where its FDR is met. Every step
 * that changes PEPs calls Write on the identifications and later steps reread them, so the call
 * order in FdrThresholding matters.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Data;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Mol;
using MsLib.Raw;
using MsLib.Data.Peptide;

namespace MaxQuantPLibS.Search
{
    public static class AndromedaEnhancementDia
    {
        /// <summary>
        /// Entry point. The steps must stay in this order because each one reads the PEPs written
        /// by the step before it. The data count and covariance gathered first feed the Bayesian
        /// inversion in PepCalcNormal, and the limit PepCalcNormal returns is the cut-off for the
        /// mean used by GlobalPepCalibration.
        /// </summary>
        public static void FdrThresholding(string mqparFile, int nthreads, string combinedFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
                // One collector is filled from every file of every group and both spectrum types
                // before GetCovariance is read.
                CovarianceCollector cc = new CovarianceCollector();
                int ndata = CountPepDataNormal(mqpar, cc, nthreads);
                var cov = cc.GetCovariance();
                double pepThreshold = PepCalcNormal(mqpar, nthreads, ndata, cov);
                double pepLimit = GlobalPepCalibration(mqpar, pepThreshold, nthreads);
                pepThreshold *= pepLimit;
                FdrThresholdingNormal(mqpar, nthreads);
        }

        /// <summary>
        /// Runs the final FDR cut separately for each group of file indices in the name mapping,
        /// always with per-file thresholds.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, int nthreads)
        {
            var nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            var exps = nameMapping.Values.ToArray();
            foreach (var fileInds in exps)
            {
                FdrThresholdingNormal(mqpar, fileInds, true, nthreads);
            }
        }

        /// <summary>
        /// Empty groups are skipped. A and A1 identifications are thresholded independently of each
        /// other.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> fileInds, bool perFileThreshold, int nthreads)
        {
            if (fileInds.Count > 0)
            {
                FdrThresholdingNormal(mqpar, fileInds, DiaSpecType.A, perFileThreshold, nthreads);
                FdrThresholdingNormal(mqpar, fileInds, DiaSpecType.A1, perFileThreshold, nthreads);
            }
        }
        
        /// <summary>
        /// Works in two passes over the files. The first pass finds each file's PEP threshold for
        /// the peptide FDR, and the second filters and rewrites each file. The median of the
        /// per-file thresholds is used only when perFileThreshold is false. A peptideFdr of 1 or
        /// more skips the search and sets every threshold to double.MaxValue, so every row with a
        /// comparable PEP is kept.
        /// </summary>
        private static void FdrThresholdingNormal(MaxQuantParams mqpar, IList<int> fileInds, DiaSpecType type, bool perFileThreshold, int nthreads)
        {
            var rawFiles = mqpar.FilePaths.SubArray(fileInds);
            var pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            if (mqpar.peptideFdr < 1)
            {
                // Each task writes only its own slot i of pepThreshVals, so the array is shared
                // without locking. The median is taken once Start has returned.
                var th1 = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingNormal1(i, type, pepThreshVals, mqpar.peptideFdr, rawFiles[i]));
                th1.Start();
                pepThreshVal = pepThreshVals.Median();
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = double.MaxValue;
                }
                pepThreshVal = double.MaxValue;
            }
            // Each file is filtered with its own threshold when perFileThreshold is set, and with
            // the group median otherwise.
            var th2 = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingNormal2(type, pepThreshVals[i], perFileThreshold, pepThreshVal, rawFiles[i]));
            th2.Start();
        }

        /// <summary>
        /// Reads one file's identifications of the given type, stores its FDR threshold in slot i
        /// and then disposes the layer.
        /// </summary>
        private static void FdrThresholdingNormal1(int i, DiaSpecType type, IList<double> pepThreshVals, double peptideFdr, string filename)
        {
            var filewiseParameters = new Run(filename);
            var rl = filewiseParameters.GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            pepThreshVals[i] = FindReverseHitThresholdValue(identifications, peptideFdr, false);
            rl.Dispose();
        }

        /// <summary>
        /// Sorts hits by ascending PEP and returns the largest PEP at which the running ratio of
        /// incorrect to correct hits is at most peptideFdr. Every position is tested, so a later
        /// dip back under the FDR raises the threshold again. Example with peptideFdr 0.5 and
        /// sorted hits 0.001 correct, 0.002 correct, 0.01 incorrect, 0.02 correct: the ratios are
        /// 0, 0, 1/2 and 1/3, all pass, and 0.02 is returned. An empty set gives 1, and a set where
        /// no position passes gives 0.
        /// </summary>
        public static double FindReverseHitThresholdValue(IdentificationsDia identifications, double peptideFdr, bool isXl)
        {
            int n = identifications.Count;
            if (n == 0)
            {
                return 1;
            }
            var peptides = new double[n];
            var corrects = new bool[n];
            for (int j = 0; j < n; j++)
            {
                var peptide = identifications.GetPeptidesAt(j)[0];
                // && binds tighter than ||. With isXl set, only rows whose first peptide is
                // IsDipeptide2 are filled; otherwise every row is used.
                if (isXl && peptide.IsDipeptide2 || !isXl)
                {
                    peptides[j] = identifications.GetPeptidesAt(j)[0].Pep;
                    corrects[j] = identifications.IsHighestScoringCorrect(j);
                }
            }
            var inds = ArrayUtils.Order(peptides);
            double trueCount = 0;
            var threshold = new List<double>();
            for (int i = 0; i < n; i++)
            {
                int j = inds[i];
                if (corrects[j])
                {
                    trueCount++;
                }
                // falseCount is the number of incorrect hits among the first i + 1. While
                // trueCount is 0, the ratio is positive infinity and never passes.
                double falseCount = i + 1 - trueCount;
                if (falseCount / trueCount <= peptideFdr)
                {
                    threshold.Add(peptides[j]);
                }
            }
            return threshold.Count > 0 ? threshold.ToArray().Max() : 0;
        }

        private static void FdrThresholdingNormal2(DiaSpecType type, double pepThreshVals, bool perFileThreshold, double pepThreshVal, string filename)
        {
            var filewiseParameters = new Run(filename);
            var rl = filewiseParameters.GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            ApplyReverseHitThreshold(identifications, perFileThreshold ? pepThreshVals : pepThreshVal, false);
            rl.Dispose();
        }
        /// <summary>
        /// Keeps only the rows whose top peptide has a PEP at or below pepThreshold (and, with
        /// isXl, that are IsDipeptide2). Extract keeps those indices and Write stores the result. A
        /// NaN PEP fails the comparison and is dropped even when the threshold is double.MaxValue.
        /// </summary>
        public static void ApplyReverseHitThreshold(IdentificationsDia identifications, double pepThreshold, bool isXl)
        {
            int n = identifications.Count;
            var valids = new List<int>();
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                // Because && binds tighter than ||, this reads as (not isXl and within threshold)
                // or (isXl and within threshold and dipeptide).
                if (!isXl && peptide.Pep <= pepThreshold || isXl && peptide.Pep <= pepThreshold && peptide.IsDipeptide2)
                {
                    valids.Add(i);
                }
            }
            identifications.Extract(valids.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Takes the mean PEP of all A and A1 top peptides, in every file, whose PEP is at most
        /// pepLimit. It then multiplies every PEP by 0.01 divided by that mean, so the subset's
        /// mean becomes 0.01, and returns that factor. Example: PEPs 0.002, 0.004 and 0.006 under
        /// the limit give a mean of 0.004 and a factor of 2.5. If no PEP is under the limit, count
        /// stays 0 and both the mean and the factor are NaN.
        /// </summary>
        private static double GlobalPepCalibration(MaxQuantLibS.Base.BasicParams mqpar, double pepLimit, int nthreads)
        {
            double sumPep = 0, count = 0;
            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads);
            double limit2 = sumPep / count;
            double factor = .01/limit2;
            // ConsecutiveInts spans every raw file index, so the factor is applied across all
            // groups at once.
            CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), factor, nthreads);
            return factor;
        }

        private static void CorrectPepNormal(MaxQuantLibS.Base.BasicParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            CorrectPep(mqpar, fileInds, DiaSpecType.A, factor, nthreads);
            CorrectPep(mqpar, fileInds, DiaSpecType.A1, factor, nthreads);
        }
        /// <summary>
        /// Adds the A and A1 totals onto the caller's running values, so the caller must start
        /// sumPep and count at zero.
        /// </summary>
        public static void CountPepNormal(MaxQuantLibS.Base.BasicParams mqpar, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            CountPep(mqpar, DiaSpecType.A, ref sumPep, ref count, pepLimit, nthreads);
            CountPep(mqpar, DiaSpecType.A1, ref sumPep, ref count, pepLimit, nthreads);
        }
        /// <summary>
        /// Scales the top-peptide PEP of the given type in each listed file by factor. The result
        /// is not clamped, so a factor above 1 can push PEPs above 1.
        /// </summary>
        private static void CorrectPep(MaxQuantLibS.Base.BasicParams mqpar, IList<int> fileInds, DiaSpecType type, double factor, int nthreads)
        {
            var th1 = new ThreadDistributor(nthreads, fileInds.Count, (j) =>
            {
                CorrectPep1(type, factor, mqpar.FilePaths[fileInds[j]]);
            });
            th1.Start();
        }

        /// <summary>
        /// Each file is read, updated in memory and written back with Write before its layer is
        /// disposed.
        /// </summary>
        private static void CorrectPep1(DiaSpecType type, double factor, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                peptide.Pep = peptide.Pep * factor;
            }
            identifications.Write();
            rl.Dispose();
        }
        /// <summary>
        /// Covers every raw file in mqpar, not a subset. Each task writes its own slot of sumPeps
        /// and counts, and the slots are summed into the ref totals after Start.
        /// </summary>
        private static void CountPep(MaxQuantLibS.Base.BasicParams mqpar, DiaSpecType type, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            int n = mqpar.FilePaths.Length;
            double[] sumPeps = new double[n];
            double[] counts = new double[n];
            var th1 = new ThreadDistributor(nthreads, n, (j) =>
            {
                CountPep1(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j]);
            });
            th1.Start();
            sumPep += sumPeps.Sum();
            count += counts.Sum();
        }
        /// <summary>
        /// Only top peptides with a PEP at most pepLimit add to the sum and the count.
        /// </summary>
        private static void CountPep1(DiaSpecType type, out double sumPep, out double count, double pepLimit, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            int n = identifications.Count;
            sumPep = 0;
            count = 0;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                var pep = peptide.Pep;
                if (pep <= pepLimit)
                {
                    sumPep += pep;
                    count++;
                }
            }
            rl.Dispose();
        }

        /// <summary> Compute measured probabilities from data </summary>
        private static double PepCalcNormal(MaxQuantParams mqpar, int nthreads, int ndata, double[,] cov)
        {
            // Each name-mapping value is a list of file indices, handled as one group. All group
            // limits are computed first, and only then are groups rescaled against the first
            // group's limit. Returns the first group's limit, or NaN when there are no groups.
            var nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            var exps = nameMapping.Values.ToArray();
            double[] limits = new double[exps.Length];
            for (int i = 0; i < exps.Length; i++)
            {
                limits[i] = CalcPepNormal(mqpar, exps[i], nthreads, ndata, cov);
            }
            for (int i = 1; i < exps.Length; i++)
            {
                // Aligns group i's limit with group 0's. Example: limits 0.05 and 0.1 scale the
                // second group's PEPs by 0.5.
                CorrectPepNormal(mqpar, exps[i], limits[0] / limits[i], nthreads);
            }
            return limits.Length == 0 ? double.NaN : limits[0];
        }

        /// <summary>
        /// Computes the A limit and then the A1 limit, and rescales A1 PEPs by the A limit over the
        /// A1 limit so both types share A's limit, which is returned. limits[0] is read without a
        /// check, so fileInds must not be empty.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> fileInds, int nthreads, int ndata, double[,] cov)
        {
            var limits = new List<Tuple<double, IList<int>, DiaSpecType>>();
            if (fileInds.Count > 0)
            {
                limits.Add(new Tuple<double, IList<int>, DiaSpecType>(
                        CalcPepNormal(mqpar, fileInds, DiaSpecType.A, nthreads, ndata, cov), fileInds, DiaSpecType.A));
                limits.Add(new Tuple<double, IList<int>, DiaSpecType>(
                        CalcPepNormal(mqpar, fileInds, DiaSpecType.A1, nthreads, ndata, cov), fileInds, DiaSpecType.A1));
            }
            for (int i = 1; i < limits.Count; i++)
            {
                CorrectPep(mqpar, limits[i].Item2, limits[i].Item3, limits[0].Item1 / limits[i].Item1, nthreads);
            }
            return limits[0].Item1;
        }

        /// <summary>
        /// Rebuilds PEPs for one spectrum type in a group. Per-file score statistics are pooled per
        /// Ms2Key and a BayesianInversion2D is fitted per key. PEPs are then reassigned from it and
        /// corrected by class, and the group's limit PEP is returned. With no usable scores at all,
        /// it returns 1 before any PEP is changed.
        /// </summary>
        private static double CalcPepNormal(MaxQuantParams mqpar, IList<int> fileInds, DiaSpecType type, int nthreads, int ndata, double[,] cov)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            var dict = new Dictionary<Ms2Key, DataCollector>();
            // One dictionary per file, so parallel tasks never share a dictionary.
            var dict1 = new Dictionary<Ms2Key, DataCollector>[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++)
            {
                dict1[i] = new Dictionary<Ms2Key, DataCollector>();
            }
            var th1 = new ThreadDistributor(nthreads, fileInds.Count, (i) =>
            {
                PepCalc(type, useDeltaScore, dict1[i], mqpar.FilePaths[fileInds[i]]);
            });
            th1.Start();
            // The first collector seen for a key becomes the pooled one and later ones are added
            // into it, so that per-file collector object is changed in place.
            foreach (var diad1 in dict1)
            {
                foreach (var d1 in diad1)
                {
                    if (!dict.ContainsKey(d1.Key))
                    {
                        dict.Add(d1.Key, d1.Value);
                    }
                    else
                    {
                        dict[d1.Key].Add(d1.Value);
                    }
                }
            }
            if (dict.Count == 0)
            {
                return 1;
            }
            var inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
            foreach (var k in dict.Keys)
            {
                // GetResult receives the data count and covariance gathered earlier by
                // CountPepDataNormal.
                inversions.Add(k, dict[k].GetResult(nthreads, ndata, cov, Utils.BuildType.debug));
            }

            var th2 = new ThreadDistributor(nthreads, fileInds.Count, (j) =>
            {
                SetPep1(mqpar.useDeltaScore, type, inversions, mqpar.FilePaths[fileInds[j]]);
            });
            th2.Start();

            // Runs only after SetPep1 has written the new PEPs, because both calls reread them
            // from the files.
            CorrectNmodsNcleave(mqpar, fileInds, type, nthreads);
            return GetLimitPep(mqpar, fileInds, type, nthreads, false);
        }

        /// <summary>
        /// Pools the correct flag and PEP of each top peptide over the files, sorts by ascending
        /// PEP, and returns the first PEP at which incorrect hits reach 1% of correct ones. The
        /// test is made only at the last of a run of equal PEPs, so the cut never falls inside a
        /// tie. Example: 100 correct hits below 0.02 followed by one incorrect hit at 0.03 gives 1
        /// &gt;= 1 at 0.03, so 0.03 is returned. With no hits the result is 1.
        /// </summary>
        public static double GetLimitPep(MaxQuantLibS.Base.BasicParams mqpar, IList<int> fileInds, DiaSpecType type, int nthreads, bool isXl)
        {
            int n = fileInds.Count;
            var corrects = new List<bool>[n];
            var peps = new List<double>[n];
            for (int i = 0; i < n; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }
            var th1 = new ThreadDistributor(nthreads, n, (j) =>
            {
                GetLimitPep1(type, corrects[j], peps[j], mqpar.FilePaths[fileInds[j]], isXl);
            });
            th1.Start();
            var correcty = new List<bool>();
            var pep = new List<double>();
            foreach (var x in corrects)
            {
                correcty.AddRange(x);
            }
            foreach (var x in peps)
            {
                pep.AddRange(x);
            }
            if (correcty.Count == 0)
            {
                return 1;
            }
            // find limit
            var inds = ArrayUtils.Order(pep);
            double correct = 0, incorrect = 0;
            double retValue = double.NaN;
            for (int i = 0; i < inds.Length; i++)
            {
                int ind = inds[i];
                // -1 marks the last element, which always closes its tie run.
                int nextInd = i < inds.Length - 1 ? inds[i + 1] : -1;
                if (correcty[ind])
                {
                    correct++;
                }
                else
                {
                    incorrect++;
                }
                // If the very first hit is incorrect, this is already true, since 1 >= 0.01 * 0.
                if ((nextInd < 0 || pep[nextInd] != pep[ind]) && incorrect >= 0.01 * correct)
                {
                    return pep[ind];
                }
            }
            // Reached only when no position met the ratio, so the largest PEP is returned.
            if (double.IsNaN(retValue))
            {
                retValue = pep[inds[inds.Length - 1]];
            }
            return retValue;
        }

        /// <summary>
        /// Appends to the caller's per-file lists, one entry to each, so the flags and PEPs stay
        /// the same length. With isXl, only IsDipeptide2 rows are taken.
        /// </summary>
        private static void GetLimitPep1(DiaSpecType type, ICollection<bool> correcty, ICollection<double> peps, string filename, bool isXl)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                if (isXl && peptide.IsDipeptide2 || !isXl)
                {
                    bool correct = identifications.IsHighestScoringCorrect(i);
                    double pep = peptide.Pep;
                    peps.Add(pep);
                    correcty.Add(correct);
                }
            }
            rl.Dispose();
        }
        
        /// <summary>
        /// Opens the file twice: one layer supplies the identifications and a second supplies the
        /// RawFileLayer. Both are disposed after SetPep has written the PEPs.
        /// </summary>
        private static void SetPep1(bool useDeltaScore, DiaSpecType type, IDictionary<Ms2Key, BayesianInversion2D> inversions, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            SetPep(rfl, identifications, inversions, useDeltaScore);
            rfl.Dispose();
            rl.Dispose();
        }

        /// <summary>
        /// Replaces each top peptide's PEP with the inversion value at (score, log of sequence
        /// length). The score is the delta score when useDeltaScore is set and the peptide's own
        /// score otherwise.
        /// </summary>
        private static void SetPep(RawFileLayer rfl, IdentificationsDia identifications, IDictionary<Ms2Key, BayesianInversion2D> inversions, bool useDeltaScore)
        {
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                // The key comes from the properties of MS2 scan 0, so all rows of a file use the
                // same inversion. That key must be present in inversions, which holds only keys
                // seen by PepCalc.
                var key = new Ms2Key(rfl.GetMs2MassAnalyzer(0), rfl.GetMs2FragmentationType(0), rfl.HasMs2Profile(0) ? SignalType.Profile : SignalType.Centroid);
                peptide.Pep = inversions[key].GetValue(useDeltaScore ? identifications.GetDeltaScore(i) : peptide.Score, Math.Log(peptide.Peptide1.Sequence.Length));
            }
            identifications.Write();
        }
        /// <summary>
        /// Feeds one file's (correct, score, log length) triples into the collector for its Ms2Key,
        /// creating the collector on first use. Rows with NaN or infinite scores are skipped.
        /// </summary>
        private static void PepCalc(DiaSpecType type, bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++)
            {
                bool correct = identifications.IsHighestScoringCorrect(i);
                double sc = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                string sequence = identifications.GetBestSequence(i);
                double logLen = Math.Log(sequence.Length);
                if (!double.IsNaN(sc) && !double.IsInfinity(sc))
                {
                    var key = new Ms2Key(rfl.GetMs2MassAnalyzer(0), rfl.GetMs2FragmentationType(0), rfl.HasMs2Profile(0) ? SignalType.Profile : SignalType.Centroid);
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, new DataCollector());
                    }
                    dict[key].Add(correct, sc, logLen);
                }
            }
            rl.Dispose();
            rfl.Dispose();
        }
        /// <summary>
        /// Works in two passes. First, each file's PEP, correct flag and class tuple
        /// (modifications, stored cleavage code, charge, mutation byte, proteogenomic flag) are
        /// gathered. Then a PepCorrectionCombined fitted on the pooled lists corrects each PEP by
        /// its class, and each file is rewritten. The files are concatenated in the same order for
        /// all three lists, so index k refers to the same identification in each list.
        /// </summary>
        private static void CorrectNmodsNcleave(MaxQuantParams mqpar, IList<int> fileInds, DiaSpecType type, int nthreads)
        {
            var n = fileInds.Count;
            var corrects = new List<bool>[n];
            var peps = new List<double>[n];
            var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[n];
            for (int i = 0; i < n; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            }

            var th1 = new ThreadDistributor(nthreads, n, (j) =>
            {
                Correct1(type, corrects[j], peps[j], nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately);
            });
            th1.Start();
            var correcty = new List<bool>();
            var pep = new List<double>();
            var nmodsNCleave = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (var x in corrects)
            {
                correcty.AddRange(x);
            }
            foreach (var x in peps)
            {
                pep.AddRange(x);
            }
            foreach (var x in nmodsNCleaves)
            {
                nmodsNCleave.AddRange(x);
            }
            var pc = new PepCorrectionCombined(pep, correcty, nmodsNCleave);
            var th2 = new ThreadDistributor(nthreads, n, (j) =>
            {
                Correct2(type, pc, mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately);
            });
            th2.Start();
        }
        /// <summary>
        /// Adds one entry per identification to each of the three lists, keeping them aligned.
        /// Cleavage codes are computed only in Full enzyme mode and are 0 otherwise. The mutation
        /// byte is 0 and the proteogenomic flag false unless the matching separate-treatment option
        /// is on.
        /// </summary>
        private static void Correct1(DiaSpecType type, ICollection<bool> correcty, ICollection<double> peps, ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp, bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            int n = identifications.Count;
            var enzymeMode = gp.enzymeMode;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                short ncleave;
                if (enzymeMode == EnzymeMode.Full)
                {
                    string sequence = peptide.Peptide1.Sequence;
                    int value = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out bool consecutiveCleave);
                    ncleave = (short)CalcNcleaveStored(value, consecutiveCleave);
                }
                else
                {
                    ncleave = 0;
                }
                double pep = peptide.Pep;
                peps.Add(pep);
                var mk = identifications.GetMods(i);
                nmodsNCleaves.Add(new Tuple<ModificationKey, short, short, byte, bool>(mk, ncleave, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));
                bool correct = identifications.IsHighestScoringCorrect(i);
                correcty.Add(correct);
            }
            rl.Dispose();
        }
        /// <summary>
        /// Maps a cleavage count to the stored code. 0 stays 0, a count of 1 becomes 1 if
        /// consecutive and 2 if not, and any other count n becomes n + 1, so the codes never
        /// collide. Example: 2 becomes 3 and 3 becomes 4.
        /// </summary>
        public static int CalcNcleaveStored(int ncleave, bool consecutiveCleave)
        {
            if (ncleave == 0)
            {
                return 0;
            }
            if (ncleave == 1)
            {
                return consecutiveCleave ? 1 : 2;
            }
            return ncleave + 1;
        }

        /// <summary>
        /// Builds the class tuple exactly as Correct1 does, so CorrectPep looks up the same class
        /// the PEPs were fitted under. Outside Full enzyme mode the file is left unchanged and is
        /// not written.
        /// </summary>
        private static void Correct2(DiaSpecType type, PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            var enzymeMode = gp.enzymeMode;
            if (enzymeMode != EnzymeMode.Full)
            {
                rl.Dispose();
                return;
            }
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < identifications.Count; i++)
            {
                var peptide = identifications.GetPeptidesAt(i)[0];
                double pep = peptide.Pep;
                string sequence = peptide.Peptide1.Sequence;
                short ncleave;
                if (enzymeMode == EnzymeMode.Full)
                {
                    int value = DigestionUtil.GetNcleave(enzymes, independentEnzymes, sequence, out bool consecutiveCleave);
                    ncleave = (short)CalcNcleaveStored(value, consecutiveCleave);
                }
                else
                {
                    ncleave = 0;
                }
                var mk = identifications.GetMods(i);
                peptide.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(mk, ncleave, (short)peptide.Charge, mutatedPeptidesSeparately ? peptide.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && peptide.Proteogenomic));
            }
            identifications.Write();
            rl.Dispose();
        }

        /// <summary>
        /// Take median over all experiments.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, CovarianceCollector cc, int nthreads)
        {
            // Group values of 0 or less, including int.MinValue from empty groups, are left out.
            // With none left, int.MinValue is returned. Example: group values 120, 300 and 450
            // give a rounded median of 300.
            var nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            var exps = nameMapping.Values.ToArray();
            var lst = new List<int>();
            foreach (var fileInds in exps)
            {
                int v = CountPepDataNormal(mqpar, fileInds, cc, nthreads);
                if (v > 0)
                {
                    lst.Add(v);
                }
            }
            if (lst.Count == 0)
            {
                return int.MinValue;
            }
            return (int) Math.Round(lst.Median());
        }

        /// <summary>
        /// Median of the positive per-key counts from both spectrum types, rounded to an int.
        /// Returns int.MinValue when the group is empty or has no counts.
        /// </summary>
        private static int CountPepDataNormal(MaxQuantParams mqpar, IList<int> fileInds, CovarianceCollector cc, int nthreads)
        {
            var values = new List<int>();
            if (fileInds.Count > 0)
            {
                values.AddRange(CountPepDataNormal(mqpar, fileInds, DiaSpecType.A, cc, nthreads));
                values.AddRange(CountPepDataNormal(mqpar, fileInds, DiaSpecType.A1, cc, nthreads));
            }
            if (values.Count == 0)
            {
                return int.MinValue;
            }
            return (int)Math.Round(values.Median());
        }
        /// <summary>
        /// Pools per-file collectors per Ms2Key the same way CalcPepNormal does, merges each file's
        /// covariance collector into cc, and returns each key's positive count from GetCounts. Runs
        /// on half the threads, at least one, with DelayMs set to 5.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(MaxQuantParams mqpar, IList<int> fileInds, DiaSpecType type, CovarianceCollector cc, int nthreads)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            int n = fileInds.Count;
            var dicts = new Dictionary<Ms2Key, DataCollector>[n];
            var ccs = new CovarianceCollector[n];
            for (int i = 0; i < n; i++)
            {
                dicts[i] = new Dictionary<Ms2Key, DataCollector>();
                ccs[i] = new CovarianceCollector();
            }
            var th1 = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count, (i) =>
            {
                CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]]);
            }) {DelayMs = 5};
            th1.Start();
            var dict = new Dictionary<Ms2Key, DataCollector>();
            foreach (var diad in dicts)
            {
                foreach (var d in diad)
                {
                    if (!dict.ContainsKey(d.Key))
                    {
                        dict.Add(d.Key, d.Value);
                    }
                    else
                    {
                        dict[d.Key].Add(d.Value);
                    }
                }
            }
            // cc is shared by every group and both types, so the covariance covers every scored
            // row.
            foreach (var x in ccs)
            {
                cc.Add(x);
            }
            var ret = new List<int>();
            foreach (var k in dict.Keys)
            {
                dict[k].GetCounts(out _, out int count);
                if (count > 0)
                {
                    ret.Add(count);
                }
            }
            return ret;
        }
        /// <summary>
        /// Uses the same row filter and key as PepCalc. Each valid (score, log length) pair is also
        /// added to the file's covariance collector, whatever its key.
        /// </summary>
        private static void CountPepDataNormal1(DiaSpecType type, bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict, CovarianceCollector cc, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsDia(type);
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0, n = identifications.Count; i < n; i++)
            {
                bool correct = identifications.IsHighestScoringCorrect(i);
                double sc = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);

                string sequence = identifications.GetBestSequence(i);
                double logLen = Math.Log(sequence.Length);
                if (!double.IsNaN(sc) && !double.IsInfinity(sc))
                {
                    int index = 0;
                    var key = new Ms2Key(rfl.GetMs2MassAnalyzer(index), rfl.GetMs2FragmentationType(index),
                        rfl.HasMs2Profile(index) ? SignalType.Profile : SignalType.Centroid);
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, new DataCollector());
                    }
                    dict[key].Add(correct, sc, logLen);
                    cc.Add(sc, logLen); // assume correlation global
                }
            }
            rfl.Dispose();
            rl.Dispose();
        }
    }
}
