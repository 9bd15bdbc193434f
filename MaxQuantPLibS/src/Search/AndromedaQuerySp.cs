/*
 * Query parsed from a header with RawFile, Index and Silind fields. It never sets QueryType, so
 * that keeps its default, and it cannot name a best peptide, so its hits are read through
 * GetPeptides. Add drops hits shorter than minLength, and fixed modifications are converted once
 * in the constructor.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using System.Collections.Generic;

namespace MaxQuantPLibS.Search
{
    public class AndromedaQuerySp : AndromedaQuery
    {
        public object FixedMods { get; private set; }

        public int ScanNum { get; private set; }

        public int Index { get; private set; }

        readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+)");
        readonly Regex regex1 = new Regex("Silind: (.*)");

        public AndromedaQuerySp(String line, String[] fixedMods)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            // ScanNum is taken from the Index field, while Index below is taken from the Silind
            // field.
            ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);
            // The greedy group takes everything after "Silind: " to the end of the line, so any
            // text after the number makes int.Parse throw.
            Index = int.Parse(regex1.Match(line).Groups[1].Value);
            FixedMods = TransformFixedMods(fixedMods);
        }
        
        /// <summary>
        /// The query of a result file's header line (without its '>'); fixedMods are the names
        /// listed in the file's first line.
        /// </summary>
        public static AndromedaQuerySp FromString(string line, string[] fixedMods)
        {
            return new AndromedaQuerySp(line, fixedMods);
        }

        public override AndromedaPeptide GetBestPeptide()
        {
            // Always throws; GetPeptides is the only way to read this query's hits.
            throw new NotSupportedException();
        }

        public override AndromedaPeptide[] GetPeptides()
        {
            return peptides.Values.ToArray();
        }

        public override void Dispose()
        {
            FixedMods = null;
            foreach (KeyValuePair<int, AndromedaPeptide> entry in peptides)
            {
                entry.Value.Dispose();
            }
            peptides.Clear();
        }

        public override void Add(int count, String line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = new AndromedaPeptide(line, proteinSet);
            // Repeated count keys throw ArgumentException from Dictionary.Add.
            if (peptide.Peptide1.Sequence.Length >= minLength) peptides.Add(count, peptide);
        }

        public override int Count { get { return peptides.Count; } }
    }
}
