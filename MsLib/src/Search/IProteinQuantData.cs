/*
 * Gives indexed access to protein groups, identified peptides, modification-specific peptides and
 * sites, alongside label-free, Avalon and Ibaq results. Only LabelFreeResult can be replaced by
 * callers, and ReadLabelFree and WriteLabelFree move label-free data in and out. One
 * GetModifiedPeptideAt overload also takes a caller-supplied map from int keys to identified
 * peptides.
 */
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using System.Collections.Generic;

namespace MsLib.Search
{
    public interface IProteinQuantData
    {
        ProteinGroup GetProteinGroupAt(int index);
        int ProteinGroupCount { get; }

        LabelFreeQuantResult[] LabelFreeResult { get; set; }
        AvalonResult AvalonResult { get; }
        IbaqResult IbaqResult { get; }

        IdentifiedPeptideList GetPeptides();

        ModificationSpecificPeptide GetModifiedPeptideAt(int index);
        ModificationSpecificPeptide GetModifiedPeptideAt(int index, IDictionary<int, IdentifiedPeptide> peptideMap);
        bool AreQuantifiableModifications(ushort[] modificationTypes);

        IdentifiedPeptide GetPeptideAt(int index);

        Site GetSiteAt(int index, int imod);
        
        bool IsCustomQuantification { get; }
       
        string TmpLfqPrefix { get; }
        string LfqNormPrefix { get; }
        string[] GetInternalModifications();
        void ReadLabelFree();
        void WriteLabelFree();
    }
}
