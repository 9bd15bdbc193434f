/*
 * Holds one protein group as parallel per-protein arrays (ids, annotations, peptide counts), a
 * parallel pair of peptide ids and razor flags, and per-slot site id tables, stored in a fixed
 * binary layout that the stream constructor reads and Write produces in the same order. Most
 * queries turn PeptideIds into peptide objects through a caller-built id-to-peptide map (see
 * GetPeptideMap and SubArray). They then filter peptides by quant mode, razor flag, uniqueness and
 * how quantifiable their modifications are, and gather one kind of evidence. The quantitative
 * methods pass those evidence arrays to ProteinRatiosAndSignificance for intensities, iBAQ, ratios
 * and reporter values. The naming properties and majority ids keep only proteins whose peptide
 * count is at least half that of the first protein.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using BaseLibS.Graph;
using BaseLibS.Mol;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using System;
using System.IO;
using System.Collections.Generic;
using MsLib.Data.Psm;
using System.Linq;
using System.Text;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MsLib.Data.Protein
{
    [Serializable]
    public partial class ProteinGroup
    {
        /// <summary>
        /// Site id lists, one array per slot. The slot index is the one passed as imod to
        /// SetSiteIds and GetSiteIds, and as the second argument to combinedData.GetSiteAt. It is
        /// serialized as the slot count, then each slot's length followed by its ids.
        /// </summary>
        public int[][] siteIds;
        /// <summary>
        /// Same shape and encoding as siteIds. Write turns a null value into an empty outer array,
        /// so a written and re-read group always has a non-null table here.
        /// </summary>
        public int[][] dependentSiteIds;

        /// <summary>
        /// ProteinAnnotations, ProteinIds and the three PeptideCounts arrays are parallel: index i
        /// refers to the same protein in each, and the binary form writes them interleaved protein
        /// by protein.
        /// </summary>
        public ProteinAnnotation[] ProteinAnnotations { get; set; }
        public string[] ProteinIds { get; set; }

        /// <summary>
        /// PeptideCountsAll[0] is the reference value for IncludeProtein, so the order of proteins
        /// decides which ones count as majority members.
        /// </summary>
        public int[] PeptideCountsAll { get; set; }
        public int[] PeptideCountsRazor { get; set; }
        public int[] PeptideCountsUnique { get; set; }
        /// <summary>
        /// PeptideIds and RazorPeptide are parallel: RazorPeptide[i] flags PeptideIds[i], and the
        /// evidence filters rely on SubArray keeping this order.
        /// </summary>
        public int[] PeptideIds { get; set; }
        /// <summary>
        /// Neither the stream constructor nor Write touches this array, so its contents do not
        /// survive a binary round trip.
        /// </summary>
        public int[] Mutated { get; set; }
        public int[][] PeptideIdsPerProtein { get; set; }
        public bool[] Reverse { get; set; }
        /// <summary>
        /// Scanned in order by GetTaxonomyId, which skips negative entries and ids unknown to the
        /// taxonomy table.
        /// </summary>
        public int[] TaxonomyIds { get; set; }
        public bool[] RazorPeptide { get; set; }
        public bool SavedBySite { get; set; }
        public bool IsReverse { get; set; }
        public bool IsContaminant { get; set; }
        public float QValue { get; set; }
        public double Score { get; set; }

        /// <summary>
        /// Reads the layout Write produces, field by field: the protein block, the peptide block,
        /// the two site id tables, the flags and scores, then the three FileUtils arrays. Any
        /// change here has to be mirrored in Write, or every later field is misread.
        /// </summary>
        public ProteinGroup(BinaryReader reader)
        {
            // n is the protein count. Each protein contributes an id string, an annotation read by
            // its own constructor and three Int32 counts, in that order.
            var n = reader.ReadInt32();
            ProteinIds = new string[n];
            ProteinAnnotations = new ProteinAnnotation[n];
            PeptideCountsAll = new int[n];
            PeptideCountsRazor = new int[n];
            PeptideCountsUnique = new int[n];
            for (int i = 0; i < n; i++)
            {
                ProteinIds[i] = FileUtils.ReadString(reader);
                ProteinAnnotations[i] = new ProteinAnnotation(reader);
                PeptideCountsAll[i] = reader.ReadInt32();
                PeptideCountsRazor[i] = reader.ReadInt32();
                PeptideCountsUnique[i] = reader.ReadInt32();
            }
            // n is reused for the peptide count. Each peptide is an Int32 id followed by a Boolean
            // razor flag.
            n = reader.ReadInt32();
            PeptideIds = new int[n];
            RazorPeptide = new bool[n];
            for (int i = 0; i < n; i++)
            {
                PeptideIds[i] = reader.ReadInt32();
                RazorPeptide[i] = reader.ReadBoolean();
            }
            // Jagged table: the slot count m, then for each slot its length l and l Int32 ids. The
            // same encoding follows for dependentSiteIds.
            var m = reader.ReadInt32();
            siteIds = new int[m][];
            for (int j = 0; j < m; j++)
            {
                var l = reader.ReadInt32();
                siteIds[j] = new int[l];
                for (int i = 0; i < l; i++)
                {
                    siteIds[j][i] = reader.ReadInt32();
                }
            }
            m = reader.ReadInt32();
            dependentSiteIds = new int[m][];
            for (int j = 0; j < m; j++)
            {
                var l = reader.ReadInt32();
                dependentSiteIds[j] = new int[l];
                for (int i = 0; i < l; i++)
                {
                    dependentSiteIds[j][i] = reader.ReadInt32();
                }
            }
            SavedBySite = reader.ReadBoolean();
            IsReverse = reader.ReadBoolean();
            IsContaminant = reader.ReadBoolean();
            QValue = reader.ReadSingle();
            Score = reader.ReadDouble();
            PeptideIdsPerProtein = FileUtils.Read2DInt32Array(reader);
            Reverse = FileUtils.ReadBooleanArray(reader);
            TaxonomyIds = FileUtils.ReadInt32Array(reader);
        }

        /// <summary>
        /// Leaves every array null. Write dereferences ProteinIds, ProteinAnnotations, the three
        /// peptide count arrays, PeptideIds, RazorPeptide and siteIds, so these must be filled
        /// before writing.
        /// </summary>
        public ProteinGroup()
        {
        }

        /// <summary>
        /// Writes in exactly the order the stream constructor reads. ProteinAnnotations and the
        /// peptide count arrays are indexed up to ProteinIds.Length, and RazorPeptide up to
        /// PeptideIds.Length, so each must be at least that long.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProteinIds.Length);
            for (int i = 0; i < ProteinIds.Length; i++)
            {
                FileUtils.WriteString(ProteinIds[i], writer);
                ProteinAnnotations[i].Write(writer);
                writer.Write(PeptideCountsAll[i]);
                writer.Write(PeptideCountsRazor[i]);
                writer.Write(PeptideCountsUnique[i]);
            }
            writer.Write(PeptideIds.Length);
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                writer.Write(PeptideIds[i]);
                writer.Write(RazorPeptide[i]);
            }
            writer.Write(siteIds.Length);
            foreach (var a in siteIds)
            {
                writer.Write(a.Length);
                foreach (var b in a)
                {
                    writer.Write(b);
                }
            }
            // Replaces a missing table with an empty one on the object itself, so after Write the
            // field is non-null even if it was null before.
            if (dependentSiteIds == null) dependentSiteIds = new int[0][];
            writer.Write(dependentSiteIds.Length);
            foreach (var a in dependentSiteIds)
            {
                writer.Write(a.Length);
                foreach (var b in a)
                {
                    writer.Write(b);
                }
            }
            writer.Write(SavedBySite);
            writer.Write(IsReverse);
            writer.Write(IsContaminant);
            // QValue is a float and is written as 4 bytes; Score is a double and is written as 8
            // bytes, matching ReadSingle and ReadDouble in the constructor.
            writer.Write(QValue);
            writer.Write(Score);
            FileUtils.Write(PeptideIdsPerProtein, writer);
            FileUtils.Write(Reverse, writer);
            FileUtils.Write(TaxonomyIds, writer);
        }

        /// <summary>
        /// Builds the id-to-peptide map that the evidence and count methods take as peptideMap,
        /// holding exactly this group's peptides. Dictionary.Add throws on a repeated key, so
        /// PeptideIds must not contain duplicates.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(IdentifiedPeptideList peptides)
        {
            var map = new Dictionary<int, IdentifiedPeptide>();
            foreach (var id in PeptideIds)
            {
                var p = peptides.Get(id);
                map.Add(id, p);
            }
            return map;
        }

        /// <summary>
        /// Produces a FASTA-style header fragment: '&gt;' plus the id, then ', ' and the protein
        /// name when the annotation has names. For example, id P1 with name Actin gives "&gt;P1,
        /// Actin". The annotation at index must be non-null.
        /// </summary>
        public string GetMarkup(int index)
        {
            var builder = new StringBuilder();
            builder.Append(">" + ProteinIds[index]);
            var annot = ProteinAnnotations[index];
            if (annot.HasProteinNames)
            {
                builder.Append(", " + annot.ProteinName);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Majority rule: protein index qualifies when its all-peptide count is at least half of
        /// protein 0's count, tested as 2*count &gt;= count0 so the check stays in integers. With
        /// count0 = 10, a protein with 5 passes (10 &gt;= 10) and one with 4 fails (8 &lt; 10).
        /// Index 0 itself passes whenever its count is non-negative.
        /// </summary>
        public bool IncludeProtein(int index)
        {
            return 2 * PeptideCountsAll[index] >= PeptideCountsAll[0];
        }

        /// <summary>
        /// Descriptions of the majority proteins in protein order. Proteins with null annotations
        /// are skipped, and duplicate descriptions are kept.
        /// </summary>
        public string[] FastaHeaders
        {
            get
            {
                var list = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (IncludeProtein(i) && ProteinAnnotations[i] != null) list.Add(ProteinAnnotations[i].Description);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Ids of the proteins that pass IncludeProtein, in stored order, so ProteinIds[0] comes
        /// first whenever its count is non-negative.
        /// </summary>
        public string[] MajorityProteinIds
        {
            get
            {
                var list = new List<string>();
                for (int i = 0; i < ProteinIds.Length; i++)
                {
                    if (IncludeProtein(i)) list.Add(ProteinIds[i]);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Distinct protein names of majority proteins with non-null annotations, in first-seen
        /// order. The HashSet only filters repeats while the list keeps the order; names A, B, A on
        /// three qualifying proteins give A, B.
        /// </summary>
        public string[] ProteinNames
        {
            get
            {
                var set = new HashSet<string>();
                var names = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] != null)
                    {
                        if (IncludeProtein(i))
                        {
                            if (ProteinAnnotations[i].HasProteinNames)
                            {
                                String name = ProteinAnnotations[i].ProteinName;
                                if (!set.Contains(name))
                                {
                                    set.Add(name);
                                    names.Add(name);
                                }
                            }
                        }
                    }
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// Same procedure as ProteinNames, applied to gene names through HasGeneNames and GeneName.
        /// </summary>
        public string[] GeneNames
        {
            get
            {
                var set = new HashSet<string>();
                var names = new List<string>();
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] != null)
                    {
                        if (IncludeProtein(i))
                        {
                            if (ProteinAnnotations[i].HasGeneNames)
                            {
                                String name = ProteinAnnotations[i].GeneName;
                                if (!set.Contains(name))
                                {
                                    set.Add(name);
                                    names.Add(name);
                                }
                            }
                        }
                    }
                }
                return names.ToArray();
            }
        }

        /// <summary>
        /// First protein name found among majority proteins that have names, scanning in protein
        /// order. Returns an empty string when no protein qualifies.
        /// </summary>
        public string ProteinName
        {
            get
            {
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] != null)
                    {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasProteinNames) return ProteinAnnotations[i].ProteinName;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Gene-name counterpart of ProteinName, with the same scan order and the same empty-string
        /// fallback.
        /// </summary>
        public string GeneName
        {
            get
            {
                for (int i = 0; i < ProteinAnnotations.Length; i++)
                {
                    if (ProteinAnnotations[i] != null)
                    {
                        if (IncludeProtein(i) && ProteinAnnotations[i].HasGeneNames) return ProteinAnnotations[i].GeneName;
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Unlike the name properties, these three flags look at every non-null annotation, not
        /// only majority proteins. So HasProteinNames can be true while ProteinName returns an
        /// empty string.
        /// </summary>
        public bool HasKnownMods
        {
            get
            {
                foreach (var ann in ProteinAnnotations)
                {
                    if (ann != null && ann.HasKnownMods) return true;
                }
                return false;
            }
        }

        public bool HasProteinNames
        {
            get
            {
                foreach (var ann in ProteinAnnotations)
                {
                    if (ann != null && ann.HasProteinNames) return true;
                }
                return false;
            }
        }

        public bool HasGeneNames
        {
            get
            {
                foreach (var ann in ProteinAnnotations)
                {
                    if (ann != null && ann.HasGeneNames) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Collects the multiplet evidence of this group's peptides across all files. A peptide is
        /// skipped when quantMode is not All and it is not razor, or when quantMode is Unique and
        /// it is not unique to a group. With restrictProteinQuantification on and useCounterparts
        /// off, a peptide is dropped entirely as soon as any of its modification-specific forms has
        /// non-quantifiable modifications. With useCounterparts on, only those forms are skipped
        /// and the rest still contribute.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<MultipletEvidence>();
            // SubArray preserves the order of PeptideIds, so index i into peptides also indexes
            // RazorPeptide.
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                int ind = i;
                var peptide = peptides[ind];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    // good becomes true when a non-quantifiable form is found, and the whole
                    // peptide is then skipped. The flag can be set only when
                    // restrictProteinQuantification is on.
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {
                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                // Second pass: with the restriction on, forms whose modification types
                // combinedData rejects are skipped one at a time. This changes the result only
                // when useCounterparts is true, since otherwise such peptides were already
                // dropped.
                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.MultipletEvidence) list.Add(e);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same peptide and modification filtering as GetMultipletEvidenceRestricted, but gathering
        /// each form's MS/MS evidence.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                int ind = i;
                var peptide = peptides[ind];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {
                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.MsmsEvidence) list.Add(e);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same filtering again, gathering isotope MS/MS evidence. GetIntensity, GetIbaq and the
        /// requantified variant below build on it.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                int ind = i;
                var peptide = peptides[ind];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {

                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.IsotopeMsmsEvidence) list.Add(e);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Runs the isotope filter above and keeps only entries whose IsRequantified flag is set,
        /// in their original order; the index list feeds the SubArray extension. The all-files
        /// GetRatio uses this subset.
        /// </summary>
        IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var ev = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            for (int i = 0; i < ev.Length; i++)
            {
                var e = ev[i];
                if (e.IsRequantified) list.Add(i);
            }
            var indices = list.ToArray();
            return ev.SubArray(indices);
        }

        /// <summary>
        /// File-restricted form of the multiplet filter. The peptide and modification rules are
        /// identical, and each surviving evidence is kept only if its raw file index is in
        /// fileIndices. A null fileIndices turns off the file test, so the result then equals the
        /// overload without it.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<MultipletEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                int ind = i;
                var peptide = peptides[ind];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {
                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.MultipletEvidence)
                    {
                        var rawFileInd = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(rawFileInd))
                        {
                            list.Add(e);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// File-restricted MS/MS counterpart, where a null fileIndices again keeps all files. It
        /// feeds GetMsmsCount and the file-restricted GetReporterIntensities.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var peptide = peptides[i];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {
                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.MsmsEvidence)
                    {
                        var rawFileInd = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(rawFileInd))
                        {
                            list.Add(e);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gathers MS/MS evidence plus multiplet secpep evidence for the identification test. Only
        /// the razor and uniqueness rules of quantMode apply; modification quantifiability is not
        /// checked here. A null fileIndices keeps every file.
        /// </summary>
        AbstractEvidence[] GetMsmsPlusSecpepEvidence(ICollection<int> fileIndices, QuantMode quantMode, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<AbstractEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var peptide = peptides[i];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    foreach (var e in modPeptide.MsmsEvidence)
                    {
                        // The cast requires every MS/MS evidence here to be an AbstractEvidence,
                        // because RawFileIndex and the list element type come from that class.
                        var rawFileInd = ((AbstractEvidence)e).RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(rawFileInd))
                        {
                            list.Add((AbstractEvidence)e);
                        }
                    }
                    foreach (var e in modPeptide.MultipletSecpepEvidence)
                    {
                        var rawFileInd = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(rawFileInd))
                        {
                            list.Add(e);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the distinct sequences of peptides that have at least one evidence in
        /// fileIndices. The query yields a peptide once per matching evidence, and the set removes
        /// the repeats. Used for file-restricted sequence coverage.
        /// </summary>
        IEnumerable<string> GetPeptideSequences(ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var set = new HashSet<string>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var pep in
                from peptide in peptides
                from modPeptide in peptide.ModificationSpecificPeptides
                from e in modPeptide.Evidence
                let rawFileInd = e.RawFileIndex
                where fileIndices.Contains(rawFileInd)
                select peptide)
            {
                set.Add(pep.Sequence);
            }
            return set.ToArray();
        }

        /// <summary>
        /// File-restricted isotope MS/MS filter with the same peptide and modification rules,
        /// keeping evidence whose raw file index is in fileIndices. Feeds the file-restricted
        /// intensity, iBAQ and ratio methods.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (int i = 0; i < peptides.Length; i++)
            {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var peptide = peptides[i];
                if (quantMode == QuantMode.Unique && !peptide.UniqueGroup) continue;

                if (!useCounterparts)
                {
                    var good = false;
                    foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                    {
                        if (restrictProteinQuantification)
                        {
                            if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                            {
                                good = true;
                                break;
                            }
                        }
                    }
                    if (good) continue;
                }

                foreach (var modPeptide in peptide.ModificationSpecificPeptides)
                {
                    if (restrictProteinQuantification)
                    {
                        if (!combinedData.AreQuantifiableModifications(modPeptide.Counts.ModificationTypes))
                        {
                            continue;
                        }
                    }
                    foreach (var e in modPeptide.IsotopeMsmsEvidence)
                    {
                        var rawFileInd = e.RawFileIndex;
                        if (fileIndices.Contains(rawFileInd)) list.Add(e);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Requantified subset of the file-restricted isotope filter, in original order, as used by
        /// the file-restricted GetRatio.
        /// </summary>
        IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var ev = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            for (int i = 0; i < ev.Length; i++)
            {
                var e = ev[i];
                if (e.IsRequantified) list.Add(i);
            }
            var indices = list.ToArray();
            return ev.SubArray(indices);
        }

        /// <summary>
        /// All evidence of all peptides, in PeptideIds order, with no quant-mode, razor or
        /// modification filtering.
        /// </summary>
        public AbstractEvidence[] GetEvidence(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<AbstractEvidence>();
            var pep = SubArray(PeptideIds, peptideMap);
            foreach (var p in pep)
            {
                foreach (var e in p.Evidence) list.Add(e);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same as GetEvidence, but keeps only evidence whose raw file index is in rawFileIndices.
        /// GetIdentificationType reports NotIdentified when this returns nothing.
        /// </summary>
        public AbstractEvidence[] GetEvidence(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<AbstractEvidence>();
            var pep = SubArray(PeptideIds, peptideMap);
            foreach (var p in pep)
            {
                foreach (var e in p.Evidence)
                {
                    if (rawFileIndices.Contains(e.RawFileIndex)) list.Add(e);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Concatenates each peptide's modified-peptide ids. No set is used, so an id listed under
        /// several peptides appears once per peptide.
        /// </summary>
        public int[] GetModifiedPeptideIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) foreach (var id in p.ModifiedPeptideIds) list.Add(id);
            return list.ToArray();
        }

        /// <summary>
        /// Ids of every evidence, in peptide order and then evidence order, with no filtering.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var pep = SubArray(PeptideIds, peptideMap);
            foreach (var p in pep)
            {
                foreach (var e in p.Evidence)
                {
                    list.Add(e.Id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Flattens the MS/MS hit ids behind every evidence, with no deduplication.
        /// </summary>
        public int[] GetMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var pep = SubArray(PeptideIds, peptideMap);
            foreach (var p in pep)
            {
                foreach (AbstractEvidence e in p.Evidence)
                {
                    foreach (var id in e.MsmsHitIds) list.Add(id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// One best-hit id per peptide. Peptides whose GetBestPeptideHit returns null add nothing,
        /// so the array can be shorter than PeptideIds.
        /// </summary>
        public int[] GetBestMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<int>();
            var pep = SubArray(PeptideIds, peptideMap);
            foreach (var p in pep)
            {
                var msms = p.GetBestPeptideHit();
                if (msms != null) list.Add(msms.Id);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Resolves peptide ids to peptide objects in the same order, which keeps the result
        /// aligned with RazorPeptide. An id missing from peptideMap makes the indexer throw, so the
        /// map must cover every id in PeptideIds, as the one from GetPeptideMap does.
        /// </summary>
        static IdentifiedPeptide[] SubArray(IList<int> peptideIds, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var res = new IdentifiedPeptide[peptideIds.Count];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = peptideMap[peptideIds[i]];
            }
            return res;
        }

        /// <summary>
        /// Number of MS/MS hits behind the filtered, file-restricted MS/MS evidence.
        /// </summary>
        public int GetMsmsCount(IProteinQuantData combinedData, HashSet<int> rawFileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return GetMsmsCount(GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap));
        }

        /// <summary>
        /// Sums MsmsHits.Count over the evidence that are AbstractEvidence; any other IMsmsEvidence
        /// adds zero. For two evidences with 3 and 2 hits the count is 5.
        /// </summary>
        public static int GetMsmsCount(IEnumerable<IMsmsEvidence> evidences)
        {
            int cnt = 0;
            foreach (var e in evidences)
            {
                if (e is AbstractEvidence) cnt += ((AbstractEvidence)e).MsmsHits.Count;
            }
            return cnt;
        }

        /// <summary>
        /// Passes the file-restricted multiplet and isotope evidence to
        /// ProteinRatiosAndSignificance.GetIntensity, forwarding which unchanged.
        /// </summary>
        public double GetIntensity(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap), GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap), which);
        }

        /// <summary>
        /// Only multiplet evidence is used here; len, the ratio flags and minRatioCount are
        /// forwarded unchanged.
        /// </summary>
        public double[] GetNeucodeIntensities(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int len, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap), len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        /// <summary>
        /// iBAQ from the same two file-restricted evidence sets; pepCount, a, b, logFit and
        /// enhanced go straight to ProteinRatiosAndSignificance.GetIbaq.
        /// </summary>
        public double GetIbaq(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced)
        {
            return ProteinRatiosAndSignificance.GetIbaq(
                GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap),
                which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// This method and the next two mirror the three above, but gather evidence from all files
        /// through the overloads without fileIndices.
        /// </summary>
        public double GetIntensity(IProteinQuantData combinedData, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var multEv = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isoEv = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIntensity(multEv, isoEv, which);
        }

        public double[] GetNeucodeIntensities(IProteinQuantData combinedData, int len, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool ratioBasedQuantification, bool stabilizeLargeRatios, int minRatioCount)
        {
            var multEv = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(multEv, len, ratioBasedQuantification, stabilizeLargeRatios, minRatioCount);
        }

        public double GetIbaq(IProteinQuantData combinedData, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced)
        {
            var multEv = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isoEv = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIbaq(multEv, isoEv, which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// True when GetMsmsPlusSecpepEvidence returns at least one evidence for these files and
        /// this quant mode.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var msmsEvidence = GetMsmsPlusSecpepEvidence(rawFileIndices, quantMode, peptideMap);
            return msmsEvidence.Length > 0;
        }

        /// <summary>
        /// Three-way classification in a fixed order: no evidence at all in the files gives
        /// NotIdentified; otherwise MS/MS or secpep evidence gives ByMsms; anything left was found
        /// only by matching. The order matters because a false MS/MS test alone cannot tell no
        /// evidence from matching-only evidence.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices, IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var ev = GetEvidence(rawFileIndices, peptideMap);
            if (ev.Length == 0) return IdentificationType.NotIdentified;
            if (IsIdentifiedByMsms(rawFileIndices, combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap)) return IdentificationType.ByMsms;
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Convenience overload that discards the RatioEstimation output.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, out ratioEstimation);
        }

        /// <summary>
        /// Ratio between indices ind1 and ind2, computed from file-restricted multiplet evidence
        /// and only the requantified isotope MS/MS evidence. Every output comes from
        /// ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            var mev = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var ev = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, ev, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// All-files counterpart, which also discards RatioEstimation.
        /// </summary>
        public void GetRatio(int ind1, int ind2, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            RatioEstimation ratioEstimation;
            GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, out ratioEstimation);
        }

        public void GetRatio(int ind1, int ind2, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation)
        {
            var mev = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var ev = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, mev, ev, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Reporter intensities come from MS/MS evidence only. mult and the PIF, reporter-fraction
        /// and base-peak thresholds are forwarded with the evidence to
        /// ProteinRatiosAndSignificance.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var ev = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, ev, out intens, out intensNotCorrected, out counts);
        }

        public void GetReporterIntensities(int mult, IProteinQuantData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var ev = GetMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, ev, out intens, out intensNotCorrected, out counts);
        }

        public int ProteinCount
        {
            get { return ProteinIds.Length; }
        }

        /// <summary>
        /// True if any slot of siteIds holds at least one id; an empty outer array gives false.
        /// </summary>
        public bool HasSite
        {
            get
            {
                foreach (var a in siteIds)
                {
                    if (a.Length > 0) return true;
                }
                return false;
            }
        }

        public int GetPeptideCount()
        {
            return PeptideIds.Length;
        }

        /// <summary>
        /// Counts peptides flagged IsAlwaysMutated. A null rawFileIndices counts them whatever
        /// their file; otherwise each peptide must also occur in those files.
        /// </summary>
        public int GetMutatedPeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int cnt = 0;
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.IsAlwaysMutated && (rawFileIndices == null || pep.OccursInFiles(rawFileIndices))) cnt++;
            }
            return cnt;
        }
        
        /// <summary>
        /// Collects the mutation name each qualifying peptide carries for this group: the name sits
        /// at the same position in MutationNames as protGroupId does in ProteinGroupIds, so
        /// protGroupId must be listed there. Names are deduplicated and joined with ';'.
        /// </summary>
        public string GetMutatedPeptideNames(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap, int protGroupId)
        {
            var set = new HashSet<string>();
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.IsAlwaysMutated && (rawFileIndices == null || pep.OccursInFiles(rawFileIndices)))
                {
                    set.Add(pep.MutationNames[Array.IndexOf(pep.ProteinGroupIds, protGroupId)]);
                }
            }
            return StringUtils.Concat(";", set);
        }

        /// <summary>
        /// Counts peptides that occur in the given files, with no razor or uniqueness rule.
        /// </summary>
        public int GetPeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int cnt = 0;
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.OccursInFiles(rawFileIndices)) cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Counts peptides unique to a group, whatever file they occur in.
        /// </summary>
        public int GetUniquePeptideCount(IProteinQuantData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int cnt = 0;
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.UniqueGroup) cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Counts the set razor flags, which is the number of peptides that pass the razor rule of
        /// the non-All quant modes.
        /// </summary>
        public int GetQuantPeptideCount()
        {
            int cnt = 0;
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (RazorPeptide[i]) cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Unique count restricted to peptides that occur in the given files.
        /// </summary>
        public int GetUniquePeptideCount(IProteinQuantData combinedData, HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int cnt = 0;
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.UniqueGroup && pep.OccursInFiles(rawFileIndices)) cnt++;
            }
            return cnt;
        }

        /// <summary>
        /// Razor count restricted to peptides that occur in the files. The index walk keeps
        /// RazorPeptide aligned with PeptideIds.
        /// </summary>
        public int GetRazorPeptideCount(IProteinQuantData combinedData, HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            int cnt = 0;
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                var pep = peptideMap[PeptideIds[i]];
                if (RazorPeptide[i] && pep.OccursInFiles(rawFileIndices)) cnt++;
            }
            return cnt;
        }

        public string GetProteinId(int i)
        {
            return ProteinIds[i];
        }

        /// <summary>
        /// Returns the sequence of the first protein, in ProteinIds order, whose entry in set is
        /// not a decoy, or null when every one is a decoy. All coverage values are measured on this
        /// sequence.
        /// </summary>
        public string GetFirstForwardProteinSequence(ProteinSet set)
        {
            foreach (String proteinId in ProteinIds)
            {
                Protein prot = set.Get(proteinId);
                if (prot.Decoy) continue;
                return prot.AaSequence;
            }
            return null;
        }

        /// <summary>
        /// Coverage by razor peptides only. A null or empty forward sequence yields 0 instead of
        /// calling the static method.
        /// </summary>
        public double CalcRazorSequenceCoverage(ProteinSet set, IProteinQuantData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<String>();
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (RazorPeptide[i])
                {
                    var pep = peptideMap[PeptideIds[i]];
                    list.Add(pep.Sequence);
                }
            }
            string seq = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(seq) ? 0 : CalcSequenceCoverage(seq, list);
        }

        /// <summary>
        /// Coverage by peptides unique to a group, with the same zero fallback.
        /// </summary>
        public double CalcUniqueSequenceCoverage(ProteinSet set, IProteinQuantData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var list = new List<String>();
            foreach (var id in PeptideIds)
            {
                var pep = peptideMap[id];
                if (pep.UniqueGroup)
                {
                    list.Add(pep.Sequence);
                }
            }
            string seq = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(seq) ? 0 : CalcSequenceCoverage(seq, list);
        }

        /// <summary>
        /// Coverage by every peptide of the group.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, IProteinQuantData combinedData, Dictionary<int, IdentifiedPeptide> peptideMap)
        {
            var seqs = new string[PeptideIds.Length];
            for (int i = 0; i < seqs.Length; i++)
            {
                seqs[i] = peptideMap[PeptideIds[i]].Sequence;
            }
            string seq = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(seq) ? 0 : CalcSequenceCoverage(seq, seqs);
        }

        /// <summary>
        /// Coverage by the distinct sequences of peptides seen in the given files.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, IProteinQuantData combinedData, HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var peps = GetPeptideSequences(rawFileIndices, peptideMap);
            string seq = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(seq) ? 0 : CalcSequenceCoverage(seq, peps);
        }

        /// <summary>
        /// Weight of the first protein divided by 1000, so 52340 becomes 52.34. The other members
        /// of the group are not considered.
        /// </summary>
        public double CalcMolecularWeight(ProteinSet set)
        {
            Protein prot = set.Get(ProteinIds[0]);
            return prot.MolecularWeight / 1000;
        }

        /// <summary>
        /// Sequence lengths looked up in set, parallel to ProteinIds.
        /// </summary>
        public int[] GetSequenceLengths(ProteinSet set)
        {
            int[] lengths = new int[ProteinIds.Length];
            for (int i = 0; i < lengths.Length; i++)
            {
                lengths[i] = set.GetLength(ProteinIds[i]);
            }

            return lengths;
        }

        /// <summary>
        /// Marks each residue covered by any occurrence of any peptide, as found by AllIndicesOf,
        /// then returns the covered share as a percentage rounded to one decimal. Residues covered
        /// by several peptides count once. For example, 7 of 30 residues gives round(7*1000/30) =
        /// round(233.3) = 233, then 23.3. Callers pass a non-empty sequence because cov.Length is
        /// the divisor.
        /// </summary>
        public static double CalcSequenceCoverage(string sequence, IEnumerable<string> seqs)
        {
            var cov = new bool[sequence.Length];
            foreach (var s in seqs)
            {
                var indices = sequence.AllIndicesOf(s);
                foreach (var ind in indices)
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        // Relies on each returned index leaving room for the whole peptide, so ind
                        // + i stays inside the sequence.
                        cov[ind + i] = true;
                    }
                }
            }
            double totalLen = 0;
            foreach (var c in cov)
            {
                if (c) totalLen++;
            }
            return Math.Round(totalLen * 1000 / cov.Length) / 10;
        }

        /// <summary>
        /// Replaces the whole id list of slot imod; that slot must already exist in siteIds.
        /// </summary>
        public void SetSiteIds(int[] ids, int imod)
        {
            siteIds[imod] = ids;
        }

        /// <summary>
        /// Same replacement for the dependent table, whose slot imod must already exist.
        /// </summary>
        public void SetDependentSiteIds(int[] ids, int imod)
        {
            dependentSiteIds[imod] = ids;
        }

        public int[] GetSiteIds(int imod)
        {
            return siteIds[imod];
        }

        public ProteinAnnotation GetProteinAnnotation(int i)
        {
            return ProteinAnnotations[i];
        }

        /// <summary>
        /// Sets the razor flag at the first position holding pepId, and throws if the group does
        /// not contain that peptide.
        /// </summary>
        public void SetRazorPeptide(int pepId)
        {
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (PeptideIds[i] == pepId)
                {
                    RazorPeptide[i] = true;
                    return;
                }
            }
            throw new Exception("Peptide not found.");
        }

        /// <summary>
        /// Takes a position in PeptideIds, not a peptide id.
        /// </summary>
        public bool IsRazorPep(int ind)
        {
            return RazorPeptide[ind];
        }

        /// <summary>
        /// Looks up by peptide id, unlike IsRazorPep, and throws when the id is absent.
        /// </summary>
        public bool IsRazor(int peptideId)
        {
            for (int i = 0; i < PeptideIds.Length; i++)
            {
                if (PeptideIds[i] == peptideId)
                {
                    return RazorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// For slot j, looks up each site id in combinedData and returns its position within the
        /// protein group given by id, keeping the order of siteIds[j].
        /// </summary>
        public int[] GetSitePositions(int j, IProteinQuantData combinedData, int id)
        {
            var positions = new int[siteIds[j].Length];
            for (int k = 0; k < positions.Length; k++)
            {
                var site = combinedData.GetSiteAt(siteIds[j][k], j);
                positions[k] = site.GetPosWithinProteinGroup(id);
            }
            return positions;
        }

        /// <summary>
        /// Clears every razor flag but leaves the peptide list itself unchanged.
        /// </summary>
        public void EmptyRazors()
        {
            for (int i = 0; i < RazorPeptide.Length; i++)
            {
                RazorPeptide[i] = false;
            }
        }

        /// <summary>
        /// Returns the first taxonomy id, in stored order, that is non-negative and known to
        /// TaxonomyItems.taxId2Item, or -1 if there is none.
        /// </summary>
        public int GetTaxonomyId()
        {
            foreach (var id in TaxonomyIds)
            {
                if (id < 0) continue;
                if (TaxonomyItems.taxId2Item.ContainsKey(id))
                    return id;
            }
            return -1;
        }

        /// <summary>
        /// Scientific name of that taxon's ancestor at rank. Returns an empty string when no known
        /// id exists or no parent of that rank is found.
        /// </summary>
        public string GetTaxonomyString(TaxonomyRank rank)
        {
            var id = GetTaxonomyId();
            if (id < 0) return "";
            var item = TaxonomyItems.taxId2Item[id].GetParentOfRank(rank);
            return item == null ? "" : item.GetScientificName();
        }
    }
}
