/*
 * Builds combined Andromeda input from per-file spectra stored in a p0 layer folder next to each
 * raw file. The public WriteCombinedFiles reads the parameters and groups files by search settings
 * through GetNameMapping and ReduceKeys. It then copies one parameter file per group and collects
 * one CombinedAplWriteData per searchable group. These go to MsmsFileWriting.WriteCombinedFiles,
 * bounded by nthreads, and the returned name-to-path links are written to an aplfiles index in the
 * andromeda folder. Every raw file takes part in grouping, and each one contributes a single .apl
 * source.
 */
using System.Collections.Generic;
using BaseLibS.Util;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using System;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.RunTypes;
using MsLib.Search;

namespace MaxQuantPLibS.Search {
    public static class MsmsFileWritingTims {
        // LCMS version of MsmsFileWriting

        public static void WriteCombinedFiles(string mqparFile, string combinedFolder, int nthreads) {
            if (!Directory.Exists(combinedFolder)) {
                Directory.CreateDirectory(combinedFolder);
            }
            var andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            if (!Directory.Exists(andromedaFolder)) {
                Directory.CreateDirectory(andromedaFolder);
            } else {
                // Stale .apl and .apar files are cleared before new ones are written; the aplfiles
                // index is replaced separately further down.
                FileUtils.RemoveFiles(andromedaFolder, ".apl");
                FileUtils.RemoveFiles(andromedaFolder, ".apar");
            }
            var mqpar = MaxQuantParams.Read(mqparFile);
            IDictionary<string, int[]> nameMapping = GetNameMapping(mqpar);
            foreach (var nameMappingEl in nameMapping) {
                var andromedaAllSpectraBase = Path.Combine(andromedaFolder, MsLib.Util.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(nameMappingEl.Key)));
                var indices = nameMappingEl.Value;
                var rawFileList = ArrayUtils.SubArray(mqpar.FilePaths, indices);
                // Parameters are copied for every group, including quantification-only groups that
                // the private WriteCombinedFiles later skips.
                CopyCombinedParametersNoLabel(rawFileList, andromedaAllSpectraBase);
            }
            var fileLinks = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
            var aplfiles = Path.Combine(andromedaFolder, "aplfiles");
            if (File.Exists(aplfiles)) {
                File.Delete(aplfiles);
            }
            // Each index line is the link key, a tab, then its target, written in the dictionary's
            // enumeration order.
            var sw = new StreamWriter(aplfiles);
            foreach (string key in fileLinks.Keys) {
                sw.WriteLine(key + "\t" + fileLinks[key]);
            }
            sw.Close();
        }

