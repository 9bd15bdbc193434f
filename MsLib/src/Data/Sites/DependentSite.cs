/*
 * Holds one modification site, given by a residue letter and a ushort modification code, that can
 * sit at a position in several protein groups and in several peptides, and derives evidence,
 * ratios, intensities, protein annotations and sequence/modification windows for it. Protein group
 * ids and in-protein positions are kept as parallel lists, as are peptide ids and in-peptide
 * positions, and every lookup pairs entries by index. Evidence selection starts in the GetEvidence
 * variants, which filter each peptide's modification-specific peptides by how often they carry
 * umod and by the positional probability at the site; the multiplet, isotope and MS/MS helpers,
 * and the ratio and intensity methods, build on them. Per-experiment localization and best-score
 * indices live in dictionaries filled by AddLocalization and AddBestScore, and Write and the
 * BinaryReader constructor persist everything in one fixed field order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Parse;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;

namespace MsLib.Data.Sites
{
    public class DependentSite
    {
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public const int nModColumns = 3;
        /// <summary>
        /// Positional probability a site must reach at its in-peptide position to count as
        /// localized; the evidence helpers use it when their localized flag is true, otherwise
        /// intensityLocThres.
        /// </summary>
        public const double locThreshold = 0.75;
        /// <summary>
        /// Upper bound of the modification counts GetMinNmods tries, for both the localized and the
        /// non-localized pass.
        /// </summary>
        public const int maxMods = 7;
        /// <summary>
        /// Half-width of the public sequence and modification windows: each window spans windowLen
        /// residues on each side plus the site, so 2 * 15 + 1 = 31 slots.
        /// </summary>
        public const int windowLen = 15;

        /// <summary>
        /// Parallel to PosWithinProt: entry i is a protein group containing the site and
        /// PosWithinProt[i] is the site's position in that group's protein. Write,
        /// GetSequenceWindow and GetPosWithinProteinGroup index both lists with the same i, so they
        /// must stay the same length.
        /// </summary>
        public List<int> ProtGroupIds { get; set; }
        public List<int> PosWithinProt { get; set; }
        /// <summary>
        /// Parallel to PosWithinPep: entry i is a peptide covering the site and PosWithinPep[i] is
        /// where the site falls in it. ContainsPeptide binary-searches this list, and SameAs
        /// compares it element by element, so both rely on a stable order (see Sort2).
        /// </summary>
        public List<int> PepIds { get; set; }
        public List<int> PosWithinPep { get; set; }
        /// <summary>
        /// NaN and -1 in the first constructor mark these as not yet assigned; nothing in this
        /// class sets them afterwards apart from the BinaryReader constructor.
        /// </summary>
        public double BestLocProb { get; set; }
        public double BestLocScoreDiff { get; set; }
        public char Aa { get; set; }
        public int BestLocEvidenceIndex { get; set; }
        public int BestScoreEvidenceIndex { get; set; }
        public int BestDeltaScoreEvidenceIndex { get; set; }
        public int BestPepEvidenceIndex { get; set; }

        /// <summary>
        /// Per-experiment localization data keyed by experiment name. AddLocalization keeps the
        /// three Loc dictionaries in step, replacing all three entries for an experiment together.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        public readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        /// <summary>
        /// Per-experiment evidence indices written together by AddBestScore; the getters index the
        /// dictionary directly and throw KeyNotFoundException for an experiment never added.
        /// </summary>
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();

        /// <summary>
        /// Modification code that defines this site; every evidence filter compares peptide
        /// modifications against it.
        /// </summary>
        private readonly ushort umod;

        /// <summary>
        /// Starts a site with one protein group and its position; peptides are added afterwards
        /// through AddPeptide, and more groups through Incorporate.
        /// </summary>
        public DependentSite(int protGroupId, int position, char aa, ushort umod)
        {
            BestScoreEvidenceIndex = -1;
            BestDeltaScoreEvidenceIndex = -1;
            BestPepEvidenceIndex = -1;
            BestLocEvidenceIndex = -1;
            PosWithinProt = new List<int>();
            BestLocScoreDiff = double.NaN;
            BestLocProb = double.NaN;
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int> { protGroupId };
            PosWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Lower probability cut for non-localized selection. Being just under one half, a
        /// positional probability of exactly 0.5 passes it, while localized selection needs 0.75.
        /// </summary>
        private const double intensityLocThres = 0.4999;

        /// <summary>
        /// Reads a site in exactly the order Write emits it: group/position pairs, peptide/position
        /// pairs, the scalar best values, Aa and umod, then the five per-experiment dictionaries as
        /// count followed by name/value pairs. Changing either method alone shifts every later
        /// field.
        /// </summary>
        public DependentSite(BinaryReader reader)
        {
            PosWithinProt = new List<int>();
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();

            // Each pair becomes one entry in both lists, which keeps the parallel lists the same
            // length.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ProtGroupIds.Add(reader.ReadInt32());
                PosWithinProt.Add(reader.ReadInt32());
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                PepIds.Add(reader.ReadInt32());
                PosWithinPep.Add(reader.ReadInt32());
            }
            BestLocProb = reader.ReadDouble();
            BestLocScoreDiff = reader.ReadDouble();
            BestLocEvidenceIndex = reader.ReadInt32();
            BestScoreEvidenceIndex = reader.ReadInt32();
            BestDeltaScoreEvidenceIndex = reader.ReadInt32();
            BestPepEvidenceIndex = reader.ReadInt32();
            Aa = reader.ReadChar();
            umod = reader.ReadUInt16();
            // Dictionary.Add throws on a repeated key; data written by Write cannot repeat a key
            // because it comes from a dictionary.
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double d = reader.ReadDouble();
                expBestLocProb.Add(exp, d);
            }

            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double d = reader.ReadDouble();
                expBestLocScoreDiff.Add(exp, d);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int j = reader.ReadInt32();
                expBestLocEvidenceIndex.Add(exp, j);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int j = reader.ReadInt32();
                expBestScoreEvidenceIndex.Add(exp, j);
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int j = reader.ReadInt32();
                expBestPepEvidenceIndex.Add(exp, j);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException if AddBestScore (or deserialization) never stored this
        /// experiment.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp)
        {
            return expBestScoreEvidenceIndex[exp];
        }

        public int GetBestPepEvidenceIndex(string exp)
        {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Appends to both peptide lists together so index i keeps pairing a peptide with its
        /// in-peptide position; the order is unsorted until Sort2 runs.
        /// </summary>
        public void AddPeptide(int pepId, int pos)
        {
            PepIds.Add(pepId);
            PosWithinPep.Add(pos);
        }

        /// <summary>
        /// Reorders PepIds by the permutation ArrayUtils.Order returns and applies the same
        /// permutation to PosWithinPep, so each peptide keeps its position. ContainsPeptide's
        /// binary search only gives correct answers once PepIds is in ascending order.
        /// </summary>
        public void Sort2()
        {
            int[] order = ArrayUtils.Order(PepIds.ToArray());
            PepIds = ArrayUtils.SubList(PepIds, order);
            PosWithinPep = ArrayUtils.SubList(PosWithinPep, order);
        }

        /// <summary>
        /// List.BinarySearch returns a non-negative index only on a match; on an unsorted list the
        /// answer is unreliable, so call Sort2 after the last AddPeptide.
        /// </summary>
        public bool ContainsPeptide(int pepId)
        {
            return PepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Two sites count as the same when their peptide lists and in-peptide positions match
        /// pairwise in order; protein groups, residue and umod are not compared. Lists of equal
        /// content in different order compare unequal, so both sites need the same ordering, such
        /// as after Sort2.
        /// </summary>
        public bool SameAs(DependentSite site)
        {
            if (PepIds.Count != site.PepIds.Count)
            {
                return false;
            }
            for (int i = 0; i < PepIds.Count; i++)
            {
                if (PepIds[i] != site.PepIds[i])
                {
                    return false;
                }
                if (PosWithinPep[i] != site.PosWithinPep[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Appends the other site's groups and positions as parallel pairs, leaving this site's
        /// peptides unchanged; a group present in both sites ends up listed twice.
        /// </summary>
        public void Incorporate(DependentSite site)
        {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            PosWithinProt.AddRange(site.PosWithinProt);
        }

        public int PeptideCount
        {
            get { return PepIds.Count; }
        }

        /// <summary>
        /// Must mirror the BinaryReader constructor field for field. PosWithinProt and PosWithinPep
        /// are read through the index of their partner lists, so a shorter partner list makes this
        /// throw.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProtGroupIds.Count);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                writer.Write(ProtGroupIds[i]);
                writer.Write(PosWithinProt[i]);
            }
            writer.Write(PepIds.Count);
            for (int i = 0; i < PepIds.Count; i++)
            {
                writer.Write(PepIds[i]);
                writer.Write(PosWithinPep[i]);
            }

            // NaN values round-trip unchanged as doubles.
            writer.Write(BestLocProb);
            writer.Write(BestLocScoreDiff);
            writer.Write(BestLocEvidenceIndex);
            writer.Write(BestScoreEvidenceIndex);
            writer.Write(BestDeltaScoreEvidenceIndex);
            writer.Write(BestPepEvidenceIndex);
            writer.Write(Aa);
            writer.Write(umod);

            writer.Write(expBestLocProb.Count);
            foreach (string exp in expBestLocProb.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocProb[exp]);
            }
            writer.Write(expBestLocScoreDiff.Count);
            foreach (string exp in expBestLocScoreDiff.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocScoreDiff[exp]);
            }
            writer.Write(expBestLocEvidenceIndex.Count);
            foreach (string exp in expBestLocEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestLocEvidenceIndex[exp]);
            }
            writer.Write(expBestScoreEvidenceIndex.Count);
            foreach (string exp in expBestScoreEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestScoreEvidenceIndex[exp]);
            }
            writer.Write(expBestPepEvidenceIndex.Count);
            foreach (string exp in expBestPepEvidenceIndex.Keys)
            {
                FileUtils.WriteString(exp, writer);
                writer.Write(expBestPepEvidenceIndex[exp]);
            }
        }

        /// <summary>
        /// Collects the ids of every modification-specific form of the site's peptides that carries
        /// umod anywhere; no positional probability is checked, so forms with umod elsewhere in the
        /// peptide are included too. Each pepId must be present in peptideMap or the indexer
        /// throws.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            foreach (int pepId in PepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                foreach (ModificationSpecificPeptide modPep in pep.ModificationSpecificPeptides)
                {
                    if (modPep.HasModification(umod))
                    {
                        l.Add(modPep.Id);
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Selects evidence from modification-specific peptides carrying exactly modCount copies of
        /// umod. For modCount 0 every such evidence is taken with no probability test. Otherwise
        /// the evidence's best-scoring MS/MS hit must give a positional probability at
        /// PosWithinPep[i] of at least posThres; without a hit, only MultipletMatchEvidence can
        /// qualify, through its own probability, and other evidence is dropped. Example: modCount
        /// 1, posThres 0.75, hit probability 0.6 at the site, so the evidence is skipped.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, int modCount, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide modPep in pep.ModificationSpecificPeptides)
                {
                    if (modPep.GetModCount(umod) == modCount)
                    {
                        foreach (AbstractEvidence evidence in modPep.Evidence)
                        {
                            if (modCount > 0)
                            {
                                MsmsHit u = evidence.GetBestScoreMsmsHit();
                                if (u != null)
                                {
                                    // PosWithinPep[i] belongs to PepIds[i], so the probability is
                                    // read at this site's position in this particular peptide.
                                    double pos = u.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pos >= posThres)
                                    {
                                        l.Add(evidence);
                                    }
                                }
                                else
                                {
                                    if (evidence is MultipletMatchEvidence)
                                    {
                                        MultipletMatchEvidence e = (MultipletMatchEvidence)evidence;
                                        double pos = e.GetPositionalProbability(umod, PosWithinPep[i]);
                                        if (pos >= posThres)
                                        {
                                            l.Add(evidence);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                l.Add(evidence);
                            }
                        }
                    }
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Like the exact-count GetEvidence, but keeps only evidence implementing IMsmsEvidence,
        /// and for modCount above zero evidence without a best hit is always dropped: there is no
        /// MultipletMatchEvidence fallback.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidence(double posThres, int modCount, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> l = new List<IMsmsEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide modPep in pep.ModificationSpecificPeptides)
                {
                    if (modPep.GetModCount(umod) == modCount)
                    {
                        foreach (AbstractEvidence evidence in modPep.Evidence)
                        {
                            if (!(evidence is IMsmsEvidence))
                            {
                                continue;
                            }
                            if (modCount > 0)
                            {
                                MsmsHit u = evidence.GetBestScoreMsmsHit();
                                // With no hit prob is null, and a lifted comparison of null with
                                // posThres is false, so the evidence is not added.
                                double? prob = u?.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (prob >= posThres)
                                {
                                    l.Add((IMsmsEvidence)evidence);
                                }
                            }
                            else
                            {
                                l.Add((IMsmsEvidence)evidence);
                            }
                        }
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Builds a lookup holding only this site's peptides, suitable as the peptideMap the other
        /// methods index. Dictionary.Add throws if PepIds holds the same id twice.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IdentifiedPeptideList peptides)
        {
            Dictionary<int, IdentifiedPeptide> map = new Dictionary<int, IdentifiedPeptide>();
            foreach (int pepId in PepIds)
            {
                IdentifiedPeptide pep = peptides.Get(pepId);
                map.Add(pepId, pep);
            }
            return map;
        }

        /// <summary>
        /// Selects evidence from modification-specific peptides with at least modCount copies of
        /// umod. Unlike the exact-count version, the positional probability test runs for every
        /// modCount, including 0, with the same MultipletMatchEvidence fallback when there is no
        /// best hit. Example: modCount 3 admits peptides with 3, 4 or more copies of umod.
        /// </summary>
        public AbstractEvidence[] GetEvidenceGe(double posThres, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide modPep in pep.ModificationSpecificPeptides)
                {
                    if (modPep.GetModCount(umod) >= modCount)
                    {
                        foreach (AbstractEvidence evidence in modPep.Evidence)
                        {
                            MsmsHit u = evidence.GetBestScoreMsmsHit();
                            if (u != null)
                            {
                                double pos = u.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pos >= posThres)
                                {
                                    l.Add(evidence);
                                }
                            }
                            else
                            {
                                if (evidence is MultipletMatchEvidence)
                                {
                                    MultipletMatchEvidence e = (MultipletMatchEvidence)evidence;
                                    double pos = e.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pos >= posThres)
                                    {
                                        l.Add(evidence);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Takes evidence from any modification-specific peptide that carries umod, whatever its
        /// count, under the same probability test and fallback as GetEvidenceGe.
        /// </summary>
        public AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide modPep in pep.ModificationSpecificPeptides)
                {
                    if (modPep.HasModification(umod))
                    {
                        foreach (AbstractEvidence evidence in modPep.Evidence)
                        {
                            MsmsHit u = evidence.GetBestScoreMsmsHit();
                            if (u != null)
                            {
                                double pos = u.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (pos >= posThres)
                                {
                                    l.Add(evidence);
                                }
                            }
                            else
                            {
                                if (evidence is MultipletMatchEvidence)
                                {
                                    MultipletMatchEvidence e = (MultipletMatchEvidence)evidence;
                                    double pos = e.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (pos >= posThres)
                                    {
                                        l.Add(evidence);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Evidence ids in the order GetEvidence finds them, one per evidence.
        /// </summary>
        public int[] GetEvidenceIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            AbstractEvidence[] evidence = GetEvidence(posThres, peptideMap);
            int[] ids = new int[evidence.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = evidence[i].Id;
            }
            return ids;
        }

        /// <summary>
        /// Uses the non-localized cut of 0.4999.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of every qualifying evidence; the same hit id appears
        /// twice if two qualifying evidences list it.
        /// </summary>
        public int[] GetMsmsIds(double posThres, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            foreach (AbstractEvidence ev in GetEvidence(posThres, peptideMap))
            {
                l.AddRange(ev.MsmsHitIds);
            }
            return l.ToArray();
        }

        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For every non-decoy protein in the site's groups, finds the first peptide in PepIds
        /// order whose sequence occurs in the protein and reports the protein id with the site's
        /// position in it. Proteins matching none of the peptides are left out, and
        /// positionsWithinProteins stays parallel to the returned ids. A protein that appears in
        /// two groups is reported twice.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> l = new List<string>();
            List<int> positions = new List<int>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] ids = pg.ProteinIds;
                foreach (string id in ids)
                {
                    Protein.Protein protein = proteinSet.Get(id);
                    if (!protein.Decoy)
                    {
                        string s = protein.AaSequence;
                        for (int i = 0; i < PepIds.Count; i++)
                        {
                            int pepId = PepIds[i];
                            string pep = peptideMap[pepId].Sequence;
                            // IndexOf finds only the first occurrence, so for a repeated peptide
                            // the position comes from its earliest match. Example: match at 40 and
                            // PosWithinPep 5 give a site position of 45.
                            int pos2 = s.IndexOf(pep, System.StringComparison.InvariantCulture);
                            if (pos2 < 0)
                            {
                                continue;
                            }
                            l.Add(id);
                            positions.Add(pos2 + PosWithinPep[i]);
                            // One position per protein is enough; later peptides are not checked.
                            break;
                        }
                    }
                }
            }
            positionsWithinProteins = positions.ToArray();
            return l.ToArray();
        }

        /// <summary>
        /// Returns the first protein id of each group, one per entry of ProtGroupIds and in that
        /// order; a group with no ids throws on ids[0].
        /// </summary>
        public string[] GetLeadingProteinIds(BasicCombinedData combinedData, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> l = new List<string>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] ids = pg.ProteinIds;
                l.Add(ids[0]);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Picks the first peptide of greatest sequence length; the strict comparison keeps the
        /// earlier one on ties. With no peptides maxLenInd stays -1 and PepIds[-1] throws.
        /// </summary>
        public int GetLongestPeptideId(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int maxLen = 0;
            int maxLenInd = -1;
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                int len = pep.Sequence.Length;
                if (len <= maxLen)
                {
                    continue;
                }
                maxLen = len;
                maxLenInd = i;
            }
            return PepIds[maxLenInd];
        }

        /// <summary>
        /// Lengths are negated so an ascending ordering puts the longest peptides first. Example:
        /// lengths 8, 12, 10 give scores -8, -12, -10 and the order 12, 10, 8.
        /// </summary>
        public int[] GetLongestPeptideIdsFirst(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int[] scores = new int[PepIds.Count];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                scores[i] = -pep.Sequence.Length;
            }
            int[] order = ArrayUtils.Order(scores);
            return ArrayUtils.SubArray(PepIds, order);
        }

        /// <summary>
        /// Walks peptides longest first and, for each, the groups in ProtGroupIds order, returning
        /// the first group that claims that peptide as razor. If none does, a site in a single
        /// group falls back to that group, and a site in several groups yields -1.
        /// </summary>
        public int GetRazorProteinGroupId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pepIds = GetLongestPeptideIdsFirst(peptideMap);
            int? result = pepIds.SelectMany(pepId => ProtGroupIds, (pepId, t) => new { pepId, t })
                .Select(a => new { a, pg = proteinMap[a.t] }).Where(a => a.pg.IsRazor(a.a.pepId))
                .Select(a => (int?)a.a.t).FirstOrDefault();
            return result ?? (ProtGroupIds.Count == 1 ? ProtGroupIds[0] : -1);
        }

        /// <summary>
        /// Same search as GetRazorProteinGroupId but returns the index into ProtGroupIds, so
        /// callers can read the parallel PosWithinProt entry; -1 when no group qualifies and there
        /// is more than one.
        /// </summary>
        public int GetRazorProteinGroupIndex(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pepIds = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int pepId in pepIds)
            {
                for (int i = 0; i < ProtGroupIds.Count; i++)
                {
                    ProteinGroup pg = proteinMap[ProtGroupIds[i]];
                    if (pg.IsRazor(pepId))
                    {
                        return i;
                    }
                }
            }
            return ProtGroupIds.Count == 1 ? 0 : -1;
        }

        /// <summary>
        /// Null when no razor group is found; otherwise the first protein id of the razor group.
        /// </summary>
        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgId = GetRazorProteinGroupId(peptideMap, proteinMap);
            return pgId == -1 ? null : proteinMap[pgId].ProteinIds[0];
        }

        /// <summary>
        /// Collects non-null, non-empty names in annotation order, so the result can be shorter
        /// than protAnnot and may repeat a name.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot)
        {
            List<string> l = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string name = pa.ProteinName;
                if (!string.IsNullOrEmpty(name))
                {
                    l.Add(name);
                }
            }
            return l.ToArray();
        }

        public string[] GetGeneNames(ProteinAnnotation[] protAnnot)
        {
            List<string> l = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string name = pa.GeneName;
                if (!string.IsNullOrEmpty(name))
                {
                    l.Add(name);
                }
            }
            return l.ToArray();
        }

        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot)
        {
            List<string> l = new List<string>();
            foreach (ProteinAnnotation pa in protAnnot)
            {
                string name = pa.Description;
                if (!string.IsNullOrEmpty(name))
                {
                    l.Add(name);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Runs the file-restricted isotope MS/MS selection and keeps only the entries whose
        /// IsRequantified is true, preserving their order.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices,
            bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] evs = GetIsotopeMsmsEvidenceRestricted(fileIndices, localized, nmods, peptideMap);
            for (int i = 0; i < evs.Length; i++)
            {
                IsotopeMsmsEvidence iev = evs[i];
                if (iev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] inds = l.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        /// <summary>
        /// Same IsRequantified filter as the method above, applied to the at-least-nmods selection.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices,
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] evs = GetIsotopeMsmsEvidenceRestrictedGe(fileIndices, localized, nmods, peptideMap);
            for (int i = 0; i < evs.Length; i++)
            {
                IsotopeMsmsEvidence iev = evs[i];
                if (iev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] inds = l.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized,
            int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] evs = GetIsotopeMsmsEvidenceRestricted(localized, nmods, peptideMap);
            for (int i = 0; i < evs.Length; i++)
            {
                IsotopeMsmsEvidence iev = evs[i];
                if (iev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] inds = l.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(
            bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] evs = GetIsotopeMsmsEvidenceRestrictedGe(localized, nmods, peptideMap);
            for (int i = 0; i < evs.Length; i++)
            {
                IsotopeMsmsEvidence iev = evs[i];
                if (iev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] inds = l.ToArray();
            return ArrayUtils.SubArray(evs, inds);
        }

        /// <summary>
        /// Ratio from evidence with no copy of umod, restricted to the given raw files. Because
        /// modCount is 0, the exact-count GetEvidence does no probability test, so the localized
        /// flag has no effect here; the count, isotope count and deviation outputs are discarded.
        /// </summary>
        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, HashSet<int> rawFileIndices, out double ratio,
            out double normalizedRatio, int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            MultipletEvidence[] mult = GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);

            int isoCount;
            int count;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
        }

        public void GetUnmodPeptideRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2,
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            MultipletEvidence[] mult = GetMultipletEvidenceRestricted(false, 0, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);

            int isoCount;
            int count;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
        }

        /// <summary>
        /// Ratio from evidence with at least nmod copies of umod in the given files, first using
        /// the 0.75 localization cut. If that finds nothing it retries with 0.4999 and sets
        /// localized to false; if that is empty too, GetRatio still runs on empty arrays so every
        /// out parameter gets a value.
        /// </summary>
        public void GetRatioNmodGe(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount,
            out double dev, out bool localized, int nmod, HashSet<int> fileIndices, int ind1, int ind2,
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] mult = GetMultipletEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);

            if (mult.Length + iso.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
            }
            else
            {
                localized = false;
                mult = GetMultipletEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                iso = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Same localized-then-relaxed fallback as the file-restricted version, over all raw files.
        /// </summary>
        public void GetRatioNmodGe(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount,
            out double dev, out bool localized, int nmod, int ind1, int ind2,
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] mult = GetMultipletEvidenceRestrictedGe(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);

            if (mult.Length + iso.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
            }
            else
            {
                localized = false;
                mult = GetMultipletEvidenceRestrictedGe(false, nmod, peptideMap);
                iso = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Exact-nmod counterpart of GetRatioNmodGe for the given files, with the same fallback
        /// from 0.75 to 0.4999 and then to empty arrays. This overload does not produce a
        /// RatioEstimation.
        /// </summary>
        public void GetRatioFixedNmod(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, 
            out double dev, out bool localized, int nmod, HashSet<int> fileIndices, int ind1, int ind2, 
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            localized = true;

            MultipletEvidence[] mult = GetMultipletEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);

            if (mult.Length + iso.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
            }
            else
            {
                localized = false;
                mult = GetMultipletEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres);
                }
            }
        }

        /// <summary>
        /// Exact-nmod ratio over all raw files; localized reports whether the 0.75 pass found any
        /// evidence.
        /// </summary>
        public void GetRatioFixedNmod(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount,
            out double dev, out bool localized, int nmod, int ind1, int ind2,
            Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;

            MultipletEvidence[] mult = GetMultipletEvidenceRestricted(true, nmod, peptideMap);
            IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);

            if (mult.Length + iso.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
            }
            else
            {
                localized = false;
                mult = GetMultipletEvidenceRestricted(false, nmod, peptideMap);
                iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mult, iso, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Fills nmod buckets: buckets 0 to nmod-2 hold exactly 1 to nmod-1 copies of umod, and the
        /// last holds nmod or more. Example: nmod 3 gives exact 1, exact 2 and at least 3.
        /// bestIndex is the first bucket with a usable normalized ratio. nmod must be at least 1,
        /// or the last-bucket index is negative.
        /// </summary>
        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio, out double[] normalizedRatio,
            out int[] count, out int[] isoCount, out double[] dev, HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod, int ind1,
            int ind2, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i],
                    out localized[i], i + 1, fileIndices, ind1, ind2, peptideMap, advancedRatios, pvalThres);
            }

            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1],
                    out localized[nmod - 1], nmod, fileIndices, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Same buckets as the file-restricted version. ratioEstimation is assigned in each loop
        /// pass, but the final GetRatioNmodGe call overwrites it, so only the last bucket's
        /// estimation is returned.
        /// </summary>
        public void GetRatioMultiple(BasicCombinedData combinedData, out double[] ratio, out double[] normalizedRatio, 
            out int[] count, out int[] isoCount, out double[] dev, out bool[] localized, out int bestIndex, int nmod, int ind1, int ind2, 
            bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(combinedData, out ratio[i], out normalizedRatio[i], out count[i], out isoCount[i], out dev[i],
                    out localized[i], i + 1, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            }

            GetRatioNmodGe(combinedData, out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1],
                    out localized[nmod - 1], nmod, ind1, ind2, peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Returns the first bucket whose normalized ratio is finite and positive, so fewer
        /// modifications win; -1 when none qualifies. Example: values NaN, 0, 1.3 give index 2.
        /// </summary>
        public int GetBestIndex(double[] normalizedRatio, int nmod)
        {
            int ind = -1;
            for (int j = 0; j < nmod; j++)
            {
                double r = normalizedRatio[j];
                if (double.IsNaN(r) || double.IsInfinity(r) || r <= 0)
                {
                    continue;
                }
                ind = j;
                break;
            }
            return ind;
        }

        /// <summary>
        /// Three intensities from non-localized evidence in the given files: exactly one copy of
        /// umod, exactly two, and three or more. The bucket count comes from the array length, so
        /// enlarging the array moves the at-least bucket up with it.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensity = new double[3];
            for (int i = 0; i < intensity.Length - 1; i++)
            {
                intensity[i] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, i + 1, peptideMap), which);
            }
            intensity[intensity.Length - 1] =
                ProteinRatiosAndSignificance.GetIntensity(
                    GetMultipletEvidenceRestrictedGe(rawFileIndices, false, intensity.Length, peptideMap),
                    GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, intensity.Length, peptideMap), which);
            return intensity;
        }

        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            double[] intensity = new double[3];
            for (int i = 0; i < intensity.Length - 1; i++)
            {
                intensity[i] = ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(false, i + 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(false, i + 1, peptideMap), which);
            }
            intensity[intensity.Length - 1] =
                ProteinRatiosAndSignificance.GetIntensity(
                    GetMultipletEvidenceRestrictedGe(false, intensity.Length, peptideMap),
                    GetIsotopeMsmsEvidenceRestrictedGe(false, intensity.Length, peptideMap), which);
            return intensity;
        }

        /// <summary>
        /// Intensity of all non-localized evidence with at least one copy of umod in the given
        /// files.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap), which);
        }

        /// <summary>
        /// Intensity of evidence lacking umod; with modCount 0 no positional probability test is
        /// applied.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(rawFileIndices, false, 0, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap), which);
        }

        public double GetIntensityUnmod(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(false, 0, peptideMap),
                    GetIsotopeMsmsEvidenceRestricted(false, 0, peptideMap), which);
        }

        /// <summary>
        /// Keeps MultipletEvidence from the exact-count selection whose raw file index is in
        /// fileIndices; the localized flag picks the 0.75 or 0.4999 cut.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods,
            Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is MultipletEvidence)
                {
                    int rawFileIndex = ev.RawFileIndex;
                    if (fileIndices.Contains(rawFileIndex))
                    {
                        l.Add((MultipletEvidence) ev);
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// At-least-nmods counterpart: keeps MultipletEvidence from GetEvidenceGe whose raw file is
        /// in fileIndices.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is MultipletEvidence)
                {
                    int rawFileIndex = ev.RawFileIndex;
                    if (fileIndices.Contains(rawFileIndex))
                    {
                        l.Add((MultipletEvidence)ev);
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Exact-count multiplet selection across all raw files.
        /// </summary>
        private MultipletEvidence[] GetMultipletEvidenceRestricted(bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is MultipletEvidence)
                {
                    l.Add((MultipletEvidence)ev);
                }
            }
            return l.ToArray();
        }

        private MultipletEvidence[] GetMultipletEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is MultipletEvidence)
                {
                    l.Add((MultipletEvidence)ev);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Keeps IsotopeMsmsEvidence from the at-least-nmods selection whose raw file is in
        /// fileIndices.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IsotopeMsmsEvidence)
                {
                    int rawFileIndex = ev.RawFileIndex;
                    if (fileIndices.Contains(rawFileIndex))
                    {
                        l.Add((IsotopeMsmsEvidence)ev);
                    }
                }
            }
            return l.ToArray();
        }

        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IsotopeMsmsEvidence)
                {
                    int rawFileIndex = ev.RawFileIndex;
                    if (fileIndices.Contains(rawFileIndex))
                    {
                        l.Add((IsotopeMsmsEvidence)ev);
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Exact-count isotope MS/MS selection across all raw files.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(bool localized, int nmods, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidence(locThreshold, nmods, peptideMap) : GetEvidence(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IsotopeMsmsEvidence)
                {
                    l.Add((IsotopeMsmsEvidence)ev);
                }
            }
            return l.ToArray();
        }

        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IsotopeMsmsEvidence)
                {
                    l.Add((IsotopeMsmsEvidence)ev);
                }
            }
            return l.ToArray();
        }


        /// <summary>
        /// Site-level protein ratio taken from the razor group only, for the given raw files; both
        /// outputs are NaN when no razor group can be determined.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio, HashSet<int> rawFileIndices,
            int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int groupId = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (groupId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                return;
            }
            ProteinGroup g = proteinMap[groupId];
            double rat;
            double nrat;
            int count;
            int isotopeCount;
            double sdmean;
            g.GetRatio(ind1, ind2, rawFileIndices, combinedData, out rat, out nrat,
                out count, out isotopeCount, out sdmean, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
            ratio = rat;
            normalizedRatio = nrat;
        }

        /// <summary>
        /// One ratio per entry of ProtGroupIds, in the same order, without choosing a razor group.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData, out double[] ratio,
            out double[] normalizedRatio, HashSet<int> rawFileIndices, int ind1, int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios,
            double pvalThres, Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                int groupId = ProtGroupIds[i];
                ProteinGroup g = proteinMap[groupId];
                double rat;
                double nrat;
                int count;
                int isotopeCount;
                double sdmean;
                g.GetRatio(ind1, ind2, rawFileIndices, combinedData, out rat, out nrat,
                    out count, out isotopeCount, out sdmean, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
                ratio[i] = rat;
                normalizedRatio[i] = nrat;
            }
        }

        /// <summary>
        /// Razor-group ratio over all raw files; NaN outputs when GetRazorProteinGroupId returns
        /// -1.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio, int ind1,
            int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int groupId = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (groupId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                return;
            }
            ProteinGroup g = proteinMap[groupId];

            double rat;
            double nrat;
            int count;
            int isotopeCount;
            double sdmean;
            g.GetRatio(ind1, ind2, combinedData, out rat, out nrat,
                out count, out isotopeCount, out sdmean, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);

            ratio = rat;
            normalizedRatio = nrat;
        }

        /// <summary>
        /// All-file ratios for every group of the site, parallel to ProtGroupIds.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData, out double[] ratios, out double[] normalizedRatios, int ind1,
            int ind2, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, Dictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int i = 0; i < ratios.Length; i++)
            {
                int groupId = ProtGroupIds[i];
                ProteinGroup g = proteinMap[groupId];

                double rat;
                double nrat;
                int count;
                int isotopeCount;
                double sdmean;
                g.GetRatio(ind1, ind2, combinedData, out rat, out nrat,
                    out count, out isotopeCount, out sdmean, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
                ratios[i] = rat;
                normalizedRatios[i] = nrat;
            }
        }

        /// <summary>
        /// One window per protein group, parallel to ProtGroupIds; groups without a forward protein
        /// sequence give an empty string.
        /// </summary>
        private string[] GetSequenceWindows(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            string[] seqWindows = new string[ProtGroupIds.Count];
            for (int i = 0; i < seqWindows.Length; i++)
            {
                seqWindows[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            }
            return seqWindows;
        }

        /// <summary>
        /// Uses the group's first forward protein sequence and the site's position in that group
        /// from PosWithinProt.
        /// </summary>
        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            ProteinGroup g = proteinMap[ProtGroupIds[pgInd]];
            string seq = g.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null)
            {
                return "";
            }
            int pos = PosWithinProt[pgInd];
            return GetSequenceWindow(seq, pos, len);
        }

        /// <summary>
        /// Per-slot modification codes around the site over 31 slots; peptideTrace marks the slots
        /// covered by peptides that carry umod at the site.
        /// </summary>
        public ushort[][] GetModificationWindow(ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        /// <summary>
        /// Starts from the modifications of peptides that contain the site, then merges each
        /// group's peptides that do not, slot by slot.
        /// </summary>
        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet,
            IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            ushort[][] l = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                ushort[][] mods = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(l, mods);
            }
            return l;
        }

        /// <summary>
        /// Both lists hold one array per window slot, so slot i of mods2 merges into slot i of mods
        /// and duplicates are removed. A null mods2, from a group without a forward sequence, only
        /// deduplicates what is already there.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2)
        {
            for (int i = 0; i < mods.Count; i++)
            {
                ushort[] concat = mods2 != null ? ArrayUtils.Concat(mods[i], mods2[i]) : mods[i];
                mods[i] = ArrayUtils.UniqueValues(concat);
            }
        }

        /// <summary>
        /// Gathers modification codes from the group's peptides that are not among the site's own
        /// peptides but overlap the window s..e around the site in the group's first forward
        /// sequence. Returns null when the group has no forward sequence.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap, ProteinSet proteinSet)
        {
            ProteinGroup g = proteinMap[ProtGroupIds[pgInd]];
            int pos = PosWithinProt[pgInd];

            string seq = g.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null)
            {
                return null;
            }

            // Window bounds are clipped to the sequence, so near either end fewer residues are
            // examined, while the result still has 2 * len + 1 slots.
            int s = pos - len;
            if (s < 0)
            {
                s = 0;
            }
            int e = pos + len;
            if (e > seq.Length - 1)
            {
                e = seq.Length - 1;
            }
            HashSet<ushort>[] l = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < l.Length; i++)
            {
                l[i] = new HashSet<ushort>();
            }
            // Peptides already listed in PepIds are handled by GetModsContainingSite, so they are
            // skipped here.
            HashSet<int> hpepids = new HashSet<int>(PepIds);
            foreach (int pepId in g.PeptideIds)
            {
                if (hpepids.Contains(pepId))
                {
                    continue;
                }
                IdentifiedPeptide pep = peptideMap[pepId];
                string seq2 = pep.Sequence;
                int pos2 = seq.IndexOf(seq2, System.StringComparison.InvariantCulture);
                int pos3 = pos2 + seq2.Length - 1;
                // A peptide missing from the sequence, starting after the window end or ending
                // before its start cannot touch the window. Example: s 5, e 35, a peptide at 40 to
                // 47 is skipped.
                if (pos2 < 0 || pos2 > e)
                {
                    continue;
                }
                if (pos3 < s)
                {
                    continue;
                }
                foreach (ModificationSpecificPeptide mp in pep.ModificationSpecificPeptides)
                {
                    foreach (AbstractEvidence evidence in mp.Evidence)
                    {
                        MsmsHit u = evidence.GetBestScoreMsmsHit();
                        PeptideModificationState mod = u?.TrueModificationArray[0];
                        if (mod is null)
                        {
                            continue;
                        }
                        for (int i = 0; i < mod.Length; i++)
                        {
                            // Maps residue i of a peptide starting at protein index pos2 to a
                            // window slot. Example: pos 20, len 15, pos2 10, i 3 gives protein
                            // index 13, seven before the site, so slot 15 - 7 = 8.
                            int ind = i - pos + len + pos2;
                            if (ind < 0 || ind >= 2 * len + 1)
                            {
                                continue;
                            }
                            ushort modUnit = mod.GetModificationAt(i);
                            // Entries equal to ushort.MaxValue are not recorded as modification
                            // codes.
                            if (modUnit == ushort.MaxValue)
                            {
                                continue;
                            }
                            l[ind].Add(modUnit);
                        }
                    }
                }
            }
            // Each slot's set becomes a sorted array so the per-slot lists compare and concatenate
            // in a fixed order.
            ushort[][] modset = new ushort[l.Length][];
            for (int i = 0; i < modset.Length; i++)
            {
                modset[i] = ArrayUtils.ToArray(l[i]);
                Array.Sort(modset[i]);
            }
            return modset;
        }

        /// <summary>
        /// Gathers modification codes from evidence whose best hit has umod exactly at the site's
        /// position in the peptide, aligning each peptide so the site falls on the centre slot len.
        /// peptideTrace is set for every window slot such a peptide covers, even when the residue
        /// there carries no code.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<ushort>[] l = new HashSet<ushort>[2 * len + 1];
            for (int i = 0; i < l.Length; i++)
            {
                l[i] = new HashSet<ushort>();
            }
            peptideTrace = new bool[2 * len + 1];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide pep = peptideMap[PepIds[i]];
                int pos = PosWithinPep[i];
                foreach (ModificationSpecificPeptide mp in pep.ModificationSpecificPeptides)
                {
                    foreach (AbstractEvidence evidence in mp.Evidence)
                    {
                        MsmsHit u = evidence.GetBestScoreMsmsHit();
                        PeptideModificationState mod = u?.TrueModificationArray[0];
                        if (mod is null)
                        {
                            continue;
                        }
                        ushort code = mod.GetModificationAt(pos);
                        // Evidence whose best hit places the modification elsewhere, or not at
                        // all, contributes nothing, not even trace.
                        if (code != umod)
                        {
                            continue;
                        }
                        for (int j = 0; j < mod.Length; j++)
                        {
                            // Slot j - pos + len centres the site. Example: len 15, pos 4, residue
                            // j 0 lands in slot 11, four before the centre 15.
                            int ind = j - pos + len;
                            if (ind < 0 || ind >= 2 * len + 1)
                            {
                                continue;
                            }
                            peptideTrace[ind] = true;
                            ushort mod2 = mod.GetModificationAt(j);
                            if (mod2 == ushort.MaxValue)
                            {
                                continue;
                            }
                            l[ind].Add(mod2);
                        }
                    }
                }
            }
            ushort[][] modset = new ushort[l.Length][];
            for (int i = 0; i < modset.Length; i++)
            {
                modset[i] = ArrayUtils.ToArray(l[i]);
                Array.Sort(modset[i]);
            }
            return modset;
        }

        /// <summary>
        /// Builds a window of 2 * len + 1 characters centred on pos, padding with underscores where
        /// it runs past either end. Example: "ABCDE", pos 1, len 3: s is -2, so two underscores and
        /// s 0; e is 4, no right padding; the result is "__ABCDE".
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len)
        {
            int s = pos - len;
            int t = 0;
            if (s < 0)
            {
                t = -s;
                s = 0;
            }
            int e = pos + len;
            int u = 0;
            if (e > sequence.Length - 1)
            {
                // Example: "ABCDE", pos 3, len 3: e is 6, so u is 2, e becomes 4, s is 0, and the
                // result is "ABCDE__", 7 characters.
                u = e - sequence.Length + 1;
                e = sequence.Length - 1;
            }
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < t; i++)
            {
                b.Append("_");
            }
            // Guards the Substring call; with pos inside the sequence this always holds after the
            // clipping above.
            if (s >= 0 && s < sequence.Length && e < sequence.Length)
            {
                b.Append(sequence.Substring(s, e - s + 1));
            }
            for (int i = 0; i < u; i++)
            {
                b.Append("_");
            }
            return b.ToString();
        }

        /// <summary>
        /// Replaces any earlier localization for the experiment in all three dictionaries at once,
        /// so the probability, score difference and evidence index for one experiment always come
        /// from the same call.
        /// </summary>
        public void AddLocalization(string exp, double prob, double diff, int index)
        {
            if (expBestLocProb.ContainsKey(exp))
            {
                expBestLocProb.Remove(exp);
            }
            if (expBestLocScoreDiff.ContainsKey(exp))
            {
                expBestLocScoreDiff.Remove(exp);
            }
            if (expBestLocEvidenceIndex.ContainsKey(exp))
            {
                expBestLocEvidenceIndex.Remove(exp);
            }
            expBestLocProb.Add(exp, prob);
            expBestLocScoreDiff.Add(exp, diff);
            expBestLocEvidenceIndex.Add(exp, index);
        }

        /// <summary>
        /// Replaces both best-evidence indices for the experiment; the later call for the same
        /// experiment wins.
        /// </summary>
        public void AddBestScore(string exp, int bestScoreIndex, int bestPepIndex)
        {
            if (expBestScoreEvidenceIndex.ContainsKey(exp))
            {
                expBestScoreEvidenceIndex.Remove(exp);
            }
            expBestScoreEvidenceIndex.Add(exp, bestScoreIndex);
            if (expBestPepEvidenceIndex.ContainsKey(exp))
            {
                expBestPepEvidenceIndex.Remove(exp);
            }
            expBestPepEvidenceIndex.Add(exp, bestPepIndex);
        }

        /// <summary>
        /// NaN signals that no localization was recorded for the experiment, rather than throwing
        /// as the index getters do.
        /// </summary>
        public double GetBestP(string exp)
        {
            return !expBestLocProb.ContainsKey(exp) ? double.NaN : expBestLocProb[exp];
        }

        public double GetBestScoreDiff(string exp)
        {
            return !expBestLocScoreDiff.ContainsKey(exp) ? double.NaN : expBestLocScoreDiff[exp];
        }

        /// <summary>
        /// Returns the position paired with the first matching group id; throws when the site is
        /// not in that group.
        /// </summary>
        public int GetPosWithinProteinGroup(int proteinGroupId)
        {
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                if (ProtGroupIds[i] == proteinGroupId)
                {
                    return PosWithinProt[i];
                }
            }
            throw new Exception("Protein group not contained.");
        }

        /// <summary>
        /// Annotations of every non-decoy protein in the site's groups whose sequence contains at
        /// least one of the site's peptides. The annotation index k matches the protein's index
        /// within its group, and the HashSet keeps an annotation that equals one already collected
        /// from being added twice, including across the peptide loop, which does not break after a
        /// match.
        /// </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet,
            Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<ProteinAnnotation> l = new List<ProteinAnnotation>();
            HashSet<ProteinAnnotation> hl = new HashSet<ProteinAnnotation>();
            foreach (int pgId in pgIds)
            {
                ProteinGroup pg = proteinMap[pgId];
                string[] ids = pg.ProteinIds;
                for (int k = 0; k < ids.Length; k++)
                {
                    Protein.Protein protein = proteinSet.Get(ids[k]);
                    if (!protein.Decoy)
                    {
                        string s = protein.AaSequence;
                        foreach (int t in PepIds)
                        {
                            string pep = peptideMap[t].Sequence;
                            if (s.IndexOf(pep, System.StringComparison.InvariantCulture) < 0)
                            {
                                continue;
                            }
                            ProteinAnnotation prot = pg.GetProteinAnnotation(k);
                            if (hl.Contains(prot))
                            {
                                continue;
                            }
                            l.Add(prot);
                            hl.Add(prot);
                        }
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// True as soon as any peptide of the site is flagged reverse; a site without peptides is
        /// not reverse.
        /// </summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int pepId in PepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Reverse)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any of the site's peptides is a contaminant; false for a site with no
        /// peptides.
        /// </summary>
        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int pepId in PepIds)
            {
                IdentifiedPeptide pep = peptideMap[pepId];
                if (pep.Contaminant)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the smallest exact count of umod, from 1 to maxMods, that has quantifiable
        /// evidence, first at the 0.75 localization cut and then at 0.4999; 0 when neither pass
        /// finds any. Example: localized evidence only at count 2 returns 2, even if non-localized
        /// evidence exists at count 1.
        /// </summary>
        public int GetMinNmods(BasicCombinedData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            for (int n = 1; n <= maxMods; n++)
            {
                MultipletEvidence[] mult = GetMultipletEvidenceRestricted(true, n, peptideMap);
                IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, n, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    return n;
                }
            }
            for (int n = 1; n <= maxMods; n++)
            {
                MultipletEvidence[] mult = GetMultipletEvidenceRestricted(false, n, peptideMap);
                IsotopeMsmsEvidence[] iso = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, n, peptideMap);
                if (mult.Length + iso.Length > 0)
                {
                    return n;
                }
            }
            return 0;
        }

        /// <summary>
        /// Position of the site in its razor group's protein, or -1 when no razor group can be
        /// chosen among several groups.
        /// </summary>
        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int ind = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (ind < 0)
            {
                return -1;
            }
            return PosWithinProt[ind];
        }

        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap)
        {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// MS/MS-capable evidence with at least nmods copies of umod, limited to the given raw
        /// files.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> l = new List<IMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IMsmsEvidence)
                {
                    int rawFileIndex = ev.RawFileIndex;
                    if (fileIndices.Contains(rawFileIndex))
                    {
                        l.Add((IMsmsEvidence)ev);
                    }
                }
            }
            return l.ToArray();
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<IMsmsEvidence> l = new List<IMsmsEvidence>();
            AbstractEvidence[] evs = localized ? GetEvidenceGe(locThreshold, nmods, peptideMap) : GetEvidenceGe(intensityLocThres, nmods, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                if (ev is IMsmsEvidence)
                {
                    l.Add((IMsmsEvidence)ev);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Intensity of all non-localized evidence with at least one copy of umod, across all raw
        /// files.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestrictedGe(false, 1, peptideMap),
                    GetIsotopeMsmsEvidenceRestrictedGe(false, 1, peptideMap), which);
        }

        /// <summary>
        /// Reporter intensities from non-localized MS/MS evidence with at least one copy of umod in
        /// the given raw files; the filtering and correction are done by
        /// ProteinRatiosAndSignificance.GetReporterIntensities.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] evs = GetMsmsEvidenceRestrictedGe(rawFileIndices, false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold,
                 mult, evs, out intens, out intensNotCorrected, out counts);
        }

        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts,
            bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] evs = GetMsmsEvidenceRestrictedGe(false, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold,
                mult, evs, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Distinct counts of the named modification in the best-scoring hits of evidence carrying
        /// at least one umod at the site with probability 0.4999 or more, returned in ascending
        /// order. Evidence without a best hit is ignored. Example: hits with counts 2, 1, 2 give
        /// [1, 2].
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> modCountSet = new HashSet<int>();
            AbstractEvidence[] evs = GetEvidenceGe(intensityLocThres, 1, peptideMap);
            foreach (AbstractEvidence ev in evs)
            {
                MsmsHit m = ev.GetBestScoreMsmsHit();
                if (m is null)
                {
                    continue;
                }
                modCountSet.Add(m.GetModCount(mod));
            }
            int[] modCounts = modCountSet.ToArray();
            Array.Sort(modCounts);
            return modCounts;
        }
    }
}
