/*
 * Persists and lazily reloads the results of a combined analysis kept in one folder: protein
 * groups, identified and unidentified peptides, modification sites, label-free, Ibaq and Avalon
 * results, run settings, and the index arrays that link each MS/MS hit to its evidence,
 * modification-specific peptide and peptide. Most getters check their backing field for null and
 * call a matching Read method, which returns quietly when the folder or file is absent, so a
 * missing file shows up as a null or zero result. Table rows live in .ser files under SerFolder,
 * and separate position files hold the byte offset of each row. Row getters open one FileStream
 * per table on first use, seek to the stored offset and deserialize an object array with the
 * shared formatter, until ClearRowReaders closes the streams. SetData and the Extract methods
 * build or filter the in-memory model, and Write saves it back in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BaseLibS.Data;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Util;
using BaseLibS.Num;
using BaseLibS.Mol;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.ProteinTasks;
using MsLib.Search;
using MsLib.Data.Sites;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;
using Utils.Util;
using System.Runtime.Serialization.Formatters.Binary;
using MaxQuantLibS.Base;


namespace MaxQuantPLibS.Data
{
    public partial class CombinedData : BasicCombinedData, IProteinQuantData, ICombinedDataProvider
    {
        /// <summary>
        /// Maps each protein id to the index of the protein group containing it. CreateProtId2Pg
        /// builds it on first use. Because it fills the map with Dictionary.Add, a protein id that
        /// appears in two groups makes the build throw.
        /// </summary>
        private Dictionary<string, int> protId2Pg;
        /// <summary>
        /// Protein groups in index order. Site.ProtGroupIds, IdentifiedPeptide.ProteinGroupIds and
        /// protId2Pg all hold positions into this array, so reordering or filtering it requires
        /// remapping those ids, as ExtractProteinGroups does. The array stays null until
        /// ReadProteinGroups or SetData fills it.
        /// </summary>
        public ProteinGroup[] proteinGroups;
        /// <summary>
        /// Custom protein groups, loaded from the "customProteinGroups" file on first access. Write
        /// does not save them; only WriteCustomProteinGroups does.
        /// </summary>
        public ProteinGroup[] customProteinGroups;
        /// <summary>
        /// Sites per modification: sites[imod] holds every site of modification index imod.
        /// SetSites, ReadSites or InitSites create the outer array. Site ids stored on a protein
        /// group are positions within sites[imod].
        /// </summary>
        protected Site[][] sites;
        /// <summary>
        /// Identified peptides, indexed by peptide id. Every index array below resolves to a
        /// position in this list. The setter is protected, so outside code replaces the list only
        /// through SetData.
        /// </summary>
        public IdentifiedPeptideList Peptides { get; protected set; }
        protected string[] allVarMods;
        /// <summary>
        /// Modification type codes that count as quantifiable. It is read from fileInfo and checked
        /// by AreQuantifiableModifications.
        /// </summary>
        protected HashSet<ushort> restrictQuantificationMods;
        protected char[] allAas;
        /// <summary>
        /// One string array per enzyme setting, wrapped in EquatableArray so the entries compare by
        /// content. The getters of both AllEnzymes and MaxMissedCleavages use this field's null
        /// state to tell whether fileInfo has been read.
        /// </summary>
        protected EquatableArray<string>[] allEnzymes;
        protected int maxMissedCleavages;
        protected byte[] allMultiplicities;
        /// <summary>
        /// Parallel arrays indexed by modification-specific peptide id. modpepToPep gives the
        /// peptide index, and modpepToPepImodpep gives the position within that peptide's
        /// ModificationSpecificPeptides. For example, modpepToPep[5] = 2 with modpepToPepImodpep[5]
        /// = 1 resolves to Peptides.Get(2).ModificationSpecificPeptides[1]. The getters treat a
        /// null modpepToPep as "index not loaded yet".
        /// </summary>
        protected int[] modpepToPep;
        protected int[] modpepToPepImodpep;
        /// <summary>
        /// Parallel arrays indexed by MS/MS hit id. The first gives the evidence id, and the second
        /// gives the hit's position within that evidence's MsmsHits list.
        /// </summary>
        protected int[] msmsHitToEvidence;
        protected int[] msmsHitToEvidenceImsmsHit;
        /// <summary>
        /// Parallel arrays indexed by evidence id. The first gives the modification-specific
        /// peptide id, and the second gives the position within that peptide's Evidence list.
        /// </summary>
        protected int[] evidenceToModpep;
        protected int[] evidenceToModpepIevidence;
        /// <summary>
        /// Maps raw file index to a dictionary from (scan number, depth) to MS/MS hit id, for hits
        /// that do not belong to MultipletSecpepEvidence. SetData always stores depth 0, and the
        /// lookups always query depth 0.
        /// </summary>
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsHitLookup;
        /// <summary>
        /// Same layout as msmsHitLookup, but it holds only hits whose evidence is
        /// MultipletSecpepEvidence, so GetSecondMsmsHit can find them separately.
        /// </summary>
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsSecpepHitLookup;
        /// <summary>
        /// Crosslink index arrays with the same meaning as the linear arrays above, one set per
        /// linked peptide (suffix 1 and 2). ReadPeptideIndexCross fills them from
        /// "identifiedCrosslinkPeptidesInd"; GetEvidenceAtCross1 reads the first set.
        /// </summary>
        protected int[] modpepToPepCross1;
        protected int[] modpepToPepCross2;
        protected int[] modpepToPepImodpepCross1;
        protected int[] modpepToPepImodpepCross2;
        protected int[] evidenceToModpepCross1;
        protected int[] evidenceToModpepIevidenceCross1;
        protected int[] msmsHitCrossToEvidence1;
        protected int[] msmsHitCrossToEvidenceImsmsHit1;
        protected int[] evidenceToModpepCross2;
        protected int[] evidenceToModpepIevidenceCross2;
        protected int[] msmsHitCrossToEvidence2;
        protected int[] msmsHitCrossToEvidenceImsmsHit2;
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsHitLookupCross1;
        protected Dictionary<int, Dictionary<Tuple<int, byte>, int>> msmsHitLookupCross2;
        /// <summary>
        /// Run settings stored at the end of the fileInfo record. ReadFileInfo sets them and
        /// WriteFileInfo saves them, in the order MSMS, TIMS, quantification-only, then total max
        /// charge.
        /// </summary>
        public int TotalMaxCharge { get; set; }

        public bool HasMsms { get; set; }
        public bool HasTims { get; set; }

        public bool HasQuantificationOnly { get; set; }

        /// <summary>
        /// A single formatter shared by every table row getter. Each getter deserializes exactly
        /// one object array from the current stream position.
        /// </summary>
        private readonly BinaryFormatter formatter = new BinaryFormatter();

        /// <summary>
        /// Passes the folder to the base class and reads fileInfo right away only when readFileInfo
        /// is true. Otherwise the lazy properties read it on first access.
        /// </summary>
        public CombinedData(string folder, bool readFileInfo)
            : base(folder)
        {
            if (readFileInfo)
            {
                ReadFileInfo();
            }
        }




        /// <summary>
        /// Reads fileInfo eagerly.
        /// </summary>
        public CombinedData(string folder)
            : this(folder, true)
        {
        }

        /// <summary>
        /// Collects the distinct feature types found in the feature dictionaries of every
        /// annotation of every protein group, using the HashSet to drop repeats. It then sorts them
        /// with the default comparer of FeatureType so the order is stable. Iterating through
        /// ProteinGroupCount loads the groups if they are not in memory; with no groups the result
        /// is an empty array.
        /// </summary>
        public FeatureType[] GetAllFeatureTypes()
        {
            HashSet<FeatureType> featTypes = new HashSet<FeatureType>();
            for (int i = 0; i < ProteinGroupCount; i++)
            {
                ProteinGroup pg = GetProteinGroupAt(i);
                foreach (
                    FeatureType ft in pg.ProteinAnnotations.SelectMany(pa => pa.Features.Keys))
                {
                    featTypes.Add(ft);
                }
            }
            FeatureType[] ami = featTypes.ToArray();
            Array.Sort(ami);
            return ami;
        }

        /// <summary>
        /// An int cannot be null, so the getter uses allEnzymes to decide whether ReadFileInfo has
        /// run, since one read fills both fields. If fileInfo is missing, the getter returns the
        /// field's current value, 0 when never set.
        /// </summary>
        public int MaxMissedCleavages
        {
            get
            {
                if (allEnzymes == null)
                {
                    ReadFileInfo();
                }
                return maxMissedCleavages;
            }
            set { maxMissedCleavages = value; }
        }

        public EquatableArray<string>[] AllEnzymes
        {
            get
            {
                if (allEnzymes == null)
                {
                    ReadFileInfo();
                }
                return allEnzymes;
            }
            set { allEnzymes = value; }
        }

        /// <summary>
        /// The getter is private, so outside code can only assign the multiplicities; inside the
        /// class they feed MaxMultiplicity. A null field triggers ReadFileInfo.
        /// </summary>
        public byte[] AllMultiplicities
        {
            private get
            {
                if (allMultiplicities == null)
                {
                    ReadFileInfo();
                }
                return allMultiplicities;
            }
            set { allMultiplicities = value; }
        }

        /// <summary>
        /// Largest label multiplicity across the run. Enumerable.Max throws on an empty array, so
        /// the multiplicities must hold at least one entry.
        /// </summary>
        public byte MaxMultiplicity
        {
            get
            {
                return AllMultiplicities.Max();
            }
        }

        public char[] AllAas
        {
            get
            {
                if (allAas == null)
                {
                    ReadFileInfo();
                }
                return allAas;
            }
            set { allAas = value; }
        }

        public HashSet<ushort> RestrictQuantificationMods
        {
            get
            {
                if (restrictQuantificationMods == null)
                {
                    ReadFileInfo();
                }
                return restrictQuantificationMods;
            }
            set { restrictQuantificationMods = value; }
        }

        /// <summary>
        /// Subfolder "proc" inside the combined folder, built with Path.Combine.
        /// </summary>
        public string InfoFolder
        {
            get { return Path.Combine(Folder, "proc"); }
        }

        /// <summary>
        /// Returns true as soon as any protein group reports known modifications, so it stops
        /// scanning at the first hit. With no groups it is false.
        /// </summary>
        public bool HasKnownMods
        {
            get
            {
                for (int i = 0; i < ProteinGroupCount; i++)
                {
                    ProteinGroup pg = GetProteinGroupAt(i);
                    if (pg.HasKnownMods)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Only target, non-contaminant groups count: a reverse or contaminant group with names
        /// does not make this true.
        /// </summary>
        public bool HasProteinNames
        {
            get
            {
                for (int i = 0; i < ProteinGroupCount; i++)
                {
                    ProteinGroup pg = GetProteinGroupAt(i);
                    if (pg.HasProteinNames && (!pg.IsReverse) && (!pg.IsContaminant))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same filter as HasProteinNames: gene names on reverse or contaminant groups are ignored.
        /// </summary>
        public bool HasGeneNames
        {
            get
            {
                for (int i = 0; i < ProteinGroupCount; i++)
                {
                    ProteinGroup pg = GetProteinGroupAt(i);
                    if (pg.HasGeneNames && (!pg.IsReverse) && (!pg.IsContaminant))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Loads the groups on first access and returns 0 when the file is absent. Because the
        /// field then stays null, every later call tries to read again, so a file written later is
        /// picked up.
        /// </summary>
        public int ProteinGroupCount
        {
            get
            {
                if (proteinGroups == null)
                {
                    ReadProteinGroups();
                }
                return proteinGroups == null ? 0 : proteinGroups.Length;
            }
        }

        /// <summary>
        /// Same lazy pattern as ProteinGroupCount, using the "customProteinGroups" file.
        /// </summary>
        public int CustomProteinGroupCount
        {
            get
            {
                if (customProteinGroups == null)
                {
                    ReadCustomProteinGroups();
                }
                return customProteinGroups == null ? 0 : customProteinGroups.Length;
            }
        }

        /// <summary>
        /// Returns the site count for modification index imod, or 0 when no sites file exists. imod
        /// must be below the number of modification slots in sites.
        /// </summary>
        public int GetSiteCount(int imod)
        {
            if (sites == null)
            {
                ReadSites();
            }
            return sites == null ? 0 : sites[imod].Length;
        }

        /// <summary>
        /// Loads the unidentified peptide list on first access and then returns the entry at the
        /// given index.
        /// </summary>
        public UnidentifiedPeptide GetUnidentifiedPeptideAt(int index)
        {
            if (UnidentifiedPeptides == null)
            {
                ReadUnidentifiedPeptides();
            }
            return UnidentifiedPeptides.Get(index);
        }

        /// <summary>
        /// Loads Peptides from "identifiedPeptides" on first access.
        /// </summary>
        public int PeptideCount
        {
            get
            {
                if (Peptides == null)
                {
                    ReadPeptides();
                }
                return Peptides.Count;
            }
        }

        public int UnidentifiedPeptideCount
        {
            get
            {
                if (UnidentifiedPeptides == null)
                {
                    ReadUnidentifiedPeptides();
                }
                return UnidentifiedPeptides == null ? 0 : UnidentifiedPeptides.Count;
            }
        }

        /// <summary>
        /// Returns the number of modification-specific peptides, which is the length of the modpep
        /// index. A null modpepToPep means the whole index is unloaded, because ReadPeptideIndex
        /// fills all index arrays in one pass.
        /// </summary>
        public int ModSpecificPeptideCount
        {
            get
            {
                if (modpepToPep == null)
                {
                    ReadPeptideIndex();
                }
                return modpepToPep.Length;
            }
        }

        /// <summary>
        /// The check uses modpepToPep as the "index loaded" flag even though the count comes from
        /// evidenceToModpep, because ReadPeptideIndex sets both together.
        /// </summary>
        public int EvidenceCount
        {
            get
            {
                if (modpepToPep == null)
                {
                    ReadPeptideIndex();
                }
                return evidenceToModpep.Length;
            }
        }

        /// <summary>
        /// Resolves a hit id in two steps. msmsHitToEvidence gives the evidence, and
        /// msmsHitToEvidenceImsmsHit gives the position in its MsmsHits. For example, hit 7 with
        /// entries 3 and 0 returns GetEvidenceAt(3).MsmsHits[0].
        /// </summary>
        public MsmsHit GetMsmsHitAt(int index)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            return GetEvidenceAt(msmsHitToEvidence[index]).MsmsHits[msmsHitToEvidenceImsmsHit[index]];
        }

        /// <summary>
        /// Same resolution as the single-argument overload. It also returns the evidence, its
        /// modification-specific peptide and its peptide, which this overload of GetEvidenceAt
        /// provides without catching exceptions.
        /// </summary>
        public MsmsHit GetMsmsHitAt(int index, out AbstractEvidence ae, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            ae = GetEvidenceAt(msmsHitToEvidence[index], out modPep, out peptide);
            return ae.MsmsHits[msmsHitToEvidenceImsmsHit[index]];
        }

        /// <summary>
        /// Returns the number of MS/MS hits in the loaded index. Like the other index counts, it
        /// loads the index when modpepToPep is null.
        /// </summary>
        public int MsmsHitCount
        {
            get
            {
                if (modpepToPep == null)
                {
                    ReadPeptideIndex();
                }
                return msmsHitToEvidence.Length;
            }
        }

        /// <summary>
        /// Loads the label-free results from "labelFree" on first access. The setter lets a caller
        /// install freshly computed results, which WriteLabelFree and Write save.
        /// </summary>
        public LabelFreeQuantResult[] LabelFreeResult
        {
            get
            {
                if (labelFree == null)
                {
                    ReadLabelFree();
                }
                return labelFree;
            }
            set { labelFree = value; }
        }

        /// <summary>
        /// Loads from the "ibaq" file on first access. A value assigned through the setter is what
        /// WriteIbaq saves.
        /// </summary>
        public IbaqResult IbaqResult
        {
            get
            {
                if (ibaq == null)
                {
                    ReadIbaq();
                }
                return ibaq;
            }
            set { ibaq = value; }
        }

        /// <summary>
        /// Always false: this class reports itself as non-custom quantification data.
        /// </summary>
        public bool IsCustomQuantification { get { return false; } }

        /// <summary>
        /// Built by plain string concatenation rather than Path.Combine, so it yields a name prefix
        /// inside Folder rather than a folder of its own.
        /// </summary>
        public string TmpLfqPrefix
        {
            get
            {
                return Folder + Path.DirectorySeparatorChar + "tmpLfq";
            }
        }

        /// <summary>
        /// Also a name prefix in Folder; it ends with an underscore.
        /// </summary>
        public string LfqNormPrefix
        {
            get
            {
                return Folder + Path.DirectorySeparatorChar + "lfqNorm_";
            }
        }

        /// <summary>
        /// Loads from the "avalon" file on first access; a null result means the file does not
        /// exist.
        /// </summary>
        public AvalonResult AvalonResult
        {
            get
            {
                if (avalon == null)
                {
                    ReadAvalon();
                }
                return avalon;
            }
            set { avalon = value; }
        }

        /// <summary>
        /// Custom counterparts of the label-free, Ibaq and Avalon results. They load from files
        /// prefixed "custom" and are saved only by their own Write methods, not by Write.
        /// </summary>
        public LabelFreeQuantResult[] CustomLabelFreeResult
        {
            get
            {
                if (customLabelFree == null)
                {
                    ReadCustomLabelFree();
                }
                return customLabelFree;
            }
            set { customLabelFree = value; }
        }

        public IbaqResult CustomIbaqResult
        {
            get
            {
                if (customIbaq == null)
                {
                    ReadCustomIbaq();
                }
                return customIbaq;
            }
            set { customIbaq = value; }
        }

        public AvalonResult CustomAvalonResult
        {
            get
            {
                if (customAvalon == null)
                {
                    ReadCustomAvalon();
                }
                return customAvalon;
            }
            set { customAvalon = value; }
        }

        /// <summary>
        /// Backing fields for the lazily loaded quantification results; null means either not yet
        /// read or no file on disk.
        /// </summary>
        private LabelFreeQuantResult[] labelFree;
        private IbaqResult ibaq;
        private AvalonResult avalon;
        private LabelFreeQuantResult[] customLabelFree;

        IbaqResult customIbaq;

        AvalonResult customAvalon;

        /// <summary>
        /// Offsets of each row in the peptides table file. The getter is private, so only
        /// GetPeptideTableRow and GetPeptideTableCount read it, and a missing position file leaves
        /// it null.
        /// </summary>
        public long[] PeptideTableFilePos
        {
            private get
            {
                if (peptideTableFilePos == null)
                {
                    ReadPeptideTableFilePos();
                }
                return peptideTableFilePos;
            }
            set { peptideTableFilePos = value; }
        }

        /// <summary>
        /// Row offsets of the summary table. It follows the same private-getter lazy pattern as
        /// PeptideTableFilePos.
        /// </summary>
        public long[] SummaryTableFilePos
        {
            private get
            {
                if (summaryTableFilePos == null)
                {
                    ReadSummaryTableFilePos();
                }
                return summaryTableFilePos;
            }
            set { summaryTableFilePos = value; }
        }

        /// <summary>
        /// Scan tables can exceed int range, so their offsets use LongList, indexed by long. The
        /// on-disk count is a 64-bit value, read by the matching ReadXTableIndices method.
        /// </summary>
        public LongList<long> MsScansTableFilePos
        {
            get
            {
                if (msScansTableFilePos == null)
                {
                    ReadMsScansTableIndices();
                }
                return msScansTableFilePos;
            }
            set { msScansTableFilePos = value; }
        }

        public LongList<long> MzRangeTableFilePos
        {
            get
            {
                if (mzRangeTableFilePos == null)
                {
                    ReadMzRangeTableIndices();
                }
                return mzRangeTableFilePos;
            }
            set { mzRangeTableFilePos = value; }
        }

        /// <summary>
        /// Row offsets for the tables whose counts fit in an int. Each getter reads its
        /// "...TableFilePos" file on first use and returns null if that file is absent, so the
        /// count methods built on them need the file to exist.
        /// </summary>
        public long[] SimScansTableFilePos
        {
            get
            {
                if (simScansTableFilePos == null)
                {
                    ReadSimScansTableFilePos();
                }
                return simScansTableFilePos;
            }
            set { simScansTableFilePos = value; }
        }

        public LongList<long> MsmsScansTableFilePos
        {
            get
            {
                if (msmsScansTableFilePos == null)
                {
                    ReadMsmsScansTableIndices();
                }
                return msmsScansTableFilePos;
            }
            set { msmsScansTableFilePos = value; }
        }

        public LongList<long> PasefMsmsScansTableFilePos
        {
            get
            {
                if (pasefMsmsScansTableFilePos == null)
                {
                    ReadPasefMsmsScansTableIndices();
                }
                return pasefMsmsScansTableFilePos;
            }
            set { pasefMsmsScansTableFilePos = value; }
        }

        public LongList<long> AccumulatedPasefMsmsScansTableFilePos
        {
            get
            {
                if (accumulatedPasefMsmsScansTableFilePos == null)
                {
                    ReadAccumulatedPasefMsmsScansTableIndices();
                }
                return accumulatedPasefMsmsScansTableFilePos;
            }
            set { accumulatedPasefMsmsScansTableFilePos = value; }
        }

        public LongList<long> Ms3ScansTableFilePos
        {
            get
            {
                if (ms3ScansTableFilePos == null)
                {
                    ReadMs3ScansTableIndices();
                }
                return ms3ScansTableFilePos;
            }
            set { ms3ScansTableFilePos = value; }
        }

        public LongList<long> AllPeptidesTableFilePos
        {
            get
            {
                if (allPeptidesTableFilePos == null)
                {
                    ReadAllPeptidesTableIndices();
                }
                return allPeptidesTableFilePos;
            }
            set { allPeptidesTableFilePos = value; }
        }

        public long[] SimPeptidesTableFilePos
        {
            get
            {
                if (simPeptidesTableFilePos == null)
                {
                    ReadSimPeptidesTableFilePos();
                }
                return simPeptidesTableFilePos;
            }
            set { simPeptidesTableFilePos = value; }
        }

        public long[] ModifiedPeptideTableFilePos
        {
            get
            {
                if (modifiedPeptideTableFilePos == null)
                {
                    ReadModifiedPeptideTableFilePos();
                }
                return modifiedPeptideTableFilePos;
            }
            set { modifiedPeptideTableFilePos = value; }
        }

        public long[] EvidenceTableFilePos
        {
            get
            {
                if (evidenceTableFilePos == null)
                {
                    ReadEvidenceTableFilePos();
                }
                return evidenceTableFilePos;
            }
            set { evidenceTableFilePos = value; }
        }

        public long[] MsmsTableFilePos
        {
            get
            {
                if (msmsTableFilePos == null)
                {
                    ReadMsmsTableFilePos();
                }
                return msmsTableFilePos;
            }
            set { msmsTableFilePos = value; }
        }

        public long[] MatchedFeaturesTableFilePos
        {
            get
            {
                if (matchedFeaturesTableFilePos == null)
                {
                    ReadMatchedFeaturesTableFilePos();
                }
                return matchedFeaturesTableFilePos;
            }
            set { matchedFeaturesTableFilePos = value; }
        }

        public long[] LibraryMatchTableFilePos
        {
            get
            {
                if (libraryMatchTableFilePos == null)
                {
                    ReadLibraryMatchTableFilePos();
                }
                return libraryMatchTableFilePos;
            }
            set { libraryMatchTableFilePos = value; }
        }

        public long[] ProteinTableFilePos
        {
            get
            {
                if (proteinTableFilePos == null)
                {
                    ReadProteinTableFilePos();
                }
                return proteinTableFilePos;
            }
            set { proteinTableFilePos = value; }
        }
        /// <summary>
        /// Offsets into the crosslink MSMS table, read from "crosslinkMsmsTableFilePos". No row
        /// getter for this table uses them here.
        /// </summary>
        public long[] CrosslinkMsmsTableFilePos
        {
            get
            {
                if (crosslinkMsmsTableFilePos == null)
                {
                    ReadCrosslinkMsmsTableFilePos();
                }
                return crosslinkMsmsTableFilePos;
            }
            set { crosslinkMsmsTableFilePos = value; }
        }
        public long[] CustomProteinTableFilePos
        {
            get
            {
                if (customProteinTableFilePos == null)
                {
                    ReadCustomProteinTableFilePos();
                }
                return customProteinTableFilePos;
            }
            set { customProteinTableFilePos = value; }
        }

        public long[] ParametersTableFilePos
        {
            get
            {
                if (parametersTableFilePos == null)
                {
                    ReadParametersTableFilePos();
                }
                return parametersTableFilePos;
            }
            set { parametersTableFilePos = value; }
        }

        /// <summary>
        /// Backing fields for the row offsets. siteTableFilePos is jagged: one offset array per
        /// modification index, matching the per-modification site tables.
        /// </summary>
        private long[] proteinTableFilePos;
        private long[] crosslinkMsmsTableFilePos;
        private long[] customProteinTableFilePos;
        private long[] peptideTableFilePos;
        private long[] modifiedPeptideTableFilePos;
        private long[] evidenceTableFilePos;
        private long[] msmsTableFilePos;
        private long[] matchedFeaturesTableFilePos;
        private long[] libraryMatchTableFilePos;
        private LongList<long> allPeptidesTableFilePos;
        private long[] simPeptidesTableFilePos;
        private long[] parametersTableFilePos;
        private long[] summaryTableFilePos;
        private LongList<long> msScansTableFilePos;
        private long[] simScansTableFilePos;
        private LongList<long> msmsScansTableFilePos;
        private LongList<long> pasefMsmsScansTableFilePos;
        private LongList<long> accumulatedPasefMsmsScansTableFilePos;
        private LongList<long> ms3ScansTableFilePos;
        private LongList<long> mzRangeTableFilePos;
        private long[][] siteTableFilePos;

        /// <summary>
        /// Open read-only streams, one per table file, created on the first row request and kept
        /// open for later seeks. ClearRowReaders closes them all. siteTableRowReader holds one
        /// stream per modification index.
        /// </summary>
        private FileStream allPeptideTableRowReader;
        private FileStream matchedFeaturesTableRowReader;
        private FileStream simPeptideTableRowReader;
        private FileStream proteinTableRowReader;
        private FileStream peptideTableRowReader;
        private FileStream modifiedPeptideTableRowReader;
        private FileStream evidenceTableRowReader;
        private FileStream msmsTableRowReader;
        private FileStream parametersTableRowReader;
        private FileStream summaryTableRowReader;
        private FileStream msScansTableRowReader;
        private FileStream simScansTableRowReader;
        private FileStream msmsScansTableRowReader;
        private FileStream pasefMsmsScansTableRowReader;
        private FileStream accumulatedPasefMsmsScansTableRowReader;
        private FileStream ms3ScansTableRowReader;
        private FileStream mzRangeTableRowReader;
        private FileStream libraryMatchTableRowReader;
        private FileStream[] siteTableRowReader;

        /// <summary>
        /// Unidentified peptides. They load lazily from "unidentifiedPeptides", and Write saves
        /// them only when the list is not null.
        /// </summary>
        public UnidentifiedPeptideList UnidentifiedPeptides { get; set; }

        /// <summary>
        /// Allocates n offset slots, and the matching per-modification reader slots, only on the
        /// first call. Later calls ignore n and just fill slot i, so i must stay below the size
        /// fixed by that first call.
        /// </summary>
        public void SetSiteTableFilePos(long[] filePos, int i, int n)
        {
            if (siteTableFilePos == null)
            {
                siteTableFilePos = new long[n][];
                siteTableRowReader = new FileStream[n];
            }
            siteTableFilePos[i] = filePos;
        }

        /// <summary>
        /// On first use it reads every modification's offsets from "siteTableFilePos" and then
        /// returns the array for modification index i.
        /// </summary>
        public long[] GetSiteTableFilePos(int i)
        {
            if (siteTableFilePos == null)
            {
                ReadSiteTableFilePos();
            }
            return siteTableFilePos[i];
        }

        /// <summary>
        /// Saves the core model in a fixed order: protein groups, peptides, unidentified peptides
        /// when present, the id index, file info, the three quantification results, then sites.
        /// Groups, peptides, index arrays, file-info fields and sites must all be set, since their
        /// writers dereference them without checks. The quantification writers skip null results,
        /// and custom data is not written here.
        /// </summary>
        public void Write()
        {
            WriteProteinGroups();
            Peptides.Write();
            if (UnidentifiedPeptides != null)
            {
                UnidentifiedPeptides.Write();
            }
            WritePeptideIndex();
            WriteFileInfo();
            WriteLabelFree();
            WriteIbaq();
            WriteAvalon();
            WriteSites();
        }

        /// <summary>
        /// Creates the combined folder when missing; every writer calls it before opening its
        /// output file.
        /// </summary>
        private void EnsureFolder()
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
        }

        /// <summary>
        /// Position-file layout shared by every long[] table: an int32 count followed by one int64
        /// byte offset per row. ReadProteinTableFilePos reads the same layout back. The array must
        /// be set before this is called.
        /// </summary>
        public void WriteProteinTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "proteinTableFilePos"));
            w.Write(proteinTableFilePos.Length);
            foreach (long pos in proteinTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteCrosslinkMsmsTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "crosslinkMsmsTableFilePos"));
            w.Write(crosslinkMsmsTableFilePos.Length);
            foreach (long pos in crosslinkMsmsTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteCustomProteinTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customProteinTableFilePos"));
            w.Write(customProteinTableFilePos.Length);
            foreach (long pos in customProteinTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WritePeptideTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "peptideTableFilePos"));
            w.Write(peptideTableFilePos.Length);
            foreach (long pos in peptideTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteModifiedPeptideTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "modifiedPeptideTableFilePos"));
            w.Write(modifiedPeptideTableFilePos.Length);
            foreach (long pos in modifiedPeptideTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteEvidenceTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "evidenceTableFilePos"));
            w.Write(evidenceTableFilePos.Length);
            foreach (long pos in evidenceTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteMsmsTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsTableFilePos"));
            w.Write(msmsTableFilePos.Length);
            foreach (long pos in msmsTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteMatchedFeaturesTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "matchedFeaturesTableFilePos"));
            w.Write(matchedFeaturesTableFilePos.Length);
            foreach (long pos in matchedFeaturesTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }
        public void WriteLibraryMatchTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "libraryMatchTableFilePos"));
            w.Write(libraryMatchTableFilePos.Length);
            foreach (long pos in libraryMatchTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteSimPeptidesTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simPeptidesTableFilePos"));
            w.Write(simPeptidesTableFilePos.Length);
            foreach (long pos in simPeptidesTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteParametersTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "parametersTableFilePos"));
            w.Write(parametersTableFilePos.Length);
            foreach (long pos in parametersTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteSummaryTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "summaryTableFilePos"));
            w.Write(summaryTableFilePos.Length);
            foreach (long pos in summaryTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        public void WriteSimScansTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "simScansTableFilePos"));
            w.Write(simScansTableFilePos.Length);
            foreach (long pos in simScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// A null field is replaced by an empty jagged array, so the file still gets written with a
        /// modification count of 0. Each modification then contributes an int32 row count followed
        /// by its int64 offsets, which ReadSiteTableFilePos reads back in the same nesting.
        /// </summary>
        public void WriteSiteTableFilePos()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "siteTableFilePos"));
            if (siteTableFilePos == null)
            {
                siteTableFilePos = new long[0][];
            }

            w.Write(siteTableFilePos.Length);
            // write number of sites
            foreach (long[] filePos in siteTableFilePos)
            {
                w.Write(filePos.Length);
                foreach (long pos in filePos)
                {
                    w.Write(pos);
                }
            }
            w.Close();
        }

        /// <summary>
        /// Writes the LongList count and then each offset. ReadMsmsScansTableIndices reads the
        /// count back as a 64-bit integer, unlike the int32 count of the long[] position files. The
        /// field must be non-null, which SetMsmsScansTableFilePos ensures for the duration of the
        /// call.
        /// </summary>
        internal void WriteMsmsScansTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msmsScansTableIndices"));
            w.Write(msmsScansTableFilePos.Count);
            foreach (long pos in msmsScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same 64-bit count layout as the MSMS scan index, for the PASEF MSMS scans table.
        /// </summary>
        internal void WritePasefMsmsScansTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "pasefMsmsScansTableIndices"));
            w.Write(pasefMsmsScansTableFilePos.Count);
            foreach (long pos in pasefMsmsScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout, for the accumulated PASEF MSMS scans table.
        /// </summary>
        internal void WriteAccumulatedPasefMsmsScansTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices"));
            w.Write(accumulatedPasefMsmsScansTableFilePos.Count);
            foreach (long pos in accumulatedPasefMsmsScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout, for the MS3 scans table.
        /// </summary>
        internal void WriteMs3ScansTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ms3ScansTableIndices"));
            w.Write(ms3ScansTableFilePos.Count);
            foreach (long pos in ms3ScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout, for the MS scans table.
        /// </summary>
        internal void WriteMsScansTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "msScansTableIndices"));
            w.Write(msScansTableFilePos.Count);
            foreach (long pos in msScansTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout, for the m/z range table.
        /// </summary>
        internal void WriteMzRangeTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "mzRangeTableIndices"));
            w.Write(mzRangeTableFilePos.Count);
            foreach (long pos in mzRangeTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Same layout, for the all-peptides table.
        /// </summary>
        internal void WriteAllPeptidesTableIndices()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "allPeptidesTableIndices"));
            w.Write(allPeptidesTableFilePos.Count);
            foreach (long pos in allPeptidesTableFilePos)
            {
                w.Write(pos);
            }
            w.Close();
        }

        /// <summary>
        /// Reads a 64-bit row count and then that many int64 offsets into a new LongList. When the
        /// file does not exist, the field keeps its value, so the property getter returns null.
        /// </summary>
        private void ReadMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "msmsScansTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            msmsScansTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                msmsScansTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WritePasefMsmsScansTableIndices. It returns without touching the field when
        /// the file is absent.
        /// </summary>
        private void ReadPasefMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "pasefMsmsScansTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            pasefMsmsScansTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                pasefMsmsScansTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WriteAccumulatedPasefMsmsScansTableIndices, with the same missing-file
        /// behaviour.
        /// </summary>
        private void ReadAccumulatedPasefMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            accumulatedPasefMsmsScansTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                accumulatedPasefMsmsScansTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WriteMs3ScansTableIndices.
        /// </summary>
        private void ReadMs3ScansTableIndices()
        {
            string path = Path.Combine(Folder, "ms3ScansTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            ms3ScansTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                ms3ScansTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WriteMsScansTableIndices.
        /// </summary>
        private void ReadMsScansTableIndices()
        {
            string path = Path.Combine(Folder, "msScansTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            msScansTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                msScansTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WriteMzRangeTableIndices.
        /// </summary>
        private void ReadMzRangeTableIndices()
        {
            string path = Path.Combine(Folder, "mzRangeTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            mzRangeTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                mzRangeTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Mirror of WriteAllPeptidesTableIndices.
        /// </summary>
        private void ReadAllPeptidesTableIndices()
        {
            string path = Path.Combine(Folder, "allPeptidesTableIndices");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            long count = r.ReadInt64();
            allPeptidesTableFilePos = new LongList<long>();
            for (long i = 0; i < count; i++)
            {
                allPeptidesTableFilePos.Add(r.ReadInt64());
            }
            r.Close();
        }

        /// <summary>
        /// Removes only the index file on disk. An offset list already held in memory stays in
        /// place until the field is reset.
        /// </summary>
        public void DeleteMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "msmsScansTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeletePasefMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "pasefMsmsScansTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteAccumulatedPasefMsmsScansTableIndices()
        {
            string path = Path.Combine(Folder, "accumulatedPasefMsmsScansTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteMs3ScansTableIndices()
        {
            string path = Path.Combine(Folder, "ms3ScansTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteMzRangeTableIndices()
        {
            string path = Path.Combine(Folder, "mzRangeTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteMsScansTableIndices()
        {
            string path = Path.Combine(Folder, "msScansTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public void DeleteAllPeptidesTableIndices()
        {
            string path = Path.Combine(Folder, "allPeptidesTableIndices");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Reads an int32 count and then that many int64 offsets, the layout
        /// WriteProteinTableFilePos produces. The other long[] readers below follow the same shape,
        /// each for its own file name.
        /// </summary>
        private void ReadProteinTableFilePos()
        {
            string path = Path.Combine(Folder, "proteinTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            proteinTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                proteinTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadCrosslinkMsmsTableFilePos()
        {
            string path = Path.Combine(Folder, "crosslinkMsmsTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            crosslinkMsmsTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                crosslinkMsmsTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadCustomProteinTableFilePos()
        {
            string path = Path.Combine(Folder, "customProteinTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            customProteinTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                customProteinTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }


        private void ReadPeptideTableFilePos()
        {
            string path = Path.Combine(Folder, "peptideTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            peptideTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                peptideTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadModifiedPeptideTableFilePos()
        {
            string path = Path.Combine(Folder, "modifiedPeptideTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            modifiedPeptideTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                modifiedPeptideTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadEvidenceTableFilePos()
        {
            string path = Path.Combine(Folder, "evidenceTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            evidenceTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                evidenceTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadMsmsTableFilePos()
        {
            string path = Path.Combine(Folder, "msmsTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            msmsTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                msmsTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadMatchedFeaturesTableFilePos()
        {
            string path = Path.Combine(Folder, "matchedFeaturesTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            matchedFeaturesTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                matchedFeaturesTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadLibraryMatchTableFilePos()
        {
            string path = Path.Combine(Folder, "libraryMatchTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            libraryMatchTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                libraryMatchTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadSimPeptidesTableFilePos()
        {
            string path = Path.Combine(Folder, "simPeptidesTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            simPeptidesTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                simPeptidesTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadParametersTableFilePos()
        {
            string path = Path.Combine(Folder, "parametersTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            parametersTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                parametersTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadSummaryTableFilePos()
        {
            string path = Path.Combine(Folder, "summaryTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            summaryTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                summaryTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        private void ReadSimScansTableFilePos()
        {
            string path = Path.Combine(Folder, "simScansTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            simScansTableFilePos = new long[n];
            for (int i = 0; i < n; i++)
            {
                simScansTableFilePos[i] = r.ReadInt64();
            }
            r.Close();
        }

        /// <summary>
        /// Reads the jagged offset layout written by WriteSiteTableFilePos: the outer count is the
        /// number of modifications, and each inner block starts with its own row count.
        /// </summary>
        private void ReadSiteTableFilePos()
        {
            string path = Path.Combine(Folder, "siteTableFilePos");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            // number of sites
            siteTableFilePos = new long[n][];
            for (int i = 0; i < n; i++)
            {
                int n1 = r.ReadInt32();
                siteTableFilePos[i] = new long[n1];
                for (int j = 0; j < n1; j++)
                {
                    siteTableFilePos[i][j] = r.ReadInt64();
                }
            }
            r.Close();
        }

        /// <summary>
        /// Builds the list from the open reader and the file path. When the file is absent,
        /// UnidentifiedPeptides stays as it was.
        /// </summary>
        private void ReadUnidentifiedPeptides()
        {
            string path = Path.Combine(Folder, "unidentifiedPeptides");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            UnidentifiedPeptides = new UnidentifiedPeptideList(r, path);
            r.Close();
        }

        /// <summary>
        /// Reads an int32 count followed by that many LabelFreeQuantResult records, each
        /// constructed from the reader. The method is public so a caller can force a reload.
        /// </summary>
        public void ReadLabelFree()
        {
            string path = Path.Combine(Folder, "labelFree");
            if (!File.Exists(path))
            {
                return;
            }

            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            labelFree = new LabelFreeQuantResult[n];
            for (int i = 0; i < n; i++)
            {
                labelFree[i] = new LabelFreeQuantResult(r);
            }
            r.Close();

        }

        /// <summary>
        /// Same record layout as ReadLabelFree, read from "customLabelFree".
        /// </summary>
        public void ReadCustomLabelFree()
        {
            string path = Path.Combine(Folder, "customLabelFree");
            if (!File.Exists(path))
            {
                return;
            }

            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            customLabelFree = new LabelFreeQuantResult[n];
            for (int i = 0; i < n; i++)
            {
                customLabelFree[i] = new LabelFreeQuantResult(r);
            }
            r.Close();
        }

        /// <summary>
        /// The whole file is one IbaqResult record; a missing file leaves ibaq null.
        /// </summary>
        private void ReadIbaq()
        {
            string path = Path.Combine(Folder, "ibaq");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            ibaq = new IbaqResult(r);
            r.Close();
        }

        private void ReadCustomIbaq()
        {
            string path = Path.Combine(Folder, "customIbaq");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            customIbaq = new IbaqResult(r);
            r.Close();
        }

        private void ReadAvalon()
        {
            string path = Path.Combine(Folder, "avalon");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            avalon = new AvalonResult(r);
            r.Close();
        }

        private void ReadCustomAvalon()
        {
            string path = Path.Combine(Folder, "customAvalon");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            customAvalon = new AvalonResult(r);
            r.Close();
        }

        /// <summary>
        /// Layout: an int32 count of modifications, then for each one an int32 site count followed
        /// by each site's own record. ReadSites reads the same nesting. sites must be non-null, so
        /// InitSites or SetSites has to run first.
        /// </summary>
        private void WriteSites()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "sites"));
            w.Write(sites.Length);
            foreach (Site[] ss in sites)
            {
                w.Write(ss.Length);
                foreach (Site s in ss)
                {
                    s.Write(w);
                }
            }
            w.Close();
        }

        /// <summary>
        /// A null result writes nothing, so an existing "labelFree" file from an earlier write is
        /// left untouched. The other quantification writers below behave the same way.
        /// </summary>
        public void WriteLabelFree()
        {
            if (labelFree == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "labelFree"));
            w.Write(labelFree.Length);
            foreach (LabelFreeQuantResult lfqr in labelFree)
            {
                lfqr.Write(w);
            }
            w.Close();
        }

        public void WriteCustomLabelFree()
        {
            if (customLabelFree == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customLabelFree"));
            w.Write(customLabelFree.Length);
            foreach (LabelFreeQuantResult lfqr in customLabelFree)
            {
                lfqr.Write(w);
            }
            w.Close();
        }

        public void WriteIbaq()
        {
            if (ibaq == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "ibaq"));
            ibaq.Write(w);
            w.Close();
        }

        public void WriteCustomIbaq()
        {
            if (customIbaq == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customIbaq"));
            customIbaq.Write(w);
            w.Close();
        }


        public void WriteAvalon()
        {
            if (avalon == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "avalon"));
            avalon.Write(w);
            w.Close();
        }


        public void WriteCustomAvalon()
        {
            if (customAvalon == null)
            {
                return;
            }
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customAvalon"));
            customAvalon.Write(w);
            w.Close();
        }

        /// <summary>
        /// Writes an int32 group count followed by each group's record; ReadProteinGroups reads it
        /// back in the same order.
        /// </summary>
        private void WriteProteinGroups()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedProteinGroups"));
            w.Write(proteinGroups.Length);
            foreach (ProteinGroup pg in proteinGroups)
            {
                pg.Write(w);
            }
            w.Close();
        }

        private void WriteCustomProteinGroups()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "customProteinGroups"));
            w.Write(customProteinGroups.Length);
            foreach (ProteinGroup pg in customProteinGroups)
            {
                pg.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Layout: hit pairs, then evidence pairs, then modpep pairs, each block starting with its
        /// int32 length. Then the two raw-file lookups follow, each as a raw-file count, then per
        /// raw file its index, its entry count, and (scan number, depth byte, hit id) triples.
        /// ReadPeptideIndex must read these blocks in exactly this order.
        /// </summary>
        private void WritePeptideIndex()
        {
            EnsureFolder();
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "identifiedPeptidesInd"));
            w.Write(msmsHitToEvidence.Length);
            for (int i = 0; i < msmsHitToEvidence.Length; i++)
            {
                w.Write(msmsHitToEvidence[i]);//Evidence index of this hit
                w.Write(msmsHitToEvidenceImsmsHit[i]);//Index of this hit within its evidence
            }
            w.Write(evidenceToModpep.Length);
            for (int i = 0; i < evidenceToModpep.Length; i++)
            {
                w.Write(evidenceToModpep[i]);//Modpep ids
                w.Write(evidenceToModpepIevidence[i]); //Indexes into these
            }
            w.Write(modpepToPep.Length);
            for (int i = 0; i < modpepToPep.Length; i++)
            {
                w.Write(modpepToPep[i]);//Peptide ids
                w.Write(modpepToPepImodpep[i]); //Indexes into these
            }
            //This dictionary contains the lookups for rawfiles and scan numbers in order to link up msmshits
            w.Write(msmsHitLookup.Count);
            foreach (int mk in msmsHitLookup.Keys)
            {
                Dictionary<Tuple<int, byte>, int> v = msmsHitLookup[mk];
                w.Write(mk);
                w.Write(v.Count);
                foreach (var vk in v.Keys)
                {
                    w.Write(vk.Item1);
                    w.Write(vk.Item2);
                    w.Write(v[vk]);
                }
            }
            //This lookup is for matching up secondary hits to their master evidence (normally this stuff is somewhat separate)
            w.Write(msmsSecpepHitLookup.Count);
            foreach (int mk in msmsSecpepHitLookup.Keys)
            {
                Dictionary<Tuple<int, byte>, int> v = msmsSecpepHitLookup[mk];
                w.Write(mk);
                w.Write(v.Count);
                foreach (var vk in v.Keys)
                {
                    w.Write(vk.Item1);
                    w.Write(vk.Item2);
                    w.Write(v[vk]);
                }
            }
            w.Close();
        }

        /// <summary>
        /// Finds the primary hit recorded for a raw file and scan, always at depth 0. It returns
        /// null when the index file is missing, the raw file has no entries or the scan is unknown.
        /// The stored value is a hit id, resolved through GetMsmsHitAt.
        /// </summary>
        public MsmsHit GetMsmsHit(int rawFileIndex, int scanNumber)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            if (msmsHitLookup == null)
            {
                return null;
            }
            if (!msmsHitLookup.ContainsKey(rawFileIndex))
            {
                return null;
            }
            Dictionary<Tuple<int, byte>, int> pd = msmsHitLookup[rawFileIndex];
            Tuple<int, byte> scanNumberDepth = new Tuple<int, byte>(scanNumber, 0);
            return !pd.ContainsKey(scanNumberDepth) ? null : GetMsmsHitAt(pd[scanNumberDepth]);
        }

        /// <summary>
        /// Same lookup as GetMsmsHit, but against msmsSecpepHitLookup, so it returns only hits that
        /// came from MultipletSecpepEvidence.
        /// </summary>
        public MsmsHit GetSecondMsmsHit(int rawFileIndex, int scanNumber)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            if (msmsSecpepHitLookup == null)
            {
                return null;
            }
            if (!msmsSecpepHitLookup.ContainsKey(rawFileIndex))
            {
                return null;
            }
            Dictionary<Tuple<int, byte>, int> pd = msmsSecpepHitLookup[rawFileIndex];
            Tuple<int, byte> scanNumberDepth = new Tuple<int, byte>(scanNumber, 0);
            return !pd.ContainsKey(scanNumberDepth) ? null : GetMsmsHitAt(pd[scanNumberDepth]);
        }

        /// <summary>
        /// Converts the raw file name to its index with the parameters object and then looks up the
        /// primary hit for that scan.
        /// </summary>
        public MsmsHit GetMsmsHit(MaxQuantParams mqpar, string rawFileName, int scanNumber)
        {
            int inRawFile = mqpar.GetRawFileIndex(rawFileName);
            return GetMsmsHit(inRawFile, scanNumber);
        }

        public MsmsHit GetSecondMsmsHit(MaxQuantParams mqpar, string rawFileName, int scanNumber)
        {
            int inRawFile = mqpar.GetRawFileIndex(rawFileName);
            return GetSecondMsmsHit(inRawFile, scanNumber);
        }

        /// <summary>
        /// Walks the full chain from the hit's id: hit → evidence → modification-specific peptide →
        /// peptide id → peptide. Only msmsHit.Id is used, so the ids must match the current index
        /// arrays.
        /// </summary>
        public IdentifiedPeptide GetPeptide(MsmsHit msmsHit)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(GetModifiedPeptideAt(GetEvidenceAt(GetMsmsHitAt(msmsHit.Id).EvidenceId).ModifiedPeptideId).PeptideId);
        }

        /// <summary>
        /// Installs a freshly built model. A null protein group array or unidentified list keeps
        /// the current one, while peptides is required because the lookups are rebuilt from it.
        /// Every hit of every evidence is entered by raw file index and scan number at depth 0.
        /// When two hits share a raw file and scan, the later one in iteration order overwrites the
        /// earlier one.
        /// </summary>
        public void SetData(ProteinGroup[] proteinGroups1, IdentifiedPeptideList peptides,
            UnidentifiedPeptideList unidentifiedPeptides,
            int[] modpepToPep1, int[] modpepToPepImodpep1,
            int[] evidenceToModpep1, int[] evidenceToModpepIevidence1,
            int[] msmsHitToEvidence1, int[] msmsHitToEvidenceImsmsHit1)
        {
            if (proteinGroups1 != null)
            {
                proteinGroups = proteinGroups1;
            }
            Peptides = peptides;
            if (unidentifiedPeptides != null)
            {
                UnidentifiedPeptides = unidentifiedPeptides;
            }
            modpepToPep = modpepToPep1;
            modpepToPepImodpep = modpepToPepImodpep1;
            evidenceToModpep = evidenceToModpep1;
            evidenceToModpepIevidence = evidenceToModpepIevidence1;
            msmsHitToEvidence = msmsHitToEvidence1;
            msmsHitToEvidenceImsmsHit = msmsHitToEvidenceImsmsHit1;

            msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            for (int i = 0; i < peptides.Count; i++)
            {
                IdentifiedPeptide ip = peptides.Get(i);
                foreach (ModificationSpecificPeptide imod in ip.ModificationSpecificPeptides)
                {
                    foreach (AbstractEvidence ae in imod.Evidence)
                    {
                        foreach (MsmsHit mh in ae.MsmsHits)
                        {
                            int inRawFile = mh.RawFileIndex;
                            int scanNumber = mh.ScanNumber;
                            //Stash evidences for match/dependent peptides in a separate lookup
                            if (ae is MultipletSecpepEvidence)
                            {
                                if (!msmsSecpepHitLookup.ContainsKey(inRawFile))
                                {
                                    msmsSecpepHitLookup.Add(inRawFile,
                                        new Dictionary<Tuple<int, byte>, int>());
                                }

                                //We no longer differentiate on depth since that's identical for SILAC pairs
                                Tuple<int, byte> scanNumberDepth =
                                    new Tuple<int, byte>(scanNumber, 0);
                                if (msmsSecpepHitLookup[inRawFile].ContainsKey(scanNumberDepth))
                                {
                                    msmsSecpepHitLookup[inRawFile][scanNumberDepth] = mh.Id;
                                }
                                else
                                {
                                    msmsSecpepHitLookup[inRawFile][scanNumberDepth] = mh.Id;
                                }
                            }
                            else
                            {
                                if (!msmsHitLookup.ContainsKey(inRawFile))
                                {
                                    msmsHitLookup.Add(inRawFile,
                                        new Dictionary<Tuple<int, byte>, int>());
                                }

                                //We no longer differentiate on depth since that's identical for SILAC pairs
                                Tuple<int, byte> scanNumberDepth =
                                    new Tuple<int, byte>(scanNumber, 0);
                                if (msmsHitLookup[inRawFile].ContainsKey(scanNumberDepth))
                                {
                                    msmsHitLookup[inRawFile][scanNumberDepth] = mh.Id;
                                }
                                else
                                {
                                    msmsHitLookup[inRawFile].Add(scanNumberDepth, mh.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row getter pattern shared by all tables: open the .ser file once, seek to the offset
        /// recorded for row i, and deserialize one object array. A missing position file leaves the
        /// offsets null, so the lookup fails before any read.
        /// </summary>
        public object[] GetAllPeptideTableRow(long i)
        {
            if (allPeptideTableRowReader == null)
            {
                allPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "allPeptides.ser"), FileMode.Open, FileAccess.Read);
            }
            allPeptideTableRowReader.Seek(AllPeptidesTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(allPeptideTableRowReader);
        }

        public object[] GetMatchedFeaturesTableRow(long i)
        {
            if (matchedFeaturesTableRowReader == null)
            {
                matchedFeaturesTableRowReader = new FileStream(Path.Combine(SerFolder, "matchedFeatures.ser"), FileMode.Open, FileAccess.Read);
            }
            matchedFeaturesTableRowReader.Seek(MatchedFeaturesTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(matchedFeaturesTableRowReader);
        }

        public object[] GetSimPeptideTableRow(int i)
        {
            if (simPeptideTableRowReader == null)
            {
                simPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "simPeptides.ser"), FileMode.Open, FileAccess.Read);
            }
            simPeptideTableRowReader.Seek(SimPeptidesTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(simPeptideTableRowReader);
        }

        /// <summary>
        /// Row count of a table, taken from its position array; the other table count methods below
        /// work the same way.
        /// </summary>
        public int GetSimPeptideCount()
        {
            return SimPeptidesTableFilePos.Length;
        }

        public int LibraryMatchCount { get { return LibraryMatchTableFilePos.Length; } }

        public object[] GetProteinGroupTableRow(long i)
        {
            if (proteinTableRowReader == null)
            {
                proteinTableRowReader = new FileStream(Path.Combine(SerFolder, "proteinGroups.ser"), FileMode.Open, FileAccess.Read);
            }
            proteinTableRowReader.Seek(ProteinTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(proteinTableRowReader);
        }


        public object[] GetPeptideTableRow(long i)
        {
            if (peptideTableRowReader == null)
            {
                peptideTableRowReader = new FileStream(Path.Combine(SerFolder, "peptides.ser"), FileMode.Open, FileAccess.Read);
            }
            peptideTableRowReader.Seek(PeptideTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(peptideTableRowReader);

        }

        public object[] GetModifiedPeptideTableRow(long i)
        {
            if (modifiedPeptideTableRowReader == null)
            {
                modifiedPeptideTableRowReader = new FileStream(Path.Combine(SerFolder, "modificationSpecificPeptides.ser"), FileMode.Open, FileAccess.Read);
            }
            modifiedPeptideTableRowReader.Seek(ModifiedPeptideTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(modifiedPeptideTableRowReader);
        }

        public object[] GetEvidenceTableRow(long i)
        {
            if (evidenceTableRowReader == null)
            {
                evidenceTableRowReader = new FileStream(Path.Combine(SerFolder, "evidence.ser"), FileMode.Open, FileAccess.Read);
            }
            evidenceTableRowReader.Seek(EvidenceTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(evidenceTableRowReader);
        }

        public object[] GetMsmsTableRow(long i)
        {
            if (msmsTableRowReader == null)
            {
                msmsTableRowReader = new FileStream(Path.Combine(SerFolder, "msms.ser"), FileMode.Open, FileAccess.Read);
            }
            msmsTableRowReader.Seek(MsmsTableFilePos[i], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(msmsTableRowReader);
        }

        /// <summary>
        /// Stores sites for modification imod, creating nmod slots on the first call only. It then
        /// groups site indices by protein group and hands each group its list. For example, sites 0
        /// and 2 naming group 4 give group 4 the ids [0, 2] for imod. Groups with no site keep
        /// their previous ids, and proteinGroups must already be loaded.
        /// </summary>
        public void SetSites(Site[] s, int imod, int nmod)
        {
            if (sites == null)
            {
                sites = new Site[nmod][];
            }
            sites[imod] = s;
            Dictionary<int, List<int>> pgSites = new Dictionary<int, List<int>>();
            for (int i = 0; i < s.Length; i++)
            {
                foreach (int protGroup in s[i].ProtGroupIds)
                {
                    if (!pgSites.ContainsKey(protGroup))
                    {
                        pgSites.Add(protGroup, new List<int>());
                    }
                    pgSites[protGroup].Add(i);
                }
            }
            foreach (int protGroup in pgSites.Keys)
            {
                proteinGroups[protGroup].SetSiteIds(pgSites[protGroup].ToArray(), imod);
            }
        }

        /// <summary>
        /// On the first call it re-reads all site offsets and sizes the reader array to the
        /// modification count. Each modification's stream opens lazily from a file named after the
        /// modification, passed through ReplaceCharactersForFilename, with "Sites.ser" appended.
        /// mod and imod must refer to the same modification.
        /// </summary>
        public object[] GetSiteTableRow(long row, string mod, int imod)
        {
            if (siteTableRowReader == null)
            {
                ReadSiteTableFilePos();
                siteTableRowReader = new FileStream[siteTableFilePos.Length];
            }
            if (siteTableRowReader[imod] == null)
            {
                siteTableRowReader[imod] = new FileStream(Path.Combine(SerFolder, StringUtils.ReplaceCharactersForFilename(mod) + "Sites.ser"),
                FileMode.Open, FileAccess.Read);
            }
            siteTableRowReader[imod].Seek(GetSiteTableFilePos(imod)[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(siteTableRowReader[imod]);
        }

        public int GetSummaryTableCount()
        {
            return SummaryTableFilePos.Length;
        }

        public int GetProteinGroupTableCount()
        {
            return ProteinTableFilePos.Length;
        }

        public object[] GetSummaryTableRow(long row)
        {
            if (summaryTableRowReader == null)
            {
                summaryTableRowReader = new FileStream(Path.Combine(SerFolder, "summary.ser"),
                FileMode.Open, FileAccess.Read);
            }
            summaryTableRowReader.Seek(SummaryTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(summaryTableRowReader);
        }

        public long GetMsScansTableCount()
        {
            return MsScansTableFilePos.Count;
        }

        public long GetAllPeptideTableCount()
        {
            return AllPeptidesTableFilePos.Count;
        }

        public long GetMzRangeTableCount()
        {
            return MzRangeTableFilePos.Count;
        }

        /// <summary>
        /// Unlike the property-based counts, it calls the index reader directly when the list is
        /// null.
        /// </summary>
        public long GetMsmsScansTableCount()
        {
            if (msmsScansTableFilePos == null)
            {
                ReadMsmsScansTableIndices();
            }
            return msmsScansTableFilePos.Count;
        }

        public long GetPasefMsmsScansTableCount()
        {
            if (pasefMsmsScansTableFilePos == null)
            {
                ReadPasefMsmsScansTableIndices();
            }
            return pasefMsmsScansTableFilePos.Count;
        }

        public long GetAccumulatedPasefMsmsScansTableCount()
        {
            if (accumulatedPasefMsmsScansTableFilePos == null)
            {
                ReadAccumulatedPasefMsmsScansTableIndices();
            }
            return accumulatedPasefMsmsScansTableFilePos.Count;
        }

        public long GetMs3ScansTableCount()
        {
            if (ms3ScansTableFilePos == null)
            {
                ReadMs3ScansTableIndices();
            }
            return ms3ScansTableFilePos.Count;
        }

        public object[] GetMsScansTableRow(long row)
        {
            if (msScansTableRowReader == null)
            {
                msScansTableRowReader = new FileStream(Path.Combine(SerFolder, "msScans.ser"), FileMode.Open, FileAccess.Read);
            }
            msScansTableRowReader.Seek(MsScansTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(msScansTableRowReader);
        }

        public object[] GetMzRangeTableRow(long row)
        {
            if (mzRangeTableRowReader == null)
            {
                mzRangeTableRowReader = new FileStream(Path.Combine(SerFolder, "mzRange.ser"), FileMode.Open, FileAccess.Read);
            }
            mzRangeTableRowReader.Seek(MzRangeTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(mzRangeTableRowReader);
        }

        public int GetSimScansTableCount()
        {
            return SimScansTableFilePos.Length;
        }

        public object[] GetSimScansTableRow(int row)
        {
            if (simScansTableRowReader == null)
            {
                simScansTableRowReader = new FileStream(Path.Combine(SerFolder, "simScans.ser"), FileMode.Open, FileAccess.Read);
            }
            simScansTableRowReader.Seek(SimScansTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(simScansTableRowReader);
        }

        /// <summary>
        /// Starts with zero modification slots, which lets WriteSites and ExtractProteinGroups run
        /// when no sites exist.
        /// </summary>
        public void InitSites()
        {
            sites = new Site[0][];
        }

        /// <summary>
        /// The sites of the dependent peptides, one array per mass-shift cluster.
        /// </summary>
        public DependentSite[][] DependentSites { get; private set; }

        /// <summary>
        /// The array is reallocated whenever nclusters differs from its current length, which
        /// discards clusters stored under the old count. Clusters should therefore all be set with
        /// the same nclusters.
        /// </summary>
        public void SetDependentSites(DependentSite[] s, int icluster, int nclusters)
        {
            if (DependentSites == null || DependentSites.Length != nclusters)
            {
                DependentSites = new DependentSite[nclusters][];
            }
            DependentSites[icluster] = s;
        }

        /// <summary>
        /// Starts with zero clusters.
        /// </summary>
        public void InitDependentSites()
        {
            DependentSites = new DependentSite[0][];
        }

        public int GetParametersTableCount()
        {
            return ParametersTableFilePos.Length;
        }

        public object[] GetParametersTableRow(long row)
        {
            if (parametersTableRowReader == null)
            {
                parametersTableRowReader = new FileStream(Path.Combine(SerFolder, "parameters.ser"), FileMode.Open, FileAccess.Read);
            }
            parametersTableRowReader.Seek(ParametersTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(parametersTableRowReader);

        }

        /// <summary>
        /// Any exception during deserialization, such as a bad offset or truncated data, yields an
        /// empty row instead of propagating. The PASEF, accumulated PASEF and MS3 getters below do
        /// the same.
        /// </summary>
        public object[] GetMsmsScansTableRow(long row)
        {
            if (msmsScansTableRowReader == null)
            {
                msmsScansTableRowReader =
                new FileStream(Path.Combine(SerFolder, "msmsScans.ser"), FileMode.Open, FileAccess.Read);
            }
            msmsScansTableRowReader.Seek(MsmsScansTableFilePos[row], SeekOrigin.Begin);
            try
            {
                return (object[])formatter.Deserialize(msmsScansTableRowReader);
            }
            catch (Exception)
            {
                return new object[0];
            }
        }

        public object[] GetPasefMsmsScansTableRow(long row)
        {
            if (pasefMsmsScansTableRowReader == null)
            {
                pasefMsmsScansTableRowReader =
                new FileStream(Path.Combine(SerFolder, "pasefMsmsScans.ser"), FileMode.Open, FileAccess.Read);
            }
            pasefMsmsScansTableRowReader.Seek(PasefMsmsScansTableFilePos[row], SeekOrigin.Begin);
            try
            {
                return (object[])formatter.Deserialize(pasefMsmsScansTableRowReader);
            }
            catch (Exception)
            {
                return new object[0];
            }
        }

        public object[] GetAccumulatedPasefMsmsScansTableRow(long row)
        {
            if (accumulatedPasefMsmsScansTableRowReader == null)
            {
                accumulatedPasefMsmsScansTableRowReader =
                new FileStream(Path.Combine(SerFolder, "accumulatedPasefMsmsScans.ser"), FileMode.Open, FileAccess.Read);
            }
            accumulatedPasefMsmsScansTableRowReader.Seek(AccumulatedPasefMsmsScansTableFilePos[row], SeekOrigin.Begin);
            try
            {
                return (object[])formatter.Deserialize(accumulatedPasefMsmsScansTableRowReader);
            }
            catch (Exception)
            {
                return new object[0];
            }
        }

        public object[] GetMs3ScansTableRow(long row)
        {
            if (ms3ScansTableRowReader == null)
            {
                ms3ScansTableRowReader =
                new FileStream(Path.Combine(SerFolder, "ms3Scans.ser"), FileMode.Open, FileAccess.Read);
            }
            ms3ScansTableRowReader.Seek(Ms3ScansTableFilePos[row], SeekOrigin.Begin);
            try
            {
                return (object[])formatter.Deserialize(ms3ScansTableRowReader);
            }
            catch (Exception)
            {
                return new object[0];
            }
        }

        /// <summary>
        /// Writes the offsets to disk and then sets the field back to null. The list is not kept in
        /// memory, and the next access re-reads it from the file just written.
        /// </summary>
        public void SetMsmsScansTableFilePos(LongList<long> longs)
        {
            msmsScansTableFilePos = longs;
            WriteMsmsScansTableIndices();
            msmsScansTableFilePos = null;
        }

        public void SetPasefMsmsScansTableFilePos(LongList<long> longs)
        {
            pasefMsmsScansTableFilePos = longs;
            WritePasefMsmsScansTableIndices();
            pasefMsmsScansTableFilePos = null;
        }

        public void SetAccumulatedPasefMsmsScansTableFilePos(LongList<long> longs)
        {
            accumulatedPasefMsmsScansTableFilePos = longs;
            WriteAccumulatedPasefMsmsScansTableIndices();
            accumulatedPasefMsmsScansTableFilePos = null;
        }

        public void SetMs3ScansTableFilePos(LongList<long> longs)
        {
            ms3ScansTableFilePos = longs;
            WriteMs3ScansTableIndices();
            ms3ScansTableFilePos = null;
        }

        public void SetMzRangeTableFilePos(LongList<long> longs)
        {
            mzRangeTableFilePos = longs;
            WriteMzRangeTableIndices();
            mzRangeTableFilePos = null;
        }

        public void SetMsScansTableFilePos(LongList<long> longs)
        {
            msScansTableFilePos = longs;
            WriteMsScansTableIndices();
            msScansTableFilePos = null;
        }

        public void SetAllPeptidesTableFilePos(LongList<long> longs)
        {
            allPeptidesTableFilePos = longs;
            WriteAllPeptidesTableIndices();
            allPeptidesTableFilePos = null;
        }

        /// <summary>
        /// valids lists the old site indices to keep, in their new order, and inverse maps each
        /// kept old index to its new one. Each group's site ids for modification mod are remapped,
        /// and ids absent from inverse are dropped. For example, valids [0,2] and inverse {0→0,
        /// 2→1} turn ids [0,1,2] into [0,1]. sites itself is not loaded lazily here.
        /// </summary>
        public void ExtractSites(int mod, int[] valids, Dictionary<int, int> inverse)
        {
            if (proteinGroups == null)
            {
                ReadProteinGroups();
            }

            sites[mod] = sites[mod].SubArray(valids);
            foreach (ProteinGroup pg in proteinGroups)
            {
                int[] spg = pg.GetSiteIds(mod);
                List<int> spg1 = new List<int>();
                foreach (int index in spg)
                {
                    if (inverse.ContainsKey(index))
                    {
                        spg1.Add(inverse[index]);
                    }
                }
                pg.SetSiteIds(spg1.ToArray(), mod);
            }
        }

        /// <summary>
        /// Keeps the groups listed in valids; qvals and scores are indexed by the new group
        /// positions. The score becomes -log10 of the value, clamped at double.Epsilon so that 0
        /// does not give infinity: 0.001 becomes 3. Site and peptide group ids are then remapped
        /// through inverse, keeping the positions or mutation flags that belong to the kept ids.
        /// </summary>
        public void ExtractProteinGroups(int[] valids, Dictionary<int, int> inverse, double[] qvals, double[] scores)
        {
            proteinGroups = proteinGroups.SubArray(valids);
            for (int i = 0; i < proteinGroups.Length; i++)
            {
                ProteinGroup pg = proteinGroups[i];
                pg.QValue = (float) qvals[i];
                pg.Score = -Math.Log10(Math.Max(scores[i], double.Epsilon));
            }
            foreach (Site[] ss in sites)
            {
                foreach (Site s in ss)
                {
                    List<int> protids = s.ProtGroupIds;
                    List<int> posprot = s.PosWithinProt;
                    List<int> protids1 = new List<int>();
                    List<int> posprot1 = new List<int>();
                    for (int i = 0; i < protids.Count; i++)
                    {
                        int protId = protids[i];
                        if (inverse.ContainsKey(protId))
                        {
                            protids1.Add(inverse[protId]);
                            posprot1.Add(posprot[i]);
                        }
                    }
                    s.ProtGroupIds = protids1;
                    s.PosWithinProt = posprot1;
                }
            }
            // Writes the remapped peptides to a temporary list, deletes the old list and moves the
            // temporary one into its place, so the file "identifiedPeptides" holds only the
            // remapped data.
            IdentifiedPeptideList tmpPeptides = new IdentifiedPeptideList(Path.Combine(Folder, "identifiedPeptidesTmp"));
            if (Peptides == null)
            {
                ReadPeptides();
            }
            for (int i = 0; i < Peptides.Count; i++)
            {
                IdentifiedPeptide p = Peptides.Get(i);
                int[] ppids = p.ProteinGroupIds;
                byte[] mutated = p.Mutated;
                List<int> ppids1 = new List<int>();
                List<byte> mutated1 = new List<byte>();
                for (int j = 0; j < ppids.Length; j++)
                {
                    int ppid = ppids[j];
                    if (inverse.ContainsKey(ppid))
                    {
                        ppids1.Add(inverse[ppid]);
                        mutated1.Add(mutated[j]);
                    }
                }
                p.ProteinGroupIds = ppids1.ToArray();
                p.Mutated = mutated1.ToArray();
                tmpPeptides.Add(p);
            }
            tmpPeptides.FillingFinished();
            int cnt = 0;
            // Sleeps one second before each delete attempt. Failures are retried until the 31st
            // attempt, whose failure is rethrown, so the wait can last about 31 seconds.
            while (true)
            {
                try
                {
                    cnt++;
                    System.Threading.Thread.Sleep(1000);
                    Peptides.Delete();
                    break;
                }
                catch (Exception)
                {
                    if (cnt > 30)
                    {
                        throw;
                    }
                }
            }
            tmpPeptides.Move(Path.Combine(Folder, "identifiedPeptides"));
            Peptides = tmpPeptides;
        }

        /// <summary>
        /// inverse maps old peptide ids to new ones. Site peptide ids and group peptide ids are
        /// remapped, and ids missing from inverse are dropped along with their positions or razor
        /// flags. The new ids are then looked up in Peptides, so Peptides must already hold the
        /// filtered list. proteinGroups must be loaded, since this method does not read them.
        /// </summary>
        public void ExtractPeptides(int[] valids, Dictionary<int, int> inverse, MaxQuantParams mqpar, ProtInfo1 info,
            Dictionary<string, ProtInfo3> info3)
        {
            //Map all site related peptide IDs and prune off the filtered out AEs
            foreach (Site[] ss in sites)
            {
                foreach (Site s in ss)
                {
                    List<int> pepids = s.PepIds;
                    List<int> posprot = s.PosWithinPep;
                    List<int> pepids1 = new List<int>();
                    List<int> posprot1 = new List<int>();
                    for (int i = 0; i < pepids.Count; i++)
                    {
                        int pepId = pepids[i];
                        if (inverse.ContainsKey(pepId))
                        {
                            pepids1.Add(inverse[pepId]);
                            posprot1.Add(posprot[i]);
                        }
                    }
                    s.PepIds = pepids1;
                    s.PosWithinPep = posprot1;
                }
            }
            // Collects, for each protein id, the sequences of all peptides of every group that
            // lists it, so info.Contains can decide per protein and sequence.
            Dictionary<string, HashSet<string>> peptidesOfProtein = new Dictionary<string, HashSet<string>>();
            foreach (ProteinGroup proteinGroup in proteinGroups)
            {
                //Correct all peptide IDs for this protein group + prune off any peptides that were filtered out
                int[] pepids = proteinGroup.PeptideIds;
                bool[] razorPep = proteinGroup.RazorPeptide;
                List<int> pepids1 = new List<int>();
                List<bool> razorPep1 = new List<bool>();
                for (int j = 0; j < pepids.Length; j++)
                {
                    int pepId = pepids[j];
                    if (inverse.ContainsKey(pepId))
                    {
                        pepids1.Add(inverse[pepId]);
                        razorPep1.Add(razorPep[j]);
                    }
                }

                proteinGroup.PeptideIds = pepids1.ToArray();
                proteinGroup.RazorPeptide = razorPep1.ToArray();
                string[] peptideSequences = new string[proteinGroup.PeptideIds.Length];
                for (int i = 0; i < peptideSequences.Length; i++)
                {
                    IdentifiedPeptide pep = GetPeptideAt(proteinGroup.PeptideIds[i]);
                    peptideSequences[i] = pep.Sequence;
                }
                string[] proteinIds = proteinGroup.ProteinIds;
                foreach (string proteinId1 in proteinIds)
                {
                    foreach (string sequence in peptideSequences)
                    {
                        if (!peptidesOfProtein.ContainsKey(proteinId1))
                        {
                            peptidesOfProtein.Add(proteinId1, new HashSet<string>());
                        }
                        peptidesOfProtein[proteinId1].Add(sequence);
                    }
                }
            }
            Dictionary<string, Dictionary<string, bool>> razor = info.Contains(peptidesOfProtein);
            // For each protein in each group it sets the decoy flag and taxonomy id from info3,
            // using -1 when the id does not parse. It also sets the sorted ids of the group's
            // peptides that the razor result marks true for that protein. info3 and razor need
            // entries for every protein id and sequence, and PeptideIdsPerProtein must already
            // have one slot per protein.
            foreach (ProteinGroup proteinGroup in proteinGroups)
            {
                string[] peptideSequences = new string[proteinGroup.PeptideIds.Length];
                for (int i = 0; i < peptideSequences.Length; i++)
                {
                    IdentifiedPeptide pep = GetPeptideAt(proteinGroup.PeptideIds[i]);
                    peptideSequences[i] = pep.Sequence;
                }
                string[] proteinIds = proteinGroup.ProteinIds;
                proteinGroup.Reverse = new bool[proteinIds.Length];
                proteinGroup.TaxonomyIds = new int[proteinIds.Length];
                for (int j = 0; j < proteinIds.Length; j++)
                {
                    proteinGroup.Reverse[j] = info3[proteinIds[j]].Decoy;
                    int tid;
                    if (!Parser.TryInt(info3[proteinIds[j]].TaxonomyId, out tid))
                    {
                        tid = -1;
                    }
                    proteinGroup.TaxonomyIds[j] = tid;
                    List<int> list = new List<int>();
                    for (int i = 0; i < peptideSequences.Length; i++)
                    {
                        if (razor[proteinIds[j]][peptideSequences[i]])
                        {
                            list.Add(proteinGroup.PeptideIds[i]);
                        }
                    }

                    list.Sort();
                    proteinGroup.PeptideIdsPerProtein[j] = list.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the parameters file cannot be read or parsed.
        /// </summary>
        public MaxQuantParams GetMqParams()
        {
            try
            {
                return MaxQuantParams.Read(GetMqParamsFile());
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Looks up each given protein id and ignores unknown ones. The HashSet collapses proteins
        /// of the same group into one index, and the returned order follows HashSet enumeration
        /// rather than the input order.
        /// </summary>
        public int[] GetProteinGroupIds(IEnumerable<string> proteinIds)
        {
            if (protId2Pg == null)
            {
                CreateProtId2Pg();
            }
            HashSet<int> hash = new HashSet<int>();
            foreach (string proteinId in proteinIds.Where(proteinId => protId2Pg.ContainsKey(proteinId)))
            {
                hash.Add(protId2Pg[proteinId]);
            }
            return hash.ToArray();
        }

        /// <summary>
        /// Iterating through ProteinGroupCount loads the groups if needed. The map therefore
        /// reflects the groups at first use and is not rebuilt after they change.
        /// </summary>
        private void CreateProtId2Pg()
        {
            protId2Pg = new Dictionary<string, int>();
            for (int i = 0; i < ProteinGroupCount; i++)
            {
                ProteinGroup pg = GetProteinGroupAt(i);
                foreach (string proteinId in pg.ProteinIds)
                {
                    protId2Pg.Add(proteinId, i);
                }
            }
        }


        /// <summary>
        /// Closes and nulls every open row stream, including each per-modification site stream, and
        /// closes the peptide lists' IO. The next row request reopens its file, so this can be
        /// called between stages that rewrite the .ser files.
        /// </summary>
        public void ClearRowReaders()
        {
            if (allPeptideTableRowReader != null)
            {
                allPeptideTableRowReader.Close();
                allPeptideTableRowReader = null;
            }
            if (matchedFeaturesTableRowReader != null)
            {
                matchedFeaturesTableRowReader.Close();
                matchedFeaturesTableRowReader = null;
            }
            if (simPeptideTableRowReader != null)
            {
                simPeptideTableRowReader.Close();
                simPeptideTableRowReader = null;
            }
            if (proteinTableRowReader != null)
            {
                proteinTableRowReader.Close();
                proteinTableRowReader = null;
            }
            if (peptideTableRowReader != null)
            {
                peptideTableRowReader.Close();
                peptideTableRowReader = null;
            }
            if (modifiedPeptideTableRowReader != null)
            {
                modifiedPeptideTableRowReader.Close();
                modifiedPeptideTableRowReader = null;
            }
            if (evidenceTableRowReader != null)
            {
                evidenceTableRowReader.Close();
                evidenceTableRowReader = null;
            }
            if (msmsTableRowReader != null)
            {
                msmsTableRowReader.Close();
                msmsTableRowReader = null;
            }

            if (parametersTableRowReader != null)
            {
                parametersTableRowReader.Close();
                parametersTableRowReader = null;
            }
            if (summaryTableRowReader != null)
            {
                summaryTableRowReader.Close();
                summaryTableRowReader = null;
            }
            if (msScansTableRowReader != null)
            {
                msScansTableRowReader.Close();
                msScansTableRowReader = null;
            }
            if (simScansTableRowReader != null)
            {
                simScansTableRowReader.Close();
                simScansTableRowReader = null;
            }
            if (msmsScansTableRowReader != null)
            {
                msmsScansTableRowReader.Close();
                msmsScansTableRowReader = null;
            }
            if (pasefMsmsScansTableRowReader != null)
            {
                pasefMsmsScansTableRowReader.Close();
                pasefMsmsScansTableRowReader = null;
            }
            if (accumulatedPasefMsmsScansTableRowReader != null)
            {
                accumulatedPasefMsmsScansTableRowReader.Close();
                accumulatedPasefMsmsScansTableRowReader = null;
            }
            if (ms3ScansTableRowReader != null)
            {
                ms3ScansTableRowReader.Close();
                ms3ScansTableRowReader = null;
            }
            if (mzRangeTableRowReader != null)
            {
                mzRangeTableRowReader.Close();
                mzRangeTableRowReader = null;
            }
            if (libraryMatchTableRowReader != null)
            {
                libraryMatchTableRowReader.Close();
                libraryMatchTableRowReader = null;
            }
            if (siteTableRowReader != null)
            {
                for (int i = 0; i < siteTableRowReader.Length; i++)
                {
                    if (siteTableRowReader[i] != null)
                    {
                        siteTableRowReader[i].Close();
                        siteTableRowReader[i] = null;
                    }
                }
                siteTableRowReader = null;
            }
            Peptides?.CloseIo();
            UnidentifiedPeptides?.CloseIo();
        }

        /// <summary>
        /// Same pattern as the other row getters, for "libraryMatch.ser".
        /// </summary>
        public object[] GetLibraryMatchTableRow(long row)
        {
            if (libraryMatchTableRowReader == null)
            {
                libraryMatchTableRowReader = new FileStream(Path.Combine(SerFolder, "libraryMatch.ser"), FileMode.Open, FileAccess.Read);
            }
            libraryMatchTableRowReader.Seek(LibraryMatchTableFilePos[row], SeekOrigin.Begin);
            return (object[])formatter.Deserialize(libraryMatchTableRowReader);
        }

        public ModificationSpecificPeptide GetModifiedPeptideAt(int index)
        {
            IdentifiedPeptide tmpPeptide;
            return GetModifiedPeptideAt(index, out tmpPeptide);
        }

        /// <summary>
        /// Loads the index if needed, then resolves the modpep id to its peptide and to the entry
        /// at the stored position in that peptide's list.
        /// </summary>
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, out IdentifiedPeptide peptide)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            peptide = GetPeptideAt(modpepToPep[index]);
            return peptide.ModificationSpecificPeptides[modpepToPepImodpep[index]];
        }

        /// <summary>
        /// Uses the caller's map from peptide id to peptide instead of Peptides. The map must
        /// contain the peptide that the index points to, otherwise the indexer throws.
        /// </summary>
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            return peptideMap[modpepToPep[index]].ModificationSpecificPeptides[modpepToPepImodpep[index]];
        }

        /// <summary>
        /// Resolves evidence id → modpep id → peptide taken from the map. Any exception, such as an
        /// id out of range or a peptide missing from the map, returns null.
        /// </summary>
        public AbstractEvidence GetEvidenceAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            AbstractEvidence evi = null;
            try
            {
                evi = GetModifiedPeptideAt(evidenceToModpep[index], peptideMap).Evidence[evidenceToModpepIevidence[index]];
            }
            catch (Exception)
            {
            }
            return evi;
        }

        /// <summary>
        /// Same resolution through Peptides. Failures are swallowed and return null, so callers
        /// must check for null.
        /// </summary>
        public AbstractEvidence GetEvidenceAt(int index)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            AbstractEvidence evi = null;
            try
            {
                evi = GetModifiedPeptideAt(evidenceToModpep[index]).Evidence[evidenceToModpepIevidence[index]];
            }
            catch (Exception)
            {
            }
            return evi;
        }

        /// <summary>
        /// Resolves through the first crosslink index set, loading it on first use: evidence →
        /// modpep id → peptide and position → evidence at its position. Any failure returns null.
        /// </summary>
        public AbstractEvidence GetEvidenceAtCross1(int index)
        {
            if (modpepToPepCross1 == null)
            {
                ReadPeptideIndexCross();
            }
            try
            {
                int modpepId = evidenceToModpepCross1[index];
                return GetPeptideAt(modpepToPepCross1[modpepId]).ModificationSpecificPeptides[modpepToPepImodpepCross1[modpepId]].Evidence[evidenceToModpepIevidenceCross1[index]];

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same path as GetEvidenceAt, but exceptions propagate, and the modification-specific
        /// peptide and peptide are returned as well.
        /// </summary>
        public AbstractEvidence GetEvidenceAt(int index, out ModificationSpecificPeptide modPep, out IdentifiedPeptide peptide)
        {
            if (modpepToPep == null)
            {
                ReadPeptideIndex();
            }
            modPep = GetModifiedPeptideAt(evidenceToModpep[index], out peptide);
            return modPep.Evidence[evidenceToModpepIevidence[index]];
        }

        public IdentifiedPeptideList GetPeptides()
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides;
        }

        public ProteinGroup GetProteinGroupAt(int index)
        {
            if (proteinGroups == null)
            {
                ReadProteinGroups();
            }
            return proteinGroups[index];
        }

        public ProteinGroup GetCustomProteinGroupAt(int index)
        {
            if (customProteinGroups == null)
            {
                ReadCustomProteinGroups();
            }
            return customProteinGroups[index];
        }

        public Site GetSiteAt(int index, int imod)
        {
            if (sites == null)
            {
                ReadSites();
            }
            return sites == null ? null : sites[imod][index];
        }

        public string GetPeptideSequenceAt(int index)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(index).Sequence;
        }

        public bool PeptideIsUniqueProtein(int index)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(index).UniqueProtein;
        }

        public bool PeptideIsUniqueGroup(int index)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(index).UniqueGroup;
        }

        public IdentifiedPeptide GetPeptideAt(int index)
        {
            if (Peptides == null)
            {
                ReadPeptides();
            }
            return Peptides.Get(index);
        }

        /// <summary>
        /// Every type must be in the restricted set, with entries equal to ushort.MaxValue skipped;
        /// an empty array gives true. It reads the field directly rather than the lazy property, so
        /// RestrictQuantificationMods or ReadFileInfo must have run first.
        /// </summary>
        public bool AreQuantifiableModifications(ushort[] types)
        {
            foreach (ushort type in types)
            {
                if (type != ushort.MaxValue && !restrictQuantificationMods.Contains(type))
                {
                    return false;
                }
            }
            return true;
        }

        protected void ReadPeptides()
        {
            string path = Path.Combine(Folder, "identifiedPeptides");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            Peptides = new IdentifiedPeptideList(r, path);
            r.Close();
        }

        /// <summary>
        /// Keeps variable modifications that apply to at least one amino acid and are flagged
        /// internal, looking each one up by name in Tables.Modifications. When no file info is
        /// available it returns an empty array.
        /// </summary>
        public string[] GetInternalModifications()
        {
            List<string> allIm = new List<string>();
            string[] allMods = AllVarMods;
            if (allMods == null)
            {
                return new string[0];
            }
            //Keep only internal mods that apply to specific residues
            foreach (string mod in allMods)
            {
                Modification im = Tables.Modifications[mod];
                if (im.AaCount > 0 && im.IsInternal)
                {
                    allIm.Add(mod);
                }
            }
            return allIm.ToArray();
        }

        /// <summary>
        /// Loads fileInfo on first access when the field is null; a missing file leaves it null.
        /// </summary>
        public string[] AllVarMods
        {
            get
            {
                if (allVarMods == null)
                {
                    ReadFileInfo();
                }
                return allVarMods;
            }
            set { allVarMods = value; }
        }

        /// <summary>
        /// Reads fields in this order: quantification mod codes, amino acids, enzymes, variable
        /// mods, multiplicities, max missed cleavages, the three flags and the total max charge.
        /// WriteFileInfo writes the same order, so both must change together. A missing folder or
        /// file leaves every field unchanged.
        /// </summary>
        public void ReadFileInfo()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "fileInfo");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();

            restrictQuantificationMods = new HashSet<ushort>();
            for (int i = 0; i < n; i++)
            {
                restrictQuantificationMods.Add(r.ReadUInt16());
            }


            n = r.ReadInt32();
            allAas = new char[n];
            for (int i = 0; i < n; i++)
            {
                allAas[i] = r.ReadChar();
            }
            n = r.ReadInt32();

            allEnzymes = new EquatableArray<string>[n];
            for (int i = 0; i < n; i++)
            {
                allEnzymes[i] = new EquatableArray<string>(FileUtils.ReadStringArray(r));
            }
            allVarMods = FileUtils.ReadStringArray(r);

            allMultiplicities = FileUtils.ReadByteArray(r);

            maxMissedCleavages = r.ReadInt32();

            HasMsms = r.ReadBoolean();
            HasTims = r.ReadBoolean();
            HasQuantificationOnly = r.ReadBoolean();
            TotalMaxCharge = r.ReadInt32();

            r.Close();
        }

        /// <summary>
        /// Every collection field must be non-null, because counts and lengths are written without
        /// checks.
        /// </summary>
        public void WriteFileInfo()
        {
            if (!Directory.Exists(Folder))
            {
                Directory.CreateDirectory(Folder);
            }
            BinaryWriter w = FileUtils.GetBinaryWriter(Path.Combine(Folder, "fileInfo"));
            w.Write(restrictQuantificationMods.Count);
            foreach (ushort type in restrictQuantificationMods.ToArray())
            {
                w.Write(type);
            }
            w.Write(allAas.Length);
            foreach (char aa in allAas)
            {
                w.Write(aa);
            }
            w.Write(allEnzymes.Length);
            foreach (EquatableArray<string> arr1 in allEnzymes)
            {
                FileUtils.Write(arr1.Array, w);
            }
            FileUtils.Write(allVarMods, w);
            FileUtils.Write(allMultiplicities, w);
            w.Write(maxMissedCleavages);
            w.Write(HasMsms);
            w.Write(HasTims);
            w.Write(HasQuantificationOnly);
            w.Write(TotalMaxCharge);

            w.Close();
        }

        /// <summary>
        /// Mirror of WritePeptideIndex: it reads the three pair blocks, then the primary and
        /// secondary raw-file lookups. Each lookup entry is read back as a (scan number, depth) key
        /// mapped to a hit id. The method returns silently when the folder or file is missing,
        /// leaving modpepToPep null so the next access retries.
        /// </summary>
        protected void ReadPeptideIndex()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "identifiedPeptidesInd");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            msmsHitToEvidence = new int[n];
            msmsHitToEvidenceImsmsHit = new int[n];
            for (int i = 0; i < n; i++)
            {
                msmsHitToEvidence[i] = r.ReadInt32();
                msmsHitToEvidenceImsmsHit[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            evidenceToModpep = new int[n];
            evidenceToModpepIevidence = new int[n];
            for (int i = 0; i < n; i++)
            {
                evidenceToModpep[i] = r.ReadInt32();
                evidenceToModpepIevidence[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            modpepToPep = new int[n];
            modpepToPepImodpep = new int[n];
            for (int i = 0; i < n; i++)
            {
                modpepToPep[i] = r.ReadInt32();
                modpepToPepImodpep[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            msmsHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            for (int i = 0; i < n; i++)
            {
                int k = r.ReadInt32();
                int nc = r.ReadInt32();
                Dictionary<Tuple<int, byte>, int> v = new Dictionary<Tuple<int, byte>, int>();
                for (int j = 0; j < nc; j++)
                {
                    int kk = r.ReadInt32();
                    byte kkk = r.ReadByte();
                    int vv = r.ReadInt32();
                    v.Add(new Tuple<int, byte>(kk, kkk), vv);
                }
                msmsHitLookup.Add(k, v);
            }
            //Lookup for match/dependent peptides
            n = r.ReadInt32();
            msmsSecpepHitLookup = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            for (int i = 0; i < n; i++)
            {
                int k = r.ReadInt32();
                int nc = r.ReadInt32();
                Dictionary<Tuple<int, byte>, int> v = new Dictionary<Tuple<int, byte>, int>();
                for (int j = 0; j < nc; j++)
                {
                    int kk = r.ReadInt32();
                    byte depth = r.ReadByte();
                    int vv = r.ReadInt32();
                    v.Add(new Tuple<int, byte>(kk, depth), vv);
                }
                msmsSecpepHitLookup.Add(k, v);
            }
            r.Close();
        }

        /// <summary>
        /// Reads the crosslink index layout in order: hit pairs for link 1 and link 2, evidence
        /// pairs for each, modpep pairs for each, then one raw-file lookup in the same triple
        /// format as the linear index.
        /// </summary>
        protected void ReadPeptideIndexCross()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "identifiedCrosslinkPeptidesInd");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            msmsHitCrossToEvidence1 = new int[n];
            msmsHitCrossToEvidenceImsmsHit1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                msmsHitCrossToEvidence1[i] = r.ReadInt32();
                msmsHitCrossToEvidenceImsmsHit1[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            msmsHitCrossToEvidence2 = new int[n];
            msmsHitCrossToEvidenceImsmsHit2 = new int[n];
            for (int i = 0; i < n; i++)
            {
                msmsHitCrossToEvidence2[i] = r.ReadInt32();
                msmsHitCrossToEvidenceImsmsHit2[i] = r.ReadInt32();
            }

            //Store evidences as arrays of modp/evidence respective indices to keep this conceptually similar to linear search
            n = r.ReadInt32();
            evidenceToModpepCross1 = new int[n];
            evidenceToModpepIevidenceCross1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                evidenceToModpepCross1[i] = r.ReadInt32();
                evidenceToModpepIevidenceCross1[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            evidenceToModpepCross2 = new int[n];
            evidenceToModpepIevidenceCross2 = new int[n];
            for (int i = 0; i < n; i++)
            {
                evidenceToModpepCross2[i] = r.ReadInt32();
                evidenceToModpepIevidenceCross2[i] = r.ReadInt32();
            }

            //This stores where to find the modpep object of this modpepid by looking up the peptide and the index thereof
            n = r.ReadInt32();
            modpepToPepCross1 = new int[n];
            modpepToPepImodpepCross1 = new int[n];
            for (int i = 0; i < n; i++)
            {
                modpepToPepCross1[i] = r.ReadInt32();
                modpepToPepImodpepCross1[i] = r.ReadInt32();
            }
            n = r.ReadInt32();
            modpepToPepCross2 = new int[n];
            modpepToPepImodpepCross2 = new int[n];
            for (int i = 0; i < n; i++)
            {
                modpepToPepCross2[i] = r.ReadInt32();
                modpepToPepImodpepCross2[i] = r.ReadInt32();
            }

            n = r.ReadInt32();
            msmsHitLookupCross1 = new Dictionary<int, Dictionary<Tuple<int, byte>, int>>();
            for (int i = 0; i < n; i++)
            {
                int k = r.ReadInt32();
                int nc = r.ReadInt32();
                Dictionary<Tuple<int, byte>, int> v = new Dictionary<Tuple<int, byte>, int>();
                for (int j = 0; j < nc; j++)
                {
                    int kk = r.ReadInt32();
                    byte kkk = r.ReadByte();
                    int vv = r.ReadInt32();
                    v.Add(new Tuple<int, byte>(kk, kkk), vv);
                }
                msmsHitLookupCross1.Add(k, v);
            }
            r.Close();
        }

        /// <summary>
        /// Reads the nested layout written by WriteSites; a missing folder or file leaves sites
        /// null, which GetSiteCount reports as 0.
        /// </summary>
        public void ReadSites()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "sites");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            sites = new Site[n][];
            for (int i = 0; i < n; i++)
            {
                int nSites = r.ReadInt32();
                sites[i] = new Site[nSites];
                for (int j = 0; j < nSites; j++)
                {
                    sites[i][j] = new Site(r);
                }
            }
            r.Close();
        }

        /// <summary>
        /// Reads an int32 count and that many group records. When the folder or file is absent the
        /// field stays null.
        /// </summary>
        protected void ReadProteinGroups()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "identifiedProteinGroups");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            proteinGroups = new ProteinGroup[n];
            for (int i = 0; i < n; i++)
            {
                proteinGroups[i] = new ProteinGroup(r);
            }
            r.Close();
        }

        protected void ReadCustomProteinGroups()
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            string path = Path.Combine(Folder, "customProteinGroups");
            if (!File.Exists(path))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(path);
            int n = r.ReadInt32();
            customProteinGroups = new ProteinGroup[n];
            for (int i = 0; i < n; i++)
            {
                customProteinGroups[i] = new ProteinGroup(r);
            }
            r.Close();
        }

        public int GetEvidenceTableCount()
        {
            return EvidenceTableFilePos.Length;
        }

        public int GetLibraryMatchTableCount()
        {
            return LibraryMatchTableFilePos.Length;
        }

        public int GetMatchedFeaturesTableCount()
        {
            return MatchedFeaturesTableFilePos.Length;
        }

        public int GetModifiedPeptideTableCount()
        {
            return ModifiedPeptideTableFilePos.Length;
        }

        public int GetPeptideTableCount()
        {
            return PeptideTableFilePos.Length;
        }

        public int GetMsmsTableCount()
        {
            return MsmsTableFilePos.Length;
        }

        /// <summary>
        /// TIMS variants reuse the all-peptides table and its offsets, so both views return the
        /// same rows and count.
        /// </summary>
        public object[] GetAllPeptideTimsTableRow(long row)
        {
            return GetAllPeptideTableRow(row);
        }
        public long GetAllPeptideTimsTableCount()
        {
            return GetAllPeptideTableCount();
        }
    }
}
