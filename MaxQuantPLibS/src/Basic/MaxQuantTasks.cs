/*
 * Static entry points for separate workflow steps, each reading the parameter file from disk again
 * instead of sharing in-memory state. Configure prepares the combined folder: it deletes earlier
 * per-raw-file outputs, merges settings from every file's group parameters into a combined-data
 * record, and writes the protein set index under "ps". The filter methods each take one raw file
 * by index, open its positive layer, decide whether mass filtering applies, and run the multi,
 * isotope and peak filters in that order before disposing the layer. TestFile checks that a raw
 * file can be opened, and the Check methods scan all files for a run type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Data;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantPLibS.Data.Files;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Matching;
using MsLib.Decoy;
using MaxQuantLibS.Data;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using Utils;
using MsLib.Data.Protein;
using MaxQuantPLibS.Data;
using AminoAcid = BaseLibS.Mol.AminoAcid;

namespace MaxQuantPLibS.Basic {
    public static class MaxQuantTasks {
        /// <summary>
        /// The search folder is checked before the combined folder is created. An existing combined
        /// folder is kept as it is, and the method then waits half a second before returning.
        /// </summary>
        public static void InitWorkflow(string combinedFolder, string mqparFile) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            AndromedaAnalysis.CheckSearchFolder(mqpar.GetSearchFolder());
            if (!Directory.Exists(combinedFolder)) Directory.CreateDirectory(combinedFolder);
            Thread.Sleep(500);
        }

        /// <summary>
        /// Old per-file outputs are removed first. The combined folder must exist before
        /// ConfigureCombinedData writes its file info there.
        /// </summary>
        public static void Configure(string mqparFile, string combinedFolder) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            if (!Directory.Exists(combinedFolder)) Directory.CreateDirectory(combinedFolder);
            RemoveOldFiles(mqpar.FilePaths);
            ConfigureCombinedData(combinedFolder, mqpar);
            WriteProteinSet(mqparFile, combinedFolder);
        }

        /// <summary>
        /// The parameter file is read again here rather than taken from Configure. The decoy
        /// strategy depends on both the decoy mode and the special amino acids.
        /// </summary>
        private static void WriteProteinSet(string mqparFile, string combinedFolder) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            // For a combined folder "out" on Unix, this gives "out/ps".
            string psFolder = combinedFolder + Path.DirectorySeparatorChar + "ps";
            if (!Directory.Exists(psFolder)) Directory.CreateDirectory(psFolder);
            var decoyStrategy = ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas);
            var proteinSet = new ProteinSet(psFolder, mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, decoyStrategy, mqpar.includeContamiants);
            proteinSet.WriteShortIndex();
            proteinSet.WriteStatistics();
            proteinSet.WriteDuplicates();
        }
        
        /// <summary>
        /// Returns at the first file whose run type equals quantificationOnly. With zero files the
        /// loop is skipped and the result is false.
        /// </summary>
        public static bool CheckHasQuantificationOnlyFiles(MaxQuantParams mqpar) {
            for (int seqIndex = 0; seqIndex < mqpar.FileCount; seqIndex++) {
                GroupParams groupPar = mqpar.GetGroupParamsForFile(seqIndex);
                if (groupPar.lcmsRunType.Equals(LcmsRunTypes.quantificationOnly)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as above, matching timsDda. GetAddtlInfo sets a matching hasTims flag in its
        /// own pass.
        /// </summary>
        public static bool CheckHasIonMobilityFiles(MaxQuantParams mqpar) {
            for (int seqIndex = 0; seqIndex < mqpar.FileCount; seqIndex++) {
                GroupParams groupPar = mqpar.GetGroupParamsForFile(seqIndex);
                if (groupPar.lcmsRunType.Equals(LcmsRunTypes.timsDda)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses a type test rather than equality, so any run type object that is a DiaRunType
        /// matches.
        /// </summary>
        public static bool CheckHasDiaMobilityFiles(MaxQuantParams mqpar) {
            for (int seqIndex = 0; seqIndex < mqpar.FileCount; seqIndex++) {
                GroupParams groupPar = mqpar.GetGroupParamsForFile(seqIndex);
                if (groupPar.lcmsRunType is DiaRunType) {
                    return true;
                }
            }
            return false;
        }

        private static void ConfigureCombinedData(string combinedFolder, MaxQuantParams mqpar) {
            // Member initializers run in written order, so GetAddtlInfo assigns its out variables
            // before TotalMaxCharge and the other members read them. Likewise, GetAllEnzymes sets
            // maxMissedCleavages before MaxMissedCleavages is assigned; the compiler's
            // definite-assignment check depends on this order.
            var combinedData = new CombinedData(combinedFolder, false) {
                AllAas =
                    GetAddtlInfo(out bool hasMsms, out bool hasTims, out int totalMaxCharge, out string[] allVarMods, out bool hasQuantificationOnly, out byte[] allMultiplicities, mqpar),
                TotalMaxCharge = totalMaxCharge,
                HasMsms = hasMsms,
                HasTims = hasTims,
                HasQuantificationOnly = hasQuantificationOnly,
                AllVarMods = allVarMods,
                AllMultiplicities = allMultiplicities,
                AllEnzymes = GetAllEnzymes(out int maxMissedCleavages, mqpar),
                MaxMissedCleavages = maxMissedCleavages,
            };
            // A set is used so the restricted modification indices contain no duplicates.
            var hashSet = new HashSet<ushort>();
            foreach (Modification mod in Tables.ToModifications(mqpar.restrictMods)) {
                hashSet.Add(mod.Index);
            }
            combinedData.RestrictQuantificationMods = hashSet;
            
            // Any leftover "labelFree" file in the combined folder is removed before the new file
            // info is written.
            if (File.Exists(combinedFolder + Path.DirectorySeparatorChar + "labelFree")) {
                File.Delete(combinedFolder + Path.DirectorySeparatorChar + "labelFree");
            }
            // If any file's base path is longer than 250 characters, the method throws before
            // WriteFileInfo runs, so no file info is written. The thrown message is the full
            // string form of the inner exception.
            foreach (string rawFile in mqpar.FilePaths) {
                if (MsUtil.CalcBasePathPos(rawFile).Length > 250) {
                    var exception = new Exception("Your fully qualified path is too long.");
                    throw new Exception(exception.ToString());
                }
            }
            
            combinedData.WriteFileInfo();
        }

        /// <summary>
        /// Makes a single pass over all files. It takes the maximum maxCharge, for example 4 and 7
        /// give 7, and starts from 0, so with no files the charge is 0 and all arrays are empty.
        /// Each run-type flag becomes true if any file matches; hasMsms is set only by the standard
        /// run type. The return value is the sorted set of distinct amino acid letters.
        /// </summary>
        private static char[] GetAddtlInfo(out bool hasMsms, out bool hasTims, out int totalMaxCharge,
            out string[] allVarMods, out bool hasQuantificationOnlyFiles,
            out byte[] allMultiplicities, MaxQuantParams mqpar) {
            hasMsms = false;
            hasTims = false;
            totalMaxCharge = 0;
            var hashSet = new HashSet<char>();
            var varModCounts = new HashSet<string>(); //make sure we don't count any modifications twice
            var multiplicities = new HashSet<byte>();
            hasQuantificationOnlyFiles = false;
            for (int seqIndex = 0; seqIndex < mqpar.FileCount; seqIndex++) {
                GroupParams groupPar = mqpar.GetGroupParamsForFile(seqIndex);
                if (groupPar.maxCharge > totalMaxCharge) {
                    totalMaxCharge = groupPar.maxCharge;
                }
                // Multiplicities are deduplicated and later sorted; for example, groups with 2, 1
                // and 2 give [1, 2].
                multiplicities.Add(groupPar.Multiplicity);
                if (groupPar.lcmsRunType.Equals(LcmsRunTypes.timsDda)) {
                    hasTims = true;
                }
                if (groupPar.lcmsRunType.Equals(LcmsRunTypes.standard)) {
                    hasMsms = true;
                }
                if (groupPar.lcmsRunType.Equals(LcmsRunTypes.quantificationOnly)) {
                    hasQuantificationOnlyFiles = true;
                }
                AminoAcid[] groupPartAas = groupPar.GetAllAas();
                foreach (char c in groupPartAas.Select(aa => aa.Letter).Where(c => !hashSet.Contains(c))) {
                    hashSet.Add(c);
                }
                // Variable modifications and multi modifications share one set, so a name that
                // appears in both lists is stored once.
                foreach (string variableModification in groupPar.variableModifications.Where(variableModification => !varModCounts.Contains(variableModification))) {
                    varModCounts.Add(variableModification);
                }
                foreach (string variableModification in groupPar.MultiModifications.Where(variableModification => !varModCounts.Contains(variableModification))) {
                    varModCounts.Add(variableModification);
                }
            }
            // Sorting makes the output independent of file order and hash set order.
            var allAas = hashSet.ToArray();
            Array.Sort(allAas);
            allVarMods = varModCounts.ToArray();
            Array.Sort(allVarMods);
            allMultiplicities = multiplicities.ToArray();
            Array.Sort(allMultiplicities);
            return allAas;
        }

        /// <summary>
        /// Enzyme lists are collected only from groups whose mode is not single, and lists that
        /// EquatableArray treats as equal are kept once. maxMissedCleavages is the maximum over
        /// every file, single-mode ones included, and is 0 when there are no files.
        /// </summary>
        private static EquatableArray<string>[] GetAllEnzymes(out int maxMissedCleavages, MaxQuantParams mqpar) {
            var hashSet = new HashSet<EquatableArray<string>>();
            maxMissedCleavages = 0;
            for (int seqIndex = 0; seqIndex < mqpar.FileCount; seqIndex++) {
                GroupParams groupPar = mqpar.GetGroupParamsForFile(seqIndex);
                if (groupPar.enzymeMode != EnzymeMode.single) {
                    hashSet.Add(new EquatableArray<string>(groupPar.enzymes));
                }
                if (groupPar.maxMissedCleavages > maxMissedCleavages) {
                    maxMissedCleavages = groupPar.maxMissedCleavages;
                }
            }
            return hashSet.ToArray();
        }
        public static void FilterIdentifications(string mqparFile, int fileIndex, bool isTims) {
            // Delays grow with the last digit of the index: index 13 waits 300 ms, while indices
            // 0, 10 and 20 do not wait.
            Thread.Sleep(100 * (fileIndex % 10)); //workaround to avoid writing conflicts between processes
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams groupPar = mqpar.GetGroupParamsForFile(fileIndex);
            GenericRunLayer layer;
            // TIMS files are opened through TimsRun and all others through Run. Both expose the
            // generic layer interface that the filters use.
            if (!isTims) layer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            else layer = new TimsRun(mqpar.FilePaths[fileIndex]).GetPosLayer();
            GenericPeakListLayer PeakListLayer = layer.GenericPeakListLayer;
            // Mass filtering needs four conditions: the group setting is on, the peak list has
            // been recalibrated, the run type is not reporter-ion, and it is not neuCode. For TIMS
            // files it is then forced off.
            bool doMassFiltering = groupPar.doMassFiltering && PeakListLayer.IsRecalibrated &&
                                   !(groupPar.lcmsRunType is ReporterIon) && !(Equals(groupPar.lcmsRunType, LcmsRunTypes.neuCode));
            var callPredict = mqpar.compositionPrediction == CompositionPredictionMode.Predict;
            if (isTims) {
                doMassFiltering = false;
            }
            
            // The isotope filter runs only when the layer is a RunLayer; for any other layer the
            // conditional access skips it. The peak filter runs last in either case.
            layer.FilterMultiIdentifications(doMassFiltering, groupPar.FilterAacounts, groupPar, callPredict);
            (layer as RunLayer)?.FilterIsotopeIdentifications(doMassFiltering, groupPar);
            layer.FilterPeakIdentifications(groupPar);
            layer.Dispose();
        }

        /// <summary>
        /// Only standard run types are filtered; for any other type the layer is just opened and
        /// disposed. Here mass filtering checks only the group setting and recalibration, not the
        /// reporter-ion or neuCode exclusions.
        /// </summary>
        public static void FilterIdentificationsSp(string mqparFile, int fileIndex) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams groupPar = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer layer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            if (Equals(groupPar.lcmsRunType, LcmsRunTypes.standard)) {
                var PeakListLayer = layer.PeakListLayer;
                layer.FilterMultiIdentificationsSp(groupPar.doMassFiltering && PeakListLayer.IsRecalibrated,
                    mqpar.GetGroupParamsForFile(fileIndex), groupPar.FilterAacounts);
            }
            layer.Dispose();
        }

        /// <summary>
        /// Uses the same mass-filtering rule as FilterIdentifications, but without a TIMS path. The
        /// protein set is loaded once and passed to all three cross filters, which run in the order
        /// multi, isotope, peak.
        /// </summary>
        public static void FilterIdentificationsXl(string mqparFile, int fileIndex) {
            Thread.Sleep(100 * (fileIndex % 10)); //workaround to avoid writing conflicts between processes
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            ProteinSet proteinSet = mqpar.GetProteinSet();
            GroupParams groupPar = mqpar.GetGroupParamsForFile(fileIndex);
            GenericRunLayer layer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            GenericPeakListLayer PeakListLayer = layer.GenericPeakListLayer;
            bool doMassFiltering = groupPar.doMassFiltering && 
                                   PeakListLayer.IsRecalibrated &&              
                                     !(groupPar.lcmsRunType is ReporterIon) && !(Equals(groupPar.lcmsRunType, LcmsRunTypes.neuCode));
            var callPredict = mqpar.compositionPrediction == CompositionPredictionMode.Predict;
            layer.FilterMultiIdentificationsCross(doMassFiltering, groupPar.FilterAacounts, groupPar, callPredict,
                proteinSet);
            ((RunLayer)layer)
                .FilterIsotopeIdentificationsCross(doMassFiltering, groupPar, proteinSet);
            layer.FilterPeakIdentificationsCross(groupPar, proteinSet);
            layer.Dispose();
        }

 
        /// <summary>
        /// Deletes the earlier outputs of each raw file in turn, so a rerun starts without stale
        /// results.
        /// </summary>
        private static void RemoveOldFiles(IEnumerable<string> rawFiles) {
            foreach (string rawFile in rawFiles) {
                RemoveOldFiles(rawFile);
            }
        }

        private static void RemoveOldFiles(string rawFile) {
            // The layer is opened only to get the base path that the output suffixes are appended
            // to.
            RunLayer layer = new Run(rawFile).GetPosLayer();
            string basePath = layer.BasePath;
            // The files removed are the dependency files, the requant file, the identification and
            // cross-identification files for each query type, and the Sp identification file.
            FileUtils.DeleteFile(basePath + Suffix.Dep(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Suffix.Dep(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + Suffix.requant);
            FileUtils.DeleteFile(basePath + Suffix.Iden(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Suffix.Iden(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + Suffix.Iden(QueryType.Peak));
            FileUtils.DeleteFile(basePath + Suffix.IdenCross(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + Suffix.IdenCross(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + Suffix.IdenCross(QueryType.Peak));
            FileUtils.DeleteFile(basePath + Suffix.idenSp);
            layer.Dispose();
        }
        /// <summary>
        /// The raw file path itself is limited to 250 characters; ConfigureCombinedData limits the
        /// computed base path instead. In debug builds any error from opening the file propagates
        /// unchanged. Otherwise it is wrapped in a message that names the file, and the inner
        /// error's text is carried inside that message string.
        /// </summary>
        public static void TestFile(int taskIndex, string mqparFile) {
            Thread.Sleep(500);
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string rawFilePath = mqpar.FilePaths[taskIndex];
            if (rawFilePath.Length > 250) {
                throw new Exception("Your fully qualified path of raw file is too long. Please shorten the file- or directory name.");
            }
            if (BuildType.debug) {
                TestFile1(rawFilePath);
            } else {
                try {
                    TestFile1(rawFilePath);
                } catch (Exception e) {
                    var exception = new Exception("The file '" + rawFilePath + "' appears to be corrupt. Try to open it with vendor software.", e);
                    throw new Exception(exception.ToString());
                }
            }
        }
        /// <summary>
        /// The check succeeds if the raw file can be created and its positive layer opened; the
        /// layer is disposed straight away.
        /// </summary>
        private static void TestFile1(string rawFilePath) {
            RawFileLayer layer = RawFileUtil.CreateRawFile(rawFilePath).GetPosLayer();
            layer.Dispose();
        }
        public static void FinishTestFile(string mqparFile) {
        }
    }
}
