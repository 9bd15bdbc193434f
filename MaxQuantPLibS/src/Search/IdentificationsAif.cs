/*
 * Holds the peptide identifications of one all-ion-fragmentation search: for each query id, a
 * candidate peptide list sorted best score first, plus a flag saying whether the best candidate is
 * forward. The data are built from search queries or read lazily from a binary file, and kept as
 * three parallel arrays sorted ascending by query id with no repeated ids. Binary searches rely on
 * that order, and Reduce restores it after construction and Merge. Consumers rescore each top
 * candidate against its spectrum. FillProteinToPepTable records which proteins keep passing
 * peptides, and ProcessPeptides turns valid hits into multiplet or isotope evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MaxQuantLibS.Data;

using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using BaseLibS.Parse;

using MsLib;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;

using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Features;

namespace MaxQuantPLibS.Search
{
    public class IdentificationsAif
    {
        /// <summary>
        /// Backing file for Read, Write and Exists. Every lazy getter loads from here when the
        /// arrays are null.
        /// </summary>
        private string filePath;
        /// <summary>
        /// One candidate array per query, aligned with indices. Element 0 is always treated as the
        /// best hit, so each row must be sorted by descending score and be non-empty.
        /// </summary>
        private AndromedaPeptide[][] peptides;
        /// <summary>
        /// Query ids (multiplet, isotope-cluster or peak ids, depending on type), kept ascending
        /// and unique so Array.BinarySearch works on them.
        /// </summary>
        private int[] indices;
        /// <summary>
        /// Decides how ProcessPeptides resolves a query id into a peak-list object. It is stored in
        /// the file as the codes 0, 1 and 2.
        /// </summary>
        private QueryType type;
        /// <summary>
        /// Per-query flag, aligned with indices: true when the top candidate is forward in the
        /// protein set. The accessors never trigger a lazy Read.
        /// </summary>
        private bool[] isHighestScoringCorrect;

        /// <summary>
        /// Creates an empty shell whose arrays stay null until the first accessor calls Read on
        /// filePath.
        /// </summary>
        internal IdentificationsAif(string filePath) {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds the sorted, de-duplicated arrays from raw queries. The forward flag is decided
        /// here, once, against the protein set that is passed in.
        /// </summary>
        internal IdentificationsAif(IList<AndromedaQueryAif> queries, string filePath,
            QueryType type, ProteinSet proteinSet)
        {
            this.filePath = filePath;
            this.type = type;
            indices = new int[queries.Count];
            peptides = new AndromedaPeptide[queries.Count][];
            for (int i = 0; i < indices.Length; i++)
            {
                // The ids are copied out first so that a single ordering permutation can reorder
                // both ids and queries together.
                indices[i] = queries[i].Index;
            }
            int[] order = ArrayUtils.Order(indices);
            indices = ArrayUtils.SubArray(indices, order);
            queries = ArrayUtils.SubArray(queries, order);

            for (int i = 0; i < queries.Count; i++)
            {
                peptides[i] = queries[i].GetPeptides();
                double[] scores = new double[peptides[i].Length];
                for (int j = 0; j < scores.Length; j++)
                {
                    // Negating the scores makes an ascending ordering put the highest score at
                    // position 0, which GetHighestScore, GetBestSequence and the scoring code
                    // read. For example, scores 12, 30, 7 become -12, -30, -7, giving the order
                    // 30, 12, 7.
                    scores[j] = -peptides[i][j].Score;
                }
                int[] ord = ArrayUtils.Order(scores);
                peptides[i] = ArrayUtils.SubArray(peptides[i], ord);
            }
            // Queries with no candidates are dropped, because every later step dereferences
            // element 0 of each row.
            List<int> validIndices = new List<int>();
            for (int i = 0; i < indices.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    validIndices.Add(i);
                }
            }
            int[] validInd = validIndices.ToArray();
            indices = ArrayUtils.SubArray(indices, validInd);
            peptides = ArrayUtils.SubArray(peptides, validInd);
            isHighestScoringCorrect = new bool[indices.Length];
            for (int i = 0; i < isHighestScoringCorrect.Length; i++)
            {
                // Must run after the empty rows are removed and before Reduce, so that each flag
                // follows its row when duplicates are collapsed.
                isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }
            // Two queries can share the same id. Reduce keeps only the one whose top candidate
            // scores higher, and it needs the ids already sorted, which the code above ensures.
            Reduce(indices, peptides, isHighestScoringCorrect, out indices, out peptides, out isHighestScoringCorrect);
        }

        internal int GetNmods(int index)
        {
            if (peptides == null) Read();
            // Counts the non-label modifications of the best candidate only. The index is a
            // position in the arrays, not a query id.
            return peptides[index][0].Peptide1.Modifications.CountNonlabel;
        }

        public ModificationKey GetMods(int index)
        {
            if (peptides == null) Read();
            return new ModificationKey(peptides[index][0]);
        }

        public int Count
        {
            get
            {
                // This getter checks indices rather than peptides. It has the same effect, because
                // Read fills both together. If the file does not exist, Read leaves indices null.
                if (indices == null) Read();
                return indices.Length;
            }
        }

        internal int[] Indices
        {
            get
            {
                if (indices == null) Read();
                return indices;
            }
        }

        internal AndromedaPeptide[][] Peptides
        {
            get
            {
                if (peptides == null) Read();
                return peptides;
            }
        }


        /// <summary>
        /// Redirects later Read, Write and Exists calls to another file. It does not touch any data
        /// already loaded.
        /// </summary>
        internal string FilePath
        {
            set { filePath = value; }
        }

        public AndromedaPeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null) Read();
            return peptides[index];
        }

        public double GetHighestScore(int index)
        {
            if (peptides == null) Read();
            return peptides[index][0].Score;
        }

        /// <summary>
        /// Returns the best score minus the score of the first lower-ranked candidate with a
        /// different sequence. Candidates with the same sequence but other modifications are
        /// skipped. For example, with scores 80 (PEPTIDE), 75 (PEPTIDE) and 60 (OTHER), the result
        /// is 80 - 60 = 20. If all candidates share the sequence, next stays 0 and the whole best
        /// score is returned.
        /// </summary>
        public double GetDeltaScore(int index)
        {
            if (peptides == null) Read();
            AndromedaPeptide[] pep = peptides[index];
            double max = pep[0].Score;
            string highestScoringPeptideSequence = pep[0].Peptide1.Sequence;
            double next = 0;
            for (int i = 1; i < pep.Length; i++) {
                if (!pep[i].Peptide1.Sequence.Equals( highestScoringPeptideSequence )) {
                    next = pep[i].Score;
                    break;
                }
            }
            return max - next;
        }

        public string GetBestSequence(int index)
        {
            if (peptides == null) Read();
            return peptides[index][0].Peptide1.Sequence;
        }

        /// <summary>
        /// Used only while constructing the object. Afterwards, the cached flag array answers the
        /// question.
        /// </summary>
        private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
        {
            return GetPeptidesAt(index)[0].IsForward(proteinSet);
        }

        public bool IsHighestScoringCorrect(int index)
        {
            return isHighestScoringCorrect[index];
        }

        internal bool[] HighestScoringCorrect
        {
            get { return isHighestScoringCorrect; }
        }

        /// <summary>
        /// Looks a row up by query id, not by position. It returns null when the id is absent.
        /// </summary>
        internal AndromedaPeptide GetTopPeptideByIndex(int index)
        {
            AndromedaPeptide[] peps = GetPeptidesByIndex(index);
            return peps == null ? null : peps[0];
        }

        internal AndromedaPeptide[] GetPeptidesByIndex(int index)
        {
            int i = GetIndByIndex(index);
            return i < 0 ? null : peptides[i];
        }

        /// <summary>
        /// Converts a query id into an array position by binary search over the ascending ids. Any
        /// negative search result becomes -1, so callers only need to test i &lt; 0.
        /// </summary>
        internal int GetIndByIndex(int scanNumber)
        {
            if (peptides == null) Read();
            // Read returns without assigning anything when the file is missing, so indices can
            // still be null here.
            if(indices == null) return - 1;
            int ind = Array.BinarySearch(indices, scanNumber);
            if (ind < 0) return -1;
            return ind;
        }

        /// <summary>
        /// The file format is: an int32 count, then per query the int32 id, an int32 candidate
        /// count, each candidate in AndromedaPeptide's own format, and a bool flag. A single
        /// trailing type byte ends the file. The data are assumed to be in the order Write
        /// produced, so no sorting is redone.
        /// </summary>
        internal void Read()
        {
            if(!File.Exists(filePath)) { return; }
            using (BinaryReader reader = FileUtils.GetBinaryReader(filePath))
            {
                int n = reader.ReadInt32();
                indices = new int[n];
                peptides = new AndromedaPeptide[n][];
                isHighestScoringCorrect = new bool[n];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices[i] = reader.ReadInt32();
                    int m = reader.ReadInt32();
                    peptides[i] = new AndromedaPeptide[m];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = new AndromedaPeptide(reader);
                    }
                    isHighestScoringCorrect[i] = reader.ReadBoolean();
                }
                // Codes 0, 1 and 2 match the ones Write emits. Any other byte leaves type
                // unchanged.
                switch (reader.ReadByte())
                {
                    case 0: type = QueryType.Multiplet; break;
                    case 1: type = QueryType.Isotope; break;
                    case 2: type = QueryType.Peak; break;
                }
                reader.Close();
            }
        }

        public void Write()
        {
            // The existing file is deleted first, so a rewrite never keeps trailing bytes from a
            // longer earlier file.
            if(File.Exists(filePath)) { File.Delete(filePath); }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                writer.Write(indices.Length);
                for (int i = 0; i < indices.Length; i++)
                {
                    writer.Write(indices[i]);
                    writer.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j].Write(writer);
                    }
                    writer.Write(isHighestScoringCorrect[i]);
                }
                switch (type)
                {
                    case QueryType.Multiplet: writer.Write((byte)0); break;
                    case QueryType.Isotope: writer.Write((byte)1); break;
                    case QueryType.Peak: writer.Write((byte)2); break;
                }
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Replaces all three arrays as given, with no sorting or length check. Callers must supply
        /// aligned arrays with ids ascending and unique.
        /// </summary>
        internal void SetData(int[] indicesIn, AndromedaPeptide[][] peptidesIn, bool[] isHighestScoringCorrectIn)
        {
            indices = indicesIn;
            peptides = peptidesIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
        }

        /// <summary>
        /// Keeps only the rows at the given positions, in the given order. The positions must be
        /// ascending to preserve the sorted-id rule.
        /// </summary>
        public void Extract(int[] inds)
        {
            indices = ArrayUtils.SubArray(indices, inds);
            peptides = ArrayUtils.SubArray(peptides, inds);
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, inds);
        }

        /// <summary>
        /// For each query whose best candidate passes rescoring, maps every protein of that
        /// candidate to its sequence with a mutation flag. A sequence seen again for the same
        /// protein keeps the smaller flag.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, ProteinSet proteinSet, MaxQuantParams mqpar, MsmsDataAif msmsData, GroupParams param)
        {
            if (peptides == null)
            {
                Read();
            }

            for (int n = 0; n < peptides.Length; n++)
            {
                AndromedaPeptide[] pList = peptides[n];
                AndromedaPeptide p0 = pList[0];
                int[] ids = p0.Peptide1.ProteinIndex;
                byte[] mutated = p0.Peptide1.IsMutated;
                if (!DigestionUtil.ValidPeptide(p0.Peptide1.Sequence))
                {
                    continue;
                }

                int scanNumber = indices[n];
                string sequence = p0.Peptide1.Sequence;

                if (!DigestionUtil.ValidPeptide(sequence))
                {
                    continue;
                }
                // The enzymes are rebuilt on every pass through the loop. They are only used to
                // count missed cleavages.
                var enzymes = Tables.ToEnzymes(param.enzymes);
                var enzymeMode = param.enzymeMode;
                double[] massesSpec;
                float[] intensitiesSpec;
                int[] weightsSpec;
                int[] corrGroups;
                string[] silPerIso;
                float[] corrSpec;
                // The query id doubles as the spectrum key in msmsData.
                msmsData.GetSpectrumAt(scanNumber, out massesSpec, out intensitiesSpec, out weightsSpec, out corrGroups, out silPerIso, out corrSpec);
                PeptideModificationState pms = p0.Peptide1.Modifications.GetTrueModifications();
                FragmentationType frag = FragmentationType.hcd;
                bool consecutiveCleavages = false;
                // Missed cleavages are only counted for specific digestion. Any other enzyme mode
                // scores with ncleave 0.
                int ncleave = enzymeMode != EnzymeMode.Specific ? 0 :
                    DigestionUtil.GetNcleave(enzymes, mqpar.independentEnzymes, sequence, out consecutiveCleavages);
                // The stored search score is not reused: the top candidate is scored again against
                // the spectrum with the AIF tolerance and topx settings, in HCD mode.
                double score = CalcAndromedaScoreAif(p0, mqpar.aifMsmsTol, true, mqpar.aifTopx, 100,
                    mqpar.fixedModifications, massesSpec, intensitiesSpec, corrGroups, weightsSpec, silPerIso, corrSpec, frag,
                    param.GetLabels(), true, ncleave, consecutiveCleavages, mqpar.epsilonMutationScore, mqpar.connected,
                    (float)mqpar.connectedScore0, (float)mqpar.connectedScore1, (float)mqpar.connectedScore2, mqpar.etdIncludeB);
                double deltaScore = CalcAndromedaDeltaScoreAif(pList, sequence,
                    score, mqpar.aifMsmsTol, true, mqpar.aifTopx, 100,
                    mqpar.fixedModifications, massesSpec, intensitiesSpec, corrGroups, weightsSpec, silPerIso, corrSpec, frag,
                    param.GetLabels(), true, ncleave, consecutiveCleavages, mqpar.epsilonMutationScore, mqpar.connected,
                    (float)mqpar.connectedScore0, (float)mqpar.connectedScore1, (float)mqpar.connectedScore2, mqpar.etdIncludeB);

                // Peptides with no true modifications use the unmodified thresholds, and any
                // modified peptide uses the stricter modified ones. Failing either the score or
                // the delta-score test skips the query.
                double scoreThreshold = pms.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides;
                if (score < scoreThreshold) continue;
                double deltaScoreThreshold = pms.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides;
                if (deltaScore < deltaScoreThreshold) continue;
                for (int i = 0; i < ids.Length; i++)
                {
                    int id = ids[i];
                    byte mut = mutated[i];
                    string protId = proteinSet.GetName(id);
                    if (!protIdToPepSeqs.ContainsKey(protId))
                    {
                        protIdToPepSeqs.Add(protId, new Dictionary<string, byte>());
                    }
                    string pepSeq = p0.Peptide1.Sequence;
                    if (!protIdToPepSeqs[protId].ContainsKey(pepSeq))
                    {
                        protIdToPepSeqs[protId].Add(pepSeq, mut);
                    }
                    else
                    {
                        // The smaller flag wins. For example, if the same sequence is recorded for
                        // a protein first with flag 1 and later with 0, the entry ends as 0.
                        protIdToPepSeqs[protId][pepSeq] = Math.Min(protIdToPepSeqs[protId][pepSeq], mut);
                    }
                }
            }
        }

        /// <summary>
        /// Rescoring counterpart of GetDeltaScore. It scores the first candidate, in stored order,
        /// whose sequence differs from the given one and subtracts that score from the given score.
        /// If no candidate differs, it returns the score unchanged, matching a second-best score of
        /// 0.
        /// </summary>
        private static double CalcAndromedaDeltaScoreAif (IList<AndromedaPeptide> peps, string sequence,
            double score, double ms2Tol, bool inPpm, int topx, double topxWindow,
            string[] fixedModifications, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts,
            float[] specCorr, FragmentationType fragType, IList<string[]> labelMods,
            bool dependentLosses, int ncleave, bool consecutiveCleave, bool epsilonMutationScore, 
            bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB) {
            for (int i = 1; i < peps.Count; i++) {
                if (!Equals(peps[i].Peptide1.Sequence, sequence)) {
                    double second = CalcAndromedaScoreAif(peps[i], ms2Tol, inPpm,
                        topx, topxWindow, fixedModifications, specMasses, specIntensities, specWeights,
                        specSilInds, specAacounts, specCorr, fragType, labelMods, dependentLosses, ncleave, consecutiveCleave,
                        epsilonMutationScore, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB);
                    return score - second;
                }
            }
            return score;
        }

        /// <summary>
        /// Turns one candidate's modification state and the run settings into the arrays
        /// AndromedaScorePositioning.CalcAndromedaScore expects, and returns its score. All other
        /// outputs of that call are discarded.
        /// </summary>
        private static double CalcAndromedaScoreAif (AndromedaPeptide p, double ms2Tol, bool inPpm, int topx, 
            double topxWindow, string[] fixedModifications, double[] specMasses, float[] specIntensities, 
            int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, 
            IList<string[]> labelMods, bool dependentLosses,
            int ncleave, bool consecutiveCleave, bool epsilonMutationScore, bool connected, float connectedScore0,
            float connectedScore1, float connectedScore2, bool etdIncludeB)
        {
            int charge = p.Charge;
            double mass = p.Mass;
            string sequence = p.Peptide1.Sequence;
            PeptideModificationState pms = p.Peptide1.Modifications.GetTrueModifications();

            List<string> fixedMods = new List<string>();
            foreach (string m in fixedModifications)
            {
                fixedMods.Add(m);
            }
            // The fixed-modification masses are keyed by amino acid and sorted by residue letter,
            // so that the parallel arrays aasFixed and massesFixed stay aligned.
            Dictionary<char, double> dict = MolUtil.GetConflictingModMasses(fixedMods.ToArray());
            char[] aasFixed = dict.Keys.ToArray();
            Array.Sort(aasFixed);
            double[] massesFixed = new double[aasFixed.Length];
            for (int j = 0; j < massesFixed.Length; j++)
            {
                massesFixed[j] = dict[aasFixed[j]];
            }
            Modification fixedNterm, fixedCterm;
            MolUtil.GetTerminalModifications(fixedModifications, out fixedNterm, out fixedCterm);
            // Label modifications are resolved by name through Tables.Modifications, one array per
            // label state. A null label list yields no states.
            Modification[][] mLabels = labelMods == null ? new Modification[0][] : new Modification[labelMods.Count][];
            for (int i = 0; i < mLabels.Length; i++)
            {
                mLabels[i] = new Modification[labelMods[i].Length];
                for (int j = 0; j < mLabels[i].Length; j++)
                {
                    mLabels[i][j] = Tables.Modifications[labelMods[i][j]];
                }
            }
            Dictionary<char, double>[] repLabelMasses = null;
            // The per-state replacement masses are built only when there are at least two label
            // states; otherwise null is passed. Dictionary.Add throws if two modifications in one
            // state target the same amino acid.
            if (mLabels.Length > 1)
            {
                repLabelMasses = new Dictionary<char, double>[mLabels.Length];
                for (int i = 0; i < repLabelMasses.Length; i++)
                {
                    repLabelMasses[i] = new Dictionary<char, double>();
                    foreach (Modification label in mLabels[i])
                    {
                        for (int j = 0; j < label.AaCount; j++)
                        {
                            repLabelMasses[i].Add(label.GetAaAt(j),
                                label.DeltaMass);
                        }
                    }
                }
            }

            // The positional modification state is collapsed into per-type counts and converted
            // into the name and count arrays the scorer takes.
            PeptideModificationCounts pmc = pms.ProjectToCounts();
            ushort[] modInds = pmc.ModificationTypes;
            string[] mods = new string[modInds.Length];
            int[] counts = new int[modInds.Length];
            for (int i = 0; i < modInds.Length; i++)
            {
                mods[i] = Tables.ModificationList[modInds[i]].Name;
                counts[i] = pmc.GetModificationCount(modInds[i]);
            }
            // The mutation flag reaches the scorer only when epsilonMutationScore is set;
            // otherwise it is 0.
            return AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
                Modification2.FromStrings(fixedModifications), Modification2.FromStrings(mods), counts,
                specMasses, specIntensities, specWeights, specSilInds, specAacounts, null, specCorr, charge,
                epsilonMutationScore ? p.IsAlwaysMutated : (byte)0,
                out bool found, out PeptideModificationState _, out int _, out float _, out PeakAnnotation[] _, out float[] _,
                out float[] _, out double[] aIonMz, out float[] aIonInt, out Dictionary<ushort, float[]> aIonFrag, out Dictionary<ushort, float[]> bIonFrag, fragType,
                false, false, false, dependentLosses,
                repLabelMasses, true, mass, ncleave, consecutiveCleave, out int _, false,
                AndromedaScore.Correction, out float correction, out float correctionPenalty, massesFixed, aasFixed, 
                fixedNterm, fixedCterm, out EtdSeriesType connectionTerm, out EthcdSeriesType _, 
                connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB);
        }

        internal bool Exists()
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Converts each query whose top candidate belongs to a known peptide and passes
        /// Identifications.ValidMatch into evidence on that peptide. Queries whose sequence is not
        /// in peptideSequences are ignored.
        /// </summary>
        internal void ProcessPeptides(MaxQuantParams mqpar, int fileIndex, Dictionary<string, int> proteinIdToGroupIndex, GenericPeakListLayer peakList, MsmsDataAif msmsData, 
            IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, ReQuantResult reQuantitationResult, ProteinSet proteinSet)
        {
            if (peptides == null) Read();
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var enzymes = Tables.ToEnzymes(param.enzymes);
            var enzymeMode = param.enzymeMode;

            for (int n = 0; n < peptides.Length; n++)
            {
                AndromedaPeptide[] pList = peptides[n];
                int scanIndex = indices[n];
                int multipletId = -1;
                int isotopeId = -1;
                Multiplet multiplet = null;
                IsotopeCluster isotopeCluster = null;
                int charge = 0;
                // For the Peak type, no peak-list object is looked up: charge stays 0 and both ids
                // stay -1.
                switch (type)
                {
                    case QueryType.Multiplet:
                        multipletId = scanIndex;
                        multiplet = peakList.GetMultiplet(multipletId);
                        charge = peakList.GetMultipletCharge(multipletId);
                        break;
                    case QueryType.Isotope:
                        isotopeId = scanIndex;
                        isotopeCluster = peakList.GetGenericIsotopeCluster(isotopeId);
                        charge = isotopeCluster.Charge;
                        break;
                }

                // peptideSequences must be sorted in the order Array.BinarySearch uses by default.
                // The search returns a negative value for sequences not found.
                int peptideIndex = Array.BinarySearch(peptideSequences, pList[0].Peptide1.Sequence);

                if (peptideIndex < 0)
                {
                    continue;
                }

                // Proteins without a group in the map are skipped. The set then counts distinct
                // groups, so two proteins in one group still give a unique group.
                HashSet<int> proteinGroups = new HashSet<int>();
                foreach (int proteinIndex in pList[0].Peptide1.ProteinIndex)
                {
                    string protein = proteinSet.GetName(proteinIndex);
                    if (!proteinIdToGroupIndex.ContainsKey(protein))
                    {
                        continue;
                    }
                    int proteinGroupIndex = proteinIdToGroupIndex[protein];
                    if (!proteinGroups.Contains(proteinGroupIndex))
                    {
                        proteinGroups.Add(proteinGroupIndex);
                    }
                }

                double[] massesSpec;
                float[] intensitiesSpec;
                int[] weightsSpec;
                int[] corrGroups;
                string[] silPerIso;
                float[] corrSpec;
                msmsData.GetSpectrumAt(scanIndex, out massesSpec, out intensitiesSpec, out weightsSpec, out corrGroups, out silPerIso, out corrSpec);

                bool uniqueProtein = pList[0].Peptide1.ProteinIndex.Length == 1;
                bool uniqueGroup = proteinGroups.Count == 1;
                string query = pList[0].Peptide1.Sequence;

                // The hit carries every candidate of the query. Only the top sequence is passed as
                // the query to score.
                MsmsHitAif msmsHit = new MsmsHitAif(pList, fileIndex, type, charge);
                
                bool consecutiveCleavages = false;
                int ncleave = enzymeMode != EnzymeMode.Specific ? 0 :
                    DigestionUtil.GetNcleave(enzymes, mqpar.independentEnzymes, query, out consecutiveCleavages);
                // Unlike FillProteinToPepTable, this scoring call passes false for the
                // mutation-score option.
                msmsHit.CalcAndromedaScore(mqpar.aifMsmsTol, true, mqpar.aifTopx, 100,
                mqpar.fixedModifications, query, massesSpec, intensitiesSpec, corrGroups, weightsSpec, silPerIso,corrSpec, FragmentationType.hcd,
                param.GetLabels(), true, ncleave, consecutiveCleavages, false, mqpar.connected, (float)mqpar.connectedScore0,
                (float)mqpar.connectedScore1, (float)mqpar.connectedScore2, mqpar.etdIncludeB);
                if (Identifications.ValidMatch(msmsHit, mqpar))
                {
                    AddAifPeptideHit(identifiedPeptides[peptideIndex], msmsHit, pList, fileIndex, type, multipletId, isotopeId, multiplet, isotopeCluster, peakList, param.Multiplicity, charge);
                    // These flags are overwritten by each valid hit on the same peptide, so the
                    // last one processed determines them.
                    identifiedPeptides[peptideIndex].UniqueProtein = uniqueProtein;
                    identifiedPeptides[peptideIndex].UniqueGroup = uniqueGroup;
                }
            }
        }

        /// <summary>
        /// Finds or creates the modification-specific entry keyed by the top candidate's
        /// true-modification counts. The evidence is then attached with that candidate's PEP and
        /// score.
        /// </summary>
        private static void AddAifPeptideHit(IdentifiedPeptide ip, MsmsHitAif msmsHit, IList<AndromedaPeptide> p,
            int fileIndex, QueryType type, int labelId, int isotopeId, Multiplet multiplet, IsotopeCluster isotopeCluster,
            GenericPeakListLayer peakList, byte multiplicity, int charge)
        {
            // A second hit object is built only to read TrueModifications. The scored msmsHit is
            // what is stored in the evidence.
            MsmsHitAif hitAif = new MsmsHitAif(p, fileIndex, type, charge);
            PeptideModificationCounts pmcCounts = hitAif.TrueModifications.ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(pmcCounts))
            {
                ModificationSpecificPeptide msp = new ModificationSpecificPeptide(ip.Mass, pmcCounts);
                ip.modifiedPeptides.Add(pmcCounts, msp);
            }
            AddAifPeptideHit(ip.modifiedPeptides[pmcCounts], msmsHit, fileIndex, type, labelId, isotopeId, multiplet, isotopeCluster,
                peakList, multiplicity, p[0].Pep, p[0].Score);
        }

        private static void AddAifPeptideHit(ModificationSpecificPeptide msp, MsmsHitAif msmsHit, int fileIndex, QueryType type,
            int multipletId, int isotopeId, Multiplet multiplet, IsotopeCluster isotopeCluster, GenericPeakListLayer peakList, 
            byte multiplicity, double pep, float score)
        {
            // Evidence is created only for the Multiplet and Isotope types. Peak queries add
            // nothing.
            switch (type)
            {
                case QueryType.Multiplet:
                    {
                        // The calibrated retention time is stored alongside the raw retention time
                        // and its range.
                        float rt = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
                        MultipletAifEvidence msmsEv = new MultipletAifEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
                            rt, pep, score, msmsHit, multiplet.RetentionTime, multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, 
                            multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection, 
                            multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, 
                            multiplet.Niso, multiplet.Nscans);
                        msp.Evidence.Add(msmsEv);
                    }
                    break;
                case QueryType.Isotope:
                    {
                        float intensity = isotopeCluster.Intensity;
                        float rt = peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime);
                        // Isotope evidence has no measured ratios, so the pairwise arrays hold one
                        // slot per label pair, filled with NaN or 0. For multiplicity 3 that is 3
                        // * 2 / 2 = 3 slots; for multiplicity 1 it is 0.
                        int len = multiplicity * (multiplicity - 1) / 2;
                        float[] ratios = ArrayUtils.FillArray(i => float.NaN, len);
                        int[] shifts = ArrayUtils.FillArray(i => 0, len);
                        float[] normRatios = ArrayUtils.FillArray(i => float.NaN, len);
                        // With a single label, the one correction entry is the cluster intensity.
                        // Otherwise there is one zero entry per label.
                        float[] corrections = multiplicity == 1 ? new float[] { intensity } : new float[multiplicity];
                        IsotopeAifEvidence ev = new IsotopeAifEvidence(isotopeId, fileIndex, intensity, 1, rt, pep, msmsHit,
                            isotopeCluster.RetentionTime, isotopeCluster.RetentionTimeMin, isotopeCluster.RetentionTimeMax,
                            isotopeCluster.Charge, ratios, shifts, normRatios, corrections);
                        msp.Evidence.Add(ev);
                    }
                    break;
            }
        }

        /// <summary>
        /// Releases references only. Since the arrays become null, any later lazy accessor reloads
        /// them from filePath.
        /// </summary>
        public void Dispose()
        {
            indices = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = null;
                    }
                    peptides[i] = null;
                }
            }
            peptides = null;
            isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Like Dispose, but also disposes each peptide and tolerates null rows and entries.
        /// </summary>
        internal void DeepDispose()
        {
            indices = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    if (peptides[i] != null)
                    {
                        for (int j = 0; j < peptides[i].Length; j++)
                        {
                            if (peptides[i][j] != null)
                            {
                                peptides[i][j].Dispose();
                                peptides[i][j] = null;
                            }
                        }
                        peptides[i] = null;
                    }
                }
            }
            peptides = null;
            isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Replaces a row at an array position without a lazy load. The row must be non-empty and
        /// sorted by descending score.
        /// </summary>
        internal void SetPeptidesAt(int i, AndromedaPeptide[] peps)
        {
            peptides[i] = peps;
        }

        internal int GetIndexAt(int i) { return indices[i];
        }

        /// <summary>
        /// Combines the rows of another instance of the same query type, re-sorts by id, and lets
        /// Reduce keep the better-scoring row for any id present in both.
        /// </summary>
        internal void Merge(IdentificationsAif other)
        {
            // Instances of different query types cannot be merged, because their ids refer to
            // different kinds of peak-list objects.
            if(type != other.type) { throw new Exception("Different types."); }
            if (indices == null)
            {
                indices = other.indices;
                peptides = other.peptides;
                isHighestScoringCorrect = other.isHighestScoringCorrect;
                int[] ord = ArrayUtils.Order(indices);
                indices = ArrayUtils.SubArray(indices, ord);
                peptides = ArrayUtils.SubArray(peptides, ord);
                isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, ord);
            }
            indices = ArrayUtils.Concat(indices, other.indices);
            peptides = ArrayUtils.Concat(peptides, other.peptides);
            isHighestScoringCorrect = ArrayUtils.Concat(isHighestScoringCorrect, other.isHighestScoringCorrect);
            // The concatenated arrays must be sorted again before Reduce, because Reduce only
            // compares neighbouring ids.
            int[] order = ArrayUtils.Order(indices);
            indices = ArrayUtils.SubArray(indices, order);
            peptides = ArrayUtils.SubArray(peptides, order);
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, order);
            Reduce(indices, peptides, isHighestScoringCorrect, out indices, out peptides, out isHighestScoringCorrect);
        }

        /// <summary>
        /// Collapses runs of equal neighbouring ids in sorted input into one row, keeping the row
        /// whose top candidate scores strictly higher. On a tie, the row kept first stays. For
        /// example, ids 3, 3, 5 with top scores 10, 12 and 7 become ids 3 and 5 with scores 12 and
        /// 7.
        /// </summary>
        private static void Reduce(IList<int> indices1, IList<AndromedaPeptide[]> peptides1, IList<bool> isHighestScoringCorrect1,
            out int[] indices2, out AndromedaPeptide[][] peptides2, out bool[] isHighestScoringCorrect2)
        {
            // An empty input would otherwise fail on the unconditional read of element 0 below.
            if(indices1.Count == 0) {
                indices2 = new int[0];
                peptides2 = new AndromedaPeptide[0][];
                isHighestScoringCorrect2 = new bool[0];
                return;
            }

            List<int> indicesList = new List<int>();
            List<AndromedaPeptide[]> peptidesList = new List<AndromedaPeptide[]>();
            List<bool> isHighestScoringCorrectList = new List<bool>();
            indicesList.Add(indices1[0]);
            peptidesList.Add(peptides1[0]);
            isHighestScoringCorrectList.Add(isHighestScoringCorrect1[0]);
            for(int i = 1; i < indices1.Count; i++) {
                if(indices1[i] == indicesList[indicesList.Count - 1]) {
                    if(peptidesList[peptidesList.Count - 1][0].Score < peptides1[i][0].Score) {
                        peptidesList[peptidesList.Count - 1] = peptides1[i];
                        indicesList[indicesList.Count - 1] = indices1[i];
                        isHighestScoringCorrectList[isHighestScoringCorrectList.Count - 1] = isHighestScoringCorrect1[i];
                    }
                } else {
                    peptidesList.Add(peptides1[i]);
                    indicesList.Add(indices1[i]);
                    isHighestScoringCorrectList.Add(isHighestScoringCorrect1[i]);
                }
            }
            indices2 = indicesList.ToArray();
            peptides2 = peptidesList.ToArray();
            isHighestScoringCorrect2 = isHighestScoringCorrectList.ToArray();
        }

        /// <summary>
        /// Adds the best sequence of every query to the set. Repeats collapse in the HashSet.
        /// </summary>
        internal void AddSequences(HashSet<string> x)
        {
            if(peptides == null) { Read(); }
            foreach(AndromedaPeptide[] peps in peptides) {
                x.Add(peps[0].Peptide1.Sequence);
            }
        }

        /// <summary>
        /// Goes through the Indices property, so this may trigger a lazy Read. It relies on the ids
        /// being sorted.
        /// </summary>
        internal bool Contains(int index) { return Array.BinarySearch(Indices, index) >= 0; }
    }
}
