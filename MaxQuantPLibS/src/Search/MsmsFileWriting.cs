/*
 * Writes per-run fragment-spectrum peak lists (.apl) with matching search-parameter files (.apar),
 * then merges them across runs into mass-ordered chunk files. PrepareMsms walks MS2 scans in
 * precursor-mass order, loading spectra in batches into a cache keyed by scan index, processing
 * each one and routing it to a multiplet, isotope-cluster or single-peak buffer for its
 * fragmentation-type/analyzer slot. In the first search, processed spectra are also stored in a
 * binary file with an index; the main search reads them back from there instead of the raw file
 * and can recalibrate them. WriteCombinedFiles groups raw files by their search settings, copies
 * one parameter set per group, then merges each slot's per-run lists on several threads and
 * records every chunk with its parameter file in a tab-separated list.
 */
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantLibS.Spectrometry;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Features;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Raw;
using CentroidApproach = MsLib.Instrument.MsInstrument.CentroidApproach;

namespace MaxQuantPLibS.Search
{
    public static class MsmsFileWriting
    {
        /// <summary>
        /// Entry point for the merge step; needs every run's per-slot .apl and .apar files to exist
        /// already. Stale .apl and .apar files are removed from an existing output folder, so
        /// chunks from an earlier run cannot sit beside the new ones.
        /// </summary>
        public static void WriteCombinedFiles(string mqparFile, string combinedFolder, int nthreads)
        {
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }
            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            if (!Directory.Exists(andromedaFolder))
            {
                Directory.CreateDirectory(andromedaFolder);
            }
            else
            {
                FileUtils.RemoveFiles(andromedaFolder, ".apl");
                FileUtils.RemoveFiles(andromedaFolder, ".apar");
            }
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            // Keys are group names, values are indices into mqpar.FilePaths; with a single group
            // the only key is "", so the base path below is built from an empty name.
            Dictionary<string, int[]> nameMapping = GetNameMapping(mqpar);
            foreach (var nameMap in nameMapping)
            {
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(nameMap.Key)));
                int[] inds = nameMap.Value;
                string[] rawFileList = mqpar.FilePaths.SubArray(inds);
                // Every file in a group has the same key, which includes multiplicity, so the
                // first file's settings stand for the whole group.
                byte multiplicity = mqpar.GetGroupParamsForFile(inds[0]).Multiplicity;
                // Parameter files are copied before merging because each merged chunk is
                // registered with the path of the copied .apar file, not the per-run one. Copying
                // runs for every group, including quantification-only ones that the merge below
                // skips.
                if (multiplicity == 1)
                {
                    CopyCombinedParametersNoLabel(rawFileList, andromedaAllSpectraBase);
                }
                else
                {
                    CopyCombinedParametersLabel(rawFileList, andromedaAllSpectraBase, multiplicity);
                }
            }
            // Returns chunk path to parameter path for every chunk written, across all groups.
            Dictionary<string, string> allAplFiles = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);

            string combinedAplFilesPath = Path.Combine(andromedaFolder, Suffix.aplFiles);
            if (File.Exists(combinedAplFilesPath))
            {
                File.Delete(combinedAplFilesPath);
            }
            // One line per chunk, "chunkPath<TAB>aparPath", in the dictionary's enumeration order.
            StreamWriter sw = new StreamWriter(combinedAplFilesPath);
            foreach (var key in allAplFiles.Keys)
            {
                sw.WriteLine(key + "\t" + allAplFiles[key]);
            }
            sw.Close();
        }

        /// <summary>
        /// Builds one merge task per output stream and hands the whole list to the threaded
        /// overload.
        /// </summary>
        internal static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping,
            string andromedaFolder, MaxQuantParams mqpar, int nthreads)
        {
            List<CombinedAplWriteData> data = new List<CombinedAplWriteData>();
            foreach (var nameMap in nameMapping)
            {
                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(nameMap.Key)));
                int[] inds = nameMap.Value;
                string[] rawFileList = mqpar.FilePaths.SubArray(inds);
                GroupParams groupParams = mqpar.GetGroupParamsForFile(inds[0]);
                LcmsRunType lcmsType = groupParams.lcmsRunType;
                // Quantification-only runs get no merge tasks, so no combined peak lists are
                // written for them.
                if (Equals(lcmsType, LcmsRunTypes.quantificationOnly) || Equals(lcmsType, LcmsRunTypes.quantificationOnlyNoCalib))
                {
                    continue;
                }
                byte multiplicity = groupParams.Multiplicity;
                // Chunk size budget: 5 MiB (5,242,880 bytes) when an enzyme mode other than the
                // default is set, otherwise 50 MiB (52,428,800 bytes); GetMaxSize scales it
                // further by mass.
                long mmaxSize = groupParams.enzymeMode != default(EnzymeMode) ? 1024L * 1024L * 5 : 1024L * 1024L * 50;
                if (multiplicity == 1)
                {
                    // Cross product of every fragmentation type with every analyzer: with F types
                    // and A analyzers a group contributes F*A tasks, each merging sil0, iso and
                    // peak files.
                    data.AddRange(FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers, (type, ma) =>
                        GetCombinedFilesNoLabel(rawFileList, andromedaAllSpectraBase, mmaxSize, type.Name, ma.Name)).ToList());
                }
                else
                {
                    // For labeled groups each fragmentation/analyzer pair yields 1 + multiplicity
                    // tasks (iso/peak plus one per label state), which are flattened into the
                    // list.
                    data.AddRange(FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers, (type, ma) =>
                        new { type, ma }).SelectMany(a => GetCombinedFilesLabel(rawFileList, andromedaAllSpectraBase, 
                        multiplicity, mmaxSize, a.type.Name, a.ma.Name), (a, d) => d).ToList());
                }
            }
            Dictionary<string, string> allAplFiles = WriteCombinedFiles(data, nthreads);
            return allAplFiles;
        }

        /// <summary>
        /// Runs the main-search spectrum preparation for one raw file. With a temp folder
        /// configured, the raw file and its base folder are copied there, processed, and the
        /// processed folder then replaces the original.
        /// </summary>
        public static void PrepareMsmsMainSearch(int fileIndex, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string rawFile = mqpar.RawFilePath(fileIndex);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            // Indices at or beyond the file count do nothing further.
            if (fileIndex >= mqpar.FileCount)
            {
                return;
            }
            if (mqpar.HasTempFolder())
            {
                string tempRawBasePath = mqpar.TempBaseFolder(fileIndex);
                File.Copy(rawFile, mqpar.TempRawFilePath(fileIndex), true);
                FileUtils.CopyFolder(mqpar.BaseFolder(fileIndex), tempRawBasePath, true);
                // no try/finally here because if the main search fails for this raw file the whole parameter group fails
                PrepareMsmsMainSearchImpl(mqpar.TempRawFilePath(fileIndex), mqpar, param);
                // The original base folder is deleted first so the temp folder can be moved into
                // its place.
                FileUtils.Rmdir(mqpar.BaseFolder(fileIndex));
                FileUtils.MoveFolder(tempRawBasePath, mqpar.BaseFolder(fileIndex));
                // Temp copies are removed without letting a failed delete abort the step.
                DeleteFile(mqpar.TempIndexFilePath(fileIndex));
                DeleteFile(mqpar.TempRawFilePath(fileIndex));
            }
            else
            {
                PrepareMsmsMainSearchImpl(rawFile, mqpar, param);
            }
        }

        /// <summary>
        /// Any exception thrown while deleting is discarded, so the caller always continues.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                FileUtils.DeleteFile(path);
            }
            catch (Exception)
            {
                // deleting is not essential, it is only a consideration of resources
            }
        }

        /// <summary>
        /// Opens the run, takes the layer returned by GetPosLayer and prepares it for the main
        /// search (firstSearch false). DeepDispose is reached only when PrepareMsms returns
        /// normally.
        /// </summary>
        private static void PrepareMsmsMainSearchImpl(string filename, MaxQuantParams mqpar, GroupParams param)
        {
            Run run = new Run(filename);
            RunLayer posLayer = run.GetPosLayer();
            RawFileLayer rawFile = posLayer.RawFileLayer;
            PeakListLayer peakList = posLayer.PeakListLayer;
            PrepareMsms(posLayer, rawFile, peakList, param, false, mqpar);
            run.DeepDispose();
        }

        /// <summary>
        /// Core per-run pass. In the first search, spectra are read from the raw file, fully
        /// processed and also stored to the .aplBin file; in the main search they come from that
        /// stored file and may be recalibrated. Either way every spectrum is written as a block to
        /// one .apl file per slot and category, and .apar files are written beside them. The main
        /// search requires the first search's bin and index files at the layer's base path.
        /// </summary>
        public static void PrepareMsms(RunLayer run, RawFileLayer rawFile, PeakListLayer peakList,
            GroupParams param, bool firstSearch, MaxQuantParams mqpar)
        {
            // Calibration must be loaded before the loop, since main-search recalibration reads
            // the scan-, m/z- and intensity-dependent curves.
            peakList.ReadCalibration();
            string pf = peakList.basePath;
            string andromedaAplBinPath = pf + Suffix.aplBin;
            string andromedaAplIndPath = pf + Suffix.aplInd;

            int nFragType = FragmentationType.AllTypes.Length;
            int nAnalyzer = MsmsMassAnalyzer.AllMassAnalyzers.Length;
            string[] andromedaIsoAplNames = new string[nFragType * nAnalyzer];
            string[] andromedaPeakAplNames = new string[nFragType * nAnalyzer];
            // Rows are slots (fragmentation type, analyzer); columns are label states, so an
            // unlabeled group has exactly one column (sil0).
            string[,] andromedaMultiAplNames = new string[nFragType * nAnalyzer, param.Multiplicity];
            int cnt = 0;
            for (int fragTypeInd = 0; fragTypeInd < nFragType; fragTypeInd++)
            {
                string fragTypeName = FragmentationType.AllTypes[fragTypeInd].Name;
                for (int anInd = 0; anInd < nAnalyzer; anInd++)
                {
                    string analyzerName = MsmsMassAnalyzer.AllMassAnalyzers[anInd].Name;
                    // Slot index = fragTypeInd * nAnalyzer + anInd; with 3 analyzers,
                    // fragmentation type 1 and analyzer 2 land in slot 5. ProcessApl and
                    // WriteAndromedaParams use the same ordering.
                    andromedaIsoAplNames[cnt] = pf + Suffix.dot + fragTypeName + Suffix.dot + analyzerName + Suffix.isoApl;
                    andromedaPeakAplNames[cnt] = pf + Suffix.dot + fragTypeName + Suffix.dot + analyzerName + Suffix.peakApl;
                    for (int i = 0; i < andromedaMultiAplNames.GetLength(1); i++)
                    {
                        andromedaMultiAplNames[cnt, i] = pf + Suffix.dot + fragTypeName + Suffix.dot + analyzerName + Suffix.sil + i + Suffix.apl;
                    }
                    cnt++;
                }
            }
            bool recalibrationInPpm = param.recalibrationInPpm;
            BinaryWriter binaryWriter = null;
            // The binary writer exists only in the first search; every later use is guarded by
            // firstSearch.
            if (firstSearch)
            {
                binaryWriter = FileUtils.GetBinaryWriter(andromedaAplBinPath);
            }
            var scanNumbers = new List<int>();

            int numberOfLayers = andromedaMultiAplNames.GetLength(0);
            var multiSw = new StreamWriter[numberOfLayers, andromedaMultiAplNames.GetLength(1)];
            var isoSw = new StreamWriter[numberOfLayers];
            var peakSw = new StreamWriter[numberOfLayers];
            var multiBuffer = new AplBuffer[numberOfLayers, andromedaMultiAplNames.GetLength(1)];
            var isoBuffer = new AplBuffer[numberOfLayers];
            var peakBuffer = new AplBuffer[numberOfLayers];
            // Writers are opened for every slot and label column even if no spectrum goes there,
            // so each file exists, possibly empty; FilterInFiles later drops empty inputs. That is
            // slots*(multiplicity+2) open files at once.
            for (int i = 0; i < numberOfLayers; i++)
            {
                for (int j = 0; j < multiSw.GetLength(1); j++ )
                {
                    multiSw[i, j] = new StreamWriter(andromedaMultiAplNames[i, j]);
                }
                isoSw[i] = new StreamWriter(andromedaIsoAplNames[i]);
                peakSw[i] = new StreamWriter(andromedaPeakAplNames[i]);
                for (int j = 0; j < multiSw.GetLength(1); j++)
                {
                    multiBuffer[i, j] = new AplBuffer();
                }
                isoBuffer[i] = new AplBuffer();
                peakBuffer[i] = new AplBuffer();
            }
            int singlePeakCount = 0;
            int isoPeakCount = 0;
            int multiPeakCount = 0;
            // Entries are sorted keys; a scan of unknown charge appears twice (charge 2 and 3), so
            // the cache is keyed by scan index and both entries share one loaded spectrum.
            SortKeyMass[] order = GetOrder(rawFile, peakList, mqpar.ms2PrecursorShift);
            var cache = new Dictionary<int, MsmsSpectrum>();
            SpecBuffer specBuffer = new SpecBuffer();
            MsmsData msmsData = null;
            if (!firstSearch)
            {
                msmsData = new MsmsData(andromedaAplBinPath, andromedaAplIndPath);
            }
            bool readCentroids = param.useMs2Centroids;
            List<long> specAddresses = new List<long>();
            var aplMasses = param.GetIsobaricLabelMasses();
            for (int index = 0; index < order.Length; index++)
            {
                SortKeyMass k = order[index];
                // On a miss the cache is rebuilt from the current position forward: 100 entries in
                // the first search, 2000 in the main search.
                if (!cache.ContainsKey(k.Ind))
                {
                    cache.Clear();
                    FillCache(index, order, readCentroids, cache, msmsData, rawFile);
                }
                MsmsSpectrum spectrum0 = cache[k.Ind];
                // Null comes only from FillMsmsData when the stored data has no spectrum for the
                // scan; such scans are skipped.
                if (spectrum0 == null)
                {
                    continue;
                }
                MsmsMassAnalyzer ma = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(k.Ind));
                FragmentationTypeEnum fragmentation = rawFile.GetMs2FragmentationType(k.Ind);
                bool isEtd = fragmentation == FragmentationTypeEnum.Etd;
                FragmentationType ft = FragmentationType.FromEnum(fragmentation);
                int fragTypeInd = ft.Index;
                int analyzerInd = ma.Index;
                string fragmentationType = ft.Name;
                string massAnalyzer = ma.Name;
                int scanNumber = rawFile.Ms2ScanNumbers[k.Ind];
                // Settings are looked up by analyzer name, so msmsParams must contain every
                // analyzer name produced here.
                FragmentSpectrumSettings msmsParam = mqpar.msmsParams[massAnalyzer];
                int ms1Ind = rawFile.GetMasterMs1Index(k.Ind);
                MassAnalyzerEnum ms1Analy = rawFile.GetMasterMassAnalyzer(k.Ind);
                MassAnalyzerEnum ms2Analy = rawFile.GetMs2MassAnalyzer(k.Ind);
                SignalType sigType = rawFile.HasMs2Profile(k.Ind) ? SignalType.Profile : SignalType.Centroid;
                if (readCentroids)
                {
                    sigType = SignalType.Centroid; // peaks read from files are always centroids, so explicitly denote that here
                }
                MsmsSpectrum spectrum;
                // Only the first search processes raw peaks: centroiding, deisotoping, precursor
                // removal for ETD keys, top-N. The main search reuses the stored, already
                // processed spectrum. The charge comes from the sort key, so a double-listed scan
                // is processed once per assumed charge.
                if (firstSearch)
                {
                    spectrum = ProcessMsmsSpectrum(k.Charge, k.Mz, k.FragType == FragmentationTypeEnum.Etd, msmsParam, spectrum0.masses, spectrum0.intensities, param.msInstrument.Centroiding, sigType, 3, readCentroids, ma.Name, ft.Name, isEtd, aplMasses, param.complementaryReporterType, mqpar.complementaryIonPpm);
                    if (mqpar.stackPeaks)
                    {
                        spectrum = StackPeaks(spectrum, param);
                    }
                }
                else
                {
                    spectrum = spectrum0;
                }
                // RemoveBelow(10) prunes the spectrum; if nothing remains the scan writes no block
                // and is not stored.
                spectrum.RemoveBelow(10);
                if (spectrum.Count == 0)
                {
                    continue;
                }
                if (!firstSearch)
                {
                    // Recalibration applies only when the precursor's MS1 and the MS2 were
                    // measured on the same analyzer kind, using the shift stored for that MS1
                    // scan.
                    if (msmsParam.Recalibration && ms1Analy == ms2Analy)
                    {
                        spectrum = Recalibrate(spectrum,
                            rawFile, peakList, ms1Ind, peakList.ScanDependentCalibration[ms1Ind], recalibrationInPpm);
                    }
                }
                // Writes the block into the multiplet, isotope or single-peak buffer of this slot
                // and increments the matching counter.
                ProcessApl(spectrum, run.RawFileName, scanNumber, multiBuffer, isoBuffer, peakBuffer, peakList,
                    ref singlePeakCount, ref isoPeakCount, ref multiPeakCount, fragTypeInd * nAnalyzer + analyzerInd, k.Mz, k.Charge, k.FragType);
                if (firstSearch)
                {
                    // Scan numbers are kept in the same order as the spectra added to specBuffer,
                    // so they line up with specAddresses after flushing.
                    scanNumbers.Add(scanNumber);
                    specBuffer.Add(spectrum, massAnalyzer, fragmentationType);
                }
                // Every 100 order positions (100, 200, …) buffers are written out, the cache is
                // dropped and a collection is forced to cap memory. The next position then refills
                // the cache, whatever the size of the main-search window.
                if (index % 100 == 0 && index > 0)
                {
                    FlushAplBuffers(multiSw, isoSw, peakSw, multiBuffer, isoBuffer, peakBuffer);
                    if (firstSearch)
                    {
                        specBuffer.Flush(binaryWriter, specAddresses);
                    }
                    cache.Clear();
                    GC.Collect();
                }
            }
            // A final flush writes whatever accumulated since the last multiple of 100.
            FlushAplBuffers(multiSw, isoSw, peakSw, multiBuffer, isoBuffer, peakBuffer);
            if (firstSearch)
            {
                specBuffer.Flush(binaryWriter, specAddresses);
            }
            cache.Clear();
            for (int i = 0; i < andromedaMultiAplNames.GetLength(0); i++)
            {
                for (int j = 0; j < multiSw.GetLength(1); j++)
                {
                    multiSw[i, j].Close();
                }
                isoSw[i].Close();
                peakSw[i].Close();
            }
            if (firstSearch)
            {
                binaryWriter.Close();
            }
            long[] specAddressesArray = specAddresses.ToArray();
            int[] scanNumbersArray = scanNumbers.ToArray();
            if (firstSearch)
            {
                // Addresses and scan numbers let a later main search open the stored spectra by
                // scan number through MsmsData.
                run.MsmsData = new MsmsData(andromedaAplBinPath, andromedaAplIndPath, specAddressesArray, scanNumbersArray);
            }
            if (msmsData != null)
            {
                msmsData.Dispose();
            }
            string resultFile = peakList.basePath + Suffix.res;
            // The results file records how many blocks went to multiplet, isotope and single-peak
            // files.
            run.Results = new Results(resultFile, singlePeakCount, isoPeakCount, multiPeakCount);
            run.Results.Write();
            // Writes one .apar beside every .apl opened above, using first-search tolerances when
            // firstSearch is true.
            WriteAndromedaParams(param.GetSearchEngineParams(firstSearch, mqpar), andromedaMultiAplNames, andromedaIsoAplNames, andromedaPeakAplNames,
                param.GetLabels(), mqpar.msmsParams, firstSearch, param.firstSearchTol, mqpar.numberOfCandidatesMsms);
        }

        /// <summary>
        /// Merges isobaric-label peak sets into one peak. For each peak m above the last reporter
        /// mass + 0.5, it looks for peaks at m + (r[i+1] - r[0]) for every other reporter and at m
        /// + r[0] - proton. With reporters 126, 127, 128 and m = 500 it needs peaks near 501, 502
        /// and about 624.99. If all are found with nonzero working intensity, they are claimed.
        /// Claimed peaks are dropped and each group becomes a single charge-1 peak at the last
        /// matched mass, carrying the summed original intensity; the result is re-sorted.
        /// </summary>
        private static MsmsSpectrum StackPeaks(MsmsSpectrum spectrum1, GroupParams param)
        {
            double tolerance = param.reporterMassTolerance;
            double[] reporterMasses;
            string[] reporterNames;
            Modification[][] modifications;
            double[,] stoichs;
            param.GetIsobaricLabels(out reporterMasses, out reporterNames, out modifications, out stoichs);
            double minMass = reporterMasses[reporterMasses.Length - 1] + 0.5;
            // Working copies; intensities are zeroed as peaks are claimed so a later candidate
            // cannot reuse them.
            double[] masses = (double[])spectrum1.masses.Clone();
            double[] intensities = (double[])spectrum1.intensities.Clone();

            // Find matches with triple intensity
            var multiMasses = new List<int[]>();
            foreach (double m in masses)
            {
                if (m < minMass)
                {
                    continue;
                }
                int[] multiMatch = new int[reporterMasses.Length - 1];
                for (int i = 0; i < reporterMasses.Length - 1; i++)
                {
                    double massOffset = reporterMasses[i + 1] - reporterMasses[0];
                    double searchMass = m + massOffset;
                    multiMatch[i] = spectrum1.GetMatchInd(searchMass, tolerance);
                }
                if (OneIsNegative(multiMatch))
                {
                    continue; // not for all isobaric tags
                }
                // A zero working intensity means the peak was already claimed by an earlier group.
                if (OneIsZero(intensities.SubArray(multiMatch)))
                {
                    continue;
                }
                int precursorInd = spectrum1.GetMatchInd(m + reporterMasses[0] - Molecule.massProton, tolerance);
                if (precursorInd < 0)
                {
                    continue;
                }
                // The precursor-side index is placed last, which is why the stacked peak takes
                // masses[ms[ms.Length - 1]].
                int[] multiMatchPrec = multiMatch.Concat(precursorInd);
                foreach (int i in multiMatchPrec)
                {
                    intensities[i] = 0;
                }
                multiMasses.Add(multiMatchPrec);
            }
            var stackedMasses = new List<double>();
            var stackedIntens = new List<double>();
            var used = new HashSet<int>();
            foreach (int[] ms in multiMasses)
            {
                foreach (int j in ms)
                {
                    used.Add(j);
                }
                stackedMasses.Add(masses[ms[ms.Length - 1]]);
                // The intensities are summed from the original spectrum, since the working copy
                // was zeroed above.
                stackedIntens.Add(ArrayUtils.Sum(spectrum1.intensities.SubArray(ms)));
            }
            var singleMasses = new List<double>();
            var singleIntens = new List<double>();
            var charges = new List<int>();
            // Unclaimed peaks keep their original mass, intensity and charge.
            for (int i = 0; i < spectrum1.Count; i++)
            {
                if (used.Contains(i))
                {
                    continue;
                }
                singleMasses.Add(spectrum1.masses[i]);
                singleIntens.Add(spectrum1.intensities[i]);
                charges.Add(spectrum1.charges[i]);
            }
            for (int i = 0; i < stackedMasses.Count; i++)
            {
                singleMasses.Add(stackedMasses[i]);
                singleIntens.Add(stackedIntens[i]);
                charges.Add(1);
            }
            var spec = new MsmsSpectrum(singleMasses.ToArray(), singleIntens.ToArray(), charges.ToArray(), spectrum1.massAnalyzer, spectrum1.fragType);
            spec.SortMasses();
            return spec;
        }

        /// <summary>
        /// True when any value's magnitude is below double.Epsilon, the smallest positive double,
        /// so in effect only exact zeros match.
        /// </summary>
        private static bool OneIsZero(double[] doubles)
        {
            foreach (double d in doubles)
            {
                if (Math.Abs(d) < Double.Epsilon)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Match lookups return a negative index when nothing lies within tolerance, so any
        /// negative entry means a reporter partner is missing.
        /// </summary>
        private static bool OneIsNegative(int[] inds)
        {
            foreach (int ind in inds)
            {
                if (ind < 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// MS3 counterpart of the first-search storage path: each MS3 scan is read in parent-m/z
        /// order, processed as charge 1 and stored to a separate bin/index pair; no .apl or .apar
        /// files are written. Flushing, cache dropping and collection happen every 100 positions as
        /// in PrepareMsms.
        /// </summary>
        public static void PrepareMs3(RunLayer run, RawFileLayer rawFile, PeakListLayer peakList, GroupParams param, MaxQuantParams mqpar)
        {
            string pf = peakList.basePath;
            string andromedaAplBinPath = pf + Suffix.aplBin3;
            string andromedaAplIndPath = pf + Suffix.aplInd3;
            var binaryWriter = FileUtils.GetBinaryWriter(andromedaAplBinPath);
            var scanNumbers = new List<int>();
            SortKeyMass3[] order = GetOrder3(rawFile);
            var cache = new Dictionary<int, MsmsSpectrum>();
            SpecBuffer specBuffer = new SpecBuffer();
            bool readCentroids = param.useMs2Centroids;
            List<long> specAddresses = new List<long>();
            var aplMasses = param.GetIsobaricLabelMasses();
            for (int index = 0; index < order.Length; index++)
            {
                SortKeyMass3 k = order[index];
                if (!cache.ContainsKey(k.Ind))
                {
                    cache.Clear();
                    FillCache3(index, order, readCentroids, cache, rawFile);
                }
                MsmsSpectrum spectrum0 = cache[k.Ind];
                if (spectrum0 == null)
                {
                    continue;
                }
                MsmsMassAnalyzer ma = MsmsMassAnalyzer.FromEnum(rawFile.GetMs3MassAnalyzer(k.Ind));
                FragmentationTypeEnum fragmentation = rawFile.GetMs3FragmentationType(k.Ind);
                bool isEtd = fragmentation == FragmentationTypeEnum.Etd;
                FragmentationType ft = FragmentationType.FromEnum(fragmentation);
                string fragmentationType = ft.Name;
                string massAnalyzer = ma.Name;
                int scanNumber = rawFile.Ms3ScanNumbers[k.Ind];
                FragmentSpectrumSettings msmsParam = mqpar.msmsParams[massAnalyzer];
                SignalType sigType = rawFile.HasMs3Profile(k.Ind) ? SignalType.Profile : SignalType.Centroid;
                if (readCentroids)
                {
                    sigType = SignalType.Centroid; // peaks read from files are always centroids, so explicitly denote that here
                }
                // Precursor charge is fixed at 1 for MS3, and precursor removal applies only for
                // ETD keys.
                MsmsSpectrum spectrum = ProcessMsmsSpectrum(1, k.Mz, k.FragType == FragmentationTypeEnum.Etd, msmsParam, spectrum0.masses, spectrum0.intensities, param.msInstrument.Centroiding, sigType, 3, readCentroids, ma.Name, ft.Name, isEtd, aplMasses, param.complementaryReporterType, mqpar.complementaryIonPpm);
                spectrum.RemoveBelow(10);
                if (spectrum.Count == 0)
                {
                    continue;
                }
                scanNumbers.Add(scanNumber);
                specBuffer.Add(spectrum, massAnalyzer, fragmentationType);
                if (index % 100 == 0 && index > 0)
                {
                    specBuffer.Flush(binaryWriter, specAddresses);
                    cache.Clear();
                    GC.Collect();
                }
            }
            specBuffer.Flush(binaryWriter, specAddresses);
            cache.Clear();
            binaryWriter.Close();
            long[] specAddressesArray = specAddresses.ToArray();
            int[] scanNumbersArray = scanNumbers.ToArray();
            // Registers the stored MS3 spectra on the run so they can be looked up by scan number.
            run.Ms3Data = new Ms3Data(andromedaAplBinPath, andromedaAplIndPath, specAddressesArray, scanNumbersArray);
        }

        /// <summary>
        /// Maps a raw file path to its layer base path: "D:\data\run1.raw" becomes
        /// "D:\data\run1\p0\run1". Per-run .apl and .apar names are this base plus suffixes.
        /// </summary>
        public static string LayerBase(string rawFile)
        {
            string rawFileBase = Path.GetFileNameWithoutExtension(rawFile);
            return Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(rawFile), rawFileBase), "p0"), rawFileBase);
        }

        /// <summary>
        /// Copies one iso parameter file per fragmentation/analyzer pair for an unlabeled group.
        /// </summary>
        internal static void CopyCombinedParametersNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase)
        {
            foreach (FragmentationType type in FragmentationType.AllTypes)
            {
                foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsNoLabel(rawFileList, andromedaAllSpectraBase, type.Name, ma.Name);
                }
            }
        }

        private static void CopyCombinedParametersLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            int multiplicity)
        {
            foreach (FragmentationType type in FragmentationType.AllTypes)
            {
                foreach (MsmsMassAnalyzer ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsLabel(rawFileList, andromedaAllSpectraBase, multiplicity, type.Name, ma.Name);
                }
            }
        }

        /// <summary>
        /// One merge task per slot for an unlabeled group: inputs are the sil0, iso and peak lists
        /// of every run, all merged into chunks named outPath + chunk number + .apl, each paired
        /// with the group's copied iso .apar.
        /// </summary>
        private static CombinedAplWriteData GetCombinedFilesNoLabel(IEnumerable<string> rawFileList,
            string andromedaAllSpectraBase, long maxSize, string fragName, string maName)
        {
            string tot = Suffix.dot + fragName + Suffix.dot + maName;
            string andromedaOutPathIso = andromedaAllSpectraBase + tot + Suffix.isoUnderscore;
            string andromedaInIsoParam = andromedaAllSpectraBase + tot + Suffix.isoApar;

            List<string> inFiles = new List<string>();
            foreach (string rawFile in rawFileList)
            {
                foreach (string suffix in new[] { Suffix.sil0Apl, Suffix.isoApl, Suffix.peakApl })
                {
                    inFiles.Add(LayerBase(rawFile) + tot + suffix);
                }
            }

            return new CombinedAplWriteData(andromedaOutPathIso, andromedaInIsoParam, inFiles, maxSize);
        }

        /// <summary>
        /// The target is deleted first, then the iso .apar of the first run that has one is copied;
        /// files in a group share settings, so one copy serves all. If no run has it, no target
        /// file is left.
        /// </summary>
        private static void CopyCombinedParamsNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            string fragName, string maName)
        {
            string tot = Suffix.dot + fragName + Suffix.dot + maName + Suffix.isoApar;
            string targetPath = andromedaAllSpectraBase + tot;
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }
            foreach (string rawFile in rawFileList)
            {
                string sourcePath = LayerBase(rawFile) + tot;
                if (!File.Exists(sourcePath))
                {
                    continue;
                }
                File.Copy(sourcePath, targetPath);
                return;
            }
        }

        /// <summary>
        /// Replaces each task's inputs with only existing, nonempty files and drops tasks left with
        /// none, so no merge starts without input.
        /// </summary>
        private static IList<CombinedAplWriteData> Filter(IEnumerable<CombinedAplWriteData> data)
        {
            List<CombinedAplWriteData> result = new List<CombinedAplWriteData>();
            foreach (var d in data)
            {
                d.inFiles = FilterInFiles(d.inFiles);
                if (d.inFiles.Count > 0)
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Each task writes into its own dictionary, so the worker threads share no collection; the
        /// dictionaries are combined after Start returns. Chunk paths differ by prefix and number,
        /// so result.Add sees distinct keys.
        /// </summary>
        internal static Dictionary<string, string> WriteCombinedFiles(IList<CombinedAplWriteData> data,
            int nthreads)
        {
            data = Filter(data);
            var allAplFiles = new Dictionary<string, string>[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                allAplFiles[i] = new Dictionary<string, string>();
            }
            var tde = new ThreadDistributor(nthreads, data.Count, index => WriteAplFiles(data[index], allAplFiles[index]));
            tde.Start();
            var result = new Dictionary<string, string>();
            for (int i = 0; i < data.Count; i++)
            {
                foreach (var pair in allAplFiles[i])
                {
                    result.Add(pair.Key, pair.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// K-way merge: keeps the current block of each input with its neutral mass, repeatedly
        /// writes the block with the smallest mass and advances that input, ending when all are
        /// exhausted (MaxValue). Output is ascending only as far as each input is already
        /// ascending. A new chunk starts when the current one exceeds the mass-dependent size
        /// limit.
        /// </summary>
        private static void WriteAplFiles(CombinedAplWriteData d, IDictionary<string, string> allAplFiles)
        {
            int numberOfFiles = d.inFiles.Count;
            AplReader[] readers = new AplReader[numberOfFiles];
            string[][] blocks = new string[numberOfFiles][];
            decimal[] mz = new decimal[numberOfFiles];
            int i = 0;
            // Chunk 0 is registered and opened before reading, so every task produces at least one
            // chunk.
            StreamWriter writer = GetWriter(d.outPath + i + Suffix.apl, allAplFiles, d.aparFile);
            for (int j = 0; j < numberOfFiles; j++)
            {
                readers[j] = new AplReader(d.inFiles[j]);
                blocks[j] = readers[j].GetNextBlock();
                mz[j] = blocks[j] == null ? decimal.MaxValue : GetMass(blocks[j]);
            }
            for (;;)
            {
                int ind = ArrayUtils.MinInd(mz);
                if (mz[ind] == decimal.MaxValue)
                {
                    break;
                }
                decimal lastMass = mz[ind];
                WriteBlock(blocks[ind], writer);
                blocks[ind] = readers[ind].GetNextBlock();
                mz[ind] = blocks[ind] == null ? decimal.MaxValue : GetMass(blocks[ind]);
                // Length counts bytes already pushed to the underlying stream; text still held in
                // the writer's buffer is not included.
                if (writer.BaseStream.Length > GetMaxSize(d.maxSize, lastMass))
                {
                    writer.Close();
                    i++;
                    writer = GetWriter(d.outPath + i + Suffix.apl, allAplFiles, d.aparFile);
                }
            }
            foreach (AplReader reader in readers)
            {
                reader.Dispose();
            }
            writer.Close();
        }

        /// <summary>
        /// Size limit shrinks linearly with the last written mass: factor 1 - 0.00022*mass,
        /// reaching 0.01 at 4500 and clamped there above. With 50 MiB and mass 2000 the factor is
        /// 0.56, giving 29,360,128 bytes.
        /// </summary>
        private static long GetMaxSize(long maxSize, decimal mass)
        {
            if (mass >= 4500)
            {
                return (long)(0.01 * maxSize);
            }
            return (long)((1.0m - 0.00022m * mass) * maxSize);
        }

        /// <summary>
        /// Missing and zero-length inputs are skipped, which removes the empty per-slot files every
        /// run creates.
        /// </summary>
        private static IList<string> FilterInFiles(IEnumerable<string> inFiles)
        {
            var result = new List<string>();
            foreach (string input in inFiles)
            {
                if (!File.Exists(input))
                {
                    continue;
                }
                var info = new FileInfo(input);
                if (info.Length == 0)
                {
                    continue;
                }
                result.Add(input);
            }
            return result;
        }

        private static void WriteBlock(IEnumerable<string> s, TextWriter writer)
        {
            foreach (string m in s)
            {
                writer.WriteLine(m);
            }
        }

        /// <summary>
        /// Neutral mass of a block: remembers the value of the last line starting "mz" and, at the
        /// first "charge" line, returns (mz - Molecule.massProtonM) * charge; mz=500.5 with charge
        /// "2+" gives 2*(500.5 - massProtonM). The mz line must come before the charge line, and a
        /// block without a charge line throws.
        /// </summary>
        private static decimal GetMass(IEnumerable<string> s)
        {
            decimal mass = decimal.MaxValue;
            foreach (string m in s)
            {
                if (m.StartsWith("mz"))
                {
                    var mzs = m.Substring(m.IndexOf('=') + 1).Trim();
                    mass = Parser.Decimal(mzs);
                }
                if (m.StartsWith("charge"))
                {
                    var zs = m.Substring(m.IndexOf('=') + 1).Trim();
                    var charge = ParseCharge(zs);
                    return (mass - Molecule.massProtonM) * charge;
                }
            }
            throw new Exception("Never get here");
        }

        /// <summary>
        /// Strips a trailing "+", then a trailing "-" which flips the sign: "2+" gives 2, "3-"
        /// gives -3, "4" gives 4. Anything unparsable, including an empty string, gives 2.
        /// </summary>
        private static int ParseCharge(string s)
        {
            int sign = 1;
            if (s.EndsWith("+"))
            {
                s = s.Substring(0, s.Length-1);
            }
            if (s.EndsWith("-"))
            {
                s = s.Substring(0, s.Length - 1);
                sign = -1;
            }
            int charge;
            bool success = int.TryParse(s, out charge);
            if (!success)
            {
                return 2;
            }
            return sign * charge;
        }

        /// <summary>
        /// Registers the chunk with its parameter file before opening it; Add throws if the same
        /// path is registered twice.
        /// </summary>
        private static StreamWriter GetWriter(string aplFile, IDictionary<string, string> allAplFiles, string aparFile)
        {
            allAplFiles.Add(aplFile, aparFile);
            return new StreamWriter(aplFile);
        }

        /// <summary>
        /// Labeled group: one task merges every run's iso and peak lists against the iso .apar, and
        /// one task per label state i merges every run's sil i lists against the sil i .apar.
        /// Multiplicity 2 gives three tasks: iso, sil0, sil1.
        /// </summary>
        private static IEnumerable<CombinedAplWriteData> GetCombinedFilesLabel(IEnumerable<string> rawFileList,
            string andromedaAllSpectraBase, int multiplicity, long maxSize, string fragName, string maName)
        {
            string tot = Suffix.dot + fragName + Suffix.dot + maName;
            string andromedaInIsoParam = andromedaAllSpectraBase + tot + Suffix.isoApar;
            string[] andromedaInSilParam = new string[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                string sp = tot + Suffix.sil + i + Suffix.apar;
                andromedaInSilParam[i] = andromedaAllSpectraBase + sp;
            }
            var inIso = new List<string>();
            var inSil = new List<string>[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                inSil[i] = new List<string>();
            }
            foreach (string rawFile in rawFileList)
            {
                string layerBase = LayerBase(rawFile) + tot;
                inIso.Add(layerBase + Suffix.isoApl);
                inIso.Add(layerBase + Suffix.peakApl);
                string[] layerFiles = new string[multiplicity];
                for (int i = 0; i < multiplicity; i++)
                {
                    layerFiles[i] = layerBase + Suffix.sil + i + Suffix.apl;
                    inSil[i].Add(layerFiles[i]);
                }
            }
            string name = andromedaAllSpectraBase + tot + Suffix.isoUnderscore;
            var result = new List<CombinedAplWriteData> { new CombinedAplWriteData(name, andromedaInIsoParam, inIso, maxSize) };
            for (int i = 0; i < multiplicity; i++)
            {
                name = andromedaAllSpectraBase + tot + Suffix.sil + i + Suffix.underscore;
                result.Add(new CombinedAplWriteData(name, andromedaInSilParam[i], inSil[i], maxSize));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Takes the first run that has an iso .apar, copies it and each label state's .apar to the
        /// combined base, then stops. That run's sil .apar files must exist too, since File.Copy
        /// throws on a missing source. If no run qualifies, nothing is copied or deleted.
        /// </summary>
        private static void CopyCombinedParamsLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, int multiplicity,
            string fragName, string maName)
        {
            string tot = Suffix.dot + fragName + Suffix.dot + maName;
            string target = andromedaAllSpectraBase + tot;
            string targetIsoApar = target + Suffix.isoApar;
            foreach (string rawFile in rawFileList)
            {
                string paramBase = LayerBase(rawFile) + tot;
                string paramIso = paramBase + Suffix.isoApar;
                if (!File.Exists(paramIso))
                {
                    continue;
                }
                if (File.Exists(targetIsoApar))
                {
                    File.Delete(targetIsoApar);
                }
                File.Copy(paramIso, targetIsoApar);
                for (int i = 0; i < multiplicity; i++)
                {
                    string ns = Suffix.sil + i + Suffix.apar;
                    string source = paramBase + ns;
                    string targetSp = target + ns;
                    if (File.Exists(targetSp))
                    {
                        File.Delete(targetSp);
                    }
                    File.Copy(source, targetSp);
                }
                break;
            }
        }

        /// <summary>
        /// Returns mapping from parameter group names to raw files (= indices into file list / experiment list)
        /// </summary>
        public static Dictionary<string, int[]> GetNameMapping(MaxQuantParams mqpar)
        {
            // Files go into the same group only when every settings string below matches,
            // including the parameter group index, so files from different parameter groups are
            // never merged even if their settings match.
            var map = new Dictionary<string, List<int>>();
            int n = mqpar.FilePaths.Length;
            for (int i = 0; i < n; i++)
            {
                int parInd = mqpar.ParamGroupIndices[i];
                GroupParams param = mqpar.GetGroupParamsForFile(i);
                var enzymes = param.enzymes;
                var enzymeMode = param.enzymeMode;
                int maxMissedCleavages = param.maxMissedCleavages;
                byte multiplexNumber = param.Multiplicity;
                var fixedModifications = param.variableModifications;
                var variableModifications = param.variableModifications;
                bool hasAnyTimeDependentModification = param.hasAdditionalVariableModifications;
                var additionalModificationsPerTimePoint = param.additionalVariableModifications;
                var proteinsPerTimePoint = param.additionalVariableModificationProteins;
                var labels = param.GetLabels();
                string instrumentName = param.msInstrument.Name;

                string[] labelStrings = new string[labels.Length];
                for (int j = 0; j < labelStrings.Length; j++)
                {
                    labelStrings[j] = StringUtils.Concat<string>(",", labels[j]);
                }
                string[] parts = { StringUtils.Concat(",", enzymes), enzymeMode + "", maxMissedCleavages + "", multiplexNumber + "", StringUtils.Concat(",", fixedModifications) + "", StringUtils.Concat(",", variableModifications) + "", hasAnyTimeDependentModification + "", StringUtils.Concat("\t", ",", additionalModificationsPerTimePoint) + "", StringUtils.Concat("\t", ",", proteinsPerTimePoint) + "", StringUtils.Concat(",", labelStrings) + "", instrumentName, parInd + "" };

                // Fields are joined with a separator that ReduceKeys splits on again.
                string key = StringUtils.Concat("§$%", parts);
                if (!map.ContainsKey(key))
                {
                    map.Add(key, new List<int>());
                }
                map[key].Add(i);
            }
            // With a single group the name is "" and it holds all indices 0..n-1.
            if (map.Count == 1)
            {
                return new Dictionary<string, int[]> {{"", ArrayUtils.ConsecutiveInts(0, n)}};
            }
            // Shortens names to the fields that differ between groups.
            map = ReduceKeys(map, "§$%");
            var result = new Dictionary<string, int[]>();
            foreach (var pair in map)
            {
                result.Add(pair.Key, pair.Value.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Keeps only the key segments that differ among keys, joined with "_". Keys "a§$%x§$%1"
        /// and "a§$%y§$%2" differ at positions 1 and 2 and become "x_1" and "y_2". The segment
        /// count is taken from the first key, so every key must split into at least as many parts.
        /// </summary>
        internal static Dictionary<string, List<int>> ReduceKeys(IDictionary<string, List<int>> map, string sep)
        {
            var keys = map.Keys.ToArray();
            int n = keys.Length;
            var unequalPositions = new string[n][];
            for (int i = 0; i < n; i++)
            {
                unequalPositions[i] = keys[i].Split(new[] { sep }, StringSplitOptions.None);
            }
            int numberOfPositions = unequalPositions[0].Length;
            var unequalPositionsList = new List<int>();
            for (int pos = 0; pos < numberOfPositions; pos++)
            {
                var uniqueValues = new HashSet<string>();
                for (int k = 0; k < n; k++)
                {
                    uniqueValues.Add(unequalPositions[k][pos]);
                }
                if (uniqueValues.Count > 1)
                {
                    unequalPositionsList.Add(pos);
                }
            }
            int[] inds = unequalPositionsList.ToArray();
            var result = new Dictionary<string, List<int>>();
            foreach (var pair in map)
            {
                var keySegments = pair.Key.Split(new[] { sep }, StringSplitOptions.None);
                string joinedUnequalSegments = StringUtils.Concat("_", keySegments.SubArray(inds));
                result.Add(joinedUnequalSegments, pair.Value);
            }
            return result;
        }

        /// <summary>
        /// Writes each buffer to the writer with the same slot and label indices; the two arrays
        /// must have matching shapes.
        /// </summary>
        private static void FlushAplBuffers(StreamWriter[,] silacWriters, IList<StreamWriter> isoWriter,
            IList<StreamWriter> peakWriter, AplBuffer[,] silacBuffers,
            IList<AplBuffer> isoBuffer, IList<AplBuffer> peakBuffer)
        {
            for (int a = silacWriters.GetLength(0), i = 0; i < a; i++)
            {
                for (int j = 0; j < silacWriters.GetLength(1); j++)
                {
                    silacBuffers[i, j].Flush(silacWriters[i, j]);
                }
                isoBuffer[i].Flush(isoWriter[i]);
                peakBuffer[i].Flush(peakWriter[i]);
            }
        }

        /// <summary>
        /// Fill the cache with MS2 spectra, for example after a garbage collection.
        /// </summary>
        private static void FillCache(int i, IList<SortKeyMass> o, bool readCentroids,
            IDictionary<int, MsmsSpectrum> specCache, MsmsData msmsData, RawFileLayer rawFile)
        {
            // The window runs from the current position over the next 100 (first search) or 2000
            // (main search) keys and is sorted before loading. Scans listed twice in the window
            // are loaded once, because the fill methods skip indices already cached.
            if (msmsData == null) // first search
            {
                var subset = o.SubArray(i, Math.Min(i + 100, o.Count));
                Array.Sort(subset);
                Fill(subset, specCache, readCentroids, rawFile);
            }
            else // main search
            {
                var subset = o.SubArray(i, Math.Min(i + 2000, o.Count));
                Array.Sort(subset);
                FillMsmsData(subset, specCache, msmsData, rawFile);
            }
        }

        /// <summary>
        /// Fill the cache with MS3 spectra, for example after a garbage collection.
        /// </summary>
        private static void FillCache3(int i, IList<SortKeyMass3> o, bool readCentroids,
            IDictionary<int, MsmsSpectrum> specCache, RawFileLayer rawFile)
        {
            var subset = o.SubArray(i, Math.Min(i + 100, o.Count));
            Array.Sort(subset);
            Fill3(subset, specCache, readCentroids, rawFile);
        }

        /// <summary>
        /// Fills spectra in specCache for main search from the stored spectrum data.
        /// </summary>
        private static void FillMsmsData(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, 
            MsmsData msmsData, RawFileLayer rawFile)
        {
            foreach (SortKeyMass k in subset)
            {
                if (specCache.ContainsKey(k.Ind))
                {
                    continue;
                }
                int scanNumber = rawFile.Ms2ScanNumbers[k.Ind];
                MsmsSpectrum spectrum0 = msmsData.GetSpectrumFromScanNumber(scanNumber);
                if (spectrum0 == null)
                {
                    specCache.Add(k.Ind, null);
                    continue;
                }
                spectrum0.SortMasses();
                specCache.Add(k.Ind, spectrum0);
            }
        }

        /// <summary>
        /// Fills spectra in specCache for first search, reading them from the raw file
        /// </summary>
        private static void Fill(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, bool readCentroids, RawFileLayer rawFile)
        {
            double[] masses = null, intens = null;
            foreach (SortKeyMass k in subset)
            {
                if (specCache.ContainsKey(k.Ind))
                {
                    continue;
                }
                rawFile.GetMs2SpectrumArray(k.Ind, readCentroids, ref masses, ref intens);
                if (masses == null || intens == null)
                {
                    // no peaks read, mark as empty spectrum to indicate no need to try again
                    MsmsSpectrum emptySpec = new MsmsSpectrum(new double[0], new double[0], new int[0], "", "");
                    specCache.Add(k.Ind, emptySpec);
                    continue;
                }
                var ma = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(k.Ind));
                var ft = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(k.Ind));
                MsmsSpectrum spectrum = new MsmsSpectrum(masses, intens, ArrayUtils.FillArray(-1, masses.Length), ma.Name, ft.Name);
                spectrum.SortMasses();
                specCache.Add(k.Ind, spectrum);
            }
        }

        /// <summary>
        /// Fills MS3 spectra in specCache, reading them from the raw file
        /// </summary>
        private static void Fill3(IEnumerable<SortKeyMass3> subset, IDictionary<int, MsmsSpectrum> specCache, 
            bool readCentroids, RawFileLayer rawFile)
        {
            double[] masses = null, intens = null;
            foreach (SortKeyMass3 k in subset)
            {
                if (specCache.ContainsKey(k.Ind))
                {
                    continue;
                }
                rawFile.GetMs3SpectrumArray(k.Ind, readCentroids, ref masses, ref intens);
                if (masses == null || intens == null)
                {
                    // no peaks read, mark as empty spectrum to indicate no need to try again
                    specCache.Add(k.Ind, new MsmsSpectrum(new double[0], new double[0], new int[0], "", ""));
                    continue;
                }
                var ma = MsmsMassAnalyzer.FromEnum(rawFile.GetMs3MassAnalyzer(k.Ind));
                var ft = FragmentationType.FromEnum(rawFile.GetMs3FragmentationType(k.Ind));
                MsmsSpectrum spectrum = new MsmsSpectrum(masses, intens, ArrayUtils.FillArray(-1, masses.Length), ma.Name, ft.Name);
                spectrum.SortMasses();
                specCache.Add(k.Ind, spectrum);
            }
        }

        /// <summary>
        /// Per peak: a charged entry stores the singly protonated mass, so it is converted back to
        /// observed m/z, (M - p)/c + p. The scan shift is removed (ppm or absolute), then the
        /// m/z-dependent spline correction and the intensity-dependent correction are applied, and
        /// the result is converted back to charge c. Entries with charge -1 or 1 use c = 1 and skip
        /// conversion.
        /// </summary>
        internal static MsmsSpectrum Recalibrate(MsmsSpectrum s, RawFileLayer rawFile,
            PeakListLayer peakList, int ms1Ind, double timeDependentCal, bool isPpm)
        {
            double[] masses = (double[])s.masses.Clone();
            double[] intensities = (double[])s.intensities.Clone();
            int[] charges = (int[])s.charges.Clone();
            for (int i = 0; i < masses.Length; i++)
            {
                int c = Math.Max(1, charges[i]);
                double mz = c > 1 ? (masses[i] - Molecule.massProton) / c + Molecule.massProton : masses[i];
                if (isPpm)
                {
                    // A 2 ppm shift at m/z 500 subtracts 0.001, giving 499.999; in absolute mode a
                    // shift of 0.002 gives 499.998.
                    mz -= mz*timeDependentCal*1e-6;
                }
                else
                {
                    mz -= timeDependentCal;
                }
                double m = mz*(1 + MolUtil.RelativeCorrectionSpline(mz, peakList.MzDependentCalibration,
                    (int) rawFile.GetMs1MassRangeIndex(ms1Ind), isPpm));
                // The curve is evaluated at the reciprocal of the natural log of intensity;
                // intensity 1000 gives 1/6.908 ≈ 0.1448.
                double logIntens = 1/Math.Log(intensities[i]);
                // In ppm mode the curve value scales m by 1 - 1e-6*g; otherwise g/m is used, which
                // subtracts g in absolute units.
                m *= 1 - (isPpm ? 1e-6*peakList.intensDependentCalibration.Get(logIntens) : peakList.intensDependentCalibration.Get(logIntens)/m);
                masses[i] = (m - Molecule.massProton)*c + Molecule.massProton;
            }
            // order again, as calibration may have altered the sort order, at least very slightly
            int[] order = ArrayUtils.Order(masses);
            masses = masses.SubArray(order);
            intensities = intensities.SubArray(order);
            charges = charges.SubArray(order);
            return new MsmsSpectrum(masses, intensities, charges, s.massAnalyzer, s.fragType);
        }

        /// <summary>
        /// Routes one block by precedence: multiplet membership first (column chosen by the label
        /// layer b[1]), then isotope cluster, otherwise the single-peak file. The fileIndex
        /// parameter is the slot index, not a raw file index. The header suffix (_multi_, _iso_,
        /// _peak_) records the category.
        /// </summary>
        internal static void ProcessApl(MsmsSpectrum spectrum, string rawFileName, int scanNumber,
            AplBuffer[,] silacWriters, IList<AplBuffer> isoWriter, IList<AplBuffer> peakWriter, GenericPeakListLayer peakList,
            ref int silacCount, ref int isoCount, ref int peakCount, int fileIndex, double mz, int charge, FragmentationTypeEnum fragmentation)
        {
            string aplHeader = "RawFile: " + rawFileName + " Index: " + scanNumber + " Precursor: " + 0;
            int[] b = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (b != null)
            {
                int layer = b[1];
                AplParser.WriteBlock(silacWriters[fileIndex, layer], mz, fragmentation, charge,
                    aplHeader + " _multi_", spectrum.masses, spectrum.intensities);
                silacCount++;
                return;
            }
            int i = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (i != -1)
            {
                AplParser.WriteBlock(isoWriter[fileIndex], mz, fragmentation, charge,
                    aplHeader + " _iso_", spectrum.masses, spectrum.intensities);
                isoCount++;
                return;
            }
            AplParser.WriteBlock(peakWriter[fileIndex], mz,  fragmentation, charge,
                aplHeader + " _peak_", spectrum.masses, spectrum.intensities);
            peakCount++;
        }

        /// <summary>
        /// Builds the processing order: one key per MS2 scan whose charge is known from the peak
        /// list, else two keys assuming charges 2 and 3. Mass is z*(mz - proton); m/z 500.5 of
        /// unknown charge yields about 998.985 and 1498.478. Keys are sorted with SortKeyMass's own
        /// comparison.
        /// </summary>
        internal static SortKeyMass[] GetOrder(RawFileLayer rawFile, PeakListLayer peakList, double ms2PrecShift) 
        {
            var list = new List<SortKeyMass>();
            for (int i = 0; i < rawFile.Ms2Count; i++)
            {
                int scanNumber = rawFile.Ms2ScanNumbers[i];
                double mz = rawFile.GetMs2ParentMz(i, ms2PrecShift);
                FragmentationTypeEnum fragmentation = rawFile.GetMs2FragmentationType(i);
                if (double.IsNaN(mz) || mz < 1)
                {
                    // NaN or sub-1 precursors get m/z 1 so they still have a key.
                    mz = 1; // will find nothing in the search, but it won't crash
                }
                int alternativeCharge;
                double mzToUse = GetMz(scanNumber, mz, peakList, out alternativeCharge);
                if (alternativeCharge <= 0)
                {
                    list.Add(new SortKeyMass { Mz = mzToUse, Mass = 2 * (mzToUse - Molecule.massProton), Charge = 2, FragType = fragmentation, Ind = i });
                    list.Add(new SortKeyMass { Mz = mzToUse, Mass = 3 * (mzToUse - Molecule.massProton), Charge = 3, FragType = fragmentation, Ind = i });
                    continue;
                }
                list.Add(new SortKeyMass { Mz = mzToUse, Mass = alternativeCharge * (mzToUse - Molecule.massProton), Charge = alternativeCharge, FragType = fragmentation, Ind = i });
            }
            var order = list.ToArray();
            Array.Sort(order);
            return order;
        }

        /// <summary>
        /// One key per MS3 scan, built from GetMs3ParentMz1 with the same NaN/sub-1 guard; no
        /// charge is assigned.
        /// </summary>
        private static SortKeyMass3[] GetOrder3(RawFileLayer rawFile) 
        {
            var list = new List<SortKeyMass3>();
            for (int i = 0; i < rawFile.Ms3Count; i++)
            {
                double mz = rawFile.GetMs3ParentMz1(i);
                FragmentationTypeEnum fragmentation = rawFile.GetMs3FragmentationType(i);
                if (double.IsNaN(mz) || mz < 1)
                {
                    mz = 1; // will find nothing in the search, but it won't crash
                }
                list.Add(new SortKeyMass3 { Mz = mz, FragType = fragmentation, Ind = i });
            }
            var order = list.ToArray();
            Array.Sort(order);
            return order;
        }

        /// <summary>
        /// Precursor m/z by precedence: a multiplet's mass for its label layer, then an isotope
        /// cluster's mass estimate, then the assigned single peak's m/z, then the scan's own
        /// precursor value. The first two set the charge; the last two set -1, which makes GetOrder
        /// try charges 2 and 3. A multiplet of mass 1998 at charge 2 gives 999 + proton ≈ 1000.007.
        /// </summary>
        private static double GetMz(int scanNumber, double simpleMz, PeakListLayer peakList, out int charge)
        {
            // first check for multiplets
            int[] n = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (n != null)
            {
                int theoSilFeatInd = n[0];
                int layer = n[1];
                charge = peakList.GetMultipletCharge(theoSilFeatInd);
                return peakList.GetMultipletMass(theoSilFeatInd, layer) / charge + Molecule.massProton;
            }
            // otherwise check for isotopes
            int m = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (m != -1)
            {
                IsotopeCluster isoClus = peakList.GetIsotopeCluster(m);
                charge = isoClus.Charge;
                // no need for intensity, simply to avoid array allocation
                double[] intens = new double[1];
                return peakList.GetMassEstimate(new[] { m }, new[] { isoClus.IsotopePatternStart }, intens) / charge + Molecule.massProton;
            }
            // otherwise return simpleMz
            int peakId = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            charge = -1;
            return peakId != -1 ? peakList.GetMz(peakId) : simpleMz;
        }

        /// <summary>
        /// Turns raw peaks into a searchable spectrum: strictly increasing masses, centroiding of
        /// profile data unless centroids were read, optional deisotoping, precursor removal, and
        /// top-X filtering per interval. The deisotoping and top-X steps run only when no
        /// complementary-reporter type is set; otherwise peaks keep charge -1 with an identity back
        /// map.
        /// </summary>
        public static MsmsSpectrum ProcessMsmsSpectrum(int precursorCharge, double mz, bool removePrecursor,
            FragmentSpectrumSettings ftd, double[] masses, double[] intensities, CentroidApproach centroidApproach, SignalType signalType, 
            int pointsForCentroid, bool useCentroidsMsms, string massAnalyzer, string fragType, bool isEtd, double[] allMasses, 
            ComplementaryReporterType reporterType, double complementaryIonPpm)
        {
            EnsureMonotony(ref masses, ref intensities);
            double[] detectedMasses = masses;
            double[] detectedIntensities = intensities;
            if (signalType == SignalType.Profile && !useCentroidsMsms)
            {
                var centroids = FeatureDetectionUtil.DetectPeaks(centroidApproach, masses, intensities);
                detectedMasses = centroids.mzCentroid;
                detectedIntensities = centroids.PeakIntensity;
            }
            MsmsSpectrum specDeIsotoped;
            if (ftd.Deisotope && reporterType == ComplementaryReporterType.None)
            {
                // Precursor neutral mass is (mz - proton) * charge; for m/z 500.5 at charge 2 that
                // is about 998.985.
                bool[] flags = CalcFlags(detectedMasses, allMasses, reporterType, (mz - Molecule.massProton) * precursorCharge, precursorCharge, isEtd, complementaryIonPpm);
                specDeIsotoped = Deisotope(detectedMasses, detectedIntensities, flags, ftd.DeisotopeTolerance,
                    ftd.DeisotopeToleranceInPpm, precursorCharge, massAnalyzer, fragType);
            }
            else
            {
                int[] charges = ArrayUtils.FillArray(-1, detectedMasses.Length);
                specDeIsotoped = new MsmsSpectrum(detectedMasses, detectedIntensities, charges, detectedMasses, detectedIntensities,
                    charges, ArrayUtils.ConsecutiveInts(detectedMasses.Length), massAnalyzer, fragType);
            }
            if (removePrecursor)
            {
                specDeIsotoped = RemovePrecursor(specDeIsotoped, ftd.MatchTolerance, ftd.MatchToleranceInPpm,
                    precursorCharge, mz);
            }
            if (ftd.Topx > 0 && reporterType == ComplementaryReporterType.None)
            {
                specDeIsotoped = specDeIsotoped.TopX(ftd.Topx, ftd.TopxInterval);
            }
            return specDeIsotoped;
        }

        /// <summary>
        /// Marks peaks near the complementary ion of each label mass: center (mass - labelMass +
        /// p)/charge + p with a tolerance of ppm * mass/charge * 1e-6 (10 ppm, mass 2000, charge 2
        /// gives 0.01). NeutralLoss lowers the charge by one first, NeutralLoss2 doubles the label
        /// mass, and ETD subtracts 12. Returns null for type None; mz must be sorted for the index
        /// lookups.
        /// </summary>
        private static bool[] CalcFlags(double[] mz, double[] allMasses, 
            ComplementaryReporterType reporterType, double mass, int charge, bool isEtd, double complementaryIonPpm)
        {
            if (reporterType == ComplementaryReporterType.None)
            {
                return null;
            }
            if (reporterType == ComplementaryReporterType.NeutralLoss)
            {
                charge--;
            }
            var flag = new bool[mz.Length];
            foreach (double allMass1 in allMasses)
            {
                double tol = complementaryIonPpm * mass / charge * 1e-6;
                double allMass = allMass1 - (isEtd ? 12 : 0);
                if (reporterType == ComplementaryReporterType.NeutralLoss2)
                {
                    allMass += allMass1;
                }
                double minMass = (mass - allMass + Molecule.massProton)/charge + Molecule.massProton - tol;
                double maxMass = (mass - allMass + Molecule.massProton) / charge + Molecule.massProton + tol;
                int from = ArrayUtils.CeilIndex(mz, minMass);
                int to = ArrayUtils.FloorIndex(mz, maxMass);
                // A negative index means the window lies outside the peak range; from > to means
                // no peak falls inside it.
                if (from < 0 || to < 0 || from > to)
                {
                    continue;
                }
                for (int i = from; i <= to; i++)
                {
                    flag[i] = true;
                }
            }
            return flag;
        }

        /// <summary>
        /// Drops consecutive exact duplicates, then truncates at the first non-increasing mass:
        /// [100,100,101,99,102] becomes [100,101,99,102] and then [100,101]. Intensities follow the
        /// same cuts.
        /// </summary>
        private static void EnsureMonotony(ref double[] masses, ref double[] intensities)
        {
            FilterEqualMasses(ref masses, ref intensities);
            int problem = GetProblematicIndex(masses);
            if (problem == -1)
            {
                return;
            }
            Array.Resize(ref masses, problem);
            Array.Resize(ref intensities, problem);
        }

        private static void FilterEqualMasses(ref double[] masses, ref double[] intensities)
        {
            var duplicates = new List<int>();
            for (int i = 1; i < masses.Length; i++)
            {
                // Only equal neighbours are caught; the first of each run is kept.
                if (masses[i] == masses[i - 1])
                {
                    duplicates.Add(i);
                }
            }
            if (duplicates.Count > 0)
            {
                int[] validIndices = ArrayUtils.Complement(duplicates, masses.Length);
                masses = masses.SubArray(validIndices);
                intensities = intensities.SubArray(validIndices);
            }
        }

        /// <summary>
        /// Returns the first index that is not strictly greater than its predecessor, or -1 when
        /// all increase.
        /// </summary>
        private static int GetProblematicIndex(IList<double> masses)
        {
            for (int i = 1; i < masses.Count; i++)
            {
                if (masses[i] <= masses[i - 1])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Groups peaks into isotope clusters and collapses each to a single peak at the singly
        /// protonated mass with summed intensity. It returns a main list plus an "added" list of
        /// every original peak whose back map points to its main-list entry, or -1 when that entry
        /// was dropped. Clusters with a charge above a known parent charge are left out of the main
        /// list but stay in the added list. The back map is remapped after sorting and again after
        /// merging.
        /// </summary>
        private static MsmsSpectrum Deisotope(double[] masses, double[] intensities, bool[] flagged,
            double tolerance, bool inPpm, int parentCharge, string massAnalyzer, string fragType)
        {
            SpectrumDeIsotoping sdi = new SpectrumDeIsotoping();
            var thresholds = new double[masses.Length];
            for (int i = 0; i < thresholds.Length; i++)
            {
                // Per-peak tolerance: 10 ppm at m/z 800 gives 0.008; in absolute mode every peak
                // uses the value as given.
                thresholds[i] = inPpm ? tolerance * masses[i] * 1e-6 : tolerance;
            }
            List<int[]> clusters = sdi.FindIsotopeClusters(1, 4, 0.6, 1.2, out byte[] clusterCh, masses, flagged, thresholds, intensities);
            IEnumerable<int> singletons = GetSingletons(clusters, masses.Length);
            int[] startInds = CalcStartInds(masses, intensities, clusters, clusterCh);
            double[] isoMasses = GetClusterMassesAndIntensities(masses, intensities, out double[] isoIntensities, clusters, startInds, clusterCh);
            // write data to output variables
            var newM = new List<double>();
            var newI = new List<double>();
            var newC = new List<int>();
            var addedM = new List<double>();
            var addedI = new List<double>();
            var addedC = new List<int>();
            var backMap = new List<int>();
            foreach (int single in singletons)
            {
                newM.Add(masses[single]);
                newI.Add(intensities[single]);
                newC.Add(-1);
                addedM.Add(masses[single]);
                addedI.Add(intensities[single]);
                addedC.Add(-1);
                // Singletons get a main-list entry of their own at charge -1.
                backMap.Add(newM.Count - 1);
            }
            for (int i = 0; i < clusters.Count; i++)
            {
                bool hasCharge = false;
                if (parentCharge <= 0 || !(clusterCh[i] > parentCharge))
                {
                    // Converts the cluster's m/z to the singly protonated mass: m/z 500.5 at
                    // charge 2 gives about 1000.0.
                    double isoMass = (isoMasses[i] - Molecule.massProton) * clusterCh[i] + Molecule.massProton;
                    newM.Add(isoMass);
                    newI.Add(isoIntensities[i]);
                    newC.Add(clusterCh[i]);
                    hasCharge = true;
                }
                foreach (int singleCluster in clusters[i])
                {
                    addedM.Add(masses[singleCluster]);
                    addedI.Add(intensities[singleCluster]);
                    addedC.Add(clusterCh[i]);
                    backMap.Add(hasCharge ? newM.Count - 1 : -1);
                }
            }
            int[] order = ArrayUtils.Order(newM);
            double[] sortedM = newM.SubArray(order);
            double[] sortedI = newI.SubArray(order);
            int[] sortedC = newC.SubArray(order);
            // The inverse of the sort order maps pre-sort positions to sorted ones; if a cluster
            // entry at position 2 sorts first, its back-map targets become 0.
            var remap = ArrayUtils.InverseMap(order);
            for (int i = 0; i < backMap.Count; i++)
            {
                if (backMap[i] >= 0)
                {
                    backMap[i] = remap[backMap[i]];
                }
            }
            RemoveRedundancies(ref sortedM, ref sortedI, ref sortedC, tolerance, inPpm, out List<int> map);
            for (int i = 0; i < backMap.Count; i++)
            {
                if (backMap[i] >= 0)
                {
                    backMap[i] = map[backMap[i]];
                }
            }
            return new MsmsSpectrum(sortedM, sortedI, sortedC, addedM.ToArray(), addedI.ToArray(), addedC.ToArray(), backMap.ToArray(),
                massAnalyzer, fragType);
        }

        /// <summary>
        /// For each cluster, fits the observed intensities against the average isotope pattern for
        /// mass charge*(first m/z - proton); the start index returned by the fit is used for the
        /// m/z estimate.
        /// </summary>
        private static int[] CalcStartInds(IList<double> masses, IList<double> intensities, IList<int[]> clusters, IList<byte> clusterCh)
        {
            int[] result = new int[clusterCh.Count];
            for (int i = 0; i < clusters.Count; i++)
            {
                int[] inds = clusters[i];
                var vals = new double[inds.Length];
                for (int j = 0; j < vals.Length; j++)
                {
                    vals[j] = intensities[inds[j]];
                }
                double mass = clusterCh[i] * (masses[inds[0]] - Molecule.massProton);
                var averageIsopattern = MolUtil.GetAverageIsotopePattern(mass, true);
                double ratio;
                int startInd = NumUtils.Fit(averageIsopattern[1], vals, out ratio);
                result[i] = startInd;
            }
            return result;
        }

        /// <summary>
        /// Indices of peaks in no cluster, in ascending order.
        /// </summary>
        private static IEnumerable<int> GetSingletons(IEnumerable<int[]> clusters, int length)
        {
            var used = new HashSet<int>();
            foreach (int c in clusters.SelectMany(cluster => cluster))
            {
                used.Add(c);
            }
            var singletons = new List<int>();
            for (int i = 0; i < length; i++)
            {
                if (used.Contains(i))
                {
                    continue;
                }
                singletons.Add(i);
            }
            return singletons.ToArray();
        }

        /// <summary>
        /// Per cluster: m/z estimate from the fitted pattern start and charge, plus the sum of
        /// member intensities.
        /// </summary>
        private static double[] GetClusterMassesAndIntensities(double[] masses, double[] intensities, out double[] intens,
            IList<int[]> clusters, IList<int> startInds, IList<byte> clusterCh)
        {
            double[] newMasses = new double[clusters.Count];
            intens = new double[newMasses.Length];
            for (int i = 0; i < newMasses.Length; i++)
            {
                newMasses[i] = MolUtil.GetFullIsotopePatternMzEstimate(masses, intensities, clusters[i], startInds[i], clusterCh[i]);
                intens[i] = ArrayUtils.Sum(intensities.SubArray(clusters[i]));
            }
            return newMasses;
        }

        /// <summary>
        /// Walks the sorted list and merges each entry into the last kept one when their masses
        /// match within tolerance, giving an intensity-weighted mean mass and summed intensity.
        /// 500.000 (100) and 500.004 (300) merge at 10 ppm into 500.003 (400). map[k] gives the
        /// output index of input k; an empty input returns an empty map.
        /// </summary>
        private static void RemoveRedundancies(ref double[] newM, ref double[] newI, ref int[] newC,
                                               double tolerance, bool inPpm, out List<int> map)
        {
            map = new List<int>();
            if (newM.Length == 0)
            {
                return;
            }
            // merge masses that are close after deconvolution or simply exist twice
            var m = new List<double>();
            var i = new List<double>();
            var c = new List<int>();
            m.Add(newM[0]);
            i.Add(newI[0]);
            c.Add(newC[0]);
            map.Add(0);
            for (int k = 1; k < newM.Length; k++)
            {
                if (MolUtil.MassMatch(m[m.Count - 1], newM[k], tolerance, inPpm))
                {
                    m[m.Count - 1] = (m[m.Count - 1] * i[i.Count - 1] + newM[k] * newI[k]) / (i[i.Count - 1] + newI[k]);
                    i[i.Count - 1] = i[i.Count - 1] + newI[k];
                    // The charge is chosen from the running total intensity, already including
                    // newI[k], against the incoming intensity.
                    c[c.Count - 1] = JoinCharge(c[c.Count - 1], i[i.Count - 1], newC[k], newI[k]);
                    map.Add(m.Count - 1);
                    continue;
                }
                m.Add(newM[k]);
                i.Add(newI[k]);
                c.Add(newC[k]);
                map.Add(m.Count - 1);
            }
            newM = m.ToArray();
            newI = i.ToArray();
            newC = c.ToArray();
        }

        /// <summary>
        /// Both unknown gives -1. Exactly one known: the known charge if its side is the more
        /// intense, otherwise 1; for c1 = -1, i1 = 400, c2 = 2, i2 = 300 the result is 1. Both
        /// known: the more intense side's charge, with ties going to c2.
        /// </summary>
        private static int JoinCharge(int c1, double i1, int c2, double i2)
        {
            if (c1 < 0 && c2 < 0)
            {
                return -1;
            }
            if (c1 < 0)
            {
                return i1 > i2 ? 1 : c2;
            }
            if (c2 < 0)
            {
                return i1 > i2 ? c1 : 1;
            }
            return i1 > i2 ? c1 : c2;
        }

        /// <summary>
        /// Removes the closest peak at mz + c*massH/z for c from -z to z+1. For z = 2 that is six
        /// positions, offsets -1 to +1.5 times massH/… in half steps. The tolerance is computed
        /// once from the precursor m/z.
        /// </summary>
        private static MsmsSpectrum RemovePrecursor(MsmsSpectrum spectrum, double tolerance, bool inPpm,
            int parentCharge, double mz)
        {
            double threshold = inPpm ? tolerance * mz * 1e-6 : tolerance;
            var rem = new HashSet<int>();
            for (int c = -parentCharge; c <= parentCharge + 1; c++)
            {
                double massOffset = c * Molecule.massH / parentCharge;
                double precursorMass = mz + massOffset;
                int match = spectrum.GetMatchInd(precursorMass, threshold);
                if (match >= 0 && !rem.Contains(match))
                {
                    rem.Add(match);
                }
            }
            return spectrum.RemoveAt(rem);
        }

        /// <summary>
        /// Writes parameters for every slot: peak and iso files get the label modifications and no
        /// extra fixed ones, while multiplet column i gets labels[i] as extra fixed modifications.
        /// Each file receives its own clone, so modifications never pile up across files.
        /// </summary>
        private static void WriteAndromedaParams(AndromedaParams sp, string[,] multiAplNames, string[] isoAplName, string[] peakAplName,
            string[][] labels, Dictionary<String, FragmentSpectrumSettings> msmsParams, bool firstSearch,
            double firstSearchTol, int numberOfCandidates)
        {
            if (firstSearch)
            {
                msmsParams = AdjustForFirstSearch(msmsParams, firstSearchTol);
            }
            int nFragType = FragmentationType.AllTypes.Length;
            int nAnalyzer = MsmsMassAnalyzer.AllMassAnalyzers.Length;
            int cnt = 0;
            for (int fragTypeInd = 0; fragTypeInd < nFragType; fragTypeInd++)
            {
                FragmentationType fragmentation = FragmentationType.AllTypes[fragTypeInd];
                for (int analyzerInd = 0; analyzerInd < nAnalyzer; analyzerInd++)
                {
                    string massAnalyzerName = MsmsMassAnalyzer.AllMassAnalyzers[analyzerInd].Name;
                    FragmentSpectrumSettings msmsParam = msmsParams[massAnalyzerName];
                    WriteAndromedaParams(peakAplName[cnt], labels, new string[0], (AndromedaParams)sp.Clone(),
                        fragmentation, msmsParam, firstSearch, firstSearchTol, numberOfCandidates);
                    WriteAndromedaParams(isoAplName[cnt], labels, new string[0], (AndromedaParams)sp.Clone(),
                        fragmentation, msmsParam, firstSearch, firstSearchTol, numberOfCandidates);
                    for (int i = 0; i < multiAplNames.GetLength(1); i++)
                    {
                        WriteAndromedaParams(multiAplNames[cnt, i], null, labels[i], (AndromedaParams)sp.Clone(), 
                            fragmentation, msmsParam, firstSearch, firstSearchTol, numberOfCandidates);
                    }
                    cnt++;
                }
            }
        }

        /// <summary>
        /// Returns cloned settings in which only ppm-based match tolerances are raised to at least
        /// firstSearchTol (5 with 20 becomes 20, 30 stays 30). The caller's dictionary is left
        /// unchanged.
        /// </summary>
        private static Dictionary<String, FragmentSpectrumSettings> AdjustForFirstSearch(
            IDictionary<string, FragmentSpectrumSettings> msmsParams, double firstSearchTol)
        {
            var result = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (string key in msmsParams.Keys.ToArray())
            {
                var value = msmsParams[key];
                var v = value.Clone();
                if (v.MatchToleranceInPpm)
                {
                    v.MatchTolerance = Math.Max(v.MatchTolerance, firstSearchTol);
                }
                result.Add(key, v);
            }
            return result;
        }

        /// <summary>
        /// Applies extra fixed modifications, label modifications, candidate count and
        /// fragmentation settings, then overrides the peptide tolerance and MaxCombinations for the
        /// first search. The .apar path is the .apl path with its last four characters replaced, so
        /// aplName must end in a four-character extension such as ".apl".
        /// </summary>
        private static void WriteAndromedaParams(string aplName, string[][] labelModifications, 
            IEnumerable<string> addtlFixedMods, AndromedaParams sep, FragmentationType ftype, FragmentSpectrumSettings ftd,
            bool firstSearch, double firstSearchTol, int numberOfCandidates)
        {
            foreach (string a in addtlFixedMods)
            {
                sep.AddFixedModification(a);
            }
            if (labelModifications != null)
            {
                sep.LabelModifications = labelModifications;
            }
            sep.NumberOfCandidates = numberOfCandidates;
            sep.SetFromFragmentationType(ftd, ftype);
            if (firstSearch)
            {
                sep.PeptideMassTol = firstSearchTol;
                sep.MaxCombinations = 60;
            }
            sep.Write(aplName.Substring(0, aplName.Length - 4) + Suffix.apar);
        }

    }
}
