/*
 * Models a peptide with a specific set of modifications. It holds a mass, its modification counts,
 * a list of evidence entries, ids and a Reverse flag, and it can be stored and reloaded through a
 * binary layout with a fixed field order. Typed accessors filter the evidence list by runtime
 * type, and the raw-file overloads narrow it further by RawFileIndex. Aggregates such as PEP, best
 * hit, retention time and charges are computed over that list, while intensities, ratios and
 * reporter intensities are delegated to ProteinRatiosAndSignificance. DatabaseModifiedPeptidePair
 * stores a peptide index, mass and modification hash, either in a fixed 20-byte layout or in a
 * packed layout whose widths and lookup table the caller supplies.
 */
namespace MsLib.Data.ModPep
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	using BaseLibS.Mol;
	using BaseLibS.Num;

	using MsLib.Data.Evidence;
	using MsLib.Data.Protein;
	using MsLib.Data.Psm;
	using MsLib.Search;


	public partial class ModificationSpecificPeptide
    {
        public int Id { get; set; }
        public int PeptideId { get; set; }
        /// <summary>
        /// When built from a base mass this is base mass plus Counts.DeltaMass; when read from a
        /// stream it is whatever value was stored.
        /// </summary>
        public double Mass { get; }
        public PeptideModificationCounts Counts { get; }
        public double DeltaMass => Counts.DeltaMass;
        /// <summary>
        /// Each typed evidence property below rebuilds its array from this list on every call, so
        /// changes to the list show up immediately.
        /// </summary>
        public List<AbstractEvidence> Evidence { get; }
        public bool Reverse { get; set; }

        /// <summary>
        /// Reads the fields in exactly the order Write emits them: mass, evidence count, each
        /// evidence entry, counts, Id, PeptideId, Reverse. Changing the order on one side only
        /// makes stored data unreadable.
        /// </summary>
        internal ModificationSpecificPeptide(BinaryReader reader)
        {
            this.Mass = reader.ReadDouble();
            int numEntries = reader.ReadInt32();
            this.Evidence = new List<AbstractEvidence>();
            // The loop count comes from the preceding Int32, so a stored count of zero yields an
            // empty Evidence list.
            for (int i = 0; i < numEntries; i++)
            {
                this.Evidence.Add(AbstractEvidence.Read(reader));
            }

            this.Counts = new PeptideModificationCounts(reader);
            this.Id = reader.ReadInt32();
            this.PeptideId = reader.ReadInt32();
            this.Reverse = reader.ReadBoolean();
        }

        /// <summary>
        /// Mirror of the reading constructor. Any field added here must be read back at the same
        /// position there.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(this.Mass);
            writer.Write(this.Evidence.Count);
            foreach (AbstractEvidence ev in this.Evidence)
            {
                ev.Write(writer);
            }
            this.Counts.Write(writer);
            writer.Write(this.Id);
            writer.Write(this.PeptideId);
            writer.Write(this.Reverse);
        }

        /// <summary>
        /// Restricts MS/MS evidence to the given raw files and counts it through
        /// ProteinGroup.GetMsmsCount. A null set is passed through and means no restriction.
        /// </summary>
        public int GetMsmsCount(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinGroup.GetMsmsCount(this.GetMsmsEvidenceRestricted(combinedData, rawFileIndices));
        }

        /// <summary>
        /// Id, PeptideId and Reverse keep their defaults (0, 0, false) until set. Example: baseMass
        /// 1000.5 with a DeltaMass of 15.995 gives Mass 1016.495.
        /// </summary>
        public ModificationSpecificPeptide(double baseMass, PeptideModificationCounts counts)
        {
            this.Evidence = new List<AbstractEvidence>();
            this.Mass = baseMass + counts.DeltaMass;
            this.Counts = counts;
        }

        /// <summary>
        /// True when at least one MS/MS evidence or secpep multiplet evidence comes from the given
        /// files. A null set counts evidence from all files.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] allEv = this.GetMsmsAndSecpepEvidence(rawFileIndices);
            return allEv.Length > 0;
        }

        /// <summary>
        /// The empty check must come first. With no evidence in the files the result is
        /// NotIdentified. With evidence, any MS/MS or secpep entry gives ByMsms, and otherwise the
        /// evidence exists without MS/MS support, giving ByMatching.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] allEv = this.GetEvidence(rawFileIndices);
            if (allEv.Length == 0)
            {
                return IdentificationType.NotIdentified;
            }
            else if (this.IsIdentifiedByMsms(rawFileIndices))
            {
                return IdentificationType.ByMsms;
            }
            else
            {
                return IdentificationType.ByMatching;
            }
        }

        /// <summary>
        /// The "is" test also matches derived classes, so an entry of a subclass appears in each
        /// matching typed array.
        /// </summary>
        public MultipletEvidence[] MultipletEvidence
        {
            get
            {
                List<MultipletEvidence> l = new List<MultipletEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is MultipletEvidence)
                    {
                        l.Add((MultipletEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        public MultipletMsmsEvidence[] MultipletMsmsEvidence
        {
            get
            {
                List<MultipletMsmsEvidence> l = new List<MultipletMsmsEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is MultipletMsmsEvidence)
                    {
                        l.Add((MultipletMsmsEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        public MultipletDependentEvidence[] MultipletDependentEvidence
        {
            get
            {
                List<MultipletDependentEvidence> l = new List<MultipletDependentEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is MultipletDependentEvidence)
                    {
                        l.Add((MultipletDependentEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        internal MultipletSecpepEvidence[] MultipletSecpepEvidence
        {
            get
            {
                List<MultipletSecpepEvidence> l = new List<MultipletSecpepEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is MultipletSecpepEvidence)
                    {
                        l.Add((MultipletSecpepEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        /// <summary>
        /// Filters on the IMsmsEvidence interface, so any evidence class implementing it is
        /// included whatever its base type.
        /// </summary>
        public IMsmsEvidence[] MsmsEvidence
        {
            get
            {
                List<IMsmsEvidence> l = new List<IMsmsEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is IMsmsEvidence)
                    {
                        l.Add((IMsmsEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        public IsotopeMsmsEvidence[] IsotopeMsmsEvidence
        {
            get
            {
                List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is IsotopeMsmsEvidence)
                    {
                        l.Add((IsotopeMsmsEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        public IsotopeDependentEvidence[] IsotopeDependentEvidence
        {
            get
            {
                List<IsotopeDependentEvidence> l = new List<IsotopeDependentEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is IsotopeDependentEvidence)
                    {
                        l.Add((IsotopeDependentEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        /// <summary>
        /// RetentionTime and CalibratedRetentionTime fall back to this set only when no other
        /// evidence exists.
        /// </summary>
        internal PeakMsmsEvidence[] PeakMsmsEvidence
        {
            get
            {
                List<PeakMsmsEvidence> l = new List<PeakMsmsEvidence>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    if (ev is PeakMsmsEvidence)
                    {
                        l.Add((PeakMsmsEvidence)ev);
                    }
                }
                return l.ToArray();
            }
        }

        /// <summary>
        /// Ids are returned in the same order as Evidence and are not sorted.
        /// </summary>
        public int[] EvidenceIds
        {
            get
            {
                List<AbstractEvidence> evidence = this.Evidence;
                int[] ids = new int[evidence.Count];
                for (int i = 0; i < ids.Length; i++)
                {
                    ids[i] = evidence[i].Id;
                }
                return ids;
            }
        }

        /// <summary>
        /// Concatenates each evidence entry's hits in list order. Nothing is deduplicated.
        /// </summary>
        public MsmsHit[] MsmsHits
        {
            get
            {
                List<MsmsHit> msmsHits = new List<MsmsHit>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    foreach (MsmsHit hit in ev.MsmsHits)
                    {
                        msmsHits.Add(hit);
                    }
                }
                return msmsHits.ToArray();
            }
        }

        /// <summary>
        /// Averages over all evidence that is not PeakMsmsEvidence, and uses PeakMsmsEvidence only
        /// if none remains. Example: multiplet evidence at 30 and 32 plus a peak entry at 50 gives
        /// 31, because the peak is ignored. With no evidence at all the float division 0/0 yields
        /// NaN.
        /// </summary>
        public float RetentionTime
        {
            get
            {
                float sum = 0;
                int count = 0;
                foreach (AbstractEvidence ev in this.Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    sum += ev.RetentionTime;
                    ++count;
                }
                if (count == 0)
                {
                    foreach (PeakMsmsEvidence ev in this.PeakMsmsEvidence)
                    {
                        sum += ev.RetentionTime;
                        ++count;
                    }
                }
                return sum / count;
            }
        }

        /// <summary>
        /// Same averaging and fallback as RetentionTime, applied to the calibrated values.
        /// </summary>
        public float CalibratedRetentionTime
        {
            get
            {
                float sum = 0;
                int count = 0;
                foreach (AbstractEvidence ev in this.Evidence.Where(ev => !(ev is PeakMsmsEvidence)))
                {
                    sum += ev.CalibratedRetentionTime;
                    ++count;
                }
                if (count == 0)
                {
                    foreach (PeakMsmsEvidence ev in this.PeakMsmsEvidence)
                    {
                        sum += ev.CalibratedRetentionTime;
                        ++count;
                    }
                }
                return sum / count;
            }
        }

        /// <summary>
        /// Distinct charges sorted ascending; for example, evidence charges 3, 2, 3 give [2, 3].
        /// </summary>
        public int[] Charges
        {
            get
            {
                HashSet<int> chargeSet = new HashSet<int>();
                foreach (AbstractEvidence ev in this.Evidence)
                {
                    chargeSet.Add(ev.Charge);
                }
                int[] charges = ArrayUtils.ToArray(chargeSet);
                Array.Sort(charges);
                return charges;
            }
        }

        /// <summary>
        /// Ids of all hits from MsmsHits, sorted ascending. A hit shared by two evidence entries
        /// would appear twice.
        /// </summary>
        public int[] MsmsIds
        {
            get
            {
                MsmsHit[] hits = this.MsmsHits;
                int[] ids = new int[hits.Length];
                for (int i = 0; i < ids.Length; ++i)
                {
                    ids[i] = hits[i].Id;
                }          
                Array.Sort(ids);
                return ids;
            }
        }

        /// <summary>
        /// Returns every MultipletEvidence in list order. The filtering does not depend on
        /// combinedData.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidence(BasicCombinedData combinedData)
        {
            List<MultipletEvidence> l = new List<MultipletEvidence>();
            foreach (AbstractEvidence ev in this.Evidence)
            {
                if (ev is MultipletEvidence)
                {
                    l.Add((MultipletEvidence)ev);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// Collects positions of entries whose RawFileIndex is in fileIndices, then SubArray keeps
        /// them in original order. fileIndices is dereferenced directly, so it must not be null
        /// here.
        /// </summary>
        internal MultipletEvidence[] GetMultipletEvidence(BasicCombinedData combinedData, HashSet<int> fileIndices)
        {
            List<int> l = new List<int>();
            MultipletEvidence[] ev = this.GetMultipletEvidence(combinedData);
            for (int i = 0; i < ev.Length; i++)
            {
                MultipletEvidence mev = (MultipletEvidence)ev[i];
                if (fileIndices.Contains(mev.RawFileIndex))
                {
                    l.Add(i);
                }
            }
            int[] indices = l.ToArray();
            return ArrayUtils.SubArray(ev, indices);
        }

        /// <summary>
        /// Same file restriction as the multiplet version, applied to isotope MS/MS evidence.
        /// </summary>
        private IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = this.GetIsotopeMsmsEvidence(combinedData);
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence mev = (IsotopeMsmsEvidence)ev[i];
                if (fileIndices.Contains(mev.RawFileIndex))
                {
                    l.Add(i);
                }
            }
            int[] indices = l.ToArray();
            return ArrayUtils.SubArray(ev, indices);
        }

        /// <summary>
        /// File-restricted isotope MS/MS evidence, further limited to entries whose IsRequantified
        /// is true. This is the isotope input used by the file-restricted GetRatio.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = (IsotopeMsmsEvidence[])this.GetIsotopeMsmsEvidence(combinedData, fileIndices);
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence mev = ev[i];
                if (mev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] indices = l.ToArray();
            return ArrayUtils.SubArray(ev, indices);
        }

        internal IsotopeMsmsEvidence[] GetIsotopeMsmsEvidence(BasicCombinedData combinedData)
        {
            List<IsotopeMsmsEvidence> l = new List<IsotopeMsmsEvidence>();
            foreach (AbstractEvidence ev in this.Evidence)
            {
                if (ev is IsotopeMsmsEvidence)
                {
                    l.Add((IsotopeMsmsEvidence)ev);
                }
            }
            return l.ToArray();
        }

        /// <summary>
        /// As above but over all files. The unrestricted GetRatio uses this set.
        /// </summary>
        internal IsotopeMsmsEvidence[] GetQuantifiedIsotopeMsmsEvidence(BasicCombinedData combinedData)
        {
            List<int> l = new List<int>();
            IsotopeMsmsEvidence[] ev = (IsotopeMsmsEvidence[])this.GetIsotopeMsmsEvidence(combinedData);
            for (int i = 0; i < ev.Length; i++)
            {
                IsotopeMsmsEvidence mev = ev[i];
                if (mev.IsRequantified)
                {
                    l.Add(i);
                }
            }
            int[] indices = l.ToArray();
            return ArrayUtils.SubArray(ev, indices);
        }

        /// <summary>
        /// Lowest PEP across all evidence. Example: entries with 0.01 and 0.003 give 0.003. With no
        /// evidence the sentinel stays at MaxValue and 1.0 is returned instead.
        /// </summary>
        public double GetPep()
        {
            double minPep = double.MaxValue;
            foreach (AbstractEvidence ev in this.Evidence)
            {
                double pep = ev.GetPep();
                if (pep < minPep)
                {
                    minPep = pep;
                }
            }
            return minPep == double.MaxValue ? 1.0 : minPep;
        }

        /// <summary>
        /// Highest score across evidence. With no evidence this returns double.MinValue, not a
        /// neutral score.
        /// </summary>
        internal double GetBestScore()
        {
            double bestScore = double.MinValue;
            foreach (AbstractEvidence ev in this.Evidence)
            {
                double score = ev.GetScore();
                if (score > bestScore)
                {
                    bestScore = score;
                }
            }
            return bestScore;
        }

        /// <summary>
        /// Takes each evidence entry's best-score hit and keeps the one with the lowest Pep.
        /// Entries without such a hit are skipped, and on equal Pep the first one wins because the
        /// comparison is strict. Returns null when no hit is found.
        /// </summary>
        public MsmsHit GetBestPeptideHit()
        {
            double minPep = double.MaxValue;
            MsmsHit minHit = null;
            foreach (AbstractEvidence ev in this.Evidence)
            {
                MsmsHit hit = ev.GetBestScoreMsmsHit();
                if (hit != null)
                {
                    if (hit.Pep < minPep)
                    {
                        minPep = hit.Pep;
                        minHit = hit;
                    }
                }
            }
            return minHit;
        }

        /// <summary>
        /// Uses all multiplet evidence, regardless of raw file.
        /// </summary>
        public double[] GetNeucodeIntensities(BasicCombinedData combinedData, int len, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(this.GetMultipletEvidence(combinedData), len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// Same computation limited to multiplet evidence from rawFileIndices, which must be
        /// non-null.
        /// </summary>
        public double[] GetNeucodeIntensities(BasicCombinedData combinedData, HashSet<int> rawFileIndices, int len, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities((MultipletEvidence[])this.GetMultipletEvidence(combinedData, rawFileIndices), len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// The three GetIntensity overloads differ only in the index 0, 1 or 2 passed on. Unlike
        /// GetRatio, the isotope MS/MS evidence here is not filtered by IsRequantified.
        /// </summary>
        public double GetIntensity0(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData), this.GetIsotopeMsmsEvidence(combinedData), 0);
        }

        public double GetIntensity1(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData), this.GetIsotopeMsmsEvidence(combinedData), 1);
        }

        public double GetIntensity2(BasicCombinedData combinedData)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData), this.GetIsotopeMsmsEvidence(combinedData), 2);
        }

        /// <summary>
        /// File-restricted intensity overloads; both evidence sets are narrowed to rawFileIndices,
        /// which must be non-null.
        /// </summary>
        public double GetIntensity0(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData, rawFileIndices), this.GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 0);
        }

        public double GetIntensity1(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData, rawFileIndices), this.GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 1);
        }

        public double GetIntensity2(BasicCombinedData combinedData, HashSet<int> rawFileIndices)
        {
            return ProteinRatiosAndSignificance.GetIntensity(this.GetMultipletEvidence(combinedData, rawFileIndices), this.GetIsotopeMsmsEvidence(combinedData, rawFileIndices), 2);
        }

        /// <summary>
        /// Ratio between label indices ind1 and ind2, computed from all multiplet evidence plus
        /// requantified isotope MS/MS evidence. The literal 1 is passed as the fifth argument to
        /// GetRatio.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, int ind1, int ind2, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] multEv = this.GetMultipletEvidence(combinedData);
            IsotopeMsmsEvidence[] isoEv = this.GetQuantifiedIsotopeMsmsEvidence(combinedData);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multEv, isoEv, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Same as the overload above, but both evidence sets are first restricted to
        /// rawFileIndices.
        /// </summary>
        public void GetRatio(BasicCombinedData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            MultipletEvidence[] multEv = this.GetMultipletEvidence(combinedData, rawFileIndices);
            IsotopeMsmsEvidence[] isoEv = this.GetQuantifiedIsotopeMsmsEvidence(combinedData, rawFileIndices);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, multEv, isoEv, 1, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        public override string ToString()
        {
            return this.Counts.ToString();
        }

        /// <summary>
        /// Score of the lowest-PEP hit chosen by GetBestPeptideHit, or NaN when there is no hit.
        /// </summary>
        public double GetAndromedaScore()
        {
            MsmsHit hit = this.GetBestPeptideHit();
            return hit?.Score ?? double.NaN;
        }

        /// <summary>
        /// DeltaScore of that same hit, or NaN when there is no hit.
        /// </summary>
        public double GetAndromedaDelta()
        {
            MsmsHit hit = this.GetBestPeptideHit();
            return hit?.DeltaScore ?? double.NaN;
        }

        /// <summary>
        /// Returns 0 rather than NaN when no hit exists, because the result is an integer.
        /// </summary>
        internal long GetPtmCombinatorics()
        {
            MsmsHit hit = this.GetBestPeptideHit();
            return hit?.Combinatorics ?? 0;
        }

        /// <summary>
        /// Takes only the first element of the best hit's MassErrorPpmArray. Returns NaN when there
        /// is no hit.
        /// </summary>
        internal double GetMassErrorPpm()
        {
            MsmsHit hit = this.GetBestPeptideHit();
            return hit?.MassErrorPpmArray[0] ?? double.NaN;
        }

        public bool HasModification(UInt16 type)
        {
            return this.Counts.GetModificationCount(type) > 0;
        }

        /// <summary>
        /// Resolves the name through the Tables.Modifications indexer to its Index, so the name has
        /// to be present in that table.
        /// </summary>
        public int GetModCount(string mod)
        {
            return this.Counts.GetModificationCount(Tables.Modifications[mod].Index);
        }

        public int GetModCount(UInt16 us)
        {
            return this.Counts.GetModificationCount(us);
        }

        /// <summary>
        /// Union of the multiplet indices of every evidence entry, without duplicates and sorted
        /// ascending.
        /// </summary>
        internal int[] GetMultipletIndices()
        {
            HashSet<int> indices = new HashSet<int>();
            foreach (int[] i in this.Evidence.Select(e => e.GetMultipletIndices()))
            {
                indices.UnionWith(i);
            }
            int[] v = ArrayUtils.ToArray(indices);
            Array.Sort(v);
            return v;
        }

        /// <summary>
        /// Null checks let this run on an object whose Counts or Evidence were never assigned. Each
        /// evidence entry is disposed in turn.
        /// </summary>
        internal void Dispose()
        {
            this.Counts?.Dispose();
            if (this.Evidence != null)
            {
                foreach (AbstractEvidence e in this.Evidence)
                {
                    e.Dispose();
                }
            }
        }

        /// <summary>
        /// A null fileIndices disables the file filter. GetMsmsCount and the reporter-intensity
        /// overloads rely on this.
        /// </summary>
        internal IMsmsEvidence[] GetMsmsEvidenceRestricted(BasicCombinedData combinedData, ICollection<int> fileIndices)
        {
            List<IMsmsEvidence> msms = new List<IMsmsEvidence>();
            foreach (IMsmsEvidence ev in this.MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    msms.Add(ev);
                }
            }
            return msms.ToArray();
        }

        /// <summary>
        /// Adds MS/MS evidence first, then secpep multiplet evidence, applying the same file filter
        /// to both. This feeds IsIdentifiedByMsms.
        /// </summary>
        private AbstractEvidence[] GetMsmsAndSecpepEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> msms = new List<AbstractEvidence>();
            foreach (AbstractEvidence ev in this.MsmsEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    msms.Add(ev);
                }
            }
            foreach (MultipletSecpepEvidence ev in this.MultipletSecpepEvidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    msms.Add(ev);
                }
            }
            return msms.ToArray();
        }

        /// <summary>
        /// All evidence types, filtered by raw file only. GetIdentificationType uses it to decide
        /// whether anything was found.
        /// </summary>
        private AbstractEvidence[] GetEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> msms = new List<AbstractEvidence>();
            foreach (AbstractEvidence ev in this.Evidence)
            {
                if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                {
                    msms.Add(ev);
                }
            }
            return msms.ToArray();
        }

        /// <summary>
        /// Reporter intensities computed from MS/MS evidence in the given raw files only.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold)
        {
            IMsmsEvidence[] msmsEvs = this.GetMsmsEvidenceRestricted(combinedData, rawFileIndices);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, msmsEvs, out intens, out intensNotCorrected, out counts);
        }

        /// <summary>
        /// Passes null so MS/MS evidence from every raw file is used.
        /// </summary>
        public void GetReporterIntensities(int mult, BasicCombinedData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold)
        {
            IMsmsEvidence[] msmsEvs = this.GetMsmsEvidenceRestricted(combinedData, null);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, msmsEvs, out intens, out intensNotCorrected, out counts);
        }
    }

    /// <summary>
    /// Links a database peptide index to a modified mass and a modification hash. The packed read
    /// and write methods must be called with identical width, offset and table arguments.
    /// </summary>
    public class DatabaseModifiedPeptidePair
    {
        public long peptideIndex;
        public double mass ;
        internal int modHash;

        /// <summary>
        /// 8 bytes for the Int64 index, 8 for the double mass and 4 for the Int32 hash: the size of
        /// one entry written by Write(BinaryWriter).
        /// </summary>
        internal const long entrySize = 20;
        private DatabaseModifiedPeptidePair() {}

        internal DatabaseModifiedPeptidePair(long peptideIndex, double mass, int modHash)
        {
            this.peptideIndex = peptideIndex;
            this.mass = mass;
            this.modHash = modHash;
        }

        /// <summary>
        /// Reads one fixed-layout entry. An EndOfStreamException, including one from a truncated
        /// final entry, returns null, so callers can read until null.
        /// </summary>
        internal static DatabaseModifiedPeptidePair Read(BinaryReader reader)
        {
            try 
            { 
                var retVal = new DatabaseModifiedPeptidePair
                {
                    peptideIndex = reader.ReadInt64(),
                    mass = reader.ReadDouble(),
                    modHash = reader.ReadInt32()
                };
                return retVal;
            } 
            catch (EndOfStreamException) { return null; }
        }

        /// <summary>
        /// Packed layout: the index is stored as a little-endian offset from minInd, followed by
        /// the full double mass, followed by the hash's position in allHashVals. Example:
        /// bytesPerNumInd 2 with bytes 0x10, 0x01 gives 16 + 1×256 = 272, and with minInd 1000 the
        /// peptideIndex becomes 1272.
        /// </summary>
        internal static DatabaseModifiedPeptidePair Read(BinaryReader reader, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals)
        {
            try
            {
                var retVal = new DatabaseModifiedPeptidePair();
                byte[] indBytes = new byte[bytesPerNumInd];
                for (int i = 0; i < bytesPerNumInd; i++)
                {
                    indBytes[i] = reader.ReadByte();
                }
                retVal.peptideIndex = minInd + Convert(indBytes);

                retVal.mass = reader.ReadDouble();

                byte[] hashBytes = new byte[bytesPerNumHash];
                for (int i = 0; i < bytesPerNumHash; i++)
                {
                    hashBytes[i] = reader.ReadByte();
                }
                // The stored number is a position in allHashVals, not the hash itself. A position
                // past the end of the table throws, and that exception is not caught here.
                retVal.modHash = allHashVals[Convert(hashBytes)];
                return retVal;
            }
            catch (EndOfStreamException) { return null; }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write(this.peptideIndex);
            writer.Write(this.mass);
            writer.Write(this.modHash);
        }

        /// <summary>
        /// Splits x into bytesPerNum bytes, lowest byte first; higher bytes that do not fit are
        /// dropped. Example: x = 272 with 2 bytes gives [0x10, 0x01].
        /// </summary>
        private static IEnumerable<byte> Convert(ulong x, int bytesPerNum)
        {
            byte[] arr = new byte[bytesPerNum];
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = (byte)(x >> (8 * i));
            }
            return arr;
        }

        /// <summary>
        /// Inverse of the splitter: each byte is weighted by 256 raised to its position, lowest
        /// first.
        /// </summary>
        private static long Convert(IEnumerable<byte> bytes)
        {
            long x = 0;
            long tw = 1;
            foreach (byte b in bytes)
            {
                x += b * tw;
                tw *= 256;
            }
            return x;
        }

        /// <summary>
        /// allHashVals must be sorted ascending for Array.BinarySearch, and modHash must be in it.
        /// peptideIndex must be at least minInd, and the offset must fit in bytesPerNumInd bytes,
        /// or its high bytes are lost.
        /// </summary>
        internal void Write(BinaryWriter writer, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals)
        {
            foreach (byte b in Convert((ulong)(this.peptideIndex - minInd), bytesPerNumInd))
            {
                writer.Write(b);
            }

            writer.Write(this.mass);

            int modHashInd = Array.BinarySearch(allHashVals, modHash);
            foreach (byte b in Convert((ulong)modHashInd, bytesPerNumHash))
            {
                writer.Write(b);
            }
        }
    }
}
