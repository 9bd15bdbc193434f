/*
 * Applies the read-and-merge scheme of ReadAndromedaResults to crosslink search results stored in
 * the "andromeda2" folder. The task method parses split indices index, index + FilePaths.Length,
 * and so on, sharing one protein set. The finish method merges the IdentificationsCross parts for
 * each query type into one file per raw file.
 */
using System;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Search {
    public static class ReadAndromedaResultsCross {
        public static void ReadSearchEngineResultsCrossTask(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var allResFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda2")).ToArray();
            var resFilesSplit = allResFiles.Split(ResParser.nsplit);

            var nfiles = resFilesSplit.Length;

            var proteinSet = mqpar.GetProteinSet();

            // For example, with 3 raw files and index 0, the splits parsed are 0, 3, 6 and so on,
            // while they stay below nfiles.
            for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
                ReadSearchEngineResultsCross(mqpar, combinedFolder, i, proteinSet);
            }

            proteinSet.Dispose();
        }

        private static void ReadSearchEngineResultsCross(MaxQuantParams mqpar, string combinedFolder, int index,
            ProteinSet proteinSet) {
            var resFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda2")).ToArray();
            ResParser.ParseCross(mqpar.FilePaths, resFiles, mqpar.minPepLen, proteinSet, index);
        }

        public static void FinishSearchEngineResultsCross(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var allResFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda2")).ToArray();
            var resFilesSplit = allResFiles.Split(ResParser.nsplit);
            var nfiles = resFilesSplit.Length;
            var rawFile = mqpar.FilePaths[index];
            var proteinSet = mqpar.GetProteinSet();
            CollectFiles(rawFile, QueryType.Multiplet, nfiles, proteinSet);
            CollectFiles(rawFile, QueryType.Isotope, nfiles, proteinSet);
            CollectFiles(rawFile, QueryType.Peak, nfiles, proteinSet);
        }

        /// <summary>
        /// Part 0 is required and throws if absent, while later parts are skipped when missing.
        /// Each part is deleted once merged.
        /// </summary>
        private static void CollectFiles(string rawFile, QueryType type, int nfiles, MsLib.Data.Protein.ProteinSet proteinSet) {
            var basepath = MsUtil.CalcBasePathPos(rawFile);
            var idenpath = basepath + Suffix.IdenCross(type);
            string iden0Path = idenpath + "_" + 0;
            if (!File.Exists((iden0Path))) {
                throw new FileNotFoundException("File not found", iden0Path);
            }
            var iden0 = new IdentificationsCross(iden0Path);

            iden0.Read();
            File.Delete(iden0Path);

            for (int i = 1; i < nfiles; ++i) {
                var idenPath = idenpath + "_" + i;
                if (!File.Exists(idenPath)) {
                    continue;
                }
                var ident = new IdentificationsCross(idenPath);
                ident.Read();
                iden0.Merge(ident);
                File.Delete(idenPath);
            }

            // Both flags are set on the fully merged set. The half-decoy marking is done only in
            // the crosslink path.
            iden0.SetIsHighestScoringCorrect(proteinSet);
            iden0.SetIsHighestScoringHalfDecoy(proteinSet);
            // The merged result is written to the path without the "_i" suffix.
            iden0.Write(idenpath);
        }
    }
}
