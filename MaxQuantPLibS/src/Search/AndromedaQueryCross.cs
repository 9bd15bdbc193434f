/*
 * Query parsed from a header that carries RawFile, Index, Precursor and a type marker. It throws
 * on an unknown marker, and it keeps every hit Add receives without applying minLength. Fixed
 * modification names are converted once, in the constructor, through TransformFixedMods and held
 * in FixedMods.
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
    public class AndromedaQueryCross : AndromedaQuery
    {
        /// <summary>
        /// Holds either a ushort[] of modification indices or the original string[], whichever
        /// TransformFixedMods returned, and becomes null after Dispose.
        /// </summary>
        public object FixedMods { get; private set; }

        private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        /// <summary>
        /// Static, so one pattern object is shared by all instances; groups 1, 2 and 4 are read
        /// below.
        /// </summary>
        private static readonly Regex regex0 = 
            new Regex("RawFile: (.*) Index: ([0-9]+) Precursor: ([0-9]+) (_[peak|iso|multi]+_)");

        public int ScanNum { get; private set; }

        public AndromedaQueryCross(String line, String[] fixedMods)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            // ScanNum comes from the Index field; a header that doesn't match gives an empty
            // group, and int.Parse throws FormatException.
            ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);

            string type = regex0.Match(line).Groups[4].Value;
            switch (type)
            {
                case "_multi_":
                    this.QueryType = QueryType.Multiplet;
                    break;				
                case "_iso_":
                    this.QueryType = QueryType.Isotope;                        
                    break;
                case "_peak_":
                    this.QueryType = QueryType.Peak;
                    break;
                // Anything but the three exact markers throws, so no query is built with a default
                // type.
                default:
                    throw new Exception("Unknown type: " + type);
            }

            this.FixedMods = TransformFixedMods(fixedMods);
        }

        public override int Count { get { return peptides.Count; } }

        public override AndromedaPeptide[] GetPeptides()
        {
            return this.peptides.Values.ToArray();
        }

        public override void Dispose()
        {
            // FixedMods is cleared first, then each peptide is disposed and the map emptied, so a
            // repeated call has no further effect.
            this.FixedMods = null;
            foreach (KeyValuePair<int, AndromedaPeptide> entry in peptides)
            {
                entry.Value.Dispose();
            }
            peptides.Clear();
        }

        public override void Add(int count, String line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = new AndromedaPeptide(line, proteinSet);
            // No length filter is applied, and a repeated count throws ArgumentException from
            // Dictionary.Add.
            this.peptides.Add(count, peptide);
        }

        /// <summary>
        /// Highest score wins, ties keep the earlier peptide in enumeration order, and an empty
        /// collection gives null.
        /// </summary>
        public override AndromedaPeptide GetBestPeptide() {
            if(peptides.Count == 0) return null;
            AndromedaPeptide best = null;
            double score = Double.MinValue;
            foreach(AndromedaPeptide ap in peptides.Values) {
                if(ap.Score > score) {
                    best = ap;
                    score = ap.Score;
                }
            }
            return best;
        }
    }
}
