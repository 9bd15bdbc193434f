/*
 * Answers sequence-display queries about protein groups, sites and peptides by forwarding each
 * call to the server session given at construction and returning its result. Site lookups give
 * peptide ids and positions within those peptides, which callers can combine with the peptide
 * sequence and uniqueness queries. The peptide queries catch every exception and return a default
 * instead.
 */
namespace MaxQuantPLibS.Basic
{
    using System;
    using System.Collections.Generic;

    using BaseLibS.Mol;
    using MaxQuantLibS.Base;
    using MsLib.Data.Protein;
    using MsLib.Sequence;

    public class SequenceDisplayModel : ISequenceDisplayModel
    {
        private readonly IServerSessionProxy serverSession;

        public SequenceDisplayModel(IServerSessionProxy serverSession)
        {
            this.serverSession = serverSession;
        }

        public ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd)
        {
            // The group is fetched by id first, and protInd then selects a protein within that
            // group.
            ProteinGroup proteinGroup = this.serverSession.GetShotgunProteinGroupAt(proteinGroupId);
            return proteinGroup.GetProteinAnnotation(protInd);
        }

        public int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i)
        {
            return this.serverSession.GetShotgunProteinGroupAt(proteinGroupId).GetSiteIds(i);
        }

        public string[] GetInternalModifications()
        {
            // The session must also implement ICombinedDataProvider, or this cast throws
            // InvalidCastException.
            return ((ICombinedDataProvider)this.serverSession).GetInternalModifications();
        }

        public List<int> GetPeptideIdsForSite(int sid, int i)
        {
            return this.serverSession.ShotgunGetSiteAt(sid, i).PepIds;
        }

        public List<int> GetPositionsWithinPepForSite(int sid, int i)
        {
            return this.serverSession.ShotgunGetSiteAt(sid, i).PosWithinPep;
        }

        public string GetPeptideSequenceAt(int pepId)
        {
            // Any exception from the session becomes null, so callers must treat null as a
            // sequence that is not available.
            try
            {
                return this.serverSession.GetShotgunPeptideSequenceAt(pepId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool PeptideIsUniqueGroup(int pepId)
        {
            // A failed lookup returns false, which looks the same as a peptide that is not unique
            // to a group.
            try
            {
                return this.serverSession.ShotgunPeptideIsUniqueGroup(pepId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool PeptideIsUniqueProtein(int pepId)
        {
            // As with the group check, a failure here returns false, the same as a non-unique
            // result.
            try
            {
                return this.serverSession.ShotgunPeptideIsUniqueProtein(pepId);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
