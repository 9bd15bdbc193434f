/*
 * Prepares combined Andromeda input for crosslink search. Raw files whose parameter group has
 * crosslinkSearch on are grouped by their search settings, each group's parameter file is copied
 * into an andromeda2 subfolder, the shared MsmsFileWriting routine writes the combined spectra,
 * and an index file lists what was written. WriteCombinedFilesCrosslink drives this flow and calls
 * GetNameMapping first. The mapping's keys become file names and its values index into
 * MaxQuantParams.FilePaths. Only unlabeled groups are handled; a group with multiplicity above one
 * stops the run with an exception.
 */
using MaxQuantLibS.Data;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;
using System.IO;
using System;
using MaxQuantPLibS.Basic;
using MsLib.Search;

namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Writes combined MS/MS files for crosslink search with Andromeda.
    /// </summary>
    public static class MsmsFileWritingCross {

        public static void WriteCombinedFilesCrosslink(string mqparFile, string combinedFolder, int nthreads) {
            if (!Directory.Exists(combinedFolder)) {
                Directory.CreateDirectory(combinedFolder);
            }
            var andromedaFolder = Path.Combine(combinedFolder, "andromeda2");
            if (!Directory.Exists(andromedaFolder)) {
                Directory.CreateDirectory(andromedaFolder);
            } else {
                // Leftover .apl and .apar files from an earlier run are removed so they are not
                // mixed with this call's output; other files in the folder stay.
                FileUtils.RemoveFiles(andromedaFolder, ".apl");
                FileUtils.RemoveFiles(andromedaFolder, ".apar");
            }
            var mqpar = MaxQuantParams.Read(mqparFile);
            Dictionary<string, int[]> nameMapping = GetNameMapping(mqpar);
            foreach (var nameMappingEl in nameMapping) {
                var andromedaAllSpectraBase = Path.Combine(andromedaFolder, MsLib.Util.Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(nameMappingEl.Key)));

                var indices = nameMappingEl.Value;
                var rawFileList = ArrayUtils.SubArray(mqpar.FilePaths, indices);
                // Multiplicity is one of the grouping key's fields, so the first file's value
                // holds for the whole group. The exception is thrown after earlier groups have
                // already had their parameters copied.
                var multiplicity = mqpar.GetGroupParamsForFile(indices[0]).Multiplicity;
                if (multiplicity == 1) {
                    MsmsFileWriting.CopyCombinedParametersNoLabel(rawFileList, andromedaAllSpectraBase);
                } else {
                    throw new Exception("Labeled cross linkers are not supported.");
                }
            }
            var fileLinks = MsmsFileWriting.WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
            // The index file is deleted and rewritten from scratch, with one line per written
            // file: the returned key, a tab, then its value.
            var aplfiles = Path.Combine(andromedaFolder, MsLib.Util.Suffix.aplFiles);
            if (File.Exists(aplfiles)) {
                File.Delete(aplfiles);
            }
            var sw = new StreamWriter(aplfiles);
            foreach (string key in fileLinks.Keys) {
                sw.WriteLine(key + "\t" + fileLinks[key]);
            }
            sw.Close();
        }

        /// <summary>
        /// Files whose group has crosslinkSearch off are skipped and never appear in any value. The
        /// rest are grouped by a key built from twelve settings joined with the separator "§$%",
        /// and files with equal keys end up in one list in file order. For example, two crosslink
        /// files in parameter groups 0 and 1 with otherwise equal settings get keys that differ
        /// only in the last field.
        /// </summary>
        public static Dictionary<string, int[]> GetNameMapping(MaxQuantParams mqpar) {
            Dictionary<string, List<int>> map = new Dictionary<string, List<int>>();
            int n = mqpar.FilePaths.Length;
            for (int i = 0; i < n; i++) {
                int groupIndex = mqpar.ParamGroupIndices[i];
                var param = mqpar.GetGroupParamsForFile(i);
                if (!param.crosslinkSearch) {
                    // do not search crosslink MS/MS in this case
                    continue;
                }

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
                // When every crosslink file shares one key, that group is returned under an empty
                // key instead of its long joined key, and ReduceKeys is not called.
                return new Dictionary<string, int[]> {
                    {"", map.Values.First().ToArray()}
                };
            }

            // ReduceKeys replaces the long joined keys with short names, which later become parts
            // of file names.
            map = MsmsFileWriting.ReduceKeys(map, "§$%");

            // convert to return:
            Dictionary<string, int[]> returnDict = new Dictionary<string, int[]>();
            foreach (KeyValuePair<string, List<int>> pairs in map) {
                returnDict.Add(pairs.Key, pairs.Value.ToArray());
            }
            return returnDict;
        }


    }
}
