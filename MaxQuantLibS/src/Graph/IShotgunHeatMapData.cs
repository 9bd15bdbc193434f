/*
 * Gives the viewer read access to the results of a shotgun analysis. Single result objects
 * (protein groups, peptides, sites, evidence) are looked up by id or index. The result tables are
 * each exposed as a count method and a row method, and rows come back as object arrays.
 */
using System.Collections.Generic;
using BaseLibS.Parse.Uniprot;
using MaxQuantLibS.Base;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Sites;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The result tables and result objects of a shotgun analysis shown next to the heat map.
    /// </summary>
    public interface IShotgunHeatMapData {
        /// <summary>
        /// Returns the m/z values for an evidence in one run and polarity; the list has the type
        /// that HeatMapData.SetMassTraces takes.
        /// </summary>
        IList<double> CalcMzTracesForEvidence(int evidenceId, int fileIndex, bool positive);
        ProteinGroup GetProteinGroupAt(int id);
        string GetPeptideSequenceAt(int pepId);
        bool PeptideIsUniqueGroup(int pepId);
        bool PeptideIsUniqueProtein(int pepId);
        Site GetSiteAt(int sid, int i);
        BasicParams GetMqParams();
        FeatureType[] GetAllFeatureTypes();
        AbstractEvidence GetEvidenceAt(int index);
        /// <summary>
        /// Each table follows this pattern: the count and the row index are long, and the row
        /// getter takes an index of that table.
        /// </summary>
        long GetProteinGroupTableCount();
        object[] GetProteinGroupTableRow(long row);
        long GetPeptideTableCount();
        object[] GetPeptideTableRow(long row);
        long GetModifiedPeptideTableCount();
        object[] GetModifiedPeptideTableRow(long row);
        long GetEvidenceTableCount();
        object[] GetEvidenceTableRow(long row);
        long GetMsmsTableCount();
        object[] GetMsmsTableRow(long row);
        long GetMsScansTableCount();
        object[] GetMsScansTableRow(long row);
        long GetMsmsScansTableCount();
        object[] GetMsmsScansTableRow(long row);
        long GetMs3ScansTableCount();
        object[] GetMs3ScansTableRow(long row);
        long GetPasefMsmsScansTableCount();
        object[] GetPasefMsmsScansTableRow(long row);
        long GetAccumulatedPasefMsmsScansTableCount();
        object[] GetAccumulatedPasefMsmsScansTableRow(long row);
        long GetAllPeptideTableCount();
        object[] GetAllPeptideTableRow(long row);
        long GetAllPeptideTimsTableCount();
        object[] GetAllPeptideTimsTableRow(long row);
        long GetLibraryMatchTableCount();
        object[] GetLibraryMatchTableRow(long row);
        long GetMatchedFeaturesTableCount();
        object[] GetMatchedFeaturesTableRow(long row);
        long GetMzRangeTableCount();
        object[] GetMzRangeTableRow(long row);
        long GetParametersTableCount();
        object[] GetParametersTableRow(long row);
        long GetSummaryTableCount();
        object[] GetSummaryTableRow(long row);
        /// <summary>
        /// Site tables are separate for each modification, chosen by imod. The row getter takes the
        /// modification name as well as its index.
        /// </summary>
        long GetSiteTableCount(int imod);
        object[] GetSiteTableRow(long row, string modName, int imod);
    }
}
