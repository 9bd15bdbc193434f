/*
 * Parses the ## meta-information lines of a VCF file and keeps them unchanged for Write. Parser
 * sorts each line by its key into typed lists of INFO, FILTER, FORMAT, ALT and contig entries,
 * single SAMPLE and PEDIGREE values, and a dictionary for all other keys. Contigs are numbered in
 * the order they appear, and RefName2Id maps each contig ID to that number, which is also its
 * index in Contigs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Utils.Parser.Ngs.Positions.VCF.Head
{
    public class VcfHead
    {
        private string FileFormat { get; set; }
        private Dictionary<string, string> AdditionalFields { get; set; }
        private List<Info> InfoFields { get; set; }
        private List<Filter> FilterFields { get; set; }
        private List<Format> FormatFields { get; set; }
        private List<Alt> AltFields { get; set; }
        internal List<Contig> Contigs { get; private set; }
        private Sample Samples { get; set; }
        private Pedigree Pedigrees { get; set; }
        private List<string> Comments { get; set; }
        private List<string> _headLines;
        public Dictionary<string, int> RefName2Id { get; set; }

        /// <summary>
        /// Reads lines while they start with "##"; the first line that does not, such as the #CHROM
        /// column line, is read and dropped. Disposing the reader also closes the given stream.
        /// </summary>
        public VcfHead(Stream stream)
        {
            using (var sr = new StreamReader(stream))
            {
                string line;
                var headLines = new List<string>();
                while ((line = sr.ReadLine()) != null && line.StartsWith("##",
                    StringComparison.OrdinalIgnoreCase))
                {
                    headLines.Add(line);
                }

                _headLines = headLines;
                Parser(headLines);
            }
        }
        public VcfHead(List<string> headLines)
        {
            _headLines = headLines;
            Parser(headLines);
        }

        /// <summary>
        /// Returns the stored meta lines joined by "\n", with no trailing newline and without the
        /// #CHROM line.
        /// </summary>
        public string Write()
        {
            return string.Join("\n", _headLines);
        }

        private void Parser(List<string> headLines)
        {
            // The first line must start with "##fileformat="; a line shorter than 13 characters
            // throws from Substring, and an empty list throws on indexing.
            if (headLines[0].Substring(0, 13) == "##fileformat=")
            {
                FileFormat = headLines[0].Remove(0, 13);
            }
            else
            {
                throw new Exception("VCFHead: A single 'fileformat' field is always required and must be the first line in the File");
            }

            AdditionalFields = new Dictionary<string, string>();
            InfoFields = new List<Info>();
            FilterFields = new List<Filter>();
            FormatFields = new List<Format>();
            AltFields = new List<Alt>();
            Contigs = new List<Contig>();
            Comments = new List<string>();
            RefName2Id = new Dictionary<string, int>();
            for (var i = 1; i < headLines.Count; i++)
            {
                // The key is the text between "##" and the first "=". For
                // "##INFO=<ID=DP,Number=1>", '=' is at index 6, so indexOfField is 7 and field is
                // Substring(2, 4) = "INFO". A line without '=' gives a negative length and throws.
                var indexOfField = headLines[i].IndexOf('=') + 1;
                var field = headLines[i].Substring(2, indexOfField - 3);
                switch (field)
                {
                    case "INFO":
                        // The value skips the character after '=' and drops the last character,
                        // which are the angle brackets: Substring(8, 23 - 7 - 2) gives
                        // "ID=DP,Number=1", and FieldToDict turns that into key–value pairs.
                        InfoFields.Add(new Info(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)))
                        );
                        break;
                    case "FILTER":
                        FilterFields.Add(new Filter(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)))
                        );
                        break;
                    case "FORMAT":
                        FormatFields.Add(new Format(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)))
                        );
                        break;
                    case "ALT":
                        AltFields.Add(new Alt(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)))
                        );
                        break;
                    // Comment lines are not parsed, but they stay in the lines that Write returns.
                    case "comment":
                        break;
                    case "contig":
                        var tmp = new Contig(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)));
                        // The number is taken before the add, so the first contig gets 0. A
                        // repeated contig ID throws from Dictionary.Add.
                        RefName2Id.Add(tmp.ID, Contigs.Count);
                        Contigs.Add(tmp);
                        break;
                    case "SAMPLE":
                        // A later SAMPLE or PEDIGREE line replaces an earlier one.
                        Samples = new Sample(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2))
                        );
                        break;
                    case "PEDIGREE":
                        Pedigrees = new Pedigree(
                            FieldToDict(headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2))
                        );
                        break;
                    default:
                        // Each other key may appear only once; a second line with the same key
                        // throws.
                        AdditionalFields.Add(
                            field,
                            headLines[i].Substring(indexOfField + 1, headLines[i].Length - indexOfField - 2)
                        );
                        break;
                }
            }
        }

        private static Dictionary<string, string> FieldToDict(string fieldDescription)
        {
            // Only key=alnum (dots allowed) or key="quoted" pairs are kept. The quoted match is greedy, so it
            // runs to the last quote on the line. Splitting at every "=" cuts off any value text
            // after a second "=", and a repeated key throws.
            return Regex.Matches(fieldDescription, "[A-z]+=[A-z0-9.]+|[A-z]+=\".*\"").Cast<Match>().Select(m => m.Value).ToArray().Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
        }
    }
}
