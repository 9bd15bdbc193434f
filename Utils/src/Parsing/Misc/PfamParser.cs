using System;
using System.IO;
using System.IO.Compression;

namespace Utils.Parsing.Misc
{
    /// <summary>
    /// Reads a Pfam alignment file in Stockholm format (for example Pfam-A.full, plain or
    /// gzipped) and calls the handler once per family, at its "//" line. The family's
    /// accession comes from "#=GF AC", its name from "#=GF ID", and each
    /// "#=GS name/start-end AC accession" line adds one UniProt region.
    /// </summary>
    public class PfamParser
    {
        public PfamParser(string file, HandlePfamEntry handler)
        {
            using (Stream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                var head = new byte[2];
                var n = fs.Read(head, 0, 2);
                fs.Seek(0, SeekOrigin.Begin);
                var gz = n == 2 && head[0] == 0x1f && head[1] == 0x8b;
                using (var reader = new StreamReader(gz ? new GZipStream(fs, CompressionMode.Decompress) : fs))
                    Parse(reader, handler);
            }
        }

        private static void Parse(TextReader reader, HandlePfamEntry handler)
        {
            var entry = new PfamEntry();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("//"))
                {
                    if (entry.Identifier != null) handler(entry);
                    entry = new PfamEntry();
                }
                else if (line.StartsWith("#=GF AC"))
                    entry.Identifier = StripVersion(line.Substring(7).Trim());
                else if (line.StartsWith("#=GF ID"))
                    entry.Name = line.Substring(7).Trim();
                else if (line.StartsWith("#=GS "))
                {
                    var toks = line.Substring(5).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (toks.Length < 3 || toks[1] != "AC") continue;
                    var slash = toks[0].LastIndexOf('/');
                    var dash = toks[0].IndexOf('-', slash + 1);
                    if (slash < 0 || dash < 0) continue;
                    entry.Uniprots.Add(StripVersion(toks[2]) + ";" + toks[0].Substring(slash + 1, dash - slash - 1) + ";" +
                                       toks[0].Substring(dash + 1));
                }
            }
            if (entry.Identifier != null) handler(entry);
        }

        private static string StripVersion(string acc)
        {
            var dot = acc.IndexOf('.');
            return dot < 0 ? acc : acc.Substring(0, dot);
        }
    }
}
