using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Search {
    /// <summary>
    /// Query block of a DIA search result: the candidates for one clique spectrum, that is the
    /// fragment graph nodes (Clique) of one DIA window of a raw file. DIA headers carry no fixed
    /// modifications, so FixedMods is an empty index array.
    /// </summary>
    public class AndromedaQueryDia : AndromedaQuery {
        private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        public AndromedaQueryDia(string rawFile, int window, int[] clique, string[] ms1RepNames) {
            RawFile = rawFile;
            Window = window;
            Clique = clique;
            FixedMods = new ushort[0];
        }

        public int Window { get; }
        public int[] Clique { get; }
        public object FixedMods { get; private set; }

        public override int Count => peptides.Count;

        public override AndromedaPeptide[] GetPeptides() {
            return peptides.Values.ToArray();
        }

        /// <summary>
        /// Peptides shorter than minLength are dropped.
        /// </summary>
        public override void Add(int count, string line, ProteinSet proteinSet, int minLength) {
            AndromedaPeptide peptide = new AndromedaPeptide(line, proteinSet);
            if (peptide.Peptide1.Sequence.Length >= minLength) {
                peptides.Add(count, peptide);
            }
        }

        public override AndromedaPeptide GetBestPeptide() {
            AndromedaPeptide best = null;
            foreach (AndromedaPeptide p in peptides.Values) {
                if (best == null || p.Score > best.Score) {
                    best = p;
                }
            }
            return best;
        }

        public override void Dispose() {
            FixedMods = null;
            foreach (AndromedaPeptide p in peptides.Values) {
                p.Dispose();
            }
            peptides.Clear();
        }
    }
}
