/*
 * Adapts CombinedData to IProteinQuantData and ICombinedDataProvider for custom protein
 * quantification. Protein group count, group lookup, label-free results and their reading and
 * writing are routed to CombinedData's custom counterparts, while peptide, modification, site and
 * metadata queries pass through unchanged. AvalonResult and IbaqResult are always null here.
 * Temporary and normalization files get their own prefixes under the combined folder, keeping them
 * apart from the standard files.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;
using System.Collections.Generic;
using BaseLibS.Data;
using System.IO;

namespace MaxQuantPLibS.Lfq
{
    public class CustomProteinQuantData : IProteinQuantData, ICombinedDataProvider
    {
        /// <summary>
        /// Reads and writes CombinedData's custom label-free result array instead of the standard
        /// one.
        /// </summary>
        public LabelFreeQuantResult[] LabelFreeResult
        {
            get => combinedData.CustomLabelFreeResult;
            set => combinedData.CustomLabelFreeResult = value;
        }
        public int ProteinGroupCount => combinedData.CustomProteinGroupCount;
        /// <summary>
        /// Both properties return null, so callers get no Avalon or iBAQ values for custom
        /// quantification.
        /// </summary>
        public AvalonResult AvalonResult => null;
        public IbaqResult IbaqResult => null;
        public ProteinGroup GetProteinGroupAt(int index) => combinedData.GetCustomProteinGroupAt(index);
        public IdentifiedPeptideList GetPeptides() => combinedData.GetPeptides();
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index) => combinedData.GetModifiedPeptideAt(index);
        public ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap) => combinedData.GetModifiedPeptideAt(index, peptideMap);
        public bool AreQuantifiableModifications(ushort[] modificationTypes) => combinedData.AreQuantifiableModifications(modificationTypes);
        public IdentifiedPeptide GetPeptideAt(int index) => combinedData.GetPeptideAt(index);
        public Site GetSiteAt(int index, int imod) => combinedData.GetSiteAt(index, imod);

        public bool HasGeneNames => combinedData.HasGeneNames;
        public bool HasProteinNames => combinedData.HasProteinNames;
        public byte MaxMultiplicity => combinedData.MaxMultiplicity;
        public int TotalMaxCharge => combinedData.TotalMaxCharge;
        public EquatableArray<string>[] AllEnzymes => combinedData.AllEnzymes;
        public char[] AllAas => combinedData.AllAas;
        public string[] AllVarMods => combinedData.AllVarMods;
        public bool HasTims => combinedData.HasTims;
        public bool HasMsms => combinedData.HasMsms;
        public string[] GetInternalModifications() => combinedData.GetInternalModifications();

        /// <summary>
        /// All state lives in this wrapped instance; the adapter holds nothing of its own.
        /// </summary>
        private readonly CombinedData combinedData;

        public CustomProteinQuantData(CombinedData combinedData)
        {
            this.combinedData = combinedData;
        }

        public bool IsCustomQuantification => true;
        /// <summary>
        /// Prefix is the combined folder, a directory separator and "tmpLfqCustom".
        /// </summary>
        public string TmpLfqPrefix => combinedData.Folder + Path.DirectorySeparatorChar + "tmpLfqCustom";
        public string LfqNormPrefix => combinedData.Folder + Path.DirectorySeparatorChar + "lfqNormCustom_";

        public void ReadFileInfo()
        {
            combinedData.ReadFileInfo();
        }

        public void ReadLabelFree()
        {
            combinedData.ReadCustomLabelFree();
        }

        public void WriteLabelFree()
        {
            combinedData.WriteCustomLabelFree();
        }
    }
}
