/*
 * Computes PEP values for crosslink search results and then filters them by per-class FDR
 * thresholds, handling one crosslink class at a time. FdrThresholdingXl reads the parameters,
 * records for each file whether it is recalibrated, sets the shared protein set Ps, runs
 * CalculatePePs for each enabled class and finally runs ApplyFdrThresholdXl. For each class, a
 * median count and a score/mass-deviation covariance feed a Bayesian fit per Ms2Key. The resulting
 * PEPs are written into each raw file, corrected for missed cleavages and charge, aligned between
 * query types and experiment groups, and globally rescaled. Every step reloads and rewrites
 * identifications per raw file in parallel, so each later step reads the PEPs written by the
 * earlier ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Num;
using MsLib.Data.Peptide;
using MsLib.Raw;


namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// Holds no instance state. The static fields below are read by every classification call, so
    /// changing a flag changes which classes are scored, thresholded and written.
    /// </summary>
    static class AndromedaEnhancementXl
    {
        /// <summary>
        /// Assigned in FdrThresholdingXl. GetCrosslinkIdentificationType reads it only when intra-
        /// and inter-protein crosslinks are separated, so that path needs FdrThresholdingXl to have
        /// run first.
        /// </summary>
        private static ProteinSet Ps;

        /// <summary>
        /// When true, identifications that are both monolinked and looplinked form their own
        /// monoAndLooplink class, with its own PEP pass and threshold. When false they are classed
        /// as monolink.
        /// </summary>
        private static bool DoesAllowMoreClassification = true;

        /// <summary>
        /// Chooses between one combined protein crosslink class and the intraProtein/interProtein
        /// pair. The choice applies to classification, PEP calculation, threshold search and
        /// filtering alike.
        /// </summary>
        private static bool DoesSeparateIntraAndInterProteinCrosslinks = false;

        /// <summary>
        /// When true, the protein and interProtein classes count false hits as half decoys minus
        /// the remaining non-correct hits, instead of as all non-correct hits. This applies in both
        /// GetLimitPep and FindReverseHitThresholdValue.
        /// </summary>
        internal static bool DoesUseCrosslinkFdr = false;

        /// <summary>
        /// Applies only with separated classes: a crosslink between a protein and the entry whose
        /// name is REV__ plus that protein's name then counts as intraProtein.
        /// </summary>
        private static bool DoesConsiderTargetAndItsDecoyAsIntraProtein = false;

        /// <summary>
        /// When true, a crosslink's missed-cleavage count is the sum over both peptides; otherwise
        /// it is the count of the shorter peptide.
        /// </summary>
        private static bool DoesUseSumMisscleavage = true;

        /// <summary>
        /// Passed to the threshold step: each raw file uses its own thresholds when they were
        /// computed, and the group median otherwise.
        /// </summary>
        private const bool PerFileThresholdingCross = true;

        /// <summary>
        /// Each CalculatePePs call rewrites the PEPs of its own class in every file.
        /// ApplyFdrThresholdXl filters on those PEPs, so it must come after all of them.
        /// </summary>
        internal static void FdrThresholdingXl(string mqparFile, int nthreads, string combinedFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            // One flag per raw file, indexed like mqpar.FilePaths. Later steps use it to split
            // each experiment group into recalibrated and non-recalibrated files.
            var isRecal = new bool[mqpar.FilePaths.Length];
            for (int j = 0; j < mqpar.FilePaths.Length; j++)
            {
                var rl = new Run(mqpar.FilePaths[j]).GetPosLayer();
                isRecal[j] = rl.PeakListLayer.IsRecalibrated;
                // Only the recalibration flag is needed here, so the layer is released at once.
                rl.Dispose();
            }


            // Must be set before any classification, because the separated-class path looks up
            // decoy flags and names in it.
            Ps = mqpar.GetProteinSet();
            if (DoesSeparateIntraAndInterProteinCrosslinks)
            {
                // Intra- and inter-protein crosslinks get separate fits and limits when they are
                // separated.
                CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.intraProtein);
                CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.interProtein);
            }
            else
            {
                CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.protein);
            }

            // Single, monolink and looplink classes are scored whichever way crosslinks are split.
            CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.single);
            CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.monolink);
            CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.looplink);
            if (DoesAllowMoreClassification)
            {
                CalculatePePs(nthreads, combinedFolder, mqpar, isRecal, CrosslinkIdentificationType.monoAndLooplink);
            }
            
            // Runs once, after every class has its final calibrated PEPs.
            ApplyFdrThresholdXl(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Runs the full PEP pipeline for one class: median count and covariance, then Bayesian fit
        /// with alignment across query types and groups, then global calibration. The output file
        /// is named pepLimit2 plus the class string and gets six lines: the calibrated limit, the
        /// median count, and the four covariance entries in row order.
        /// </summary>
        private static void CalculatePePs(int nthreads, string combinedFolder, MaxQuantParams mqpar, bool[] isRecal, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            // One collector gathers (score, mass deviation) pairs from every group and query type
            // of this class, so the covariance passed to the fit covers all files read.
            var cc = new CovarianceCollector();
            // calculate median of the number of false ids for all raw files
            int numberOfFalseIds = GetMedianOfFalseIds(mqpar, isRecal, cc, nthreads, crosslinkIdentificationType);

            // Read only after GetMedianOfFalseIds has filled the collector; entries [0,0] to [1,1]
            // are used below.
            double[,] cov = cc.GetCovariance();

            // use med. of false ids for pep, call. Return the value of pepLimit for each file            
            double pepLimit = PrepareDictForPepCalculation(mqpar, nthreads, isRecal, numberOfFalseIds, cov, crosslinkIdentificationType);
            double factor = GlobalPepCalibrationXl(mqpar, pepLimit, nthreads, crosslinkIdentificationType);
            // Moves the first group's limit onto the globally calibrated scale. For example, a
            // limit of 0.04 with factor 0.5 becomes 0.02.
            pepLimit *= factor;
            // One file per class in the combined folder, overwritten on each run because this
            // StreamWriter constructor does not append.
            var sw3 = new StreamWriter(combinedFolder + Path.DirectorySeparatorChar + "pepLimit2" +
                                       EnumUtils.CrosslinkIdentificationTypeToString(crosslinkIdentificationType));
            sw3.WriteLine(pepLimit);
            sw3.WriteLine(numberOfFalseIds);
            sw3.WriteLine(cov[0, 0]);
            sw3.WriteLine(cov[0, 1]);
            sw3.WriteLine(cov[1, 0]);
            sw3.WriteLine(cov[1, 1]);
            sw3.Close();
        }

        /// <summary>
        /// Produces one value for the whole run. Each experiment group (files sharing a name in the
        /// mapping) yields a median; non-positive medians are dropped, and the median of the rest
        /// is rounded. For example, group medians 120, 80 and 0 keep 120 and 80 and return 100.
        /// With no positive median it returns int.MinValue, which is passed on to the fit
        /// unchanged.
        /// </summary>
        private static int GetMedianOfFalseIds(MaxQuantParams mqpar, bool[] isRecal, CovarianceCollector cc, int nthreads, CrosslinkIdentificationType type)
        {
            var nameMapping = MsmsFileWritingCross.GetNameMapping(mqpar); // the same experiments have the same names
            int[][] fileInds = nameMapping.Values.ToArray();
            var mediansForAllFiles = new List<int>();
            foreach (var fileNums in fileInds)
            {
                // Slot 0 holds the group's recalibrated files and slot 1 the others.
                var recalAndNonRecalFiles = Prepare(fileNums, isRecal);
                int median = GetMedianOfNumberOfFalseIdsForGivenFiles(mqpar, recalAndNonRecalFiles[0],
                    recalAndNonRecalFiles[1], cc, nthreads, type);
                // A group that has nothing of this class gets int.MinValue from the inner call and
                // is skipped here.
                if (median <= 0) continue;
                mediansForAllFiles.Add(median);
            }
            if (mediansForAllFiles.Count == 0) return int.MinValue;
            // Math.Round defaults to round-half-to-even, so a median of 100.5 becomes 100.
            return (int) Math.Round(mediansForAllFiles.Median());
        }

        /// <summary>
        /// Splits a group's file indices by recalibration flag into a two-slot array, keeping input
        /// order: slot 0 recalibrated, slot 1 not. Every index must be valid for isRecal.
        /// </summary>
        private static ThreadSafeArray<List<int>> Prepare(IEnumerable<int> fileInds, bool[] isRecal)
        {
            // Both slots are always filled, possibly with empty lists, so callers can index 0 and
            // 1 without checks.
            var recalAndNonRecalFiles = new ThreadSafeArray<List<int>>(2);
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (var fileNum in fileInds)
            {
                if (isRecal[fileNum])
                {
                    recalFiles.Add(fileNum);
                }
                else
                {
                    nonRecalFiles.Add(fileNum);
                }
            }
            recalAndNonRecalFiles[0] = recalFiles;
            recalAndNonRecalFiles[1] = nonRecalFiles;
            return recalAndNonRecalFiles;
        }

        /// <summary>
        /// Pools per-Ms2Key counts from Multiplet and Isotope queries of each file subset with Peak
        /// queries, and returns their rounded median. It returns int.MinValue when nothing was
        /// counted. The Peak counts come from every raw file in the run, so each group's median
        /// includes them.
        /// </summary>
        private static int GetMedianOfNumberOfFalseIdsForGivenFiles(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles,
            CovarianceCollector cc, int nthreads, CrosslinkIdentificationType type)
        {
            var falseIds = new List<int>();
            // Multiplet and Isotope are read only for a subset that has files.
            if (recalFiles.Count > 0)
            {
                falseIds.AddRange(GetMedianOfFalseIds(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads, type));
                falseIds.AddRange(GetMedianOfFalseIds(mqpar, recalFiles, QueryType.Isotope, cc, nthreads, type));
            }
            var allFiles = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length); //all files could contain recal and non-recal raw file
            falseIds.AddRange(GetMedianOfFalseIds(mqpar, allFiles, QueryType.Peak, cc, nthreads, type));

            if (nonRecalFiles.Count > 0)
            {
                falseIds.AddRange(GetMedianOfFalseIds(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads, type));
                falseIds.AddRange(GetMedianOfFalseIds(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads, type));
            }
            
            // No counts at all, for example when no identification of the class exists in any
            // file.
            if (falseIds.Count == 0) return int.MinValue;
            return (int) Math.Round(falseIds.Median());
        }

        /// <summary>
        /// Reads the given files in parallel, each into its own dictionary and collector so that
        /// workers share no state. It then merges the dictionaries by Ms2Key and folds the
        /// collectors into cc. The result holds one entry per key with a positive total count ctot
        /// from GetCounts.
        /// </summary>
        private static IEnumerable<int> GetMedianOfFalseIds(MaxQuantParams mqpar, IList<int> fileInds, QueryType queryType,
            CovarianceCollector cc, int nthreads, CrosslinkIdentificationType type)
        {
            var useDeltaScore = mqpar.useDeltaScore;
            int fileNumber = fileInds.Count;
            var dicts = new Dictionary<Ms2Key, DataCollector>[fileNumber];
            var ccs = new CovarianceCollector[fileNumber];
            for (int l = 0; l < fileNumber; l++)
            {
                dicts[l] = new Dictionary<Ms2Key, DataCollector>();
                ccs[l] = new CovarianceCollector();
            }
            // Uses half the threads, at least one; worker i writes only to dicts[i] and ccs[i].
            var td = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count, i => FillCCandDict(queryType, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]], type)) {DelayMs = 5};
            td.Start();

            var dict = new Dictionary<Ms2Key, DataCollector>();
            foreach (var innerDict in dicts)
            {
                foreach (var keyValuePair in innerDict)
                {
                    // The first collector seen for a key is adopted as is, and later ones are
                    // added into it. The first file's collector for that key therefore ends up
                    // holding the merged data.
                    if (!dict.ContainsKey(keyValuePair.Key))
                    {
                        dict.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    else
                    {
                        dict[keyValuePair.Key].Add(keyValuePair.Value);
                    }
                }
            }

            foreach (var covarianceCollector in ccs)
            {
                // cc is shared across all calls for this class, so it accumulates over every query
                // type and group.
                cc.Add(covarianceCollector);
            }

            var falseIds = new List<int>();
            foreach (var k in dict.Keys)
            {
                int cfalse, ctot;
                dict[k].GetCounts(out cfalse, out ctot);
                // Keys with a zero total add nothing, which keeps zeros out of the median.
                if (ctot > 0) falseIds.Add(ctot);
            }
            return falseIds;
        }

        /// <summary>
        /// Loads one raw file's identifications for the query type. For each best peptide of the
        /// requested class with a finite score and a known MS2 scan, it adds (correct flag, score,
        /// mass deviation) to the collector of its Ms2Key and adds the (score, deviation) pair to
        /// cc.
        /// </summary>
        private static void FillCCandDict(QueryType queryType, bool useDeltaScore, IDictionary<Ms2Key, DataCollector> dict,
                CovarianceCollector cc, string filename, CrosslinkIdentificationType crosslinkIdType)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsCross(queryType);
            // A second layer opened on the same file supplies scan metadata; both layers are
            // disposed at the end.
            var rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++)
            {
                var isCorr = identifications.IsHighestScoringCorrect(i);
                // Uses the delta score when the parameters ask for it, otherwise the highest
                // score. The same choice is made when PEPs are assigned later.
                double pScore = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                var peptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(peptide, crosslinkIdType);
                if (!isSame) continue;
                var ppmdist = peptide.GetSecondDimension();
                // NaN or infinite scores would corrupt the fit and the covariance, so those
                // entries are skipped.
                if (double.IsNaN(pScore) || double.IsInfinity(pScore)) continue;
                int scan = identifications.ScanNumbers[i];
                int ms2Index = rfl.GetMs2IndexFromScanNumber(scan);
                // Scans without an MS2 index are skipped, so they add neither to the counts nor to
                // the covariance.
                if (ms2Index < 0) continue;
                // The key combines mass analyzer, fragmentation type and profile-versus-centroid
                // signal; each distinct combination is fitted separately later.
                var ms2Key = new Ms2Key(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index), rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid);                
                if (!dict.ContainsKey(ms2Key)) dict.Add(ms2Key, new DataCollector());
                dict[ms2Key].Add(isCorr, pScore, ppmdist);
                cc.Add(pScore, ppmdist);
            }
            rfl.Dispose();
            rl.Dispose();
        }
        
        /// <summary>
        /// True when the peptide's computed class equals the requested one. Each call reclassifies
        /// from scratch, which with separated classes walks both protein index lists.
        /// </summary>
        private static bool IsSameCrosslinkIdentificationType(AndromedaPeptide andromedaPeptide, CrosslinkIdentificationType crosslinkIdType)
        {
            bool isSame = false;
            if (GetCrosslinkIdentificationType(andromedaPeptide).Equals(crosslinkIdType))
            {
                isSame = true;
            }
            return isSame;
        }
        
        /// <summary>
        /// Classifies a best peptide; the first matching case wins. It is single when IsDipeptide2
        /// is set without the dipeptide, monolink and looplink flags. It is protein (or
        /// intra/interProtein) when it is a dipeptide whose InterLinks is not "-". Otherwise it is
        /// monolink, or monoAndLooplink when also looplinked and that class is enabled, and
        /// looplink in every remaining case. A dipeptide with InterLinks "-" therefore falls
        /// through to the monolink and looplink tests.
        /// </summary>
        public static CrosslinkIdentificationType GetCrosslinkIdentificationType(AndromedaPeptide andromedaPeptide)
        {
            CrosslinkIdentificationType crosslinkIdentificationType;
            if (andromedaPeptide.IsDipeptide2 && !andromedaPeptide.IsDipeptide && !andromedaPeptide.IsMonolinkedPeptide
                && !andromedaPeptide.IsLooplinkedPeptide)
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.single;
            }
            else if (andromedaPeptide.IsDipeptide && !andromedaPeptide.LinkPatternData.InterLinks.Equals("-"))
            {
                if (!DoesSeparateIntraAndInterProteinCrosslinks)
                    return crosslinkIdentificationType = CrosslinkIdentificationType.protein;
                // The default is interProtein. It becomes intraProtein if any pair of protein
                // indices from the two peptides is equal, or, with the target-decoy option, if one
                // is a decoy named REV__ plus the other's name. For example, indices {3,7} and {7}
                // share 7, giving intraProtein.
                crosslinkIdentificationType = CrosslinkIdentificationType.interProtein;
                int[] ids1 = andromedaPeptide.Peptide1.ProteinIndex;
                int[] ids2 = andromedaPeptide.Peptide2.ProteinIndex;
                foreach (var id1 in ids1)
                {
                    bool isDecoy1 = Ps.GetIsDecoy(id1);
                    string name1 = Ps.GetName(id1);
                    foreach (var id2 in ids2)
                    {
                        bool isDecoy2 = Ps.GetIsDecoy(id2);
                        string name2 = Ps.GetName(id2);
                        if (id1 == id2)
                            return crosslinkIdentificationType = CrosslinkIdentificationType.intraProtein;
                        // Both orders are checked because either peptide may carry the decoy.
                        if (isDecoy1 && name1.Equals("REV__" + name2) && DoesConsiderTargetAndItsDecoyAsIntraProtein)
                            return crosslinkIdentificationType = CrosslinkIdentificationType.intraProtein;
                        if (isDecoy2 && name2.Equals("REV__" + name1) && DoesConsiderTargetAndItsDecoyAsIntraProtein)
                            return crosslinkIdentificationType = CrosslinkIdentificationType.intraProtein;
                    }
                }
                
            }
            else if (andromedaPeptide.IsMonolinkedPeptide)
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.monolink;
                // Looplinked monolinks stay monolink when the extra class is disabled.
                if (andromedaPeptide.IsLooplinkedPeptide && DoesAllowMoreClassification)
                    crosslinkIdentificationType = CrosslinkIdentificationType.monoAndLooplink;
            }
            else
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.looplink;
            }
            return crosslinkIdentificationType;
        }

        /// <summary>
        /// Fits and writes PEPs for every experiment group, then aligns the groups. Each group
        /// i&gt;0 is multiplied by limit0/limit_i so that its limit lands on the first group's. For
        /// example, limits 0.02 and 0.04 give the second group a factor of 0.5. Returns the first
        /// group's limit, or NaN when there are no groups.
        /// </summary>
        private static double PrepareDictForPepCalculation(MaxQuantParams mqpar, int nthreads, IList<bool> isRecal, int numberOfFalseIds, double[,] cov, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var nameMapping = MsmsFileWritingCross.GetNameMapping(mqpar); // the same experiments have the same names
            int[][] fileInds = nameMapping.Values.ToArray();
            var peplimits = new double[fileInds.Length];
            for (int i = 0; i < fileInds.Length; i++)
            {
                peplimits[i] = PrepareAndCalculatePepXl(mqpar, fileInds[i], nthreads, isRecal, numberOfFalseIds, cov, crosslinkIdentificationType);
            }
            //we assume all entries have the same limits, otherwise we calibrate again:                      
            for (int i = 1; i < fileInds.Length; i++)
            {
                // The factor is applied to all three query types of this group's files.
                double factor = peplimits[0] / peplimits[i];
                CorrectPepWithGivenFactor(mqpar, fileInds[i], factor, nthreads, crosslinkIdentificationType);
            }

            if (peplimits.Length == 0) return double.NaN;
            return peplimits[0];
        }

        /// <summary>
        /// Splits the group's files by recalibration flag before delegating.
        /// </summary>
        private static double PrepareAndCalculatePepXl(MaxQuantParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int numberOfFalseIds, double[,] cov, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var recalFiles = new List<int>();
            var notRecalFiles = new List<int>();
            foreach (var fileNum in fileInds)
            {
                if (isRecal[fileNum]) recalFiles.Add(fileNum);
                else notRecalFiles.Add(fileNum);
            }
            return CalcPepAndReturnPeplimit(mqpar, recalFiles, notRecalFiles, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType);
        }

        /// <summary>
        /// Fits each query type separately and records (limit, files, query type). The first entry
        /// becomes the reference: Multiplet of recalibrated files if there are any, otherwise
        /// Multiplet of non-recalibrated files, otherwise Peak. Every later entry is scaled by the
        /// reference limit over its own limit, so all share the reference limit, which is returned.
        /// Peak is fitted over every raw file in the run and comes last.
        /// </summary>
        private static double CalcPepAndReturnPeplimit(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads, int numberOfFalseIds, double[,] cov, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var peps = new List<Tuple<double, IList<int>, QueryType>>();
            if (recalFiles.Count > 0)
            {                                        
                peps.Add(new Tuple<double, IList<int>, QueryType>(CalcPepAndReturnPeplimit(mqpar, recalFiles, QueryType.Multiplet, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType), recalFiles, QueryType.Multiplet));
                peps.Add(new Tuple<double, IList<int>, QueryType>(CalcPepAndReturnPeplimit(mqpar, recalFiles, QueryType.Isotope, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType), recalFiles, QueryType.Isotope));
            }
            
            if (nonRecalFiles.Count > 0)
            {                                        
                peps.Add(new Tuple<double, IList<int>, QueryType>(CalcPepAndReturnPeplimit(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType), nonRecalFiles, QueryType.Multiplet));
                peps.Add(new Tuple<double, IList<int>, QueryType>(CalcPepAndReturnPeplimit(mqpar, nonRecalFiles, QueryType.Isotope, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType), nonRecalFiles, QueryType.Isotope));
            }

            var allFiles = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            // Peak is always added, so the list is never empty and entry 0 exists.
            peps.Add(new Tuple<double, IList<int>, QueryType>(CalcPepAndReturnPeplimit(mqpar, allFiles, QueryType.Peak, nthreads, numberOfFalseIds, cov, crosslinkIdentificationType), allFiles, QueryType.Peak));
            
            //Applying pep correction for not first values
            for (int i = 1; i < peps.Count; i++)
            {                
                var fileIdx = peps[i].Item2;
                QueryType queryType = peps[i].Item3;
                // For example, a reference of 0.03 and an Isotope limit of 0.06 halve the Isotope
                // PEPs. A query type with no identifications has limit 1.0, so its factor equals
                // the reference limit.
                double factor = peps[0].Item1 / peps[i].Item1;                
                CorrectPepWithQueryTypeAndGivenFactor(mqpar, fileIdx, queryType, factor, nthreads, crosslinkIdentificationType);
            }
            return peps[0].Item1;
        }

        /// <summary>
        /// Applies one factor to the Multiplet, Isotope and Peak identifications of the given
        /// files, in that order.
        /// </summary>
        private static void CorrectPepWithGivenFactor(BasicParams mqpar, IList<int> fileInds, double factor, int nthreads, CrosslinkIdentificationType crosslinkIdentificationType)
        {    
            CorrectPepWithQueryTypeAndGivenFactor(mqpar, fileInds, QueryType.Multiplet, factor, nthreads, crosslinkIdentificationType);
            CorrectPepWithQueryTypeAndGivenFactor(mqpar, fileInds, QueryType.Isotope, factor, nthreads, crosslinkIdentificationType);            
            CorrectPepWithQueryTypeAndGivenFactor(mqpar, fileInds, QueryType.Peak, factor, nthreads, crosslinkIdentificationType);
        }

        private static void CorrectPepWithQueryTypeAndGivenFactor(BasicParams mqpar, IList<int> fileInds, QueryType type, double factor, int nthreads, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            // One task per file, using half the threads and at least one.
            var td = new ThreadDistributor(Math.Max(1, nthreads / 2), fileInds.Count, j => CorrectPepWithQueryTypeAndGivenFactorForEachFile(type, factor, mqpar.FilePaths[fileInds[j]], crosslinkIdentificationType));
            td.Start();
        }

        /// <summary>
        /// Multiplies the PEP of every best peptide of the class by the factor. Other
        /// identifications keep their loaded values, and all are written back.
        /// </summary>
        private static void CorrectPepWithQueryTypeAndGivenFactorForEachFile(QueryType type, double factor, string filename, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);            
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide andromedaPeptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(andromedaPeptide, crosslinkIdentificationType);
                if (!isSame) continue;
                double oldPep = andromedaPeptide.Pep;
                andromedaPeptide.Pep = oldPep * factor;
            }
            identifications.Write();
            rl.Dispose();
        }

        /// <summary>
        /// Merges the per-file score collectors by Ms2Key and fits one BayesianInversion2D per key,
        /// using the median count and covariance. It then writes fitted PEPs into every file,
        /// applies the missed-cleavage/charge correction, and returns the limit from GetLimitPep.
        /// With no data for this class and query type, nothing is written and the limit is 1.0.
        /// </summary>
        private static double CalcPepAndReturnPeplimit(MaxQuantParams mqpar, IList<int> fileInds, QueryType type,            
            int nthreads, int numberOfFalseIds, double[,] cov, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var useDeltaScore = mqpar.useDeltaScore;
            //add up raw files: 
            var dict = new Dictionary<Ms2Key, DataCollector>();
            // One dictionary per file so that parallel workers never share one.
            var dict1 = new Dictionary<Ms2Key, DataCollector>[fileInds.Count];
            for (int j = 0; j < fileInds.Count; j++)
            {
                dict1[j] = new Dictionary<Ms2Key, DataCollector>();
            }
            
            var td = new ThreadDistributor(Math.Max(1, nthreads / 2), fileInds.Count,
                i => PrepareDictForPepCalculation(type, useDeltaScore,
                dict1[i], mqpar.FilePaths[fileInds[i]], crosslinkIdentificationType));
            td.Start();

            // Same merge rule as in the count step: the first collector for a key is reused, and
            // later ones are added into it.
            foreach (var innerDict in dict1)
            {
                foreach (var keyValuePair in innerDict)
                {
                    if (!dict.ContainsKey(keyValuePair.Key))
                    {
                        dict.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    else
                    {
                        dict[keyValuePair.Key].Add(keyValuePair.Value);
                    }
                }
            }

            //fit, calc pep:  
            double pepLimit;
            if (dict.Count == 0)
            {
                pepLimit = 1.0; // if there are no identfications of the particular QueryType
            }
            else
            {
                //fit mu(score)&density, sigma(dm)
                var inversions = new Dictionary<Ms2Key, BayesianInversion2D>();
                foreach (var m in dict.Keys)
                {
                    // Keys are fitted one after another, but each GetResult call receives the full
                    // thread count.
                    inversions.Add(m, dict[m].GetResult(nthreads, numberOfFalseIds, cov, Utils.BuildType.debug));
                }
                // PEPs are written with the full thread count, while the score reading above used
                // half.
                var td1 = new ThreadDistributor(nthreads, fileInds.Count,
                    j => SetPepXl(mqpar.useDeltaScore, type, inversions,
                        mqpar.FilePaths[fileInds[j]], crosslinkIdentificationType));
                td1.Start();
                //set charge and nmc correction
                CorrectNmcAndCharge(mqpar, fileInds, type, nthreads, crosslinkIdentificationType);
                // The limit is read after the correction, so it reflects the corrected PEPs.
                pepLimit = GetLimitPep(mqpar, fileInds, type, nthreads, crosslinkIdentificationType);
            }
            return pepLimit;
        }

        /// <summary>
        /// Gathers the PEP, correct flag and half-decoy flag of every identification of the class
        /// across the files. It walks them in the order given by ArrayUtils.Order and returns the
        /// first PEP, at the end of a run of equal values, where the false count reaches 1% of the
        /// correct count. The false count is positions minus corrects, or, with the crosslink
        /// option, half decoys minus the remaining non-correct hits.
        /// </summary>
        private static double GetLimitPep(BasicParams mqpar, IList<int> fileInds, QueryType type, int nthreads,
            CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var numberOfFiles = fileInds.Count;
            var corrects = new List<bool>[numberOfFiles];
            var halfdecoys = new List<bool>[numberOfFiles];
            var peps = new List<double>[numberOfFiles];
            for (int i = 0; i < numberOfFiles; i++)
            {
                corrects[i] = new List<bool>();
                halfdecoys[i] = new List<bool>();
                peps[i] = new List<double>();
            }

            var td = new ThreadDistributor(nthreads, numberOfFiles, j => PrepareListForPepLimits(type, corrects[j], halfdecoys[j], peps[j], mqpar.FilePaths[fileInds[j]], crosslinkIdentificationType));
            td.Start();
            var joinedCorrects = new List<bool>();
            var joinedHalfdecoys = new List<bool>();
            var joinedPeps = new List<double>();
            foreach (var t in corrects) joinedCorrects.AddRange(t);
            foreach (var t in halfdecoys) joinedHalfdecoys.AddRange(t);
            foreach (var t in peps) joinedPeps.AddRange(t);

            // No identifications of the class give 1.0, the same value the caller uses for an
            // empty fit.
            if (joinedCorrects.Count == 0) return 1.0; // if there are no identfications of the particular QueryType
            
            var order = ArrayUtils.Order(joinedPeps); // including all target and reverse results -> this should also give the all-only scenario (at least in most cases)
            double count = 0.0;
            double countHalfDecoy = 0.0;
            double res = double.NaN;
            for (int i = 0; i < order.Length; i++)
            {
                int id = order[i];
                // -1 marks the last position, which always closes a run of equal PEPs.
                int iNext = (i < order.Length - 1 ? order[i + 1] : -1);
                if (joinedCorrects[id]) count++;
                if (joinedHalfdecoys[id]) countHalfDecoy++;
                double countrev = 1 + i - count;
                if (DoesUseCrosslinkFdr)
                {
                    if (crosslinkIdentificationType == CrosslinkIdentificationType.protein || crosslinkIdentificationType == CrosslinkIdentificationType.interProtein)
                    {
                        // Counts non-correct hits that are not half decoys. With 10 half decoys
                        // and 3 of these, countrev becomes 7.
                        var countFalseTarget = 1 + i - count - countHalfDecoy;
                        countrev = countHalfDecoy - countFalseTarget;
                    }
                }
                // Only the end of a run of tied PEPs may be chosen, so a limit never splits ties.
                // For example, at i = 100 with 100 corrects, countrev is 1 and 1 >= 0.01 * 100, so
                // this PEP is returned if the next one differs.
                if ((iNext < 0 || joinedPeps[iNext] != joinedPeps[id]) && countrev >= 0.01 * count)
                {
                    res = joinedPeps[id];
                    // A non-finite limit becomes double.MaxValue, so later comparisons against it
                    // accept every finite PEP.
                    if (double.IsInfinity(res) || double.IsNaN(res)) res = double.MaxValue;
                    return res;
                }
            }
            // No position met the 1% condition, so the PEP at the final position is used.
            if (double.IsNaN(res)) res = joinedPeps[order[order.Length - 1]];
            if (double.IsInfinity(res)) res = double.MaxValue;
            return res;
        }

        /// <summary>
        /// Appends the PEP, correct flag and half-decoy flag of each class identification in file
        /// order, keeping the three lists index-aligned. It only reads; nothing is written.
        /// </summary>
        private static void PrepareListForPepLimits(QueryType type, ICollection<bool> correcty, ICollection<bool> halfdecoys, ICollection<double> peps, string filename, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide andromedaPeptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(andromedaPeptide, crosslinkIdentificationType);
                if (!isSame) continue;
                bool isCorr = identifications.IsHighestScoringCorrect(i);
                bool isHalfDecoy = identifications.IsHighestScoringHalfDecoy(i);
                double p = andromedaPeptide.Pep;
                peps.Add(p);
                correcty.Add(isCorr);
                halfdecoys.Add(isHalfDecoy);
            }
            rl.Dispose();
        }

        /// <summary>
        /// Makes two passes over the same files. The first collects PEP, correct and half-decoy
        /// flags, and (missed cleavages, charge) for each class identification, and
        /// PepCorrectionCombinedXl is built from the joined lists. The second reopens each file and
        /// replaces every class PEP with the corrected one before writing. The per-file lists are
        /// passed again in the second pass but are not filled there.
        /// </summary>
        private static void CorrectNmcAndCharge(MaxQuantParams mqpar, IList<int> fileInds, QueryType type, int nthreads, 
            CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var n = fileInds.Count;
            var corrects = new List<bool>[n];
            var halfdecoys = new List<bool>[n];
            var peps = new List<double>[n];
            var tmpNmcCharge = new List<Tuple<short, short>>[n];
            for (int i = 0; i < n; i++)
            {
                corrects[i] = new List<bool>();
                halfdecoys[i] = new List<bool>();
                peps[i] = new List<double>();
                tmpNmcCharge[i] = new List<Tuple<short, short>>();
            }
            mqpar.GetProteinSet();

            //prepare collections
            var td = new ThreadDistributor(nthreads, n,
                j => PrepareOrCorrectPeps(type, corrects[j], halfdecoys[j], peps[j],
                    tmpNmcCharge[j], null, true, mqpar.GetGroupParamsForFile(fileInds[j]),
                    mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], crosslinkIdentificationType));
            // First pass: pc is null and fill mode is on, so the files are only read.
            td.Start();
            var joinedCorrects = new List<bool>();
            var joinedHalfdecoys = new List<bool>();
            var joinedPeps = new List<double>();
            foreach (var t in corrects) joinedCorrects.AddRange(t);
            foreach (var t in halfdecoys) joinedHalfdecoys.AddRange(t);
            foreach (var t in peps) joinedPeps.AddRange(t);
            var joinedtmpNmcCharge = new List<Tuple<short, short>>();
            foreach (var t in tmpNmcCharge) joinedtmpNmcCharge.AddRange(t);
            
            //calculate correction curves
            var pc = new PepCorrectionCombinedXl(joinedPeps, joinedCorrects, joinedHalfdecoys, joinedtmpNmcCharge, crosslinkIdentificationType);

            //iterate through the results and correct pep-values
            //this time s.t. memory is released per raw file
            var td1 = new ThreadDistributor(nthreads, n,
                j => PrepareOrCorrectPeps(type, corrects[j], halfdecoys[j], peps[j],
                    tmpNmcCharge[j], pc, false, mqpar.GetGroupParamsForFile(fileInds[j]),
                    mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], crosslinkIdentificationType));
            // Second pass: pc is set and fill mode is off, so each file is rewritten.
            td1.Start();          
        }

        /// <summary>
        /// Shared body of both passes. Fill mode appends, for each class identification, the PEP,
        /// the (missed cleavages, charge) pair, and the correct and half-decoy flags to the four
        /// collections in step. Correct mode sets PEP to pc.CorrectPep of the old PEP and that same
        /// pair, then writes the file. NotImplementedException is thrown as soon as a class
        /// identification appears in a file whose group enzyme mode is not Specific; files with
        /// none of this class pass.
        /// </summary>
        private static void PrepareOrCorrectPeps(QueryType type, ICollection<bool> correcty, ICollection<bool> halfdecoys, ICollection<double> peps,
            ICollection<Tuple<short, short>> nMissedcleavagesCharge, PepCorrectionCombinedXl pc, bool isFillingPeps, GroupParams gp,
            bool independentEnzymes, string filename, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            EnzymeMode em = gp.enzymeMode;
            var enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide andromedaPeptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(andromedaPeptide, crosslinkIdentificationType);
                if (!isSame) continue;
                if (em != EnzymeMode.Specific)
                {
                    throw new NotImplementedException("Unspecific enzyme search is not yet implemented for crosslinking search");
                }
                // Missed cleavages are computed the same way in both modes, so the pair used for
                // the correction matches the one collected.
                short nCleave = GetNmiscleavages(andromedaPeptide, enzymes, independentEnzymes);
                double p = andromedaPeptide.Pep;
                if (isFillingPeps)
                {
                    peps.Add(p);
                    nMissedcleavagesCharge.Add(new Tuple<short, short>(nCleave, (short) andromedaPeptide.Charge));
                    bool isCorr = identifications.IsHighestScoringCorrect(i);
                    correcty.Add(isCorr);
                    bool isHalfDecoy = identifications.IsHighestScoringHalfDecoy(i);
                    halfdecoys.Add(isHalfDecoy);
                }
                else
                {
                    // The correction reads the PEP as stored by the fit step, before this call
                    // changes it.
                    andromedaPeptide.Pep = pc.CorrectPep(p, new Tuple<short, short>(nCleave, (short) andromedaPeptide.Charge));
                }
            }
            // Only the correction pass writes; the fill pass leaves files untouched.
            if (!isFillingPeps) identifications.Write();
            rl.Dispose();
        }

        /// <summary>
        /// Uses the stored cleavage count from AndromedaEnhancement.CalcNcleaveStored for each
        /// sequence. For a dipeptide, it returns the sum of both peptides' counts when
        /// DoesUseSumMisscleavage is set. Otherwise it returns peptide 2's count if its sequence is
        /// strictly shorter, else peptide 1's. For example, stored counts 1 and 2 give 3 with
        /// summing.
        /// </summary>
        private static short GetNmiscleavages(AndromedaPeptide p, Enzyme[] enzymes, bool independentEnzymes)
        {
            if (p.IsDipeptide)
            {
                string seq = p.Peptide1.Sequence;
                int nCleave1 = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq, out var semi1);
                var nCleave1Stored = (short) AndromedaEnhancement.CalcNcleaveStored(nCleave1, semi1);
                short res = nCleave1Stored;
                string seq2 = p.Peptide2.Sequence;
                int nCleave2 = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq2, out var semi2);
                var nCleave2Stored = (short) AndromedaEnhancement.CalcNcleaveStored(nCleave2, semi2);
                // On equal lengths peptide 1's count is kept.
                if (seq2.Length < seq.Length)
                {
                    res = nCleave2Stored;
                }
                return (short) (DoesUseSumMisscleavage ? nCleave1Stored + nCleave2Stored : res);
            }
            // Non-dipeptides use peptide 1 alone.
            string seq1 = p.Peptide1.Sequence;
            int nCleave = DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq1, out var semi);
            return (short) AndromedaEnhancement.CalcNcleaveStored(nCleave, semi);
        }

        /// <summary>
        /// Per-file fill for the PEP fit, with the same filters and Ms2Key grouping as
        /// FillCCandDict but no covariance collector.
        /// </summary>
        private static void PrepareDictForPepCalculation(QueryType type, bool useDeltaScore,
            IDictionary<Ms2Key, DataCollector> dict, string filename, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsCross(type);
            var rfl = new Run(filename).GetPosLayer().RawFileLayer;
            
            for (int i = 0; i < identifications.Count; i++)
            {
                bool isCorr = identifications.IsHighestScoringCorrect(i);
                double pScore = useDeltaScore ? identifications.GetDeltaScore(i) : identifications.GetHighestScore(i);
                var peptide = identifications.GetBestAndromedaPeptide(i);                                                
                var isSame = IsSameCrosslinkIdentificationType(peptide, crosslinkIdentificationType);                
                if (!isSame) continue;

                var ppmdist = peptide.GetSecondDimension();
                                                
                if (double.IsNaN(pScore) || double.IsInfinity(pScore)) continue;
                int scan = identifications.ScanNumbers[i];
                int ms2Index = rfl.GetMs2IndexFromScanNumber(scan);
                if (ms2Index < 0) continue;
                var ms2Key = new Ms2Key(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index), rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid);
                if (!dict.ContainsKey(ms2Key)) dict.Add(ms2Key, new DataCollector());
                dict[ms2Key].Add(isCorr, pScore, ppmdist);
            }
            rl.Dispose();
            rfl.Dispose();
        }     

        /// <summary>
        /// Opens one file's identifications and raw layer, writes fitted PEPs, then releases both
        /// layers.
        /// </summary>
        private static void SetPepXl(bool useDeltaScore, QueryType type, IDictionary<Ms2Key, BayesianInversion2D> inversions, string filename, 
            CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();            
            var identifications = rl.GetIdentificationsCross(type);
            var rlfLayer = new Run(filename).GetPosLayer().RawFileLayer;
            SetPepForGivenIdents(rlfLayer, identifications, inversions, useDeltaScore, crosslinkIdentificationType);            
            rlfLayer.Dispose();
            rl.Dispose();
        }

        /// <summary>
        /// For each class identification with a known MS2 index, looks up the fit by its Ms2Key and
        /// sets PEP from (delta score or peptide.Score, mass deviation). Other identifications keep
        /// their PEP. The lookup has no fallback, so every key met here must have been fitted from
        /// the same files and query type. The identifications are written once, after the loop.
        /// </summary>
        private static void SetPepForGivenIdents(RawFileLayer rfl, IdentificationsCross identifications,
            IDictionary<Ms2Key, BayesianInversion2D> inversions, bool useDeltaScore, CrosslinkIdentificationType crosslinkIdentificationType)
        {            
            for (var i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide peptide = identifications.GetBestAndromedaPeptide(i);
                int scan = identifications.ScanNumbers[i];
                int ms2Index = rfl.GetMs2IndexFromScanNumber(scan);
                // The MS2 check runs before the class check, so scans without an index are skipped
                // whatever their class.
                if (ms2Index < 0) continue;
                var ms2Key = new Ms2Key(rfl.GetMs2MassAnalyzer(ms2Index), rfl.GetMs2FragmentationType(ms2Index),
                rfl.HasMs2Profile(ms2Index) ? SignalType.Profile : SignalType.Centroid);
                var isSame = IsSameCrosslinkIdentificationType(peptide, crosslinkIdentificationType);
                if (isSame)
                {                        
                    var ppmdist = peptide.GetSecondDimension();
                    peptide.Pep = inversions[ms2Key].GetValue(useDeltaScore
                        ? identifications.GetDeltaScore(i)
                        : peptide.Score, ppmdist);
                }
            }
            identifications.Write();
        }
        
        /// <summary>
        /// Averages the PEPs at or below pepLimit over all files and the three query types. It then
        /// multiplies every PEP of the class by 0.01 divided by that mean, so the mean below the
        /// limit becomes 0.01. For example, a mean of 0.02 gives factor 0.5. The factor is returned
        /// so the caller can rescale the limit as well.
        /// </summary>
        private static double GlobalPepCalibrationXl(MaxQuantParams mqpar, double pepLimit, int nthreads, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            double sumPep = 0.0, count = 0.0;
            SumAndCountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads, crosslinkIdentificationType);
            SumAndCountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads, crosslinkIdentificationType);
            SumAndCountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads, crosslinkIdentificationType);
            double pep = sumPep / count;
            double factor = 0.01 / pep;
            // Applied to every raw file and all three query types.
            CorrectPepWithGivenFactor(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), factor, nthreads, crosslinkIdentificationType);
            return factor;
        }

        /// <summary>
        /// Adds this query type's sum and count over every raw file to the running totals. Each
        /// worker writes only its own array slot through out parameters.
        /// </summary>
        private static void SumAndCountPep(BasicParams mqpar, QueryType type, ref double sumPep, ref double count,
            double pepLimit, int nthreads, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            //use multithreading over fileInds, else too much memory necessary to load all idents
            int l = mqpar.FilePaths.Length;
            var sumPeps = new double[l];
            var counts = new double[l];
           
            var td = new ThreadDistributor(Math.Max(1, nthreads / 2), l,
                j => SumAndCountPepForEachFile(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j], crosslinkIdentificationType));
            td.Start();
            //join multithreading results
            sumPep += sumPeps.Sum();
            // Totals are added, not replaced, so the three query-type calls accumulate into one
            // mean.
            count += counts.Sum();
        }

        /// <summary>
        /// Sums the PEPs at or below the limit for class identifications of one file; it only
        /// reads.
        /// </summary>
        private static void SumAndCountPepForEachFile(QueryType type, out double sumPep, out double count,
            double pepLimit, string filename, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsCross(type);
            int n = identifications.Count;
            sumPep = 0.0;
            count = 0.0;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide andromedaPeptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(andromedaPeptide, crosslinkIdentificationType);
                if (!isSame) continue;
                double pep = andromedaPeptide.Pep;
                if (pep > pepLimit) continue;
                sumPep += pep;
                count++;
            }
            rl.Dispose();
        }

        /// <summary>
        /// Thresholds and filters each experiment group in turn, after all classes have their final
        /// PEPs.
        /// </summary>
        private static void ApplyFdrThresholdXl(MaxQuantParams mqpar, IList<bool> isRecal, int nthreads)
        {
            var nameMapping = MsmsFileWritingCross.GetNameMapping(mqpar); // the same experiments have the same names
            var fis = nameMapping.Values.ToArray();
            foreach (var fileInds in fis)
            {
                FdrThresholding2NormalXl(mqpar, fileInds, isRecal, nthreads);
            }
        }
        
        /// <summary>
        /// Splits by recalibration flag and passes on the constant per-file switch.
        /// </summary>
        private static void FdrThresholding2NormalXl(MaxQuantParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            var recalFiles = new List<int>();
            var notRecalFiles = new List<int>();
            foreach (var fileNum in fileInds)
            {
                if (isRecal[fileNum]) recalFiles.Add(fileNum);
                else notRecalFiles.Add(fileNum);
            }
            FdrThresholdingNormalXl(mqpar, recalFiles, notRecalFiles, PerFileThresholdingCross, nthreads);
        }

        /// <summary>
        /// Multiplet and Isotope are thresholded per subset. Peak covers the group's recalibrated
        /// and non-recalibrated files together, unlike the PEP step, which used every raw file for
        /// Peak.
        /// </summary>
        private static void FdrThresholdingNormalXl(MaxQuantParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, bool usePerFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                FdrThresholdingNormalXl(mqpar, recalFiles, QueryType.Multiplet, usePerFileThreshold, nthreads);
                FdrThresholdingNormalXl(mqpar, recalFiles, QueryType.Isotope, usePerFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingNormalXl(mqpar, nonRecalFiles, QueryType.Multiplet, usePerFileThreshold, nthreads);
                FdrThresholdingNormalXl(mqpar, nonRecalFiles, QueryType.Isotope, usePerFileThreshold, nthreads);
            }
            int[] all = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            FdrThresholdingNormalXl(mqpar, all, QueryType.Peak, usePerFileThreshold, nthreads);
        }

        /// <summary>
        /// Thresholds are searched only when both crosslink FDR settings are below 1. Per-file
        /// thresholds then go into the concurrent dictionary, and their medians become the global
        /// thresholds. Otherwise every class threshold is double.MaxValue and the dictionary stays
        /// empty, so every file falls back to those values and every finite PEP is collected. The
        /// apply pass then runs for each file of the subset.
        /// </summary>
        private static void FdrThresholdingNormalXl(MaxQuantParams mqpar, IList<int> fileInds, QueryType queryType,
            bool usePerFileThreshold, int nthreads)
        {
            var finalThresholds = new PepThresholdsCross();
            var rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            var filenameAndThresholds = new ConcurrentDictionary<string, PepThresholdsCross>();
            if (mqpar.xPsmFdrInterProtein < 1 && mqpar.xPsmFdrIntraProtein < 1)
            {
                // The single class takes its FDR from peptideFdr, while monolink and looplink have
                // their own settings.
                var td = new ThreadDistributor(Math.Max(1, nthreads / 2), rawFiles.Length,
                    i => FindPepThresholds(queryType, filenameAndThresholds, mqpar.xPsmFdrIntraProtein,
                        mqpar.xPsmFdrInterProtein, mqpar.peptideFdr, mqpar.psmFdrMonolink, mqpar.psmFdrLooplink,
                        rawFiles[i])){DelayMs = 5};
                td.Start();                
                finalThresholds = GetFinalThresholds(filenameAndThresholds);                
            }
            else
            {
                finalThresholds.ValueInterProteinCrosslink = double.MaxValue;
                finalThresholds.ValueIntraProteinCrosslink = double.MaxValue;
                finalThresholds.ValueProteinCrosslink = double.MaxValue;                
                finalThresholds.ValueLooplink = double.MaxValue;
                finalThresholds.ValueMonoAndLooplink = double.MaxValue;
                finalThresholds.ValueMonolink = double.MaxValue;
                finalThresholds.ValueSingle = double.MaxValue;
            }

            var td1 = new ThreadDistributor(Math.Max(1, nthreads / 2), rawFiles.Length,
                i => ApplyThresholdPerQueryType(queryType, filenameAndThresholds, usePerFileThreshold, finalThresholds, rawFiles[i])){DelayMs = 5};
            td1.Start();
        }

        /// <summary>
        /// Takes the median of each class threshold over all files. Classes disabled by the flags
        /// are not collected and keep their default value in the new object. For example, per-file
        /// single thresholds 0.01, 0.03 and 0.02 give 0.02.
        /// </summary>
        private static PepThresholdsCross GetFinalThresholds(ConcurrentDictionary<string, PepThresholdsCross> fileNameAndThresholds)
        {
            var thresholdsCross = new PepThresholdsCross();
            IList<double> singles = new List<double>();
            IList<double> monolinks = new List<double>();
            IList<double> looplinks = new List<double>();
            IList<double> interlinks = new List<double>();
            IList<double> intralinks = new List<double>();
            IList<double> proteinlinks = new List<double>();
            IList<double> valueMonoAndLooplink = new List<double>();
            foreach (var thresholds in fileNameAndThresholds.Values)
            {
                singles.Add(thresholds.ValueSingle);
                monolinks.Add(thresholds.ValueMonolink);
                looplinks.Add(thresholds.ValueLooplink);
                if (DoesSeparateIntraAndInterProteinCrosslinks)
                {
                    interlinks.Add(thresholds.ValueInterProteinCrosslink);
                    intralinks.Add(thresholds.ValueIntraProteinCrosslink);
                }
                else
                {
                    proteinlinks.Add(thresholds.ValueProteinCrosslink);
                }

                if (DoesAllowMoreClassification)
                {
                    valueMonoAndLooplink.Add(thresholds.ValueMonoAndLooplink);
                }
            }
            thresholdsCross.ValueSingle = ArrayUtils.Median(singles);
            thresholdsCross.ValueMonolink = ArrayUtils.Median(monolinks);
            thresholdsCross.ValueLooplink = ArrayUtils.Median(looplinks);
            if (DoesSeparateIntraAndInterProteinCrosslinks)
            {
                thresholdsCross.ValueInterProteinCrosslink = ArrayUtils.Median(interlinks);
                thresholdsCross.ValueIntraProteinCrosslink = ArrayUtils.Median(intralinks);
            }
            else
            {
                thresholdsCross.ValueProteinCrosslink = ArrayUtils.Median(proteinlinks);
            }

            if (DoesAllowMoreClassification)
            {
                thresholdsCross.ValueMonoAndLooplink = ArrayUtils.Median(valueMonoAndLooplink);
            }
            
            return thresholdsCross;
        }

        /// <summary>
        /// Computes one file's threshold for each enabled class and stores the set under the file
        /// path. TryAdd keeps the first entry if a path repeats.
        /// </summary>
        private static void FindPepThresholds(QueryType queryType, ConcurrentDictionary<string, PepThresholdsCross> fileNameAndThresholds, double xpsmsfdrintraprotein,
            double xpsmsfdrinterprotein, double psmsfdrsingle, double psmsfdrmonolink, double psmsfdrlooplink, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            var identifications = rl.GetIdentificationsCross(queryType);
            var thresholdsCross = new PepThresholdsCross
            {
                ValueSingle = FindReverseHitThresholdValue(identifications, psmsfdrsingle, CrosslinkIdentificationType.single),
                ValueMonolink = FindReverseHitThresholdValue(identifications, psmsfdrmonolink, CrosslinkIdentificationType.monolink),
                ValueLooplink = FindReverseHitThresholdValue(identifications, psmsfdrlooplink, CrosslinkIdentificationType.looplink)
            };

            if (DoesSeparateIntraAndInterProteinCrosslinks)
            {
                thresholdsCross.ValueInterProteinCrosslink = FindReverseHitThresholdValue(identifications, xpsmsfdrinterprotein, CrosslinkIdentificationType.interProtein);
                thresholdsCross.ValueIntraProteinCrosslink = FindReverseHitThresholdValue(identifications, xpsmsfdrintraprotein, CrosslinkIdentificationType.intraProtein);
            }
            else
            {
                // The combined protein class uses the stricter of the two FDRs; for example, 0.05
                // and 0.01 give 0.01.
                var protein = Math.Min(xpsmsfdrinterprotein, xpsmsfdrintraprotein);
                thresholdsCross.ValueProteinCrosslink = FindReverseHitThresholdValue(identifications, protein, CrosslinkIdentificationType.protein);
            }

            if (DoesAllowMoreClassification)
            {
                // take minimum of mono and loop threshold and assign it to both (so that mono cannot be less restrictive than loop and vise versa)
                double minOfMonoAndLooplinkThreshold = Math.Min(psmsfdrmonolink, psmsfdrlooplink);
                thresholdsCross.ValueMonoAndLooplink = FindReverseHitThresholdValue(identifications, minOfMonoAndLooplinkThreshold, CrosslinkIdentificationType.monoAndLooplink);
            }

            // The dictionary is concurrent because files are processed on parallel workers.
            fileNameAndThresholds.TryAdd(filename, thresholdsCross);
            rl.Dispose();
        }

        /// <summary>
        /// Collects the PEP, correct flag and half-decoy flag for the class and walks them in the
        /// order given by ArrayUtils.Order. At each end of a run of equal values where the false
        /// count is at most psmFdr times the correct count, it records that PEP. It returns the
        /// largest recorded PEP, or 0 when none qualify or the file has no identifications. Because
        /// the maximum wins, a later position that meets the condition again overrides earlier
        /// ones.
        /// </summary>
        private static double FindReverseHitThresholdValue(IdentificationsCross identifications, double psmFdr, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            int n = identifications.Count;
            // An empty file gives threshold 0, the same as a class with no qualifying position.
            if (n == 0) return 0;
            var peps = new List<double>();
            var corrs = new List<bool>();
            var halfdecoys = new List<bool>();
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide andromedaPeptide = identifications.GetBestAndromedaPeptide(i);
                var isSame = IsSameCrosslinkIdentificationType(andromedaPeptide, crosslinkIdentificationType);
                if (!isSame) continue;
                peps.Add(andromedaPeptide.Pep);
                corrs.Add(identifications.IsHighestScoringCorrect(i));
                halfdecoys.Add(identifications.IsHighestScoringHalfDecoy(i));
            }

            int[] order = ArrayUtils.Order(peps);
            double found = 0;
            double foundHalfDecoy = 0.0;
            double countrev = 0.0;
            var pepThresholdCandidates = new List<double>();
            for (int i = 0; i < order.Length; i++)
            {
                int id = order[i];
                int iNext = (i < order.Length - 1 ? order[i + 1] : -1);
                if (corrs[id]) found++;
                if (halfdecoys[id]) foundHalfDecoy++;
                countrev = 1 + i - found;
                if (DoesUseCrosslinkFdr)
                {
                    if (crosslinkIdentificationType == CrosslinkIdentificationType.protein || crosslinkIdentificationType == CrosslinkIdentificationType.interProtein)
                    {
                        var countFalseTarget = 1 + i - found - foundHalfDecoy;
                        // Same half-decoy count as in GetLimitPep; it can go negative, which
                        // always passes the test below.
                        countrev = foundHalfDecoy - countFalseTarget;
                    }
                }                
                // For example, with psmFdr 0.01, 200 entries and 198 corrects give countrev 2 >
                // 1.98 and fail, while 199 corrects give countrev 1 <= 1.99 and pass.
                if ((iNext < 0 || peps[iNext] != peps[id]) && countrev <= psmFdr * found)
                {
                    pepThresholdCandidates.Add(peps[id]);
                }
            }
            // A threshold of 0 means only PEPs of 0 or below meet the <= test in
            // ApplyReverseHitThreshold.
            return pepThresholdCandidates.Count > 0 ? pepThresholdCandidates.ToArray().Max() : 0;
        }

        /// <summary>
        /// Opens one file and applies thresholds to its identifications for the query type.
        /// TryGetValue leaves fileThresholds null when the file has no entry.
        /// </summary>
        private static void ApplyThresholdPerQueryType(QueryType queryType, ConcurrentDictionary<string, PepThresholdsCross> fileNamesAndThresholds, bool usePerFileThreshold,
            PepThresholdsCross globalThreshold, string filename)
        {
            var rl = new Run(filename).GetPosLayer();
            PepThresholdsCross fileThresholds;
            fileNamesAndThresholds.TryGetValue(filename, out fileThresholds);
            // With per-file thresholds, a file missing from the dictionary falls back to the
            // global thresholds; per-file use is on through PerFileThresholdingCross.
            ApplyReverseHitThreshold(rl.GetIdentificationsCross(queryType), usePerFileThreshold && fileThresholds != null ? fileThresholds : globalThreshold);
            rl.Dispose();
        }

        /// <summary>
        /// Collects the indices whose PEP is at or below the threshold of the identification's own
        /// class, skipping NaN and infinite PEPs, then passes them to Extract and writes. Since
        /// each peptide has exactly one class, at most one branch can match. The flag checks keep
        /// disabled classes from being tested against thresholds that were never set.
        /// </summary>
        private static void ApplyReverseHitThreshold(IdentificationsCross identifications, PepThresholdsCross threshold)
        {
            List<int> idsForRemoval = new List<int>();
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide peptide = identifications.GetBestAndromedaPeptide(i);
                if (double.IsNaN(peptide.Pep) || double.IsInfinity(peptide.Pep)) continue;
                // The comparison is <=, so a PEP equal to the threshold is collected.
                if (peptide.Pep <= threshold.ValueSingle && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.single))
                {                                        
                    idsForRemoval.Add(i);
                }
                else if (peptide.Pep <= threshold.ValueMonolink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.monolink))
                {                                        
                    idsForRemoval.Add(i);
                }
                else if (peptide.Pep <= threshold.ValueLooplink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.looplink))
                {                                        
                    idsForRemoval.Add(i);
                }
                else if (DoesSeparateIntraAndInterProteinCrosslinks && peptide.Pep <= threshold.ValueInterProteinCrosslink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.interProtein))
                {
                    idsForRemoval.Add(i);
                }
                else if (DoesSeparateIntraAndInterProteinCrosslinks && peptide.Pep <= threshold.ValueIntraProteinCrosslink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.intraProtein))
                {
                    idsForRemoval.Add(i);
                }
                else if (DoesAllowMoreClassification && peptide.Pep <= threshold.ValueMonoAndLooplink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.monoAndLooplink))
                {
                    idsForRemoval.Add(i);
                }
                else if (!DoesSeparateIntraAndInterProteinCrosslinks && peptide.Pep <= threshold.ValueProteinCrosslink && IsSameCrosslinkIdentificationType(peptide, CrosslinkIdentificationType.protein))
                {
                    idsForRemoval.Add(i);
                }
            }
            // Indices reach Extract in ascending order because they were added while i increased.
            identifications.Extract(idsForRemoval.ToArray());
            identifications.Write();
        }       
    }
}
