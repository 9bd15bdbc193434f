/*
 * Holds one modified residue (amino acid Aa carrying the modification code umod) together with
 * every protein group and identified peptide it occurs in, stored as parallel id/position lists.
 * Evidence is gathered by walking each peptide's modification-specific forms, filtering them by
 * how many copies of umod they carry and by the positional probability of umod at the site's
 * position in the peptide. The filtered evidence is passed to ProteinRatiosAndSignificance to
 * compute ratios, intensities and reporter intensities. The class also builds sequence and
 * modification windows, picks the razor protein group, and keeps per-experiment localization and
 * best-score records. The instance is serialized by Write and restored by the BinaryReader
 * constructor, and PepIds must be sorted by Sort2 before ContainsPeptide is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Util;
using BaseLibS.Num;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;

namespace MsLib.Data.Sites
{
    public partial class Site
    {
        /// <summary>
        /// Minimum positional probability an evidence must reach at the site when a caller asks for
        /// localized evidence. For example, a probability of 0.8 passes this threshold, but 0.6
        /// does not.
        /// </summary>
        private const double locThreshold = 0.75;
        /// <summary>
        /// Threshold used when localized is false, and by the public GetEvidenceIds and GetMsmsIds.
        /// A probability of 0.5 passes this threshold but would fail locThreshold.
        /// </summary>
        private const double intensityLocThres = 0.4999;
        /// <summary>
        /// Half-width of the sequence and modification windows. Each window covers positions pos-15
        /// through pos+15, which is 2*15+1 = 31 entries with the site in slot 15.
        /// </summary>
        private const int windowLen = 15;
        /// <summary>
        /// ProtGroupIds and PosWithinProt are parallel lists: entry i is a protein group id and the
        /// site's position in that group's protein. The constructors and Incorporate always add to
        /// both lists together, and the window and razor-index code index PosWithinProt with the
        /// same i.
        /// </summary>
        public List<int> ProtGroupIds { get; set; }
        public List<int> PosWithinProt { get; set; }
        /// <summary>
        /// PepIds and PosWithinPep are parallel lists. PosWithinPep[i] is the index of the site
        /// inside peptide PepIds[i], which is used for positional-probability lookups and for
        /// aligning peptides in the modification windows.
        /// </summary>
        public List<int> PepIds { get; set; }
        public List<int> PosWithinPep { get; set; }
        /// <summary>
        /// The Best* scalar values start as NaN or -1 in the first constructor and otherwise only
        /// round-trip through Write and the reader constructor.
        /// </summary>
        public double BestLocProb { get; set; }
        public double BestLocScoreDiff { get; set; }
        public char Aa { get; set; }
        public int BestLocEvidenceIndex { get; set; }
        public int BestScoreEvidenceIndex { get; set; }
        public int BestDeltaScoreEvidenceIndex { get; set; }
        public int BestPepEvidenceIndex { get; set; }
        /// <summary>
        /// Per-experiment records keyed by experiment name. AddLocalization fills the three loc
        /// dictionaries, AddBestScore fills the two evidence-index dictionaries, and Write
        /// serializes all five in this order.
        /// </summary>
        private readonly Dictionary<string, double> expBestLocProb = new Dictionary<string, double>();
        private readonly Dictionary<string, double> expBestLocScoreDiff = new Dictionary<string, double>();
        private readonly Dictionary<string, int> expBestLocEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestScoreEvidenceIndex = new Dictionary<string, int>();
        private readonly Dictionary<string, int> expBestPepEvidenceIndex = new Dictionary<string, int>();

        /// <summary>
        /// The modification code this site stands for. Every evidence filter counts or looks up
        /// this code within the peptides.
        /// </summary>
        private readonly ushort umod;

        /// <summary>
        /// Creates a site seen in one protein group at the given protein position. Evidence indices
        /// are set to -1 and localization values to NaN as "not yet set", and peptides are attached
        /// afterwards through AddPeptide.
        /// </summary>
        public Site(int protGroupId, int position, char aa, ushort umod)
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
            // The list starts with the single group id, and the next line adds the matching
            // position so the two parallel lists have equal length.
            ProtGroupIds = new List<int> { protGroupId };
            PosWithinProt.Add(position);
            Aa = aa;
            this.umod = umod;
        }

        /// <summary>
        /// Restores a site in exactly the field order that Write produces. Any change to one method
        /// must be mirrored in the other, or every field after the change is misread.
        /// </summary>
        public Site(BinaryReader reader)
        {
            PosWithinProt = new List<int>();
            PosWithinPep = new List<int>();
            PepIds = new List<int>();
            ProtGroupIds = new List<int>();
            // A count is followed by interleaved (group id, position) pairs, matching the loop in
            // Write.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                ProtGroupIds.Add(reader.ReadInt32());
                PosWithinProt.Add(reader.ReadInt32());
            }
            // Peptide section: a count, then (peptide id, position within peptide) pairs.
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                PepIds.Add(reader.ReadInt32());
                PosWithinPep.Add(reader.ReadInt32());
            }

            // The scalar fields follow, in the same order as in Write: two doubles, four ints, a
            // char and the ushort modification code.
            BestLocProb = reader.ReadDouble();
            BestLocScoreDiff = reader.ReadDouble();
            BestLocEvidenceIndex = reader.ReadInt32();
            BestScoreEvidenceIndex = reader.ReadInt32();
            BestDeltaScoreEvidenceIndex = reader.ReadInt32();
            BestPepEvidenceIndex = reader.ReadInt32();
            Aa = reader.ReadChar();
            umod = reader.ReadUInt16();

            // Five per-experiment sections follow, each a count and then (name, value) pairs. If a
            // name repeats in the stream, the first value is kept and later ones are ignored
            // rather than letting Dictionary.Add throw.
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double val = reader.ReadDouble();
                if (!expBestLocProb.ContainsKey(exp))
                {
                    expBestLocProb.Add(exp, val);
                }
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                double val = reader.ReadDouble();
                if (!expBestLocScoreDiff.ContainsKey(exp))
                {
                    expBestLocScoreDiff.Add(exp, val);
                }
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int val = reader.ReadInt32();
                if (!expBestLocEvidenceIndex.ContainsKey(exp))
                {
                    expBestLocEvidenceIndex.Add(exp, val);
                }
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int val = reader.ReadInt32();
                if (!expBestScoreEvidenceIndex.ContainsKey(exp))
                {
                    expBestScoreEvidenceIndex.Add(exp, val);
                }
            }
            n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string exp = FileUtils.ReadString(reader);
                int val = reader.ReadInt32();
                if (!expBestPepEvidenceIndex.ContainsKey(exp))
                {
                    expBestPepEvidenceIndex.Add(exp, val);
                }
            }
        }
        /// <summary>
        /// Collects evidence with at least one copy of umod whose type is IMsmsEvidence, restricted
        /// to the given raw files and with positional probability of at least 0.4999. The site
        /// counts as MS/MS-identified when any such evidence exists.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] ncev = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap);
            return ncev.Length != 0;
        }

        /// <summary>
        /// First looks for evidence of any type with at least one copy of umod that meets the
        /// unlocalized threshold. If none exists, the site is NotIdentified. If some exists and at
        /// least one item is IMsmsEvidence, the result is ByMsms. Otherwise the evidence came from
        /// matching alone, giving ByMatching.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            AbstractEvidence[] ncev = GetEvidenceGe(false, 1, peptideMap, rawFileIndices, null, null);
            if (ncev.Length == 0)
            {
                return IdentificationType.NotIdentified;
            }
            if (IsIdentifiedByMsms(rawFileIndices, peptideMap))
            {
                return IdentificationType.ByMsms;
            }
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Direct indexer lookup, so this throws KeyNotFoundException for an experiment never
        /// passed to AddBestScore. GetBestP and GetBestScoreDiff instead return NaN in that case.
        /// </summary>
        public int GetBestScoreEvidenceIndex(string exp)
        {
            return expBestScoreEvidenceIndex[exp];
        }

        /// <summary>
        /// Same lookup rule as GetBestScoreEvidenceIndex; it throws when the experiment has no
        /// record.
        /// </summary>
        public int GetBestPepEvidenceIndex(string exp)
        {
            return expBestPepEvidenceIndex[exp];
        }

        /// <summary>
        /// Appends to both parallel lists without keeping them sorted, so Sort2 must run before
        /// ContainsPeptide or SameAs comparisons rely on order.
        /// </summary>
        public void AddPeptide(int pepId, int pos)
        {
            PepIds.Add(pepId);
            PosWithinPep.Add(pos);
        }

        /// <summary>
        /// Computes one index permutation from the peptide ids and applies it to both PepIds and
        /// PosWithinPep, so each id keeps its own position after sorting.
        /// </summary>
        public void Sort2()
        {
            int[] order = PepIds.ToArray().Order();
            PepIds = PepIds.SubList(order);
            PosWithinPep = PosWithinPep.SubList(order);
        }

        /// <summary>
        /// List.BinarySearch gives a correct answer only when PepIds is sorted ascending, which
        /// Sort2 establishes. On an unsorted list it can miss a present id.
        /// </summary>
        public bool ContainsPeptide(int pepId)
        {
            return PepIds.BinarySearch(pepId) >= 0;
        }

        /// <summary>
        /// Two sites match when they list the same peptide ids with the same in-peptide positions
        /// in the same order. Protein groups, Aa and umod are not compared. Because the comparison
        /// is pairwise by index, both sites should be sorted with Sort2 first.
        /// </summary>
        public bool SameAs(Site site)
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
        /// Merges only the other site's protein group ids and positions, appended in step so the
        /// parallel lists stay aligned. Peptides, evidence indices and per-experiment records are
        /// not merged, and repeated group ids are not removed.
        /// </summary>
        public void Incorporate(Site site)
        {
            ProtGroupIds.AddRange(site.ProtGroupIds);
            PosWithinProt.AddRange(site.PosWithinProt);
        }

        /// <summary>
        /// Serializes the site in the order the BinaryReader constructor reads it: protein pairs,
        /// peptide pairs, scalars, then the five per-experiment dictionaries.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // Only ProtGroupIds.Count is written, so PosWithinProt must have at least that many
            // entries or the indexer throws.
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

            writer.Write(BestLocProb);
            writer.Write(BestLocScoreDiff);
            writer.Write(BestLocEvidenceIndex);
            writer.Write(BestScoreEvidenceIndex);
            writer.Write(BestDeltaScoreEvidenceIndex);
            writer.Write(BestPepEvidenceIndex);
            writer.Write(Aa);
            writer.Write(umod);
            // Each dictionary is written as its count, then each key with its value. The five
            // dictionaries must keep this order to match the reader.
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
        /// For each of the site's peptides, collects the ids of modification-specific forms that
        /// carry umod anywhere. The form does not have to carry it at this site's position, and no
        /// probability threshold is applied.
        /// </summary>
        public int[] GetModPepIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> result = new List<int>();
            foreach (int pepid in PepIds)
            {
                IdentifiedPeptide bp = peptideMap[pepid];
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    if (mbp.HasModification(umod))
                    {
                        result.Add(mbp.Id);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Central evidence filter. It walks every peptide, then every modification-specific form
        /// with exactly modCount copies of umod, then every evidence item. Optional filters narrow
        /// the walk: siteProp restricts by sequence, modification counts and charge, type restricts
        /// the runtime evidence type, and fileIndices restricts the raw file. With siteProp set,
        /// the result is reduced to one evidence item per raw file.
        /// </summary>
        private AbstractEvidence[] GetEvidence(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, 
            ICollection<int> fileIndices, Type type, SiteProperties siteProp)
        {
            // localized=true demands a probability of at least 0.75 at the site; false accepts
            // anything from 0.4999 up.
            double threshold = localized ? locThreshold : intensityLocThres;
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide bp = peptideMap[PepIds[i]];
                if (siteProp != null && !siteProp.Sequence.Equals(bp.Sequence))
                {
                    continue;
                }
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    if (siteProp != null && !siteProp.Counts.Equals(mbp.Counts))
                    {
                        continue;
                    }
                    int c = mbp.GetModCount(umod);
                    if (c == modCount)
                    {
                        foreach (AbstractEvidence e in mbp.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(e))
                            {
                                continue;
                            }
                            if (siteProp != null && !siteProp.Charge.Equals(e.Charge))
                            {
                                continue;
                            }
                            // Modified forms need localization support at PosWithinPep[i]. This
                            // comes from the best-scoring MS/MS hit if one exists, or else from a
                            // MultipletMatchEvidence's own probability. Evidence with neither is
                            // dropped.
                            if (c > 0)
                            {
                                MsmsHit h = e.GetBestScoreMsmsHit();
                                if (h != null)
                                {
                                    double val = h.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (val >= threshold)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                        {
                                            l.Add(e);
                                        }
                                    }
                                }
                                else if (e is MultipletMatchEvidence)
                                {
                                    MultipletMatchEvidence mme = (MultipletMatchEvidence)e;
                                    double val = mme.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (val >= threshold)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                        {
                                            l.Add(e);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Forms with zero copies of umod have nothing to localize, so for
                                // modCount 0 every evidence item in the allowed files is kept.
                                if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                {
                                    l.Add(e);
                                }
                            }
                        }
                    }
                }
            }
            // When the caller asks for one specific site property combination, only the most
            // intense evidence per raw file is kept.
            if (siteProp != null)
            {
                l = FilterFileIndices(l);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Groups the evidence by raw file index and keeps a single item per file, chosen by
        /// GetMaxInd. The output follows the dictionary's enumeration of file groups, not the input
        /// order.
        /// </summary>
        private static List<AbstractEvidence> FilterFileIndices(IEnumerable<AbstractEvidence> e)
        {
            Dictionary<int, List<AbstractEvidence>> d = new Dictionary<int, List<AbstractEvidence>>();
            foreach (AbstractEvidence ev in e)
            {
                if (!d.ContainsKey(ev.RawFileIndex))
                {
                    d.Add(ev.RawFileIndex, new List<AbstractEvidence>());
                }
                d[ev.RawFileIndex].Add(ev);
            }
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            foreach (List<AbstractEvidence> ev in d.Values)
            {
                l.Add(ev[GetMaxInd(ev)]);
            }
            return l;
        }

        /// <summary>
        /// Returns the index of the most intense evidence in one file's group, with a shortcut for
        /// a single item. For example, intensities [0, 5e6, 2e6] give index 1. Evidence types
        /// without an intensity sum score 0, so they win only when nothing else in the group has
        /// intensity.
        /// </summary>
        private static int GetMaxInd(IList<AbstractEvidence> ev)
        {
            if (ev.Count == 1)
            {
                return 0;
            }
            double[] sum = new double[ev.Count];
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = GetIntensity(ev[i]);
            }
            return sum.MaxInd();
        }

        /// <summary>
        /// Only MultipletEvidence and IsotopeMsmsEvidence provide an intensity sum; any other
        /// evidence type counts as 0 when choosing the per-file maximum.
        /// </summary>
        private static double GetIntensity(AbstractEvidence e)
        {
            if (e is MultipletEvidence)
            {
                return ((MultipletEvidence)e).GetIntensitySum();
            }
            if (e is IsotopeMsmsEvidence)
            {
                return ((IsotopeMsmsEvidence)e).GetIntensitySum();
            }
            return 0;
        }

        /// <summary>
        /// Variant of GetEvidence that accepts forms with modCount or more copies of umod. For
        /// example, modCount 2 takes forms with 2, 3 or more copies. Unlike GetEvidence, there is
        /// no exemption for unmodified forms: every item must pass the positional-probability
        /// check, even when modCount is 0. There is also no per-file reduction when siteProp is
        /// given.
        /// </summary>
        private AbstractEvidence[] GetEvidenceGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type, SiteProperties siteProp)
        {
            double threshold = localized ? locThreshold : intensityLocThres;
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide bp = peptideMap[PepIds[i]];
                if (siteProp != null && !siteProp.Sequence.Equals(bp.Sequence))
                {
                    continue;
                }
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    if (siteProp != null && !siteProp.Counts.Equals(mbp.Counts))
                    {
                        continue;
                    }
                    int c = mbp.GetModCount(umod);
                    if (c >= modCount)
                    {
                        foreach (AbstractEvidence e in mbp.Evidence)
                        {
                            if (siteProp != null && !siteProp.Charge.Equals(e.Charge))
                            {
                                continue;
                            }
                            if (type != null && !type.IsInstanceOfType(e))
                            {
                                continue;
                            }
                            MsmsHit h = e.GetBestScoreMsmsHit();
                            if (h != null)
                            {
                                double val = h.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= threshold)
                                {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                    {
                                        l.Add(e);
                                    }
                                }
                            }
                            else if (e is MultipletMatchEvidence)
                            {
                                MultipletMatchEvidence mme = (MultipletMatchEvidence)e;
                                double val = mme.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= threshold)
                                {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                    {
                                        l.Add(e);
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
        /// Applies the same filters as GetEvidence without siteProp, but instead of evidence it
        /// collects the distinct (sequence, charge, modification counts) combinations that pass.
        /// Duplicate combinations collapse through the HashSet, according to SiteProperties
        /// equality.
        /// </summary>
        private SiteProperties[] GetSiteProperties(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap, ICollection<int> fileIndices, Type type)
        {
            double threshold = localized ? locThreshold : intensityLocThres;
            HashSet<SiteProperties> l = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide bp = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    int c = mbp.GetModCount(umod);
                    if (c == modCount)
                    {
                        foreach (AbstractEvidence e in mbp.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(e))
                            {
                                continue;
                            }
                            if (c > 0)
                            {
                                MsmsHit h = e.GetBestScoreMsmsHit();
                                if (h != null)
                                {
                                    double val = h.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (val >= threshold)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                        {
                                            l.Add(new SiteProperties(bp.Sequence, e.Charge, mbp.Counts));
                                        }
                                    }
                                }
                                else if (e is MultipletMatchEvidence)
                                {
                                    MultipletMatchEvidence mme = (MultipletMatchEvidence)e;
                                    double val = mme.GetPositionalProbability(umod, PosWithinPep[i]);
                                    if (val >= threshold)
                                    {
                                        if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                        {
                                            l.Add(new SiteProperties(bp.Sequence, e.Charge, mbp.Counts));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                {
                                    l.Add(new SiteProperties(bp.Sequence, e.Charge, mbp.Counts));
                                }
                            }
                        }
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Counterpart of GetSiteProperties for modCount or more copies. Like GetEvidenceGe, it
        /// requires positional-probability support for every evidence item.
        /// </summary>
        private SiteProperties[] GetSitePropertiesGe(bool localized, int modCount, IDictionary<int, IdentifiedPeptide> peptideMap,
            ICollection<int> fileIndices, Type type)
        {
            double threshold = localized ? locThreshold : intensityLocThres;
            HashSet<SiteProperties> l = new HashSet<SiteProperties>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide bp = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    int c = mbp.GetModCount(umod);
                    if (c >= modCount)
                    {
                        foreach (AbstractEvidence e in mbp.Evidence)
                        {
                            if (type != null && !type.IsInstanceOfType(e))
                            {
                                continue;
                            }
                            MsmsHit h = e.GetBestScoreMsmsHit();
                            if (h != null)
                            {
                                double val = h.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= threshold)
                                {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                    {
                                        l.Add(new SiteProperties(bp.Sequence, e.Charge, mbp.Counts));
                                    }
                                }
                            }
                            else if (e is MultipletMatchEvidence)
                            {
                                MultipletMatchEvidence mme = (MultipletMatchEvidence)e;
                                double val = mme.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= threshold)
                                {
                                    if (fileIndices == null || fileIndices.Contains(e.RawFileIndex))
                                    {
                                        l.Add(new SiteProperties(bp.Sequence, e.Charge, mbp.Counts));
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
        /// Builds a map holding only this site's peptides. A repeated id in PepIds would make
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMapSmall(IdentifiedPeptideList peptides)
        {
            Dictionary<int, IdentifiedPeptide> dict = new Dictionary<int, IdentifiedPeptide>();
            foreach (int pepId in PepIds)
            {
                IdentifiedPeptide pep2 = peptides.Get(pepId);
                dict.Add(pepId, pep2);
            }
            return dict;
        }

        /// <summary>
        /// Looser evidence gatherer used for id exports. It accepts any form that carries umod at
        /// all, regardless of copy count, and applies no file or type filter. posThres is compared
        /// directly with the probability at the site.
        /// </summary>
        private AbstractEvidence[] GetEvidence(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<AbstractEvidence> l = new List<AbstractEvidence>();
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide bp = peptideMap[PepIds[i]];
                foreach (ModificationSpecificPeptide mbp in bp.ModificationSpecificPeptides)
                {
                    if (mbp.HasModification(umod))
                    {
                        foreach (AbstractEvidence e in mbp.Evidence)
                        {
                            MsmsHit h = e.GetBestScoreMsmsHit();
                            if (h != null)
                            {
                                double val = h.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= posThres)
                                {
                                    l.Add(e);
                                }
                            }
                            else if (e is MultipletMatchEvidence)
                            {
                                MultipletMatchEvidence mme = (MultipletMatchEvidence)e;
                                double val = mme.GetPositionalProbability(umod, PosWithinPep[i]);
                                if (val >= posThres)
                                {
                                    l.Add(e);
                                }
                            }
                        }
                    }
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Maps the evidence from the threshold-based GetEvidence to their Id values in the same
        /// order.
        /// </summary>
        private int[] GetEvidenceIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            AbstractEvidence[] evd = GetEvidence(posThres, peptideMap);
            int[] ids = new int[evd.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = evd[i].Id;
            }
            return ids;
        }

        /// <summary>
        /// Uses the unlocalized 0.4999 threshold, so weakly localized evidence is included.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetEvidenceIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// Concatenates the MS/MS hit ids of every accepted evidence item, in evidence order.
        /// </summary>
        private int[] GetMsmsIds(double posThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            AbstractEvidence[] evd = GetEvidence(posThres, peptideMap);
            foreach (AbstractEvidence e in evd)
            {
                l.AddRange(e.MsmsHitIds);
            }
            return l.ToArray();
        }

        public int[] GetMsmsIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsIds(intensityLocThres, peptideMap);
        }

        /// <summary>
        /// For each non-decoy protein in each of the site's groups, searches for the site's
        /// peptides in order. The first peptide found in the protein sequence fixes the site
        /// position as match index plus PosWithinPep. For example, a peptide found at index 120
        /// with the site at position 3 gives 123. Proteins containing none of the peptides are left
        /// out. The returned ids and the out positions are parallel arrays.
        /// </summary>
        public string[] GetProteinIds(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, 
            Dictionary<int, ProteinGroup> proteinMap, out int[] positionsWithinProteins)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> ids = new List<string>();
            List<int> positions = new List<int>();
            foreach (int pgid in pgIds)
            {
                ProteinGroup pg = proteinMap[pgid];
                string[] pids = pg.ProteinIds;
                for (int i = 0; i < pids.Length; i++)
                {
                    Protein.Protein prot = proteinSet.Get(pids[i]);
                    if (prot.Decoy)
                    {
                        continue;
                    }
                    string seq = prot.AaSequence;
                    for (int j = 0; j < PepIds.Count; j++)
                    {
                        int pepId = PepIds[j];
                        string pepSeq = peptideMap[pepId].Sequence;
                        // IndexOf returns the first occurrence only, so a peptide appearing twice
                        // in a protein is always placed at its earlier copy.
                        int index = seq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (index >= 0)
                        {
                            ids.Add(pids[i]);
                            positions.Add(index + PosWithinPep[j]);
                            break;
                        }
                    }
                }
            }
            positionsWithinProteins = positions.ToArray();
            return ids.ToArray();
        }

        /// <summary>
        /// Returns the first protein id of each protein group, in ProtGroupIds order.
        /// </summary>
        public string[] GetLeadingProteinIds(BasicCombinedData combinedData, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<string> ids = new List<string>();
            foreach (int pgid in pgIds)
            {
                ProteinGroup pg = proteinMap[pgid];
                string[] pids = pg.ProteinIds;
                ids.Add(pids[0]);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Lengths are negated so that ordering the array ascending puts the longest peptides
        /// first. For example, lengths 8, 12 and 10 become -8, -12 and -10, giving peptide order 1,
        /// 2, 0.
        /// </summary>
        private IEnumerable<int> GetLongestPeptideIdsFirst(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            int[] len = new int[PepIds.Count];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide ip = peptideMap[PepIds[i]];
                len[i] = -ip.Sequence.Length;
            }
            int[] order = len.Order();
            return PepIds.SubArray(order);
        }
        /// <summary>
        /// Tries each peptide from longest to shortest against every group of the site and returns
        /// the first group that reports the peptide as razor. A longer peptide therefore takes
        /// priority over group order. If no pairing matches, a site in exactly one group falls back
        /// to that group; otherwise the result is -1.
        /// </summary>
        private int GetRazorProteinGroupId(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap)
        {
            IEnumerable<int> ids = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int pgId in (from a in (from pepId in ids from t in ProtGroupIds select new { pepId, t }) 
                                   select new { a, pg = proteinMap[a.t] } into a where a.pg.IsRazor(a.a.pepId) select a.a.t))
            {
                return pgId;
            } 
            return ProtGroupIds.Count == 1 ? ProtGroupIds[0] : -1;
        }

        /// <summary>
        /// Same search as GetRazorProteinGroupId, but it returns the position in ProtGroupIds
        /// rather than the id, so callers can index PosWithinProt. The fallback is 0 for a single
        /// group and -1 otherwise.
        /// </summary>
        private int GetRazorProteinGroupIndex(IDictionary<int, IdentifiedPeptide> peptideMap, IDictionary<int, ProteinGroup> proteinMap)
        {
            IEnumerable<int> ids = GetLongestPeptideIdsFirst(peptideMap);
            foreach (int pepId in ids)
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
        /// Returns the first protein id of the razor group, or null when no razor group can be
        /// chosen.
        /// </summary>
        public string GetRazorProteinId(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            return pgInd == -1 ? null : proteinMap[pgInd].ProteinIds[0];
        }

        /// <summary>
        /// Collects distinct non-empty protein names. The HashSet removes repeats but does not
        /// define the order of the returned array.
        /// </summary>
        public string[] GetProteinNames(ProteinAnnotation[] protAnnot)
        {
            HashSet<string> l = new HashSet<string>();
            foreach (ProteinAnnotation s in protAnnot)
            {
                string ss = s.ProteinName;
                if (!string.IsNullOrEmpty(ss))
                {
                    l.Add(ss);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Collects distinct non-empty gene names in the same way as GetProteinNames.
        /// </summary>
        public string[] GetGeneNames(ProteinAnnotation[] protAnnot)
        {
            HashSet<string> l = new HashSet<string>();
            foreach (ProteinAnnotation s in protAnnot)
            {
                string ss = s.GeneName;
                if (!string.IsNullOrEmpty(ss))
                {
                    l.Add(ss);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Unlike names and genes, descriptions go into a List, so input order is kept and repeated
        /// descriptions are all returned.
        /// </summary>
        public string[] GetProteinDescriptions(ProteinAnnotation[] protAnnot)
        {
            List<string> l = new List<string>();
            foreach (ProteinAnnotation s in protAnnot)
            {
                string ss = s.Description;
                if (!string.IsNullOrEmpty(ss))
                {
                    l.Add(ss);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Takes IsotopeMsmsEvidence that passes the exact-count filter within the given files,
        /// then keeps only items flagged IsRequantified. The four variants below differ only in
        /// exact versus at-least count and in whether files are restricted.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = ToIsotopeMsmsEvidence(GetEvidence(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence e = ev[i];
                if (e.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] ind = l.ToArray();
            return ev.SubArray(ind);
        }

        /// <summary>
        /// At-least-count version restricted to the given files.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = ToIsotopeMsmsEvidence(GetEvidenceGe(localized, nmods, peptideMap, fileIndices, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence e = ev[i];
                if (e.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] ind = l.ToArray();
            return ev.SubArray(ind);
        }

        /// <summary>
        /// Exact-count version over all raw files.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = ToIsotopeMsmsEvidence(GetEvidence(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence e = ev[i];
                if (e.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] ind = l.ToArray();
            return ev.SubArray(ind);
        }

        /// <summary>
        /// At-least-count version over all raw files.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(bool localized, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = ToIsotopeMsmsEvidence(GetEvidenceGe(localized, nmods, peptideMap, null, typeof(IsotopeMsmsEvidence), null));
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence e = ev[i];
                if (e.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] ind = l.ToArray();
            return ev.SubArray(ind);
        }

        /// <summary>
        /// Ratio of the site's unmodified peptide forms (modCount 0) within the given files. It
        /// combines multiplet evidence with requantified isotope MS/MS evidence. The count,
        /// isoCount and deviation outputs of GetRatio are computed but not returned.
        /// </summary>
        public void GetUnmodPeptideRatio(IProteinQuantData combinedData, HashSet<int> rawFileIndices, out double ratio, out double normalizedRatio,
            int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(rawFileIndices, false, 0, peptideMap);
            int count;
            int isoCount;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                out count, out isoCount, out dev, advancedRatios, pvalThres);
        }

        /// <summary>
        /// Same unmodified-form ratio as the overload above, computed over all raw files.
        /// </summary>
        public void GetUnmodPeptideRatio(IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
            int ind1, int ind2, Dictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidence(false, 0, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, 0, peptideMap);
            int count;
            int isoCount;
            double dev;
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                out count, out isoCount, out dev, advancedRatios, pvalThres);
        }

        /// <summary>
        /// Ratio for forms with nmod or more copies of umod. It first tries evidence localized at
        /// 0.75 or higher. If none exists, it falls back to the 0.4999 threshold and reports
        /// localized=false. If that is also empty, GetRatio still runs on empty arrays, so every
        /// out value is defined by that method.
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            ICollection<int> fileIndices, int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, true, nmod, peptideMap);
            if (mev.Length + iev.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1,
                    out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres,
                    out ratioEstimation);
            }
            else
            {
                localized = false;
                mev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
                iev = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(fileIndices, false, nmod, peptideMap);
                if (mev.Length + iev.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Same fallback chain as the previous overload, without a raw-file restriction.
        /// </summary>
        private void GetRatioNmodGe(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, out bool localized, int nmod,
            int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidenceGe(true, nmod, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(true, nmod, peptideMap);
            if (mev.Length + iev.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1,
                    out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres,
                    out ratioEstimation);
            }
            else
            {
                localized = false;
                mev = ToMultipletEvidence(GetEvidenceGe(false, nmod, peptideMap, null, typeof(MultipletEvidence), null));
                iev = GetQuantifiableIsotopeMsmsEvidenceRestrictedGe(false, nmod, peptideMap);
                if (mev.Length + iev.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Exact-nmod counterpart of GetRatioNmodGe: localized evidence first, then unlocalized,
        /// then empty input. This overload does not produce a RatioEstimation.
        /// </summary>
        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            out bool localized, int nmod, ICollection<int> fileIndices, int ind1, int ind2, 
            IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios, double pvalThres)
        {
            localized = true;
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, true, nmod, peptideMap);
            if (mev.Length + iev.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1,
                    out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
            }
            else
            {
                localized = false;
                mev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, fileIndices, typeof(MultipletEvidence), null));
                iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(fileIndices, false, nmod, peptideMap);
                if (mev.Length + iev.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0], 
                        1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres);
                }
            }
        }

        /// <summary>
        /// Exact-nmod version over all raw files that also returns the RatioEstimation from
        /// GetRatio.
        /// </summary>
        private void GetRatioFixedNmod(out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            out bool localized, int nmod,
            int ind1, int ind2, IDictionary<int, IdentifiedPeptide> peptideMap,
            bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            localized = true;
            MultipletEvidence[] mev = ToMultipletEvidence(GetEvidence(true, nmod, peptideMap, null, typeof(MultipletEvidence), null));
            IsotopeMsmsEvidence[] iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(true, nmod, peptideMap);
            if (mev.Length + iev.Length > 0)
            {
                ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1,
                    out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres,
                    out ratioEstimation);
            }
            else
            {
                localized = false;
                mev = ToMultipletEvidence(GetEvidence(false, nmod, peptideMap, null, typeof(MultipletEvidence), null));
                iev = GetQuantifiableIsotopeMsmsEvidenceRestricted(false, nmod, peptideMap);
                if (mev.Length + iev.Length > 0)
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, iev, 1, out ratio, out normalizedRatio,
                        out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
                else
                {
                    ProteinRatiosAndSignificance.GetRatio(ind1, ind2, new MultipletEvidence[0], new IsotopeMsmsEvidence[0],
                        1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
                }
            }
        }

        /// <summary>
        /// Downcasts every element and throws InvalidCastException on a mismatch. Callers avoid
        /// this by filtering GetEvidence or GetEvidenceGe with the matching type.
        /// </summary>
        private static MultipletEvidence[] ToMultipletEvidence(IList<AbstractEvidence> x)
        {
            MultipletEvidence[] mult = new MultipletEvidence[x.Count];
            for (int i = 0; i < mult.Length; i++)
            {
                mult[i] = (MultipletEvidence)x[i];
            }
            return mult;
        }

        /// <summary>
        /// Same cast pattern as ToMultipletEvidence, for IsotopeMsmsEvidence.
        /// </summary>
        private static IsotopeMsmsEvidence[] ToIsotopeMsmsEvidence(IList<AbstractEvidence> x)
        {
            IsotopeMsmsEvidence[] mult = new IsotopeMsmsEvidence[x.Count];
            for (int i = 0; i < mult.Length; i++)
            {
                mult[i] = (IsotopeMsmsEvidence)x[i];
            }
            return mult;
        }

        /// <summary>
        /// Same cast pattern as ToMultipletEvidence, for the IMsmsEvidence interface.
        /// </summary>
        private static IMsmsEvidence[] ToIMsmsEvidence(IList<AbstractEvidence> x)
        {
            IMsmsEvidence[] mult = new IMsmsEvidence[x.Count];
            for (int i = 0; i < mult.Length; i++)
            {
                mult[i] = (IMsmsEvidence)x[i];
            }
            return mult;
        }

        /// <summary>
        /// Fills nmod slots: slot i (for i below nmod-1) holds the ratio for exactly i+1 copies,
        /// and the last slot holds nmod or more copies. For example, nmod 3 gives slots for exactly
        /// 1, exactly 2, and at least 3. ratioEstimation comes from the last slot only. nmod must
        /// be at least 1, otherwise the index nmod-1 is out of range.
        /// </summary>
        public void GetRatioMultiple(IProteinQuantData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count,
            out int[] isoCount, out double[] dev, HashSet<int> fileIndices, out bool[] localized, out int bestIndex, int nmod,
            int ind1, int ind2, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap,
            out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i],
                    out count[i], out isoCount[i], out dev[i], out localized[i], i + 1, fileIndices, ind1, ind2, peptideMap, advancedRatios, pvalThres);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], 
                out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1], out localized[nmod - 1], nmod, fileIndices, ind1, ind2,
                peptideMap, advancedRatios, pvalThres, out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// All-files version of GetRatioMultiple. ratioEstimation is overwritten by each slot in
        /// turn, so the value from the last (at-least-nmod) slot is what the caller receives.
        /// </summary>
        public void GetRatioMultiple(IProteinQuantData combinedData, out double[] ratio, out double[] normalizedRatio, out int[] count, out int[] isoCount, out double[] dev, out bool[] localized, out int bestIndex, int nmod, 
            int ind1, int ind2, bool advancedRatios, double pvalThres, Dictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            ratio = new double[nmod];
            normalizedRatio = new double[nmod];
            count = new int[nmod];
            isoCount = new int[nmod];
            dev = new double[nmod];
            localized = new bool[nmod];
            for (int i = 0; i < nmod - 1; i++)
            {
                GetRatioFixedNmod(out ratio[i], out normalizedRatio[i],
                    out count[i], out isoCount[i], out dev[i], out localized[i], i + 1, ind1, ind2, peptideMap, advancedRatios, pvalThres,
                    out ratioEstimation);
            }
            GetRatioNmodGe(out ratio[nmod - 1], out normalizedRatio[nmod - 1], out count[nmod - 1], out isoCount[nmod - 1], out dev[nmod - 1],
                out localized[nmod - 1], nmod, ind1, ind2, peptideMap, advancedRatios, pvalThres,
                    out ratioEstimation);
            bestIndex = GetBestIndex(normalizedRatio, nmod);
        }

        /// <summary>
        /// Picks the lowest modification-count slot whose normalized ratio is finite and positive,
        /// or -1 if none qualifies. For example, [NaN, 0.8, 1.2] gives 1.
        /// </summary>
        private static int GetBestIndex(IList<double> normalizedRatio, int nmod)
        {
            int best = -1;
            for (int i = 0; i < nmod; i++)
            {
                double v = normalizedRatio[i];
                if (!double.IsNaN(v) && !double.IsInfinity(v) && v > 0)
                {
                    best = i;
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Intensity per modification-count slot, using the same slot scheme as GetRatioMultiple
        /// and the unlocalized threshold. A non-null siteProp must have at least nModColumns
        /// entries. The entry for an exact-count slot restricts it to one combination with one
        /// evidence item per raw file. For the last slot, GetEvidenceGe applies the combination
        /// filters but not the per-file reduction.
        /// </summary>
        public double[] GetIntensityMultiple(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap, SiteProperties[] siteProp, int nModColumns)
        {
            double[] ret = new double[nModColumns];
            for (int i = 0; i < ret.Length - 1; i++)
            {
                ret[i] = ProteinRatiosAndSignificance.GetIntensity(
                    GetEvidence(false, i + 1, peptideMap, rawFileIndices, typeof(MultipletEvidence), siteProp != null ? siteProp[i] : null),
                    GetEvidence(false, i + 1, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), siteProp != null ? siteProp[i] : null), which);
            }
            ret[ret.Length-1] = ProteinRatiosAndSignificance.GetIntensity(
                    GetEvidenceGe(false, ret.Length, peptideMap, rawFileIndices, typeof(MultipletEvidence), siteProp != null ? siteProp[ret.Length - 1] : null),
                    GetEvidenceGe(false, ret.Length, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), siteProp != null ? siteProp[ret.Length - 1] : null), which);
            return ret;
        }

        /// <summary>
        /// Distinct site property combinations for each slot: exact counts first, then nModColumns
        /// or more copies in the last slot. nModColumns must be at least 1.
        /// </summary>
        public SiteProperties[][] GetSitePropertiesMultiple(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
        {
            SiteProperties[][] ret = new SiteProperties[nModColumns][];
            for (int i = 0; i < ret.Length - 1; i++)
            {
                ret[i] = GetSiteProperties(false, i + 1, peptideMap, rawFileIndices, null);
            }
            ret[ret.Length - 1] = GetSitePropertiesGe(false, ret.Length, peptideMap, rawFileIndices, null);
            return ret;
        }

        /// <summary>
        /// All-files intensity per slot, with no site property restriction.
        /// </summary>
        public double[] GetIntensityMultiple(int which, Dictionary<int, IdentifiedPeptide> peptideMap, int nModColumns)
        {
            double[] ret = new double[nModColumns];
            for (int i = 0; i < ret.Length - 1; i++)
            {
                ret[i] = ProteinRatiosAndSignificance.GetIntensity(
                    GetEvidence(false, i + 1, peptideMap, null, typeof(MultipletEvidence), null),
                    GetEvidence(false, i + 1, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
            }
            ret[ret.Length - 1] = ProteinRatiosAndSignificance.GetIntensity(
                    GetEvidenceGe(false, ret.Length, peptideMap, null, typeof(MultipletEvidence), null),
                    GetEvidenceGe(false, ret.Length, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
            return ret;
        }

        /// <summary>
        /// Intensity over all forms with at least one copy of umod, restricted to the given raw
        /// files.
        /// </summary>
        public double GetIntensity(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof(MultipletEvidence), null),
                GetEvidenceGe(false, 1, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Intensity of the unmodified forms (zero copies) in the given files. Unmodified forms
        /// need no positional probability.
        /// </summary>
        public double GetIntensityUnmod(HashSet<int> rawFileIndices, int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(MultipletEvidence), null),
                GetEvidence(false, 0, peptideMap, rawFileIndices, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Unmodified-form intensity over all raw files.
        /// </summary>
        public double GetIntensityUnmod(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidence(false, 0, peptideMap, null, typeof(MultipletEvidence), null),
                GetEvidence(false, 0, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Reports the ratio of the razor protein group within the given raw files. When no razor
        /// group can be chosen, both outputs are NaN and no ratio is computed.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData,
            out double ratio, out double normalizedRatio, HashSet<int> rawFileIndices,
            int ind1, int ind2, 
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, 
            Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (pgInd < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                ProteinGroup pg = proteinMap[pgInd];
                int count;
                int ccount;
                double consStdev;
                pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out ccount, out consStdev,
                    quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
            }
        }

        /// <summary>
        /// One ratio per protein group of the site, in ProtGroupIds order, restricted to the given
        /// raw files.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData,
            out double[] ratio, out double[] normalizedRatio, HashSet<int> rawFileIndices,
            int ind1, int ind2,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, ProteinGroup> proteinMap,
            IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratio = new double[ProtGroupIds.Count];
            normalizedRatio = new double[ProtGroupIds.Count];
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                int pgInd = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgInd];

                int count;
                int ccount;
                double consStdev;
                pg.GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio[i], out normalizedRatio[i], out count, out ccount, out consStdev, 
                    quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
            }
        }

        /// <summary>
        /// All-files counterpart of the razor-group ratio, with NaN outputs when no razor group
        /// exists.
        /// </summary>
        public void GetProteinRatio(IProteinQuantData combinedData,
            out double ratio, out double normalizedRatio,
            int ind1, int ind2, 
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres,
            Dictionary<int, IdentifiedPeptide> peptideMap,
            Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgInd = GetRazorProteinGroupId(peptideMap, proteinMap);
            if (pgInd < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                ProteinGroup pg = proteinMap[pgInd];
                int count;
                int ccount;
                double consStdev;
                pg.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out ccount, out consStdev, quantMode, useCounterparts,
                    restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
            }
        }

        /// <summary>
        /// All-files ratio for every protein group, in ProtGroupIds order.
        /// </summary>
        public void GetProteinRatios(IProteinQuantData combinedData,
            out double[] ratios, out double[] normalizedRatios,
            int ind1, int ind2, 
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios,
            double pvalThres,
            Dictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            ratios = new double[ProtGroupIds.Count];
            normalizedRatios = new double[ProtGroupIds.Count];
            for (int i = 0; i < ratios.Length; i++)
            {
                int pgInd = ProtGroupIds[i];
                ProteinGroup pg = proteinMap[pgInd];
               
                int count;
                int ccount;
                double consStdev;
                pg.GetRatio(ind1, ind2, combinedData, out ratios[i], out normalizedRatios[i], out count, out ccount, out consStdev, quantMode, 
                    useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap);
            }
        }

        /// <summary>
        /// Builds one window per protein group, in ProtGroupIds order.
        /// </summary>
        private string[] GetSequenceWindows(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            string[] ret = new string[ProtGroupIds.Count];
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = GetSequenceWindow(i, len, proteinSet, proteinMap);
            }
            return ret;
        }

        /// <summary>
        /// Centres the window on PosWithinProt for the group's first forward protein sequence. If
        /// the group has no such sequence, an empty string is returned.
        /// </summary>
        private string GetSequenceWindow(int pgInd, int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap)
        {
            ProteinGroup pg = proteinMap[ProtGroupIds[pgInd]];
            string seq = pg.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null)
            {
                return "";
            }
            int pos = PosWithinProt[pgInd];
            return GetSequenceWindow(seq, pos, len);
        }

        /// <summary>
        /// Public entry point using windowLen, so both the result and peptideTrace have 31 slots.
        /// </summary>
        public ushort[][] GetModificationWindow(ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            return GetModificationWindow(windowLen, proteinSet, proteinMap, peptideMap, out peptideTrace);
        }

        /// <summary>
        /// Starts from the modifications seen on the site's own peptides, then merges in the
        /// modifications of every other peptide of each protein group. Each slot ends up with a
        /// sorted, duplicate-free set of codes.
        /// </summary>
        private ushort[][] GetModificationWindow(int len, ProteinSet proteinSet, IDictionary<int, ProteinGroup> proteinMap, 
            IDictionary<int, IdentifiedPeptide> peptideMap, out bool[] peptideTrace)
        {
            ushort[][] mods = GetModsContainingSite(len, out peptideTrace, peptideMap);
            for (int i = 0; i < ProtGroupIds.Count; i++)
            {
                ushort[][] mods2 = GetModsNotContainingSite(i, len, proteinMap, peptideMap, proteinSet);
                AddMods(mods, mods2);
            }
            return mods;
        }

        /// <summary>
        /// Concatenates slot by slot and removes duplicates. When mods2 is null (a group without a
        /// forward sequence), only the existing entries are deduplicated. Both arrays must have the
        /// same slot count.
        /// </summary>
        private static void AddMods(IList<ushort[]> mods, IList<ushort[]> mods2)
        {
            for (int i = 0; i < mods.Count; i++)
            {
                ushort[] m = mods2 != null ? mods[i].Concat(mods2[i]) : mods[i];
                mods[i] = m.UniqueValues();
            } 
        }

        /// <summary>
        /// Collects modifications from peptides of one protein group that are not among this site's
        /// peptides. Each peptide is placed by its first occurrence in the group's forward sequence
        /// and kept only if it overlaps the window. Modifications come from the first modification
        /// state of each evidence item's best-scoring MS/MS hit.
        /// </summary>
        private ushort[][] GetModsNotContainingSite(int pgInd, int len, IDictionary<int, ProteinGroup> proteinMap, 
            IDictionary<int, IdentifiedPeptide> peptideMap, ProteinSet proteinSet)
        {
            ProteinGroup ppg = proteinMap[ProtGroupIds[pgInd]];
            int pos = PosWithinProt[pgInd];
            string seq = ppg.GetFirstForwardProteinSequence(proteinSet);
            if (seq == null)
            {
                return null;
            }
            // The clamped start and end serve only for the overlap test below; slots are still
            // computed relative to pos.
            int start = pos - len;
            if (start < 0)
            {
                start = 0;
            }
            int end = pos + len;
            if (end > seq.Length - 1)
            {
                end = seq.Length - 1;
            }

            HashSet<ushort>[] sets = new HashSet<ushort>[2 * len + 1];
            for (int p = 0; p < sets.Length; p++)
            {
                sets[p] = new HashSet<ushort>();
            }
            // The site's own peptides are excluded because GetModsContainingSite already covers
            // them.
            HashSet<int> l = new HashSet<int>(PepIds);
            foreach (int id in ppg.PeptideIds)
            {
                if (l.Contains(id))
                {
                    continue;
                }
                IdentifiedPeptide ibp = peptideMap[id];
                string sequence = ibp.Sequence;
                // Only the first occurrence in the forward sequence is used to place the peptide.
                int startInd = seq.IndexOf(sequence, StringComparison.InvariantCulture);
                // Peptides not found in the protein (startInd of -1) are skipped.
                int endInd = startInd + sequence.Length - 1;
                // Skips peptides that begin after the window ends or end before it starts.
                if (startInd < 0 || startInd > end)
                {
                    continue;
                }
                if (endInd < start)
                {
                    continue;
                }
                foreach (ModificationSpecificPeptide mbp in ibp.ModificationSpecificPeptides)
                {
                    foreach (AbstractEvidence e in mbp.Evidence)
                    {
                        MsmsHit h = e.GetBestScoreMsmsHit();
                        if (h == null)
                        {
                            continue;
                        }
                        PeptideModificationState state = h.TrueModificationArray[0];
                        if (state == null)
                        {
                            continue;
                        }
                        for (int i = 0; i < state.Length; i++)
                        {
                            // Maps peptide residue i to a window slot through its protein position
                            // startInd+i. For example, with pos 100, len 15 and startInd 90,
                            // residue 0 lands in slot 5 and residue 10 in slot 15, the site
                            // itself.
                            int ind = i - pos + len + startInd;
                            if (ind < 0 || ind >= 2 * len + 1)
                            {
                                continue;
                            }
                            ushort m = state.GetModificationAt(i);
                            // Entries equal to ushort.MaxValue are skipped, so they never appear
                            // in the window.
                            if (m == ushort.MaxValue)
                            {
                                continue;
                            }
                            sets[ind].Add(m);
                        }
                    }
                }
            }
            ushort[][] mods = new ushort[sets.Length][];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = sets[i].ToArray();
                Array.Sort(mods[i]);
            }
            return mods;
        }

        /// <summary>
        /// Aligns each of the site's peptides so that its site residue lands in the centre slot
        /// len. Only evidence whose best hit carries umod exactly at the site is used. peptideTrace
        /// marks every slot covered by such a peptide.
        /// </summary>
        private ushort[][] GetModsContainingSite(int len, out bool[] peptideTrace, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<ushort>[] sets = new HashSet<ushort>[2 * len + 1];
            for (int p = 0; p < sets.Length; p++)
            {
                sets[p] = new HashSet<ushort>();
            }
            peptideTrace = new bool[2 * len + 1];
            for (int i = 0; i < PepIds.Count; i++)
            {
                IdentifiedPeptide ibp = peptideMap[PepIds[i]];
                int pos = PosWithinPep[i];
                foreach (ModificationSpecificPeptide mbp in ibp.ModificationSpecificPeptides)
                {
                    foreach (AbstractEvidence e in mbp.Evidence)
                    {
                        MsmsHit h = e.GetBestScoreMsmsHit();
                        if (h == null)
                        {
                            continue;
                        }
                        PeptideModificationState state = h.TrueModificationArray[0];
                        if (state == null)
                        {
                            continue;
                        }
                        // Evidence that places umod elsewhere, or does not carry it at the site,
                        // contributes nothing to the window.
                        ushort mod = state.GetModificationAt(pos);
                        if (mod != umod)
                        {
                            continue;
                        }
                        for (int j = 0; j < state.Length; j++)
                        {
                            // Residue j goes to slot j-pos+len. For example, with pos 4 and len
                            // 15, residue 0 lands in slot 11 and residue 4 in slot 15.
                            int ind = j - pos + len;
                            if (ind < 0 || ind >= 2 * len + 1)
                            {
                                continue;
                            }
                            // The trace is set before the modification check, so unmodified
                            // residues still mark their slot as covered.
                            peptideTrace[ind] = true;
                            ushort m = state.GetModificationAt(j);
                            if (m == ushort.MaxValue)
                            {
                                continue;
                            }
                            sets[ind].Add(m);
                        }
                    }
                }
            }
            ushort[][] mods = new ushort[sets.Length][];
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i] = sets[i].ToArray();
                Array.Sort(mods[i]);
            }
            return mods;
        }

        /// <summary>
        /// Cuts len residues on each side of pos and pads with '_' where the window runs past
        /// either end. For example, a sequence of length 10 with pos 2 and len 15 gives 13
        /// underscores, the 10 residues, then 8 underscores, for 31 characters in total.
        /// </summary>
        private static string GetSequenceWindow(string sequence, int pos, int len)
        {
            int start = pos - len;
            int nBefore = 0;
            if (start < 0)
            {
                nBefore = -start;
                start = 0;
            }
            int end = pos + len;
            int nAfter = 0;
            if (end > sequence.Length - 1)
            {
                nAfter = end - sequence.Length + 1;
                end = sequence.Length - 1;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < nBefore; i++)
            {
                sb.Append("_");
            }
            // The guard skips the substring when start lies beyond the sequence, including an
            // empty sequence, so only padding is returned.
            if (start >= 0 && start < sequence.Length && end < sequence.Length)
            {
                sb.Append(sequence.Substring(start, end - start + 1));
            }
            for (int i = 0; i < nAfter; i++)
            {
                sb.Append("_");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Records localization results for one experiment. Any earlier entry for that experiment
        /// in the three loc dictionaries is replaced, so Dictionary.Add never throws on a repeat.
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
        /// Replaces any previous best-score and best-PEP evidence indices for the experiment.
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
        /// Returns NaN for an experiment with no localization record.
        /// </summary>
        public double GetBestP(string exp)
        {
            return !expBestLocProb.ContainsKey(exp) ? double.NaN : expBestLocProb[exp];
        }

        /// <summary>
        /// Returns NaN when the experiment has no score-difference record.
        /// </summary>
        public double GetBestScoreDiff(string exp)
        {
            return !expBestLocScoreDiff.ContainsKey(exp) ? double.NaN : expBestLocScoreDiff[exp];
        }

        /// <summary>
        /// Returns the position for the first matching group id. It throws when the site is not in
        /// that group.
        /// </summary>
        internal int GetPosWithinProteinGroup(int proteinGroupId)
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
        /// For each non-decoy protein of each group that contains any of the site's peptides, takes
        /// the group's annotation for that protein index. The HashSet blocks repeats while the list
        /// keeps first-seen order. The inner loop may revisit the same protein for several
        /// peptides, but each annotation is added once.
        /// </summary>
        public ProteinAnnotation[] GetProteinAnnotations(ProteinSet proteinSet, Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int[] pgIds = ProtGroupIds.ToArray();
            List<ProteinAnnotation> ids = new List<ProteinAnnotation>();
            HashSet<ProteinAnnotation> set = new HashSet<ProteinAnnotation>();
            foreach (int pgid in pgIds)
            {
                ProteinGroup pg = proteinMap[pgid];
                string[] pids = pg.ProteinIds;
                for (int i = 0; i < pids.Length; i++)
                {
                    Protein.Protein prot = proteinSet.Get(pids[i]);
                    if (prot.Decoy)
                    {
                        continue;
                    }
                    string seq = prot.AaSequence;
                    foreach (int pepId in PepIds)
                    {
                        string pepSeq = peptideMap[pepId].Sequence;
                        int index = seq.IndexOf(pepSeq, StringComparison.InvariantCulture);
                        if (index < 0)
                        {
                            continue;
                        }
                        ProteinAnnotation annot = pg.GetProteinAnnotation(i);
                        if (!set.Contains(annot))
                        {
                            ids.Add(annot);
                            set.Add(annot);
                        }
                    }
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// True as soon as any peptide of the site is flagged reverse; a site with no peptides
        /// returns false.
        /// </summary>
        public bool IsReverse(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int i in PepIds)
            {

                IdentifiedPeptide pep = peptideMap[i];
                if (pep.Reverse)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True if any peptide is a contaminant; a site with no peptides returns false.
        /// </summary>
        public bool IsContaminant(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            foreach (int i in PepIds)
            {
                IdentifiedPeptide pep = peptideMap[i];
                if (pep.Contaminant)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Position of the site in the razor group's protein, or -1 when no razor group can be
        /// chosen.
        /// </summary>
        public int PosWithinRazorProt(Dictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, ProteinGroup> proteinMap)
        {
            int pgInd = GetRazorProteinGroupIndex(peptideMap, proteinMap);
            if (pgInd < 0)
            {
                return -1;
            }
            return PosWithinProt[pgInd];
        }

        /// <summary>
        /// Windows of 31 characters, one per protein group, using windowLen.
        /// </summary>
        public string[] GetSequenceWindows(ProteinSet proteinSet, Dictionary<int, ProteinGroup> proteinMap)
        {
            return GetSequenceWindows(windowLen, proteinSet, proteinMap);
        }

        /// <summary>
        /// Wrappers over the evidence filters that use the unlocalized threshold and the
        /// IMsmsEvidence type. The suffix Ge means nmods or more copies; without it, exactly nmods
        /// copies. Passing fileIndices restricts the raw files.
        /// </summary>
        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(ICollection<int> fileIndices, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ToIMsmsEvidence(GetEvidenceGe(false, nmods, peptideMap, fileIndices, typeof(IMsmsEvidence), null));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestricted(ICollection<int> fileIndices, int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ToIMsmsEvidence(GetEvidence(false, nmods, peptideMap, fileIndices, typeof(IMsmsEvidence), null));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestricted(int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ToIMsmsEvidence(GetEvidence(false, nmods, peptideMap, null, typeof(IMsmsEvidence), null));
        }

        private IMsmsEvidence[] GetMsmsEvidenceRestrictedGe(int nmods, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ToIMsmsEvidence(GetEvidenceGe(false, nmods, peptideMap, null, typeof(IMsmsEvidence), null));
        }

        /// <summary>
        /// All-files intensity over forms with at least one copy of umod.
        /// </summary>
        public double GetIntensity(int which, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetEvidenceGe(false, 1, peptideMap, null, typeof(MultipletEvidence), null),
                GetEvidenceGe(false, 1, peptideMap, null, typeof(IsotopeMsmsEvidence), null), which);
        }

        /// <summary>
        /// Reporter intensities from MS/MS evidence with at least one copy of umod in the given raw
        /// files.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, 
            out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] mev = GetMsmsEvidenceRestrictedGe(rawFileIndices, 1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, mev, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Three fixed slots: exactly one copy, exactly two copies, and three or more copies of
        /// umod, each restricted to the given raw files.
        /// </summary>
        public void GetReporterIntensitiesMultiple(int mult, HashSet<int> rawFileIndices, out double[][] intens, out double[][] intensNotCorrected,
            out int[][] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            intens = new double[3][];
            intensNotCorrected = new double[3][];
            counts = new int[3][];
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestricted(rawFileIndices, 1, peptideMap), out intens[0], out intensNotCorrected[0], out counts[0]);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestricted(rawFileIndices, 2, peptideMap), out intens[1], out intensNotCorrected[1], out counts[1]);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestrictedGe(rawFileIndices, 3, peptideMap), out intens[2], out intensNotCorrected[2], out counts[2]);
        }

        /// <summary>
        /// All-files reporter intensities for forms with at least one copy of umod.
        /// </summary>
        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, 
            out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            IMsmsEvidence[] mev = GetMsmsEvidenceRestrictedGe(1, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, mev, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// All-files version of the three-slot scheme: exactly 1, exactly 2, and at least 3 copies.
        /// </summary>
        public void GetReporterIntensitiesMultiple(int mult, out double[][] intens, out double[][] intensNotCorrected,
            out int[][] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            intens = new double[3][];
            intensNotCorrected = new double[3][];
            counts = new int[3][];
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestricted(1, peptideMap), out intens[0], out intensNotCorrected[0], out counts[0]);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestricted(2, peptideMap), out intens[1], out intensNotCorrected[1], out counts[1]);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, GetMsmsEvidenceRestrictedGe(3, peptideMap), out intens[2], out intensNotCorrected[2], out counts[2]);
        }

        /// <summary>
        /// Collects the distinct counts of the named modification reported by the best hits of the
        /// site's MS/MS evidence, sorted ascending. For example, hits with counts 2, 1 and 2 give
        /// [1, 2]. Evidence without a best hit is skipped.
        /// </summary>
        public int[] GetModCounts(string mod, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            HashSet<int> l = new HashSet<int>();
            AbstractEvidence[] ev = GetEvidenceGe(false, 1, peptideMap, null, typeof(IMsmsEvidence), null);
            foreach (AbstractEvidence e in ev)
            {
                MsmsHit h = e.GetBestScoreMsmsHit();
                if (h != null)
                {
                    l.Add(h.GetModCount(mod));
                }
            }
            int[] ret = l.ToArray();
            Array.Sort(ret);
            return ret;
        }
    }
}
