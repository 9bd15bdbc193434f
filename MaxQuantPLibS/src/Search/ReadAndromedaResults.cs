/*
 * Static entry points for the stages that read Andromeda search results and merge them per raw
 * file. The Read*Task methods share the parsing work out by stride: task `index` handles split
 * indices index, index + FilePaths.Length, and so on, below the number of result-file groups, and
 * hands each split index to ResParser. The Finish* methods then work on one raw file. They read
 * the numbered identification parts "_0" to "_(n-1)", merge them into part 0 and delete each part
 * once it is read. Then they write a single file without the numeric suffix.
 * ReadResultsForCalibration parses every result file again and writes best-peptide mass errors
 * into one recalibration file per raw file, buffering lines in memory between writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Util;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Dia;
using MsLib.Data;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using MsLib.Raw;

namespace MaxQuantPLibS.Search {
    public static class ReadAndromedaResults {
        /// <summary>
        /// The number of parts to merge is the number of groups Split returns over the sorted-out
        /// result files. Each of the three query types is merged independently, in the order
        /// Multiplet, Isotope, Peak.
        /// </summary>
        public static void FinishSearchEngineResultsNormal(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var allResFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda")).ToArray();
            var resFilesSplit = allResFiles.Split(ResParser.nsplit);
            var nfiles = resFilesSplit.Length;
            var rawFile = mqpar.FilePaths[index];
            var proteinSet = mqpar.GetProteinSet();
            var writePeptidesForSpectrumFile = mqpar.writePeptidesForSpectrumFile;
            // With no spectrum filter file configured, only the merge runs. Otherwise the merge
            // also exports the peptides matched to the listed spectra.
            if (string.IsNullOrEmpty(writePeptidesForSpectrumFile)) {
                CollectFiles(rawFile, QueryType.Multiplet, nfiles, proteinSet);
                CollectFiles(rawFile, QueryType.Isotope, nfiles, proteinSet);
                CollectFiles(rawFile, QueryType.Peak, nfiles, proteinSet);
            } else {
                CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Multiplet, nfiles, proteinSet, writePeptidesForSpectrumFile, combinedFolder);
                CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Isotope, nfiles, proteinSet, writePeptidesForSpectrumFile, combinedFolder);
                CollectFiles_WriteFilteredPeptides(rawFile, QueryType.Peak, nfiles, proteinSet, writePeptidesForSpectrumFile, combinedFolder);
            }
        }

        /// <summary>
        /// The DIA path has no parts to merge. It loads the two DIA identification files, one
        /// without and one with precursor, flags highest-scoring correctness against the protein
        /// set and writes both back.
        /// </summary>
        public static void FinishSearchEngineResultsDia(string mqparFile, string combinedFolder, int index) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string rawFilePath = mqpar.FilePaths[index];
            string basePath = MsUtil.CalcBasePathPos(rawFilePath);

            var iden = IdentificationsDia.FromFile(basePath + Suffix.idenDiaNoPrec);
            var idenPrec = IdentificationsDia.FromFile(basePath + Suffix.idenDiaPrec);
            var proteinSet = mqpar.GetProteinSet();

            iden.SetIsHighestScoringCorrect(proteinSet);
            idenPrec.SetIsHighestScoringCorrect(proteinSet);

            iden.Write();
            idenPrec.Write();
        }

        /// <summary>
        /// The part count here is the number of secpep result splits, recomputed as in the secpep
        /// parse step, so it matches how many parts that step wrote.
        /// </summary>
        public static void FinishSearchEngineResultsSp(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var apls, out var seppepFNames);
            var resFilesSp = SecondPeptide.ToResFiles(apls.ToArray());
            // nfiles must equal the number of "_i" parts written for this raw file, because
            // CollectFilesSp opens every index from 0 to nfiles - 1.
            var nfiles = resFilesSp.Split(ResParser.nsplit).Length;
            var rawFile = mqpar.FilePaths[index];
            CollectFilesSp(rawFile, nfiles);
        }

        /// <summary>
        /// Unlike CollectFiles, this does not check whether a part exists before reading it and
        /// does not set highest-scoring flags before writing.
        /// </summary>
        private static void CollectFilesSp(string rawFile, int nfiles) {
            var basepath = MsUtil.CalcBasePathPos(rawFile);
            var idenpath = basepath + Suffix.idenSp;
            string iden0Path = idenpath + "_" + 0;
            var iden0 = new IdentificationsSp(iden0Path);

            iden0.Read();
            // Each part is removed as soon as its content has been read into memory. The merged
            // result exists only in iden0 until Write runs.
            File.Delete(iden0Path);

            for (int i = 1; i < nfiles; ++i) {
                var idenPath = idenpath + "_" + i;
                var ident = new IdentificationsSp(idenPath);
                ident.Read();
                iden0.Merge(ident);
                File.Delete(idenPath);
            }

            // FilePath still points to the deleted "_0" part at this point, so it is switched to
            // the unsuffixed path before Write().
            iden0.FilePath = idenpath;
            iden0.Write();
        }

        /// <summary>
        /// Merges the parts for one query type. For example, with nfiles = 3 it reads idenpath_0,
        /// idenpath_1 and idenpath_2 into one object and writes it to idenpath. Part 0 is mandatory
        /// and throws if absent, while later parts that are missing are skipped.
        /// </summary>
        private static void CollectFiles(string rawFile, QueryType type, int nfiles, ProteinSet proteinSet) {
            var basepath = MsUtil.CalcBasePathPos(rawFile);
            var idenpath = basepath + Suffix.Iden(type);
            string iden0Path = idenpath + "_" + 0;
            if (!File.Exists((iden0Path))) {
                throw new FileNotFoundException("File not found", iden0Path);
            }
            var iden0 = new Identifications(iden0Path);

            iden0.Read();
            File.Delete(iden0Path);

            for (int i = 1; i < nfiles; ++i) {
                var idenPath = idenpath + "_" + i;
                if (!File.Exists(idenPath)) {
                    continue;
                }
                var ident = new Identifications(idenPath);
                ident.Read();
                iden0.Merge(ident);
                File.Delete(idenPath);
            }

            // Correctness flags are set on the merged set, after all parts are in, rather than on
            // each part separately.
            iden0.SetIsHighestScoringCorrect(proteinSet);
            iden0.Write(idenpath);
        }


        /// <summary>
        /// Performs the same merge as CollectFiles. It then appends one tab-separated line per
        /// matched peptide for every spectrum that the filter file lists for this raw file.
        /// </summary>
        private static void CollectFiles_WriteFilteredPeptides(string rawFile, QueryType type, int nfiles,
            ProteinSet proteinSet,
            string writePeptidesForSpectrumFile, string combinedFolder) {
            var basepath = MsUtil.CalcBasePathPos(rawFile);
            var idenpath = basepath + Suffix.Iden(type);
            var iden0Path = idenpath + "_" + 0;
            if (!File.Exists((iden0Path))) {
                throw new FileNotFoundException("File not found", iden0Path);
            }
            var iden0 = new Identifications(iden0Path);

            iden0.Read();
            File.Delete(iden0Path);

            for (int i = 1; i < nfiles; ++i) {
                var idenPath = idenpath + "_" + i;
                if (!File.Exists(idenPath)) {
                    continue;
                }
                var ident = new Identifications(idenPath);
                ident.Read();
                iden0.Merge(ident);
                File.Delete(idenPath);
            }

            iden0.SetIsHighestScoringCorrect(proteinSet);
            iden0.Write(idenpath);

            // The raw file name without folder or extension serves as both the filter key for the
            // table and the prefix of the output file name.
            var rawFileTriunc = Path.GetFileNameWithoutExtension(rawFile);

            var predPepPath = Path.Combine(combinedFolder, "peptidesForSpectra");
            Directory.CreateDirectory(predPepPath);

            // The output path is combinedFolder/peptidesForSpectra/<raw name><identification
            // suffix>, one file per query type.
            var newPeptidesForSpectrumFile = Path.Combine(predPepPath, rawFileTriunc + Suffix.Iden(type));

            ReadSpectrumFilterInfo modellingInfoFile = new ReadSpectrumFilterInfo(writePeptidesForSpectrumFile);
            System.Data.DataTable modellingInfoTable = modellingInfoFile.GetModellingInfo();

            // The writer opens in append mode, so existing lines are kept and a header line is
            // written on every call.
            using (StreamWriter outF = new StreamWriter(newPeptidesForSpectrumFile, true)) {
                //add header
                outF.WriteLine("RawFile\tType\tScannr\tSequence\tScore\tCharge\tFragmentation\tMassAnalyzer");

                // This is a DataTable.Select filter expression. Single quotes are doubled to
                // escape them inside the literal, so a name a'b becomes rawFile = 'a''b'.
                string queryValue = "rawFile = '" + rawFileTriunc.Replace("'", "''") + "'";

                DataRow[] filteredValues = modellingInfoTable.Select(queryValue);

                // allScannrs is indexed in parallel with the identifications, from 0 to Count - 1.
                int[] allScannrs = iden0.ScanNumbers;
                foreach (DataRow row in filteredValues) {
                    // Columns are read by position in the layout ReadSpectrumFilterInfo builds: 1
                    // is scanNr, 3 is fragmentation and 4 is massAnalyzer.
                    int curScannr = int.Parse(row[1].ToString());
                    string fragmen = row[3].ToString();
                    string massAnalyzer = row[4].ToString();
                    //append peptides found for that spectrum
                    //search for scan number in identification result
                    for (int i = 0; i < iden0.Count; i++) {
                        int curScan = allScannrs[i];
                        if (curScannr == curScan) {
                            //append peptides (can be > 1, since x best peptides are selected)
                            AndromedaPeptide[] matchedPeptides = iden0.GetPeptidesByScanNumber(curScan);
                            foreach (AndromedaPeptide matchedPeptide in matchedPeptides) {
                                string tmpLine = rawFileTriunc + "\t" + type + "\t" + curScan + "\t" +
                                                 matchedPeptide.Peptide1.
                                                     Sequence + "\t" + matchedPeptide.Score + "\t" +
                                                 matchedPeptide.Charge + "\t" + fragmen + "\t" + massAnalyzer;
                                outF.WriteLine(tmpLine);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each task parses the splits index, index + FilePaths.Length, and so on. The protein set
        /// is loaded once and shared by all of them, then disposed at the end.
        /// </summary>
        public static void ReadSearchEngineResultsNormalTask(string mqparFile, string combinedFolder, int index) {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            var allResFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda")).ToArray();
            var resFilesSplit = allResFiles.Split(ResParser.nsplit);

            var nfiles = resFilesSplit.Length;

            var proteinSet = mqpar.GetProteinSet();

            // For example, with 4 raw files, nfiles = 10 and index = 1, this parses splits 1, 5
            // and 9. An index of nfiles or more does no work.
            for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
                ReadSearchEngineResultsNormal(mqpar, combinedFolder, i, proteinSet);
            }
            proteinSet.Dispose();
        }

        /// <summary>
        /// Each DIA isolation window of the raw file has its own result file. All windows are
        /// parsed into a single list and then processed together for the raw file.
        /// </summary>
        public static void ReadSearchEngineResultsDiaTask(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var proteinSet = mqpar.GetProteinSet();

            var rawFilePath = mqpar.RawFilePath(index);
            var run = new Run(rawFilePath);
            var layer = run.GetLayer(true);
            RawFileLayer rawFileLayer = layer.RawFileLayer;
            double[] diaFrameMins;
            double[] diaFrameMaxs;

            rawFileLayer.GetDiaRanges(out diaFrameMins, out diaFrameMaxs);

            var queries = new List<AndromedaQueryDia>();
            // The folder is taken from mqpar.CombinedFolder, not from the combinedFolder argument.
            var resFilesFolder = Path.Combine(mqpar.CombinedFolder, "andromeda");

            // The number of windows, and so of result files, is the length of the ranges returned
            // by GetDiaRanges.
            for (int i = 0; i < diaFrameMins.Length; ++i) {
                string path = DiaUtils.ResFilePath(resFilesFolder, Path.GetFileNameWithoutExtension(rawFilePath), i);
                var nQueries = ResParser.ParseResDia(path, mqpar.minPepLen, proteinSet);
                queries.AddRange(nQueries);
            }
            ResParser.ProcessQueriesDia(queries, rawFilePath);
            proteinSet.Dispose();
        }


        /// <summary>
        /// This applies the same stride scheme as the normal task, over the groups built from the
        /// second-peptide result files.
        /// </summary>
        public static void ReadSearchEngineResultsSpTask(string mqparFile, string combinedFolder, int index) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var apls, out var secpep_fnames);
            var resFilesSp = SecondPeptide.ToResFiles(apls.ToArray());
            var resFilesSplit = resFilesSp.Split(ResParser.nsplit);
            var nfiles = resFilesSplit.Length;
            var proteinSet = mqpar.GetProteinSet();
            for (int i = index; i < nfiles; i += mqpar.FilePaths.Length) {
                ReadSearchEngineResultsSp(mqpar, combinedFolder, i, proteinSet);
            }
            proteinSet.Dispose();
        }

        /// <summary>
        /// The second-peptide result list is rebuilt from the apl files on every call. ParseSp
        /// receives the full list together with the split index.
        /// </summary>
        private static void ReadSearchEngineResultsSp(MaxQuantParams mqpar, string combinedFolder, int index,
            ProteinSet proteinSet) {
            AndromedaAnalysis.ReadSecpepAplFiles(combinedFolder, out var apls, out var secpep_fnames);
            var resFilesSp = SecondPeptide.ToResFiles(apls.ToArray());
            ResParser.ParseSp(mqpar.FilePaths, resFilesSp, mqpar.minPepLen, proteinSet, index);
        }

        /// <summary>
        /// ResParser.Parse receives the full result file list together with the split index.
        /// </summary>
        private static void ReadSearchEngineResultsNormal(MaxQuantParams mqpar, string combinedFolder, int index,
            ProteinSet proteinSet) {
            var resFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combinedFolder, "andromeda")).ToArray();
            ResParser.Parse(mqpar.FilePaths, resFiles, mqpar.minPepLen, proteinSet, index);
        }

        /// <summary>
        /// Raw files go to tasks round-robin by i % ntasks. For example, with 7 files, ntasks = 3
        /// and taskIndex = 1, this task handles files 1 and 4. A task index at or beyond the file
        /// count returns at once.
        /// </summary>
        public static void ReadResultsForCalibration(string combined, string mqparFile, int taskIndex, int ntasks) {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var rawFiles = mqpar.FilePaths;
            if (taskIndex >= rawFiles.Length) {
                return;
            }
            string[] resFiles = AndromedaAnalysis.GetResFiles(Path.Combine(combined, "andromeda")).ToArray();
            var fnames2Writers = new Dictionary<string, StreamWriter>();
            var isPpm = new Dictionary<string, bool>();
            var minScore = new Dictionary<string, double>();
            for (int i = 0; i < rawFiles.Length; i++) {
                if (i % ntasks != taskIndex) {
                    continue;
                }
                var raw = rawFiles[i];
                // This base name is the key that must equal query.RawFile for a result line to be
                // kept.
                string fname = GetBaseName(raw);
                // The raw path must contain a '.'. Otherwise LastIndexOf returns -1 and Substring
                // throws.
                var pre = raw.Substring(0, raw.LastIndexOf('.'));

                var precalDir = pre + Path.DirectorySeparatorChar + "p0";

                GroupParams gp = mqpar.GetGroupParamsForFile(i);
                // The "p0" folder next to the raw file must already exist, because StreamWriter
                // does not create folders.
                StreamWriter sw = new StreamWriter(Path.Combine(precalDir, Suffix.recal));
                // Dictionary.Add throws if two raw files in this task share the same base name.
                isPpm.Add(fname, gp.recalibrationInPpm);
                minScore.Add(fname, gp.minScoreForCalibration);
                fnames2Writers.Add(fname, sw);
            }
            // Buffered lines are flushed to disk every 100,000 lines, counted across all raw files
            // together.
            const int capacity = 1000*100;
            ParseForRecalibration(fnames2Writers, resFiles, mqpar.minPepLen, minScore, capacity, isPpm);
            foreach (var sw in fnames2Writers.Values) {
                sw.Close();
            }
            fnames2Writers.Clear();
        }

        /// <summary>
        /// For example, "/data/run1.raw" gives separator index 5 and dot index 10, so the result is
        /// Substring(6, 4) = "run1". With no separator the result starts at 0.
        /// </summary>
        private static string GetBaseName(string filePath) {
            var str = filePath;
            var second = str.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCulture);
            var startIndex = filePath.LastIndexOf(".", StringComparison.InvariantCulture);
            return filePath.Substring(second + 1, startIndex - (second + 1));
        }

        /// <summary>
        /// Only Multiplet and Isotope queries with at least one peptide are used, and only their
        /// best peptide. Results for raw files outside this task, or below the minimum score, are
        /// dropped. The score test is written as !(&gt;=) so that a NaN score is also skipped.
        /// </summary>
        private static void ParseForRecalibration(IDictionary<string, StreamWriter> fnames2Writers,
            IEnumerable<string> resFiles, int minPepLen, IDictionary<string, double> minScore,
            int capacity, IDictionary<string, bool> isPpm) {
            var cache = new Dictionary<string, List<string>>();
            int c = 0;
            foreach (var resFile in resFiles) {
                var queries = ParseRes(resFile, minPepLen);
                foreach (AndromedaQueryStandard query in queries) {
                    if (query.Count <= 0 || (query.QueryType != QueryType.Multiplet && query.QueryType != QueryType.Isotope)) {
                        continue;
                    }
                    var peptide = query.GetBestPeptide();
                    var fname = query.RawFile;
                    if (!fnames2Writers.ContainsKey(fname)) {
                        continue;
                    }
                    if (!(peptide.Score >= minScore[fname])) {
                        continue;
                    }
                    var isppm = isPpm[fname];
                    var me = peptide.MassErrorPpm;
                    // When recalibration is not in ppm, the ppm error is converted to m/z units.
                    // For example, mass 1000 and charge 2 give mz ≈ 501.007, so 2 ppm becomes
                    // about 0.001 Th.
                    if (!isppm) {
                        var mz = (peptide.Mass / peptide.Charge) + Molecule.massProton;
                        me = mz * peptide.MassErrorPpm / 1e6;
                    }
                    // Each line holds the mass error, the peptide mass and the scan number,
                    // separated by tabs.
                    var line = Parser.ToString(me) + "\t" + Parser.ToString(peptide.Mass) + "\t" +
                               Parser.ToString(query.ScanNum);
                    if (!cache.ContainsKey(fname)) {
                        cache.Add(fname, new List<string>());
                    }
                    cache[fname].Add(line);
                    c++;
                    // Lines accumulate until the count reaches capacity. Then all buffered lines
                    // are written and the counter restarts, and the final Flush after the loop
                    // writes whatever remains.
                    if (c < capacity) {
                        continue;
                    }
                    Flush(cache, fnames2Writers);
                    c = 0;
                }
            }
            Flush(cache, fnames2Writers);
        }

        /// <summary>
        /// Every cached key has a writer, because ParseForRecalibration only caches raw files found
        /// in fnames2Writers. The cache is emptied after writing.
        /// </summary>
        private static void Flush(Dictionary<string, List<string>> cache, IDictionary<string, StreamWriter> fnames2Writers) {
            foreach (var fn in cache.Keys) {
                var sw = fnames2Writers[fn];
                foreach (var s in cache[fn]) {
                    sw.WriteLine(s);
                }
            }
            cache.Clear();
        }

        /// <summary>
        /// The first line lists the raw files as a comma-separated list after '='. A line starting
        /// with '&gt;' opens a new query, and each following non-empty line adds a peptide with a
        /// running peak index that restarts at 0 for each query. Lines before the first query are
        /// ignored, and an empty file yields an empty result.
        /// </summary>
        private static IEnumerable<AndromedaQueryStandard> ParseRes(string resFile, int minPepLen) {
            using (var sr = new StreamReader(new FileStream(resFile, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                var ret = new List<AndromedaQueryStandard>();
                var line = sr.ReadLine();
                if (line != null) {
                    var rawfilesStr = line.Substring(line.IndexOf('=') + 1).Trim();
                    var rawFiles = (rawfilesStr.Length > 0) ? rawfilesStr.Split(',') : new string[0];
                    AndromedaQueryStandard query = null;
                    var peak = 0;
                    while ((line = sr.ReadLine()) != null) {
                        line = line.Trim();
                        if (line.Length == 0) {
                            continue;
                        }
                        if (line.StartsWith(">")) {
                            // new query
                            if (query != null) {
                                ret.Add(query);
                            }
                            query = AndromedaQueryStandard.FromString(line.Substring(1), rawFiles);
                            peak = 0;
                        } else {
                            if (query == null) {
                                continue;
                            }
                            // No protein set is passed, so peptides are added without protein
                            // lookup here.
                            query.Add(peak++, line, null, minPepLen);
                        }
                    }
                    if (query != null) {
                        ret.Add(query);
                    }
                }
                sr.Close();
                return ret.ToArray();
            }
        }
    }
}