        /// <summary>
        /// Writes one combined apl file for each aggregation of raw files with equal search parameters.
        /// 
        /// Input parameters are prepared in nameMapping.
        /// </summary>
        /// <param name="nameMapping">Output name of combined file => indices of its raw files in MaxQuantParams.FilePaths.</param>
        /// <param name="andromedaFolder">Andromeda Folder.</param>
        /// <param name="mqpar">MaxQuantParams of these experiments.</param>
        /// <param name="nthreads">Maximal number of threads.</param>
        /// <returns>Links of the written combined files.</returns>
        private static IDictionary<string, string> WriteCombinedFiles(IDictionary<string, int[]> nameMapping, string andromedaFolder, MaxQuantParams mqpar, int nthreads) {
            var allWriteData = new List<CombinedAplWriteData>();
            foreach (var nameMappingEl in nameMapping) {
                var andromedaAllSpectraBase = Path.Combine(andromedaFolder, MsLib.Util.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(nameMappingEl.Key)));
                var indices = nameMappingEl.Value;
                // paths of raw files belonging to one aggregation
                var rawFileList = ArrayUtils.SubArray(mqpar.FilePaths, indices);
                // All files in a group share the key's parameter-group index, so the first file's
                // group parameters stand for the whole group.
                var param = mqpar.GetGroupParamsForFile(indices[0]);

                // determine what to do:
                LcmsRunType lcmsRunType = param.lcmsRunType;
                if (Equals(lcmsRunType, LcmsRunTypes.quantificationOnly) || Equals(lcmsRunType, LcmsRunTypes.quantificationOnlyNoCalib)) {
                    // quantification only
                    continue;
                }

                // Size limit handed to the writer. 5L << 20 is 5,242,880 bytes for non-specific
                // enzyme modes, and 50L << 20 is 52,428,800 bytes for specific digestion.
                long maxSize = param.enzymeMode != BaseLibS.Mol.EnzymeMode.Specific ? 5L << 20 : 50L << 20;
                var prepareAndromedaCombinedData =
                    new List<CombinedAplWriteData>
                    {
                    GetCombinedFilesNoLabel(rawFileList, andromedaAllSpectraBase, maxSize)
                    };
                allWriteData.AddRange(prepareAndromedaCombinedData);

            }
            // All collected work items go to the shared writer in one call, which returns the
            // links for the index file.
            return MsmsFileWriting.WriteCombinedFiles(allWriteData, nthreads);
        }

        /// <summary>
        /// Lists one .apl source per raw file under its layer base and pairs these with the
        /// combined names. The spectra name is the base plus "._" and the parameter name is the
        /// base plus ".apar".
        /// </summary>
        private static CombinedAplWriteData GetCombinedFilesNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase, long maxSize) {
            var aplFile = andromedaAllSpectraBase + "._";
            var aparFile = andromedaAllSpectraBase + ".apar";
            var apfFileList = new List<string>();
            foreach (var rawFile in rawFileList) {
                foreach (var end in new[] { ".apl" }) {
                    apfFileList.Add(LayerBase(rawFile) + end);
                }
            }
            return new CombinedAplWriteData(aplFile, aparFile, apfFileList, maxSize);
        }

        /// <summary>
        /// Replaces the group's combined parameter file with a copy of the first raw file's
        /// parameter file that exists. Once one is copied, later files are not checked; if none
        /// exists, no combined parameter file is left.
        /// </summary>
        private static void CopyCombinedParametersNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase) {
            var aparEnd = MsLib.Util.Suffix.apar;
            var oldFile = andromedaAllSpectraBase + aparEnd;
            if (File.Exists(oldFile)) {
                File.Delete(oldFile);
            }
            foreach (var rawFile in rawFileList) {
                var apf = LayerBase(rawFile) + aparEnd;
                if (!File.Exists(apf)) {
                    continue;
                }
                File.Copy(apf, oldFile);
                break;
            }
        }

        /// <summary>
        /// Maps a raw file path to its layer base. For data/run1.d the name without extension is
        /// run1, giving data/run1/p0/run1 with the platform separator; endings such as .apl or
        /// .apar are appended to this.
        /// </summary>
        private static string LayerBase(string rawFile) {
            var nameNoExt = Path.GetFileNameWithoutExtension(rawFile);
            return Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(rawFile), nameNoExt), "p0"), nameNoExt);
        }

        /// <summary>
        /// Every raw file is assigned to exactly one group. Files whose twelve settings match,
        /// including the parameter-group index, share a key joined with "§$%", and their indices
        /// are listed in file order.
        /// </summary>
        private static IDictionary<string, int[]> GetNameMapping(MaxQuantParams mqpar) {
            Dictionary<string, List<int>> map = new Dictionary<string, List<int>>();
            int n = mqpar.FilePaths.Length;
            for (int i = 0; i < n; i++) {
                int groupIndex = mqpar.ParamGroupIndices[i];
                var param = mqpar.GetGroupParamsForFile(i);

                var enzymes = param.enzymes;
                var enzymeMode = param.enzymeMode;
                var maxMissedCleavages = param.maxMissedCleavages;
                var multiplicity = param.Multiplicity;
                var varMods = param.variableModifications;
                var fixMods = param.variableModifications;
                var addVarMods = param.hasAdditionalVariableModifications;
                var addVarModNames = param.additionalVariableModifications;
                var addVarModAas = param.additionalVariableModificationProteins;
                var labels = param.GetLabels();
                var msInstrumentName = param.msInstrument.Name;
                string[] labelStrs = new string[labels.Length];
                for (int j = 0; j < labelStrs.Length; j++) {
                    labelStrs[j] = StringUtils.Concat(",", labels[j]);
                }

                // merge / search together all entries that are equal in these items:
                var keyArr = new[] {
                    StringUtils.Concat(",", enzymes),
                    enzymeMode + "",
                    maxMissedCleavages + "",
                    multiplicity + "",
                    StringUtils.Concat(",", varMods) ?? "",
                    StringUtils.Concat(",", fixMods) ?? "",
                    addVarMods + "",
                    StringUtils.Concat("\t", ",", addVarModNames) ?? "",
                    StringUtils.Concat("\t", ",", addVarModAas) ?? "",
                    StringUtils.Concat(",", labelStrs) ?? "",
					msInstrumentName,
                    groupIndex + ""
                };
                string key = StringUtils.Concat("§$%", keyArr);
                // merge
                if (!map.ContainsKey(key)) {
                    map.Add(key, new List<int>());
                }
                map[key].Add(i);
            }
            // exception: all in one file (for Fusion, etc.)
            if (map.Count == 1) {
                // A single key means every file belongs to it, so the consecutive indices 0 to n-1
                // equal the collected list. The group is returned under an empty key without
                // reducing.
                return new Dictionary<string, int[]> {
                    {"", ArrayUtils.ConsecutiveInts(0, n)}
                };
            }

            // The long joined keys are replaced by short names made only of the settings that
            // differ between groups.
            map = ReduceKeys(map, "§$%");

            // convert to return:
            Dictionary<string, int[]> returnDict = new Dictionary<string, int[]>();
            foreach (KeyValuePair<string, List<int>> pairs in map) {
                returnDict.Add(pairs.Key, pairs.Value.ToArray());
            }
            return returnDict;
        }

        /// <summary>
        /// Splits each key back into its fields and finds the positions where at least two keys
        /// disagree. Each key is then rebuilt from just those fields, joined by "_". For two keys
        /// ending in 0 and 1 that agree everywhere else, the new keys are "0" and "1". Distinct
        /// keys always differ in some kept position, so the new keys stay distinct and Add never
        /// collides.
        /// </summary>
        private static Dictionary<string, List<int>> ReduceKeys(IDictionary<string, List<int>> map, string sep) {
            string[] keys = map.Keys.ToArray();
            int n = keys.Length;
            string[][] arrLists = new string[n][];
            for (int i = 0; i < n; i++) {
                arrLists[i] = keys[i].Split(new[] { sep }, StringSplitOptions.None);
            }
            // The field count is read from the first key; every key comes from an array of the
            // same length.
            int nParams = arrLists[0].Length;
            List<int> diffParams = new List<int>();
            for (int j = 0; j < nParams; j++) {
                HashSet<string> setJ = new HashSet<string>();
                for (int i = 0; i < n; i++) {
                    setJ.Add(arrLists[i][j]);
                }
                if (setJ.Count > 1) {
                    diffParams.Add(j);
                }
            }
            int[] diff = diffParams.ToArray();
            // merge
            var inew = new Dictionary<string, List<int>>();
            foreach (var kvp in map) {
                var old = kvp.Key;
                var parts = old.Split(new[] { sep }, StringSplitOptions.None);
                // SubArray keeps the differing fields in their original order.
                var monew = StringUtils.Concat("_", ArrayUtils.SubArray(parts, diff));
                inew.Add(monew, kvp.Value);
            }
            return inew;
        }
    }
}
