/*
 * Reads search result (res) files and writes identification files for each raw file. Parse,
 * ParseCross and ParseSp take the res file list, keep one of the nsplit groups chosen by index,
 * and parse every file in that group into query objects. They then bin the queries by raw file
 * base name (and by QueryType for the standard and cross paths) and write one output per raw file,
 * with the group index appended to its name. Only after all writes are done are the queries
 * disposed and the collections emptied. The Dia path is separate: ParseResDia parses a file and
 * ProcessQueriesDia writes the result, with no grouping or disposal here.
 */
using BaseLibS.Num;
using MaxQuantPLibS.Dia;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MaxQuantLibS.Data;


namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// Holds no state besides nsplit; every method works only on its arguments and on the files it
    /// opens or writes.
    /// </summary>
    public static class ResParser
    {
        /// <summary>
        /// Keeps only the group at position index in resFiles.Split(nsplit), so index must be a
        /// valid position in that result. The same index is passed on as splitIndex and ends each
        /// output file name, so calls for different indexes over the same raw files write separate
        /// files rather than overwriting each other.
        /// </summary>
        public static void Parse(IList<string> rawFiles,
    IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var splitted = resFiles.Split(nsplit);
            var resFile = splitted[index];
            ParseFiles(rawFiles, resFile, minPepLen, proteinSet, index);
        }
        /// <summary>
        /// Same grouping as Parse, but the files are read by ParseResCross and written through
        /// IdentificationsCross under the IdenCross suffix.
        /// </summary>
        public static void ParseCross(IList<string> rawFiles, IList<string> resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var splitted = resFiles.Split(nsplit);
            var resFile = splitted[index];
            ParseFilesCross(rawFiles, resFile, minPepLen, proteinSet, index);
        }

        /// <summary>
        /// Same grouping as Parse for the Sp layout; queries are not split by QueryType, and the
        /// ProteinSet is also handed on to the writer.
        /// </summary>
        public static void ParseSp(string[] rawFiles, string[] resFiles, int minPepLen, ProteinSet proteinSet, int index)
        {
            var splitted = resFiles.Split(nsplit);
            var resFile = splitted[index];
            ParseFilesSp(rawFiles, resFile, minPepLen, proteinSet, index);
        }

        /// <summary>
        /// Parses the whole group once, then writes one file per raw file and per QueryType value.
        /// Only after every write does it dispose each query and clear the nested lists and
        /// dictionaries. Disposal comes last because the writers are handed these same query
        /// objects.
        /// </summary>
        static void ParseFiles(IEnumerable<string> rawFiles,
            IEnumerable<string> resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
        {
            var queriesList = ParseRes(rawFiles, resFile, minPepLen, proteinSet);
            foreach (var rawFile in rawFiles)
            {
                // Enum.GetValues walks every QueryType value, and ProcessQueries looks each one up
                // in the dictionary, so ParseRes must have created a bucket for each value it
                // yields.
                foreach (QueryType type in Enum.GetValues(typeof(QueryType)))
                {
                    ProcessQueries(queriesList, type, rawFile, splitIndex);
                }
            }
            foreach (var type in queriesList.Keys)
            {
                foreach (string name in queriesList[type].Keys)
                {
                    foreach (var andQuery in queriesList[type][name])
                    {
                        andQuery.Dispose();
                    }
                    queriesList[type][name].Clear();
                }
                queriesList[type].Clear();
            }
            queriesList.Clear();
        }
        static void ParseFilesCross(IEnumerable<string> rawFiles,
            IEnumerable<string> resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
        {
            var queriesList = ParseResCross(rawFiles, resFile, minPepLen, proteinSet);
            foreach (var rawFile in rawFiles)
            {
                foreach (QueryType type in Enum.GetValues(typeof(QueryType)))
                {
                    ProcessQueriesCross(queriesList, type, rawFile, splitIndex);
                }
            }
            foreach (var type in queriesList.Keys)
            {
                foreach (string name in queriesList[type].Keys)
                {
                    foreach (var andQuery in queriesList[type][name])
                    {
                        andQuery.Dispose();
                    }
                    queriesList[type][name].Clear();
                }
                queriesList[type].Clear();
            }
            queriesList.Clear();

        }

        /// <summary>
        /// Looks up the bucket for the raw file's base name, so a raw file whose base name was not
        /// registered by ParseRes throws KeyNotFoundException. The output name is the raw file's
        /// base path, then the type's Iden suffix, then '_' and the split index; for example,
        /// suffix S and index 3 give path + S + "_3".
        /// </summary>
        static void ProcessQueries(IDictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> queries, QueryType type, string rawFile, int splitIndex)
        {
            string basename = GetBaseName(rawFile);
            var path = rawFile.CalcBasePathPos();
            var andromedaQueryStandardses = queries[type][basename];
            var filePath = path + Suffix.Iden(type);
            WriteIdentifications(filePath + "_" + splitIndex, andromedaQueryStandardses, type);
        }
        /// <summary>
        /// Writes two files next to the raw file, one for each list from SplitQueries. Unlike the
        /// other writers, it appends no split index, and the queries are not disposed here.
        /// </summary>
        public static void ProcessQueriesDia(List<AndromedaQueryDia> queries, string rawFile)
        {
            var path = rawFile.CalcBasePathPos();
            var (queriesPrec, queriesNoPrec) = SplitQueries(queries);
            WriteIdentificationsDia(path + Suffix.idenDiaPrec, queriesPrec);
            WriteIdentificationsDia(path + Suffix.idenDiaNoPrec, queriesNoPrec);
        }
        /// <summary>
        /// The first list returned stays empty and the second receives every query in input order.
        /// As a result, the idenDiaPrec file is written with no queries and idenDiaNoPrec with all
        /// of them.
        /// </summary>
        static (List<AndromedaQueryDia>, List<AndromedaQueryDia>) SplitQueries(IEnumerable<AndromedaQueryDia> queries)
        {
            var queriesPrec = new List<AndromedaQueryDia>();
            var queriesNoPrec = new List<AndromedaQueryDia>();
            foreach (var query in queries)
            {
                queriesNoPrec.Add(query);
            }
            return (queriesPrec, queriesNoPrec);
        }
        static void ProcessQueriesCross(IDictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> queries, QueryType type, string rawFile, int splitIndex)
        {
            string basename = GetBaseName(rawFile);
            var path = rawFile.CalcBasePathPos();
            var andromedaQueryStandardses = queries[type][basename];
            var filePath = path + Suffix.IdenCross(type);
            WriteIdentificationsCross(filePath + "_" + splitIndex, andromedaQueryStandardses, type);
        }

        /// <summary>
        /// Pre-creates an empty list for every raw file base name under each of the three types,
        /// then parses each res file and places every query in the bucket for its QueryType and
        /// RawFile. A query whose raw file is not among rawFiles is skipped. Two raw files with the
        /// same base name make Dictionary.Add throw, since the buckets are keyed by base name only.
        /// </summary>
        static Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> ParseRes(IEnumerable<string> rawFiles,
            IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet)
        {
            var queries = new Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>>() {
                { QueryType.Multiplet,   new Dictionary<string,List<AndromedaQueryStandard>>() },
                { QueryType.Isotope, new Dictionary<string,List<AndromedaQueryStandard>>() },
                { QueryType.Peak, new Dictionary<string,List<AndromedaQueryStandard>>() }
            };
            foreach (string rawFile in rawFiles.Select(GetBaseName))
            {
                queries[QueryType.Multiplet].Add(rawFile, new List<AndromedaQueryStandard>());
                queries[QueryType.Isotope].Add(rawFile, new List<AndromedaQueryStandard>());
                queries[QueryType.Peak].Add(rawFile, new List<AndromedaQueryStandard>());
            }

            foreach (var andromedaQueries in resFiles.Select(resFile => ParseRes(resFile, minPepLen, proteinSet)))
            {
                foreach (var q in andromedaQueries)
                {
                    if (queries[q.QueryType].ContainsKey(q.RawFile))
                    {
                        queries[q.QueryType][q.RawFile].Add(q);
                    }
                    // RawFile is cleared for kept and skipped queries alike; for a kept query, the
                    // bucket key already records which file it came from.
                    q.RawFile = null;
                }
            }
            return queries;
        }

        /// <summary>
        /// Same bucketing as ParseRes, except that each file is read by the cross parser.
        /// </summary>
        static Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> ParseResCross(IEnumerable<string> rawFiles,
            IEnumerable<string> resFiles, int minPepLen, ProteinSet proteinSet)
        {
            var queries = new Dictionary<QueryType, Dictionary<string, List<AndromedaQueryStandard>>> {
                { QueryType.Multiplet,   new Dictionary<string,List<AndromedaQueryStandard>>() },
                { QueryType.Isotope, new Dictionary<string,List<AndromedaQueryStandard>>() },
                { QueryType.Peak, new Dictionary<string,List<AndromedaQueryStandard>>() }
            };
            foreach (string rawFile in rawFiles.Select(GetBaseName))
            {
                queries[QueryType.Multiplet].Add(rawFile, new List<AndromedaQueryStandard>());
                queries[QueryType.Isotope].Add(rawFile, new List<AndromedaQueryStandard>());
                queries[QueryType.Peak].Add(rawFile, new List<AndromedaQueryStandard>());
            }

            foreach (var andromedaQueries in resFiles.Select(resFile => ParseResCross(resFile, minPepLen, proteinSet)))
            {
                foreach (var q in andromedaQueries)
                {
                    if (queries[q.QueryType].ContainsKey(q.RawFile))
                    {
                        queries[q.QueryType][q.RawFile].Add(q);
                    }
                    q.RawFile = null;
                }
            }
            return queries;
        }

        /// <summary>
        /// Builds one bucket per raw file base name and parses all res files of the group together
        /// with ParseResSp. Queries whose RawFile matches a bucket are kept. Each raw file's bucket
        /// is then written as an array to path + idenSp + '_' + splitIndex, and finally every kept
        /// query is disposed.
        /// </summary>
        static void ParseFilesSp(IEnumerable<string> rawFiles,
            string[] resFile, int minPepLen, ProteinSet proteinSet, int splitIndex)
        {
            var queriesList = new Dictionary<string, List<AndromedaQuerySp>>();
            foreach (string rawFile in rawFiles)
            {
                string basename = GetBaseName(rawFile);
                queriesList.Add(basename, new List<AndromedaQuerySp>());
            }

            var andromedaQueries = ParseResSp(resFile, minPepLen, proteinSet);
            foreach (AndromedaQuerySp q in andromedaQueries)
            {
                // The name is copied to a local before RawFile is cleared, because the bucket
                // lookup below still needs it.
                string rawFile = q.RawFile;
                q.RawFile = null;

                if (queriesList.ContainsKey(rawFile))
                {
                    queriesList[rawFile].Add(q);
                }
            }

            foreach (string rawFile in rawFiles)
            {
                string basename = GetBaseName(rawFile);
                var path = rawFile.CalcBasePathPos();
                string filePath = path + Suffix.idenSp;
                // A raw file with no matching queries still gets a file, written from an empty
                // array.
                var andromedaQueries2 = queriesList[basename].ToArray();
                WriteIdentificationsSp(filePath + "_" + splitIndex, andromedaQueries2, proteinSet);
            }
            foreach (string name in queriesList.Keys)
            {
                foreach (var q in queriesList[name])
                {
                    q.Dispose();
                }
                queriesList[name].Clear();
            }
            queriesList.Clear();
        }

        /// <summary>
        /// Returns the text between the last directory separator and the last '.'. For example,
        /// with '/' as separator, "/data/run1.raw" gives posBs 5 and posE 10, so Substring(6, 4)
        /// returns "run1". A path with no separator gives posBs -1, so the name starts at 0. A name
        /// without a dot gives posE -1 and a negative length, which Substring rejects by throwing.
        /// </summary>
        static string GetBaseName(string filePath)
        {
            int posBs = filePath.LastIndexOf(Path.DirectorySeparatorChar.ToString() ?? "", StringComparison.InvariantCulture);
            int posE = filePath.LastIndexOf(".", StringComparison.InvariantCulture);
            return filePath.Substring(posBs + 1, posE - posBs - 1);
        }

        /// <summary>
        /// The identifications object lives only for this one write: it is built from the queries,
        /// written to filePath, and DeepDispose is called on it right after Write.
        /// </summary>
        static void WriteIdentifications(string filePath, IList<AndromedaQueryStandard> queries, QueryType type)
        {
            var iden = new Identifications(queries, filePath, type);
            iden.Write();
            iden.DeepDispose();
        }
        static void WriteIdentificationsCross(string filePath, IList<AndromedaQueryStandard> queries, QueryType type)
        {
            var iden = new IdentificationsCross(queries, filePath, type);
            iden.Write();
            iden.DeepDispose();
        }

        static void WriteIdentificationsSp(string filePath, IList<AndromedaQuerySp> queries, ProteinSet proteinSet)
        {
            var iden = new IdentificationsSp(queries, filePath, proteinSet);
            iden.Write();
            iden.DeepDispose();
        }

        /// <summary>
        /// Unlike the other writers, no DeepDispose follows the write here.
        /// </summary>
        static void WriteIdentificationsDia(string filePath, IList<AndromedaQueryDia> queries)
        {
            var iden = new IdentificationsDia(queries, filePath);
            iden.Write();
        }

        /// <summary>
        /// Concatenates the queries from each file in the order of resFiles; within a file, queries
        /// keep the order in which they appear.
        /// </summary>
        public static AndromedaQuerySp[] ParseResSp(string[] resFiles, int minPepLen,
                ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQuerySp>();
            foreach (var fileQueries in resFiles.Select(resFile => ParseResSp(resFile, minPepLen, proteinSet)))
            {
                queries.AddRange(fileQueries);
            }
            return queries.ToArray();
        }

        /// <summary>
        /// Uses the same record layout as ParseRes(TextReader) but builds AndromedaQuerySp items.
        /// The try/finally closes the reader, and with it the FileStream, even when parsing throws.
        /// FileShare.ReadWrite lets the file be opened while another process holds it open for
        /// writing.
        /// </summary>
        public static AndromedaQuerySp[] ParseResSp(string resFile, int minPepLen,
            ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQuerySp>();
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);

            try
            {
                // The first line is a header. Its value after '=' is the comma-separated list of
                // fixed modifications, and an empty value gives none.
                string line = reader.ReadLine();
                string ms1Reps = line.Substring(line.IndexOf('=') + 1).Trim();
                string[] ms1RepNames = ms1Reps.Length > 0 ? ms1Reps.Split(',') : new string[0];

                AndromedaQuerySp q = null;
                int specIdx = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0) { continue; }
                    if (line.StartsWith(">"))
                    {
                        if (q != null)
                        {
                            queries.Add(q);
                        }
                        q = AndromedaQuerySp.FromString(line.Substring(1), ms1RepNames);

                        specIdx = 0;
                    }
                    else
                    {
                        // Lines before the first title have no query to attach to and are ignored.
                        if (q == null) { continue; }
                        q.Add(specIdx++, line, proteinSet, minPepLen);
                    }
                }
                // The last query has no following title to add it to the list, so it is added
                // after the loop.
                if (q != null)
                {
                    queries.Add(q);
                }
            }
            finally
            {
                reader.Close();
            }
            return queries.ToArray();
        }

        /// <summary>
        /// Opens the file allowing concurrent writers, delegates to the TextReader overload, and
        /// closes the reader after that overload returns.
        /// </summary>
        public static AndromedaQueryStandard[] ParseRes(string resFile, int minPepLen,
                ProteinSet proteinSet)
        {
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            var ret = ParseRes(reader, minPepLen, proteinSet);
            reader.Close();
            return ret;
        }

        /// <summary>
        /// Same opening and closing pattern as ParseRes(string), delegating to the Dia TextReader
        /// overload.
        /// </summary>
        public static AndromedaQueryDia[] ParseResDia(string resFile, int minPepLen,
                ProteinSet proteinSet)
        {
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            var ret = ParseResDia(reader, minPepLen, proteinSet);
            reader.Close();
            return ret;
        }
        /// <summary>
        /// Same opening and closing pattern as ParseRes(string), delegating to the cross TextReader
        /// overload.
        /// </summary>
        public static AndromedaQueryStandard[] ParseResCross(string resFile, int minPepLen,
                ProteinSet proteinSet)
        {
            var fs = new FileStream(resFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamReader(fs);
            var ret = ParseResCross(reader, minPepLen, proteinSet);
            reader.Close();
            return ret;
        }

        /// <summary>
        /// Expects a header line first; an empty reader leaves line null and the Substring call
        /// throws. Each later line is trimmed and blank lines are skipped. A line starting with
        /// '&gt;' closes the current query and opens a new one from the rest of the line; any other
        /// line is added to the open query with a running specIdx. For example, header, "&gt;A",
        /// "x", "y", "&gt;B", "z" yields two queries: A gets x as 0 and y as 1, and B gets z as 0.
        /// </summary>
        public static AndromedaQueryStandard[] ParseRes(TextReader reader, int minPepLen,
            ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQueryStandard>();
            string line = reader.ReadLine();
            // With no '=' in the header, IndexOf gives -1, so the whole trimmed line is taken. An
            // empty remainder gives an empty name array rather than one empty name.
            string ms1Reps = line.Substring(line.IndexOf('=') + 1).Trim();
            string[] ms1RepNames = ms1Reps.Length > 0 ? ms1Reps.Split(',') : new string[0];

            AndromedaQueryStandard q = null;
            int specIdx = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) { continue; }
                if (line.StartsWith(">"))
                {
                    if (q != null)
                    {
                        queries.Add(q);
                    }
                    q = AndromedaQueryStandard.FromString(line.Substring(1), ms1RepNames);

                    // specIdx counts the lines under the current title from 0, so it restarts for
                    // each new title.
                    specIdx = 0;
                }
                else
                {
                    if (q == null) { continue; }
                    q.Add(specIdx++, line, proteinSet, minPepLen);
                }
            }
            if (q != null)
            {
                queries.Add(q);
            }
            return queries.ToArray();
        }

        /// <summary>
        /// Uses the same record layout as ParseRes(TextReader). The title after '&gt;' is split by
        /// DiaUtils.ParseAplEntryTitle into a name, an MS1 scan and apex MS1 scan indices, which
        /// are combined with the header names to build each AndromedaQueryDia.
        /// </summary>
        public static AndromedaQueryDia[] ParseResDia(TextReader reader, int minPepLen,
            ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQueryDia>();
            string line = reader.ReadLine();
            string ms1Reps = line.Substring(line.IndexOf('=') + 1).Trim();
            string[] ms1RepNames = ms1Reps.Length > 0 ? ms1Reps.Split(',') : new string[0];

            AndromedaQueryDia q = null;
            int specIdx = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) { continue; }
                if (line.StartsWith(">"))
                {
                    if (q != null)
                    {
                        queries.Add(q);
                    }
                    var (name, ms1Scan, apexMs1ScanIdxs) = DiaUtils.ParseAplEntryTitle(line.Substring(1));
                    q = new AndromedaQueryDia(name, ms1Scan, apexMs1ScanIdxs, ms1RepNames);
                    specIdx = 0;
                }
                else
                {
                    if (q == null) { continue; }
                    q.Add(specIdx++, line, proteinSet, minPepLen);
                }
            }
            if (q != null)
            {
                queries.Add(q);
            }
            return queries.ToArray();
        }
        /// <summary>
        /// Line for line the same as ParseRes(TextReader), returning AndromedaQueryStandard items
        /// built the same way.
        /// </summary>
        public static AndromedaQueryStandard[] ParseResCross(TextReader reader, int minPepLen,
            ProteinSet proteinSet)
        {
            var queries = new List<AndromedaQueryStandard>();
            string line = reader.ReadLine();
            string ms1Reps = line.Substring(line.IndexOf('=') + 1).Trim();
            string[] ms1RepNames = ms1Reps.Length > 0 ? ms1Reps.Split(',') : new string[0];

            AndromedaQueryStandard q = null;
            int specIdx = 0;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) { continue; }
                if (line.StartsWith(">"))
                {
                    if (q != null)
                    {
                        queries.Add(q);
                    }
                    q = AndromedaQueryStandard.FromString(line.Substring(1), ms1RepNames);

                    specIdx = 0;
                }
                else
                {
                    if (q == null) { continue; }
                    q.Add(specIdx++, line, proteinSet, minPepLen);
                }
            }
            if (q != null)
            {
                queries.Add(q);
            }
            return queries.ToArray();
        }

        /// <summary>
        /// The number of groups into which every Parse entry point splits the res file list.
        /// Because this is a public mutable static, changing it changes which files each index
        /// selects for all later calls, so all callers in one run need the same value.
        /// </summary>
        public static int nsplit = 16;
    }
}
