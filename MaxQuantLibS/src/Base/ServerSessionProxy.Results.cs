/*
 * Forwards the result and combined-data calls to heatMapData, the viewer's data source, which the
 * Viewer part of this class holds. Two accessors split the work. Shotgun casts the source and
 * yields null when it is missing or has no shotgun side, so counts and lookups fall back to 0,
 * false, null or an empty collection. Results makes the same cast but throws, so a table row can
 * only be read while results are loaded. Nothing is cached here: each call reads heatMapData anew,
 * so replacing the data source changes every table at once.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Parse.Uniprot;
using MaxQuantLibS.Graph;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The result tables of the session, read from the results of the run that the viewer's data
    /// source (a HeatMapData that is also an IShotgunHeatMapData) has loaded. Without such results
    /// every table is empty.
    /// </summary>
    public partial class ServerSessionProxy {
        /// <summary>
        /// The as cast gives null both when no data source has been made yet and when the source is
        /// a HeatMapData without shotgun results, and callers cannot tell these apart.
        /// </summary>
        private IShotgunHeatMapData Shotgun => heatMapData as IShotgunHeatMapData;

        /// <summary>
        /// Used only by the row readers. Without results every count below is 0, so a caller that
        /// keeps its row below the matching count never gets here then; any call that does fails
        /// instead of returning null.
        /// </summary>
        private IShotgunHeatMapData Results {
            get {
                IShotgunHeatMapData s = Shotgun;
                if (s == null) {
                    throw new InvalidOperationException("No results are loaded.");
                }
                return s;
            }
        }

        /// <summary>
        /// Uses heatMapData rather than Data, so with no data source yet it does nothing and does
        /// not create one.
        /// </summary>
        public void ClearTables() {
            heatMapData?.ClearTables();
        }

        public BasicParams GetShotgunMqParams() {
            return Shotgun?.GetMqParams();
        }

        /// <summary>
        /// Array and list results fall back to empty values so callers can loop over them without a
        /// null check; the single-item lookups below give null, false or 0 instead.
        /// </summary>
        public FeatureType[] ShotgunGetAllFeatureTypes() {
            return Shotgun?.GetAllFeatureTypes() ?? new FeatureType[0];
        }

        public IList<double> ShotgunCalcMzTracesForEvidence(int evidenceId, int fileIndex, bool positive) {
            return Shotgun?.CalcMzTracesForEvidence(evidenceId, fileIndex, positive) ?? new List<double>();
        }

        /// <summary>
        /// With results loaded, the ids are passed on as they are, and whatever an unknown id does
        /// is up to the data source.
        /// </summary>
        public AbstractEvidence GetShotgunEvidenceAt(int evidenceId) => Shotgun?.GetEvidenceAt(evidenceId);
        public ProteinGroup GetShotgunProteinGroupAt(int proteinGroupId) => Shotgun?.GetProteinGroupAt(proteinGroupId);
        public string GetShotgunPeptideSequenceAt(int pepId) => Shotgun?.GetPeptideSequenceAt(pepId);
        public bool ShotgunPeptideIsUniqueGroup(int pepId) => Shotgun?.PeptideIsUniqueGroup(pepId) ?? false;
        public bool ShotgunPeptideIsUniqueProtein(int pepId) => Shotgun?.PeptideIsUniqueProtein(pepId) ?? false;
        public Site ShotgunGetSiteAt(int sid, int i) => Shotgun?.GetSiteAt(sid, i);
        public long GetShotgunSiteTableCount(int imod) => Shotgun?.GetSiteTableCount(imod) ?? 0;
        /// <summary>
        /// Unlike its count, the site row goes through Results, so it throws when no results are
        /// loaded.
        /// </summary>
        public object[] GetShotgunSiteTableRow(long row, string modName, int imod) => Results.GetSiteTableRow(row, modName, imod);
        /// <summary>
        /// Always 0, whatever is loaded, so a writer that walks rows from 0 to the count never
        /// calls the row method below.
        /// </summary>
        public long GetShotgunAifMsmsTableCount() => 0;

        /// <summary>The results have no AIF MS/MS table of their own (the count is 0), so no row can be asked for.</summary>
        public object[] GetShotgunAifMsmsTableRow(long row) {
            // Every row, row 0 included, is past the end of a table with no rows.
            throw new ArgumentOutOfRangeException(nameof(row), "The results hold no AIF MS/MS rows.");
        }

        /// <summary>
        /// Each count and row pair below works the same way: the count falls back to 0 without
        /// results, while the row goes through Results and throws. Reading rows 0 to count - 1
        /// keeps the two consistent.
        /// </summary>
        public long GetShotgunProteinGroupTableCount() => Shotgun?.GetProteinGroupTableCount() ?? 0;
        public object[] GetShotgunProteinGroupTableRow(long row) => Results.GetProteinGroupTableRow(row);

        public long GetShotgunPeptideTableCount() => Shotgun?.GetPeptideTableCount() ?? 0;
        public object[] GetShotgunPeptideTableRow(long row) => Results.GetPeptideTableRow(row);

        public long GetShotgunModifiedPeptideTableCount() => Shotgun?.GetModifiedPeptideTableCount() ?? 0;
        public object[] GetShotgunModifiedPeptideTableRow(long row) => Results.GetModifiedPeptideTableRow(row);

        public long GetShotgunEvidenceTableCount() => Shotgun?.GetEvidenceTableCount() ?? 0;
        public object[] GetShotgunEvidenceTableRow(long row) => Results.GetEvidenceTableRow(row);

        public long GetShotgunMsmsTableCount() => Shotgun?.GetMsmsTableCount() ?? 0;
        public object[] GetShotgunMsmsTableRow(long row) => Results.GetMsmsTableRow(row);

        public long GetShotgunMsScansTableCount() => Shotgun?.GetMsScansTableCount() ?? 0;
        public object[] GetShotgunMsScansTableRow(long row) => Results.GetMsScansTableRow(row);

        public long GetShotgunMsmsScansTableCount() => Shotgun?.GetMsmsScansTableCount() ?? 0;
        public object[] GetShotgunMsmsScansTableRow(long row) => Results.GetMsmsScansTableRow(row);

        public long GetShotgunMs3ScansTableCount() => Shotgun?.GetMs3ScansTableCount() ?? 0;
        public object[] GetShotgunMs3ScansTableRow(long row) => Results.GetMs3ScansTableRow(row);

        public long GetShotgunPasefMsmsScansTableCount() => Shotgun?.GetPasefMsmsScansTableCount() ?? 0;
        public object[] GetShotgunPasefMsmsScansTableRow(long row) => Results.GetPasefMsmsScansTableRow(row);

        public long GetShotgunAccumulatedPasefMsmsScansTableCount() => Shotgun?.GetAccumulatedPasefMsmsScansTableCount() ?? 0;
        public object[] GetShotgunAccumulatedPasefMsmsScansTableRow(long row) => Results.GetAccumulatedPasefMsmsScansTableRow(row);

        public long GetShotgunAllPeptideTableCount() => Shotgun?.GetAllPeptideTableCount() ?? 0;
        public object[] GetShotgunAllPeptideTableRow(long row) => Results.GetAllPeptideTableRow(row);

        public long GetShotgunAllPeptideTimsTableCount() => Shotgun?.GetAllPeptideTimsTableCount() ?? 0;
        public object[] GetShotgunAllPeptideTimsTableRow(long row) => Results.GetAllPeptideTimsTableRow(row);

        public long GetShotgunLibraryMatchTableCount() => Shotgun?.GetLibraryMatchTableCount() ?? 0;
        public object[] GetShotgunLibraryMatchTableRow(long row) => Results.GetLibraryMatchTableRow(row);

        public long GetShotgunMatchedFeaturesTableCount() => Shotgun?.GetMatchedFeaturesTableCount() ?? 0;
        public object[] GetShotgunMatchedFeaturesTableRow(long row) => Results.GetMatchedFeaturesTableRow(row);

        public long GetShotgunMzRangeTableCount() => Shotgun?.GetMzRangeTableCount() ?? 0;
        public object[] GetShotgunMzRangeTableRow(long row) => Results.GetMzRangeTableRow(row);

        public long GetShotgunSummaryTableCount() => Shotgun?.GetSummaryTableCount() ?? 0;
        public object[] GetShotgunSummaryTableRow(long row) => Results.GetSummaryTableRow(row);

        public long GetShotgunParametersTableCount() => Shotgun?.GetParametersTableCount() ?? 0;
        public object[] GetShotgunParametersTableRow(long row) => Results.GetParametersTableRow(row);

        // ---- the combined data as the table writers and the viewer see it

        public bool HasGeneNames => heatMapData?.HasGeneNames ?? false;
        /// <summary>
        /// These read heatMapData directly, so they hold for any data source, shotgun or not, and
        /// never create one. Without a source the flags are false, the arrays are null and
        /// MaxMultiplicity falls back to 1 rather than 0.
        /// </summary>
        public bool HasProteinNames => heatMapData?.HasProteinNames ?? false;
        public bool HasMsms => heatMapData?.HasMsms ?? false;
        public bool IsCustomQuantification => heatMapData?.IsCustomQuantification ?? false;
        public byte MaxMultiplicity => heatMapData?.MaxMultiplicity ?? 1;
        public char[] AllAas => heatMapData?.AllAas;
        public string[] AllVarMods => heatMapData?.AllVarMods;
        public EquatableArray<string>[] AllEnzymes => heatMapData?.AllEnzymes;
        public LabelFreeQuantResult[] LabelFreeResult => heatMapData?.LabelFreeResult;

        /// <summary>
        /// Unlike AllVarMods above, this gives an empty array rather than null when there is no
        /// data source.
        /// </summary>
        public string[] GetInternalModifications() {
            return heatMapData?.GetInternalModifications() ?? new string[0];
        }

        /// <summary>
        /// Does nothing while no data source has been made, so it only has an effect after a call
        /// that creates one through Data, such as InitCombinedData or AddRun.
        /// </summary>
        public void ReadFileInfo() {
            heatMapData?.ReadFileInfo();
        }
    }
}
