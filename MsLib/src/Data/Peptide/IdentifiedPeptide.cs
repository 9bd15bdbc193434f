/*
 * Models one peptide sequence with its modification-specific forms and protein groups, and answers
 * evidence, identification, scoring and mutation questions by walking the modifiedPeptides
 * dictionary. The first constructor computes the mass and the missed-cleavage counts per enzyme
 * from the sequence. The second restores every field from a stream written by Write, in the same
 * order. Evidence, IDs, charges, PEP and score are rebuilt on each call from the
 * ModificationSpecificPeptide values, so they follow the dictionary's current content.
 * ProteinGroupIds, Mutated and MutationNames are parallel arrays with one position per protein
 * group entry.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Psm;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Data.Peptide {
    public partial class IdentifiedPeptide {
        public string Sequence { get; private set; }
        public int[] ProteinGroupIds { get; set; }
        public byte[] Mutated { get; set; }
        public string[] MutationNames { get; set; }
        public double Mass { get; }

        public bool UniqueProtein { get; set; }
        public bool UniqueGroup { get; set; }
        public int Id { get; set; }

        public bool Reverse { get; set; }
        public bool Contaminant { get; set; }


        /// <summary>
        /// Smallest missed-cleavage count for each enzyme combination; it is filled by the
        /// constructors and read through GetMissedCleavages.
        /// </summary>
        private readonly Dictionary<EquatableArray<string>, int> missedCleavages = new Dictionary<EquatableArray<string>, int>();

        /// <summary>
        /// Keyed by modification counts; each value holds the evidence of one modified form, and
        /// every derived member below enumerates these values.
        /// </summary>
        public Dictionary<PeptideModificationCounts, ModificationSpecificPeptide> modifiedPeptides = new Dictionary<PeptideModificationCounts, ModificationSpecificPeptide>();

        public IdentifiedPeptide(string sequence, IList<Tuple<int, byte, string>> proteinGroupIds,
            Modification[] fixedModifications, IEnumerable<EquatableArray<string>> enzymes, bool independentEnzymes) {
            Sequence = sequence;
            // Computed once here from the sequence and the fixed modifications only; the
            // modifiedPeptides forms do not change it.
            Mass = AminoAcids.CalcMonoisotopicMass(sequence, fixedModifications, false, false);
            foreach (var enzyme in enzymes) {
                // Null enzyme entries are skipped and get no entry; a repeated non-null enzyme
                // makes Dictionary.Add throw.
                if (enzyme != null) {
                    var cleavageIndices = DigestionUtil.CleavageIndices(sequence, Tables.ToEnzymes(enzyme.Array), independentEnzymes);
                    var missedCleavagesList = new int[cleavageIndices.Length];
                    // Each returned index array is reduced to its length, and the smallest length
                    // is stored; for example, arrays of lengths 2 and 1 store 1.
                    for (var i = 0; i < cleavageIndices.Length; i++) {
                        missedCleavagesList[i] = cleavageIndices[i].Length;
                    }
                    missedCleavages.Add(enzyme, ArrayUtils.Min(missedCleavagesList));
                }
            }
            ProteinGroupIds = new int[proteinGroupIds.Count];
            Mutated = new byte[proteinGroupIds.Count];
            MutationNames = new string[proteinGroupIds.Count];
            // Each tuple is split across the same position of the three parallel arrays: group ID,
            // mutation flag byte and mutation name.
            for (var i = 0; i < proteinGroupIds.Count; i++) {
                ProteinGroupIds[i] = proteinGroupIds[i].Item1;
                Mutated[i] = proteinGroupIds[i].Item2;
                MutationNames[i] = proteinGroupIds[i].Item3;
            }
        }

        public IdentifiedPeptide(BinaryReader reader) {
            Sequence = FileUtils.ReadString(reader);
            Mass = reader.ReadDouble();
            // Fields are read in exactly the order Write emits them. A change to one method must
            // be mirrored in the other, or every later field is misread.
            missedCleavages = PeptideUtil.ReadMissedCleavages(reader);
            ProteinGroupIds = FileUtils.ReadInt32Array(reader);
            Mutated = FileUtils.ReadByteArray(reader);
            MutationNames = FileUtils.ReadStringArray(reader);
            UniqueProtein = reader.ReadBoolean();
            UniqueGroup = reader.ReadBoolean();
            // The dictionary is stored as a count followed by alternating key and value records.
            var countModSpecificPeptides = reader.ReadInt32();
            for (var i = 0; i < countModSpecificPeptides; i++) {
                var key = new PeptideModificationCounts(reader);
                var value = new ModificationSpecificPeptide(reader);
                modifiedPeptides.Add(key, value);
            }
            Id = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
            Contaminant = reader.ReadBoolean();
            // C# evaluates arguments left to right, so the first double is the value Write stored
            // from DeuteriumFractionMass and the second is the one from DeuteriumFractionRatio.
            SetDeuteriumFraction(reader.ReadDouble(), reader.ReadDouble());
        }

        /// <summary>
        /// Checks all matches of the specified raw file for an MS/MS match, including SecPep spectra.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices) {
            // Counts PSM evidence plus multiplet SecPep evidence limited to the given files; a
            // null set would accept every file.
            var evidence = GetMsmsPlusSecpepEvidence(rawFileIndices);
            return evidence.Length > 0;
        }

        /// <summary>
        /// Returns the identification type of this peptide for the raw files specified by the parameter.
        /// </summary>
        /// <param name="rawFileIndices">Indices of the raw files for which to evaluate identification.</param>
        /// <returns>Identification type</returns>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices) {
            // Any evidence type counts here, so a peptide with evidence but no MS/MS or SecPep
            // evidence in these files falls through to ByMatching. rawFileIndices must not be
            // null, because GetEvidence calls Contains on it directly.
            var evidence = GetEvidence(rawFileIndices);
            if (evidence.Length == 0) {
                return IdentificationType.NotIdentified;
            }
            if (IsIdentifiedByMsms(rawFileIndices)) {
                return IdentificationType.ByMsms;
            }
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Takes each evidence's own best-PEP hit and keeps the lowest PEP among them. Evidence
        /// without a hit is skipped, ties keep the first hit found, and null is returned when no
        /// evidence has a hit.
        /// </summary>
        public MsmsHit GetBestPeptideHit() {
            double minPep = double.MaxValue;
            MsmsHit bestHit = null;
            foreach (var evidence in Evidence) {
                var hit = evidence.GetBestPepMsmsHit();
                if (hit == null) {
                    continue;
                }
                var pep = hit.Pep;
                if (pep < minPep) {
                    minPep = pep;
                    bestHit = hit;
                }
            }
            return bestHit;
        }
        /// <summary>
        /// Serializes in the order the BinaryReader constructor reads. IdentifiedPeptideList
        /// records the stream position before this call, so each record can be read again by
        /// seeking.
        /// </summary>
        public void Write(BinaryWriter writer) {
            FileUtils.WriteString(Sequence, writer);
            writer.Write(Mass);
            PeptideUtil.WriteMissedCleavages(missedCleavages, writer);
            FileUtils.Write(ProteinGroupIds, writer);
            FileUtils.Write(Mutated, writer);
            FileUtils.Write(MutationNames, writer);
            writer.Write(UniqueProtein);
            writer.Write(UniqueGroup);
            writer.Write(modifiedPeptides.Count);
            // Each key is written directly before its value, so the reader can pair them without
            // an index.
            foreach (var mod in modifiedPeptides.Keys) {
                mod.Write(writer);
                modifiedPeptides[mod].Write(writer);
            }
            writer.Write(Id);
            writer.Write(Reverse);
            writer.Write(Contaminant);
            writer.Write(DeuteriumFractionMass);
            writer.Write(DeuteriumFractionRatio);
        }

        /// <summary>
        /// Concatenates the Evidence of every modification-specific peptide into a new array on
        /// each access, in dictionary value order.
        /// </summary>
        public AbstractEvidence[] Evidence {
            get {
                var list = new List<AbstractEvidence>();
                foreach (var modPep in ModificationSpecificPeptides) {
                    foreach (var msmsEvidence in modPep.Evidence) {
                        list.Add(msmsEvidence);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Sorted ascending and not deduplicated.
        /// </summary>
        public int[] EvidenceIDs {
            get {
                var msmsEvidence = Evidence;
                var result = new int[msmsEvidence.Length];
                for (var i = 0; i < result.Length; i++) {
                    result[i] = msmsEvidence[i].Id;
                }
                Array.Sort(result);
                return result;
            }
        }

        /// <summary>
        /// Collects multiplet evidence from all forms into a new array; ContainsMultipletEvidence
        /// rebuilds it on every call.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence() {
            var list = new List<MultipletEvidence>();
            foreach (var modPep in ModificationSpecificPeptides) {
                foreach (var ev in modPep.MultipletEvidence) {
                    list.Add(ev);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Combines PSM evidence, cast to AbstractEvidence, with multiplet SecPep evidence for each
        /// form; a null fileIndices turns off the raw-file filter.
        /// </summary>
        private AbstractEvidence[] GetMsmsPlusSecpepEvidence(ICollection<int> fileIndices) {
            var list = new List<AbstractEvidence>();
            foreach (var modPep in ModificationSpecificPeptides) {
                foreach (var psmEv in modPep.MsmsEvidence) {
                    var msmsEvidence = (AbstractEvidence)psmEv;
                    if (fileIndices == null || fileIndices.Contains(msmsEvidence.RawFileIndex)) {
                        list.Add(msmsEvidence);
                    }
                }
                foreach (var msmsEvidence in modPep.MultipletSecpepEvidence) {
                    if (fileIndices == null || fileIndices.Contains(msmsEvidence.RawFileIndex)) {
                        list.Add(msmsEvidence);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Keeps only evidence whose raw file index is in fileIndices, which is dereferenced
        /// without a null check.
        /// </summary>
        private AbstractEvidence[] GetEvidence(ICollection<int> fileIndices) {
            var list = new List<AbstractEvidence>();
            foreach (var evidence in Evidence) {
                if (fileIndices.Contains(evidence.RawFileIndex)) {
                    list.Add(evidence);
                }
            }
            return list.ToArray();
        }

        public ModificationSpecificPeptide[] ModificationSpecificPeptides => modifiedPeptides.Values.ToArray();

        /// <summary>
        /// Returns -1 when this enzyme combination was not computed in the constructor, which keeps
        /// it apart from a real count of 0.
        /// </summary>
        public int GetMissedCleavages(EquatableArray<string> enzymes) {
            if (missedCleavages.ContainsKey(enzymes)) {
                return missedCleavages[enzymes];
            }
            return -1;
        }

        public int[] ModifiedPeptideIds {
            get {
                var peptides = ModificationSpecificPeptides;
                var result = new int[peptides.Length];
                for (var i = 0; i < result.Length; i++) {
                    result[i] = peptides[i].Id;
                }
                return result;
            }
        }
        /// <summary>
        /// Gathers the MS/MS hit IDs of every evidence across all forms and sorts them; duplicates
        /// are kept.
        /// </summary>
        public int[] MsmsIDs {
            get {
                var set = new List<int>();
                foreach (var ev in ModificationSpecificPeptides.SelectMany(w => w.Evidence)) {
                    set.AddRange(ev.MsmsHitIds);
                }
                set.Sort();
                return set.ToArray();
            }
        }

        /// <summary>
        /// Charges from all forms are collected and then passed through ArrayUtils.UniqueValues.
        /// </summary>
        public int[] Charges {
            get {
                var set = new List<int>();
                foreach (var modPep in ModificationSpecificPeptides) {
                    set.AddRange(modPep.Charges);
                }
                return ArrayUtils.UniqueValues(set);
            }
        }

        /// <summary>
        /// Three-way summary of the per-group flags. For example, Mutated {0,2,1} gives a count of
        /// 2 out of 3, so "Mixed"; an empty array gives "No".
        /// </summary>
        public string MutationString {
            get {
                var c = MutationCount;
                if (c == 0)
                    return "No";
                return c == Mutated.Length ? "Yes" : "Mixed";
            }
        }

        /// <summary>
        /// Any non-zero byte counts as mutated, not only 1.
        /// </summary>
        public int MutationCount {
            get {
                int c = 0;
                foreach (var b in Mutated)
                    if (b > 0)
                        c++;
                return c;
            }

        }
        /// <summary>
        /// An empty Mutated array also yields true, since 0 equals 0.
        /// </summary>
        public bool IsAlwaysMutated {
            get { return MutationCount == Mutated.Length; }
        }

        /// <summary>
        /// Translates each protein group ID through the map, keeps their order and drops IDs the
        /// map lacks. For example, IDs {3,7} with the map {7→0} become {0}. Mutated and
        /// MutationNames are not touched here.
        /// </summary>
        public void ApplyProteinGroupIdMapping(Dictionary<int, int> order) {
            var proteinGroupIdsList = new List<int>();
            foreach (var proteinGroupId in ProteinGroupIds) {
                if (order.ContainsKey(proteinGroupId)) {
                    proteinGroupIdsList.Add(order[proteinGroupId]);
                }
            }

            ProteinGroupIds = proteinGroupIdsList.ToArray();
        }

        /// <summary>
        /// Lowest PEP among the forms; when there are none, the MaxValue start value survives and 1
        /// is returned.
        /// </summary>
        public double GetPep() {
            double result = double.MaxValue;
            foreach (var evidence in ModificationSpecificPeptides) {
                var pep = evidence.GetPep();
                if (pep < result) {
                    result = pep;
                }
            }
            return result == double.MaxValue ? 1 : result;
        }
        /// <summary>
        /// Highest best score among the forms; when there are none, the MinValue start value is
        /// turned into NaN.
        /// </summary>
        public double GetScore() {
            double result = double.MinValue;
            foreach (var evidence in ModificationSpecificPeptides) {
                var score = evidence.GetBestScore();
                if (score > result) {
                    result = score;
                }
            }
            return result == double.MinValue ? double.NaN : result;
        }

        /// <summary>
        /// Returns true at the first evidence whose raw file is in the set.
        /// </summary>
        internal bool OccursInFiles(HashSet<int> rawFileIndices) {
            foreach (var ev in Evidence) {
                var rawFileIndex = ev.RawFileIndex;
                if (rawFileIndices.Contains(rawFileIndex)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the raw file index and compares MultipletId with labelIndex.
        /// </summary>
        internal bool ContainsMultipletEvidence(int fileIndex, int labelIndex) {
            foreach (var mev in GetMultipletEvidence()) {
                if (mev.RawFileIndex == fileIndex && mev.MultipletId == labelIndex) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Disposes each modification-specific peptide and its key, clears the dictionary and drops
        /// the references. After this, members that read modifiedPeptides throw a
        /// NullReferenceException.
        /// </summary>
        public void Dispose() {
            Sequence = null;
            ProteinGroupIds = null;
            Mutated = null;
            if (modifiedPeptides != null) {
                foreach (var mod in modifiedPeptides.Keys) {
                    modifiedPeptides[mod].Dispose();
                    mod.Dispose();
                }
                modifiedPeptides.Clear();
                modifiedPeptides = null;
            }
        }

        /// <summary>
        /// Returns true as soon as any modification type of any key is in mods; it is false for an
        /// empty dictionary or an empty set.
        /// </summary>
        public bool HasAnyModification(HashSet<ushort> mods) {
            foreach (var mod in modifiedPeptides.Keys) {
                foreach (var modType in mod.ModificationTypes) {
                    if (mods.Contains(modType)) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
