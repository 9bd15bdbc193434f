/*
 * Holds the search result for each DIA query: the candidate peptides, the fixed modifications, a
 * clique index array and a flag saying whether the top candidate is forward. These are kept as
 * parallel arrays indexed by query and stored in a binary file. An instance is built either from
 * search queries, which sorts the candidates by score and drops queries that have none, or from
 * the stored file. Most accessors call Read when peptides is null, so the data can be loaded from
 * filePath on demand. The accessors and FillProteinToPepTable and ProcessPeptides read element 0
 * of each query as its best hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data.Plist;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MaxQuantPLibS.Search {
    public class IdentificationsDia {
        /// <summary>
        /// Source for Read and target for Write(); Write(string) replaces it.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Parallel to peptides. When built from queries it stays all false until
        /// SetIsHighestScoringCorrect is called.
        /// </summary>
        private bool[] isHighestScoringCorrect;

        /// <summary>
        /// Outer index is the query. When built from queries, the inner array is sorted by
        /// descending score.
        /// </summary>
        private AndromedaPeptide[][] peptides;
        public object[] FixedModifications { get; private set; }
        public int[][] Cliques { get; private set; }

        public int Count {
            get {
                if (peptides == null) {
                    Read();
                }
                return peptides.Length;
            }
        }

        /// <summary>
        /// Loads the whole file immediately, unlike the lazy Read used by the accessors.
        /// </summary>
        public static IdentificationsDia FromFile(string filePath) {
            Read(filePath, out AndromedaPeptide[][] peptides, out int[][] cliques, out object[] fixedModifications, out bool[] isHighestScoringCorrect);
            return new IdentificationsDia(filePath, peptides, cliques, fixedModifications, isHighestScoringCorrect);
        }

        public IdentificationsDia(string filePath, AndromedaPeptide[][] peptides, int[][] cliques,
            object[] fixedModifications, bool[] isHighestScoringCorrect) {
            this.filePath = filePath;
            this.peptides = peptides;
            Cliques = cliques;
            FixedModifications = fixedModifications;
            this.isHighestScoringCorrect = isHighestScoringCorrect;
        }

        public IdentificationsDia(IList<AndromedaQueryDia> queries, string filePath) {
            this.filePath = filePath;
            peptides = new AndromedaPeptide[queries.Count][];
            FixedModifications = new object[queries.Count];
            Cliques = new int[queries.Count][];

            for (int i = 0; i < queries.Count; i++) {
                AndromedaQueryDia query = queries[i];
                peptides[i] = query.GetPeptides();
                FixedModifications[i] = query.FixedMods;
                Cliques[i] = query.Clique;
                // Scores are negated so that ordering them ascending puts the best hit first. For
                // example, scores 30, 50 and 10 become -30, -50 and -10, which order as indices 1,
                // 0, 2, so the candidates end up as 50, 30, 10.
                var scores = new double[peptides[i].Length];
                for (int j = 0; j < scores.Length; j++) {
                    scores[j] = -peptides[i][j].Score;
                }
                int[] order = ArrayUtils.Order(scores);
                peptides[i] = ArrayUtils.SubArray(peptides[i], order);
            }
            // Queries without candidates are removed from all three arrays using the same index
            // list, so the arrays stay aligned. Later code reads element [0] of every query
            // without checking for an empty array.
            var notEmpty = new List<int>();
            for (int i = 0; i < peptides.Length; i++) {
                if (peptides[i].Length != 0) {
                    notEmpty.Add(i);
                }
            }
            peptides = ArrayUtils.SubArray(peptides, notEmpty);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, notEmpty);
            Cliques = ArrayUtils.SubArray(Cliques, notEmpty);
            // All flags start false here.
            isHighestScoringCorrect = new bool[peptides.Length];
        }


        /// <summary>
        /// Replaces all four arrays in memory with the contents of filePath.
        /// </summary>
        internal void Read() {
            Read(filePath, out AndromedaPeptide[][] p, out int[][] c, out object[] f, out bool[] h);
            peptides = p;
            Cliques = c;
            FixedModifications = f;
            isHighestScoringCorrect = h;
        }

        /// <summary>
        /// The file layout is an Int32 query count, followed for each query by an Int32 candidate
        /// count, the candidates, the fixed mods, a Boolean flag and an Int32 array of cliques.
        /// This must stay in step with Write.
        /// </summary>
        private static void Read(string filePath, out AndromedaPeptide[][] peptides, out int[][] cliques, out object[] fixedModifications, out bool[] isHighestScoringCorrect) {
            // A missing file yields zero queries instead of an exception.
            if (!System.IO.File.Exists(filePath)) {
                isHighestScoringCorrect = new bool[0];
                peptides = new AndromedaPeptide[0][];
                fixedModifications = new ushort[0][];
                cliques = new int[0][];
                return;
            }
            using (var reader = FileUtils.GetBinaryReader(filePath)) {
                int length = reader.ReadInt32();
                isHighestScoringCorrect = new bool[length];
                peptides = new AndromedaPeptide[length][];
                fixedModifications = new object[length];
                cliques = new int[length][];
                for (int i = 0; i < peptides.Length; i++) {
                    int num = reader.ReadInt32();
                    peptides[i] = new AndromedaPeptide[num];
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j] = new AndromedaPeptide(reader);
                    }
                    fixedModifications[i] = Identifications.ReadFixedMods(reader);
                    isHighestScoringCorrect[i] = reader.ReadBoolean();
                    cliques[i] = FileUtils.ReadInt32Array(reader);
                }
            }
        }

        internal void Write(string fullPath) {
            filePath = fullPath;
            Write();
        }

        /// <summary>
        /// Deletes any existing file, then writes the same layout that Read parses, field for
        /// field.
        /// </summary>
        public void Write() {
            if (System.IO.File.Exists(filePath)) {
                System.IO.File.Delete(filePath);
            }
            using (var writer = FileUtils.GetBinaryWriter(filePath)) {
                writer.Write(peptides.Length);
                for (int i = 0; i < peptides.Length; i++) {
                    writer.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j].Write(writer);
                    }
                    Identifications.WriteFixedMods(FixedModifications[i], writer);
                    writer.Write(isHighestScoringCorrect[i]);
                    FileUtils.Write(Cliques[i], writer);
                }
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Takes the top hit of each query that passes ValidPeptide and the score thresholds. For
        /// each of its proteins it records the sequence under the protein name, keeping the
        /// smallest IsMutated byte seen for that protein and sequence.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs,
            ProteinSet proteinSet, MaxQuantParams mqpar, MsmsData msmsData,
            GroupParams groupParams) {
            if (peptides == null) {
                Read();
            }
            foreach (AndromedaPeptide[] peps in peptides) {
                // ProteinIndex and IsMutated are read in parallel by the same index j in the loop
                // below.
                int[] proteinIndices = peps[0].Peptide1.ProteinIndex;
                byte[] haveMultMods = peps[0].Peptide1.IsMutated;
                string sequence = peps[0].Peptide1.Sequence;
                if (!DigestionUtil.ValidPeptide(sequence)) {
                    continue;
                }
                double score = peps[0].Score;
                double deltaScore = 0;
                PeptideModificationState modificationsWithoutNtAndSty = peps[0].Peptide1.Modifications.GetTrueModifications();
                // The minimum score depends on whether GetTrueModifications finds any
                // modification. For example, with minimum 0 for unmodified and 40 for modified
                // peptides, a score of 35 passes if the peptide is unmodified and is skipped if it
                // is modified.
                if (score < (modificationsWithoutNtAndSty.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides)) {
                    continue;
                }
                // deltaScore stays 0 here, so this check skips every query whenever the applicable
                // minimum delta score is above zero.
                if (deltaScore < (modificationsWithoutNtAndSty.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides)) {
                    continue;
                }
                for (int j = 0; j < proteinIndices.Length; j++) {
                    int proteinIndex = proteinIndices[j];
                    byte haveMultMod = haveMultMods[j];
                    string proteinName = proteinSet.GetName(proteinIndex);
                    if (!protIdToPepSeqs.ContainsKey(proteinName)) {
                        protIdToPepSeqs.Add(proteinName, new Dictionary<string, byte>());
                    }
                    string pepId = peps[0].Peptide1.Sequence;
                    if (!protIdToPepSeqs[proteinName].ContainsKey(pepId)) {
                        protIdToPepSeqs[proteinName].Add(pepId, haveMultMod);
                    } else {
                        // A sequence that is already recorded keeps the lower of its stored byte
                        // and the new one.
                        protIdToPepSeqs[proteinName][pepId] = Math.Min(protIdToPepSeqs[proteinName][pepId], haveMultMod);
                    }
                }
            }
        }

        /// <summary>
        /// For each query's top hit whose sequence is found in peptideSequences, adds one
        /// DiaEvidence to the matching modification-specific peptide and sets the uniqueness flags.
        /// identifiedPeptides is indexed in parallel with peptideSequences.
        /// </summary>
        internal void ProcessPeptides(int fileIndex, Dictionary<string, int> proteinIdToGroupIndex, GenericPeakListLayer peakList, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, ProteinSet proteinSet) {
            if (peptides == null) {
                Read();
            }
            for (int i = 0; i < peptides.Length; i++) {
                AndromedaPeptide peptide = peptides[i][0];
                // Array.BinarySearch needs peptideSequences sorted in default string order; a
                // negative result means the sequence is absent, and the query is skipped.
                int index = Array.BinarySearch(peptideSequences, peptide.Peptide1.Sequence);
                if (index < 0) {
                    continue;
                }
                // Collects the distinct protein groups hit by this peptide. Proteins missing from
                // proteinIdToGroupIndex are ignored.
                var hitGroupIs = new HashSet<int>();
                foreach (string proteinId in peptide.Peptide1.ProteinIndex.Select(proteinSet.GetName).Where(proteinIdToGroupIndex.ContainsKey)) {
                    int hitGroupI = proteinIdToGroupIndex[proteinId];
                    if (!hitGroupIs.Contains(hitGroupI)) {
                        hitGroupIs.Add(hitGroupI);
                    }
                }
                IdentifiedPeptide idPep = identifiedPeptides[index];
                // Evidence is grouped by the counts of true modifications; the entry is created
                // the first time a key is seen.
                var modifiedPeptide = peptide.Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
                if (!idPep.modifiedPeptides.ContainsKey(modifiedPeptide)) {
                    idPep.modifiedPeptides.Add(modifiedPeptide, new ModificationSpecificPeptide(idPep.Mass, modifiedPeptide));
                }
                ModificationSpecificPeptide modPep = idPep.modifiedPeptides[modifiedPeptide];
                int peakIndex = 15;
                int peakRtIndex = 14;
                int peakMzIndex = 16;
                int charge = 2;
                modPep.Evidence.Add(new DiaEvidence(fileIndex, peakIndex, peakRtIndex, peakMzIndex, peakIndex, charge));
                // A later query that maps to the same sequence overwrites both flags.
                idPep.UniqueProtein = peptide.Peptide1.ProteinIndex.Length == 1;
                idPep.UniqueGroup = hitGroupIs.Count == 1;
            }
        }


        public bool IsHighestScoringCorrect(int index) {
            return isHighestScoringCorrect[index];
        }

        /// <summary>
        /// Recomputes every flag from whether the top candidate IsForward; GetPeptidesAt loads the
        /// peptides if needed.
        /// </summary>
        public void SetIsHighestScoringCorrect(ProteinSet proteinSet) {
            for (int i = 0; i < isHighestScoringCorrect.Length; i++) {
                isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }
        }

        private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet) {
            return GetPeptidesAt(index)[0].IsForward(proteinSet);
        }

        public AndromedaPeptide[] GetPeptidesAt(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index];
        }

        /// <summary>
        /// Keeps the queries at the given indices, in the given order, across all parallel arrays.
        /// It does not call Read, so the peptides must already be loaded. Cliques may be null and
        /// is left null.
        /// </summary>
        internal void Extract(int[] indices) {
            peptides = ArrayUtils.SubArray(peptides, indices);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, indices);
            if (Cliques != null) {
                Cliques = ArrayUtils.SubArray(Cliques, indices);
            }
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, indices);
        }

        /// <summary>
        /// Returns the top score minus the score of the first lower-ranked candidate with a
        /// different sequence, or minus 0 if there is none. For example, candidates 50 (S1), 48
        /// (S1) and 30 (S2) give 20.
        /// </summary>
        public double GetDeltaScore(int index) {
            if (peptides == null) {
                Read();
            }
            AndromedaPeptide[] peps = peptides[index];
            double score = peps[0].Score;
            string seq = peps[0].Peptide1.Sequence;
            double sec = 0;
            for (int i = 1; i < peps.Length; i++) {
                if (!peps[i].Peptide1.Sequence.Equals(seq)) {
                    sec = peps[i].Score;
                    break;
                }
            }
            return score - sec;
        }

        public double GetHighestScore(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index][0].Score;
        }

        public string GetBestSequence(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index][0].Peptide1.Sequence;
        }

        public ModificationKey GetMods(int index) {
            if (peptides == null) {
                Read();
            }
            // The key is built from the top candidate only.
            ModificationKey modKey = new ModificationKey(peptides[index][0]);
            return modKey;
        }
    }
}
