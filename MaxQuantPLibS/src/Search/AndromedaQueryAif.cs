/*
 * Query whose constructor reads the raw file, index and query type from a header line. Add then
 * keeps only hits whose first peptide is at least minLength long, keyed by their count, and
 * GetBestPeptide picks the highest-scoring one.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using System.Collections.Generic;

namespace MaxQuantPLibS.Search
{
    public class AndromedaQueryAif : AndromedaQuery
    {
        public int Index { get; private set; }

        readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+) (_[peak|iso|multi]+_)");
        readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        public AndromedaQueryAif(String line)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            // A header that doesn't match leaves the group values empty, so int.Parse throws
            // FormatException here.
            Index = int.Parse(regex0.Match(line).Groups[2].Value);
            // Type text other than the three exact markers leaves QueryType at its default value
            // instead of throwing.
            switch (regex0.Match(line).Groups[3].Value)
            {
                case "_multi_": QueryType = QueryType.Multiplet; break;
                case "_iso_": QueryType = QueryType.Isotope; break;
                case "_peak_": QueryType = QueryType.Peak; break;
            }
        }

        /// <summary>
        /// The strict &gt; keeps the first of equally scored peptides in enumeration order, and an
        /// empty collection gives null.
        /// </summary>
        public override AndromedaPeptide GetBestPeptide()
        {
            if (peptides.Count == 0) return null;
            AndromedaPeptide best = null;
            double score = Double.MinValue;
            foreach (AndromedaPeptide ap in peptides.Values)
            {
                if (ap.Score > score)
                {
                    best = ap;
                    score = ap.Score;
                }
            }
            return best;
        }

        public override int Count { get { return peptides.Count; } }

        public override AndromedaPeptide[] GetPeptides()
        {
            return peptides.Values.ToArray();
        }

        public override void Dispose()
        {
            // Each peptide is disposed before the dictionary is cleared, so a second call finds
            // nothing left to do.
            foreach (KeyValuePair<int, AndromedaPeptide> entry in peptides)
            {
                entry.Value.Dispose();
            }
            peptides.Clear();
        }

        public override void Add(int count, String line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = new AndromedaPeptide(line, proteinSet);
            // Shorter peptides are dropped silently, and Dictionary.Add throws ArgumentException
            // if count is already a key.
            if (peptide.Peptide1.Sequence.Length >= minLength) peptides.Add(count, peptide);
        }
    }
}
