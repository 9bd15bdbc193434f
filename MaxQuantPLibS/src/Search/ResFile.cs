/*
 * Generic parser for Andromeda result text. It reads a header listing the raw files, then queries
 * that start with '>' followed by their peptide lines. Query objects come from the injected
 * factory, so a single loop serves every query type.
 */
using System.Collections.Generic;
using System.IO;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MaxQuantPLibS.Search {
    public class ResFile<T> where T : AndromedaQuery {
        private readonly IAndromedaQueryFactory<T> _factory;

        public ResFile(IAndromedaQueryFactory<T> factory) {
            _factory = factory;
        }

        public T[] Parse(TextReader reader, int minPepLen, ProteinSet proteinSet) {
            var ret = new List<T>();
            var line = reader.ReadLine();
            // The reader must supply at least the header line. On empty input, line is null and
            // this call throws.
            var rawfilesStr = line.Substring(line.IndexOf('=') + 1).Trim();
            var rawFiles = (rawfilesStr.Length > 0) ? rawfilesStr.Split(',') : new string[0];
            T query = default(T);
            var peak = 0;
            while ((line = reader.ReadLine()) != null) {
                line = line.Trim();
                if (line.Length == 0) {
                    continue;
                }
                if (line.StartsWith(">")) {
                    // new query
                    if (query != null) {
                        ret.Add(query);
                    }
                    // The factory receives the query header without '>' along with the raw file
                    // list from the header.
                    query = _factory.Create(line.Substring(1), rawFiles);
                    peak = 0;
                } else {
                    if (query == null) {
                        continue;
                    }
                    // The protein set is passed through to each peptide, and the peak index
                    // restarts at 0 for each query.
                    query.Add(peak++, line, proteinSet, minPepLen);
                }
            }
            if (query != null) {
                ret.Add(query);
            }
            return ret.ToArray();
        }
    }
}
