/*
 * Query parsed from a header with the same layout as AndromedaQueryCross, which rejects unknown
 * type markers by throwing. Fixed modification names are converted once into FixedMods. Add keeps
 * hits whose first peptide is at least minLength long, keyed by count, and GetBestPeptide returns
 * the highest-scoring one.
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
    public class AndromedaQueryStandard : AndromedaQuery
    {
        public int ScanNum { get; private set; }

        public object FixedMods { get; private set; }

        private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        /// <summary>
        /// Static and shared by all instances; groups 1, 2 and 4 give the raw file, the scan number
        /// and the type marker.
        /// </summary>
        private static readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+) Precursor: ([0-9]+) (_[peak|iso|multi]+_)");

        public AndromedaQueryStandard(String line, String[] fixedMods)
        {
            RawFile = regex0.Match(line).Groups[1].Value;
            // The Index field becomes ScanNum; a header that doesn't match leaves group 2 empty,
            // and int.Parse throws FormatException.
            ScanNum = int.Parse(regex0.Match(line).Groups[2].Value);

            string type = regex0.Match(line).Groups[4].Value;
            switch(type) {
                case "_multi_":
                    this.QueryType = QueryType.Multiplet;
                    break;                
                case "_iso_":
                    this.QueryType = QueryType.Isotope;                        
                    break;
                case "_peak_":
                    this.QueryType = QueryType.Peak;
                    break;
                default: 
                    // Only _multi_, _iso_ and _peak_ are accepted, and the exception message
                    // carries whatever text was found, including an empty string.
                    throw new Exception("Unknown type: " + type);
            }
            // Runs only after the type is accepted, so a rejected header never converts
            // modifications.
            this.FixedMods = TransformFixedMods(fixedMods);
        }

        /// <summary>
        /// The query of a result file's header line (without its '>'); fixedMods are the names
        /// listed in the file's first line.
        /// </summary>
        public static AndromedaQueryStandard FromString(string line, string[] fixedMods)
        {
            return new AndromedaQueryStandard(line, fixedMods);
        }

        public override int Count { get { return peptides.Count; } }

        public override AndromedaPeptide[] GetPeptides()
        {
            return this.peptides.Values.ToArray();
        }

        public override void Dispose()
        {
            this.FixedMods = null;
            // Each peptide is disposed, then the map is cleared, so Count drops to 0 and a second
            // call does nothing more.
            foreach(KeyValuePair<int, AndromedaPeptide> entry in this.peptides) {
                entry.Value.Dispose();
            }
            peptides.Clear();
        }

        public override void Add(int count, String line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = new AndromedaPeptide(line, proteinSet);
            // A duplicate count throws ArgumentException, while a short peptide is just skipped.
            if (peptide.Peptide1.Sequence.Length >= minLength) peptides.Add(count, peptide);
        }

        public override AndromedaPeptide GetBestPeptide()
        {
            // A strict comparison keeps the first peptide among equal scores, and an empty
            // collection returns null.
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
