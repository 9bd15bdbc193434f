/*
 * Answers lookups for a sequence display: protein annotations, site ids per protein group,
 * peptides and in-peptide positions per site, peptide sequences, and group- or protein-level
 * uniqueness.
 */
using BaseLibS.Mol;
using System.Collections.Generic;

namespace MsLib.Sequence
{
    public interface ISequenceDisplayModel
    {
        ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd);
        int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i);
        string[] GetInternalModifications();
        List<int> GetPeptideIdsForSite(int sid, int i);
        List<int> GetPositionsWithinPepForSite(int sid, int i);
        string GetPeptideSequenceAt(int pepId);
        bool PeptideIsUniqueGroup(int pepId);
        bool PeptideIsUniqueProtein(int pepId);
    }
}
