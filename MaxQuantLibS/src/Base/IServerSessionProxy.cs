/*
 * The contract between the viewer and main window and the object that holds the analysis session.
 * It extends ICombinedDataProvider, so an implementation also supplies the combined-result
 * properties. Most run-level calls identify the run by a file index together with the positive
 * flag. The viewer members return grids, bitmaps, scan indices and selections. The table members
 * expose each result table as a row count plus a row accessor. PaintOnBackBuffer calls
 * PaintSpecifics only after IsInitialized returns true.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Parse.Uniprot;
using BaseLibS.Table;
using MaxQuantLibS.Data;
using MaxQuantLibS.Graph;
using MaxQuantLibS.Realtime;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Sites;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// What the main window and the viewer ask of the session that holds the analysis: the run
    /// data for the heat maps and spectra, the selection state, and the result tables.
    /// </summary>
    public interface IServerSessionProxy : ICombinedDataProvider {
        /// <summary>
        /// Takes the workflow model together with the express flag at setup.
        /// </summary>
        void Init(IWorkflowModel wmodel, bool expressVersion);
        bool IsExpress { get; }
        string GetTitle();
        ITableModel GetFileTable();
        ITableModel GetProcessTable();
        string[] GetFilenames();
        bool CheckIfFilesExist();
        /// <summary>
        /// Receives a flag for whether fractions are present.
        /// </summary>
        void NoFractions(bool hasFractions);
        void SetShowAllActivities(bool showAll);
        void StopIt();

        // viewer: data
        string InitCombinedData(IList<string> fileNames);
        /// <summary>
        /// PaintOnBackBuffer uses this as the last condition before asking the session to draw, so
        /// drawing does not happen before initialization.
        /// </summary>
        bool IsInitialized();
        void AddRun(string rawPath);
        bool HasParams { get; }
        BasicParams BasicParams { get; }
        string GetRawFilePath(int fileIndex);
        bool HasIms(int fileIndex);
        bool HasMultipleResolutions(int fileIndex, bool positive);
        bool IsProcessed1(int fileIndex, bool positive);
        void AbortViewerCalculations();
        Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex);
        Tuple<double[], double[]> GetRtCalibrationFunction(int fileIndex, bool positive);

        /// <summary>
        /// Takes the selected run plus a calcInd, while GetValuesAt below takes a runIndex and no
        /// calcInd. The other arguments describe the same zoom window, blur, recalibration flags,
        /// data kind, ion-mobility index range and resolution.
        /// </summary>
        double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd,
            int selectedFileIndex, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
        double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin,
            double zoomYMax, int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, bool dotNetCore, int diaIndex);
        /// <summary>
        /// The time window is given as minTime..maxTime split into bins, not as a pixel size and
        /// zoom window.
        /// </summary>
        double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime,
            double maxTime, int bins, int selectedFileIndex, bool positive, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore);
        /// <summary>
        /// Like the selection grids below, it takes a run and a time range. This one states the
        /// range as minTime and maxTime with a bin count.
        /// </summary>
        double[][] GetTicOnGrid(int fileIndex, bool positive, double minTime, double maxTime, int binCount);
        int[] GetScanIndices(int fileIndex, bool positive, int count, VisibleData visibleData, double imsIndMin,
            double imsIndMax, bool horizontal, double zoomMin, double zoomMax, double resolution);
        Bitmap2 PaintRealTimePeaks(RealTimePeak[] peaks, int coloring, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, int fileIndex, bool positive);
        /// <summary>
        /// Receives the bitmap that already holds the grid, heat map and points, so whatever it
        /// draws lies on top. PaintOnBackBuffer passes the same zoom window and run settings it was
        /// given.
        /// </summary>
        Bitmap2 PaintSpecifics(Bitmap2 bitmap, int width, int height, double zoomXMin, double zoomXMax,
            double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, int fileIndex, int lineWidth,
            bool positive, int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, int diaInd);

        // viewer: scans
        int GetMs1ScanNumber(int fileIndex, bool positive, int ms1Index);
        int GetIndexFromMs1ScanNumber(int fileIndex, bool positive, int scanNumber);
        int GetIndexFromMs2ScanNumber(int fileIndex, bool positive, int scanNumber);
        int GetIndexFromRt(int fileIndex, bool positive, VisibleData visibleData, float rt);
        int GetMs1IndexFromRt(int fileIndex, bool positive, double rt);
        double GetMs1Rt(int fileIndex, bool positive, int ms1Index);
        /// <summary>
        /// The time grid is given as a start, a step and a count, together with the index of the
        /// selected scan.
        /// </summary>
        bool[] GetMs1SelectionOnGrid(int fileIndex, bool positive, double minTime, double step, int count, int selectedMs1Index);
        bool[] GetMs2SelectionOnGrid(int fileIndex, bool positive, double minTime, double step, int count, int selectedMs2Index);
        int GetMs2Count(int fileIndex, bool positive);
        int GetMs2ScanNumber(int fileIndex, bool positive, int ms2Index);
        double GetMs2Mz(int fileIndex, bool positive, int ms2Index);
        double GetMs2Rt(int fileIndex, bool positive, int ms2Index);
        /// <summary>
        /// Takes an m/z range and a time range plus a precursor shift, and returns the indices of
        /// the scans found.
        /// </summary>
        List<int> GetMs2InRectangle(int fileIndex, bool positive, double mzMin, double mzMax, double rtMin,
            double rtMax, double ms2PrecShift);
        SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected);

        // viewer: selection and display state
        int GetSelectedMs2Index();
        bool HasMs2Selected();
        /// <summary>
        /// This overload has no run index. The add and keep flags and the scan count steer how the
        /// list is merged into the current selection.
        /// </summary>
        void SelectMs2(List<int> indices, bool add, bool keep, int ms2Count);
        /// <summary>Selects the MS/MS scans of a run; false when none of them could be selected.</summary>
        bool SelectMs2(IList<int> indices, int fileIndex, bool positive);
        void SelectFirstMs2Scan();
        void SelectLastMs2Scan(int fileIndex, bool positive);
        void SelectNextMs2Scan(int fileIndex, bool positive);
        void SelectPreviousMs2Scan();
        void ClearMs2Selection();
        /// <summary>
        /// The display settings below take a VisibleData so that each kind of view keeps its own
        /// traces, colours, line width and peak modes.
        /// </summary>
        bool ShowOnlySelectedMsms { get; set; }
        List<double> GetMassTraces(VisibleData visibleData);
        List<Color2> GetMassTraceColors(VisibleData visibleData);
        void SetMassTraces(VisibleData visibleData, IList<double> masses);
        int GetPeakLineWidth(VisibleData visibleData);
        void SetPeakLineWidth(int value, VisibleData visibleData);
        void SetShowPeakMode(ShowPeakMode mode, VisibleData visibleData);
        void SetPeakColorMode(PeakColorMode mode, VisibleData visibleData);

        // result tables
        void ClearTables();
        /// <summary>
        /// Unlike the BasicParams property, this is a method of the shotgun group of calls.
        /// </summary>
        BasicParams GetShotgunMqParams();
        FeatureType[] ShotgunGetAllFeatureTypes();
        IList<double> ShotgunCalcMzTracesForEvidence(int evidenceId, int fileIndex, bool positive);
        AbstractEvidence GetShotgunEvidenceAt(int evidenceId);
        ProteinGroup GetShotgunProteinGroupAt(int proteinGroupId);
        string GetShotgunPeptideSequenceAt(int pepId);
        bool ShotgunPeptideIsUniqueGroup(int pepId);
        bool ShotgunPeptideIsUniqueProtein(int pepId);
        Site ShotgunGetSiteAt(int sid, int i);
        /// <summary>
        /// Each table is read as a pair: the count gives the number of rows, and each row comes
        /// back as an object array. Both use long row numbers.
        /// </summary>
        long GetShotgunProteinGroupTableCount();
        object[] GetShotgunProteinGroupTableRow(long row);
        long GetShotgunPeptideTableCount();
        object[] GetShotgunPeptideTableRow(long row);
        long GetShotgunModifiedPeptideTableCount();
        object[] GetShotgunModifiedPeptideTableRow(long row);
        long GetShotgunEvidenceTableCount();
        object[] GetShotgunEvidenceTableRow(long row);
        long GetShotgunMsmsTableCount();
        object[] GetShotgunMsmsTableRow(long row);
        long GetShotgunMsScansTableCount();
        object[] GetShotgunMsScansTableRow(long row);
        long GetShotgunMsmsScansTableCount();
        object[] GetShotgunMsmsScansTableRow(long row);
        long GetShotgunMs3ScansTableCount();
        object[] GetShotgunMs3ScansTableRow(long row);
        long GetShotgunPasefMsmsScansTableCount();
        object[] GetShotgunPasefMsmsScansTableRow(long row);
        long GetShotgunAccumulatedPasefMsmsScansTableCount();
        object[] GetShotgunAccumulatedPasefMsmsScansTableRow(long row);
        long GetShotgunAllPeptideTableCount();
        object[] GetShotgunAllPeptideTableRow(long row);
        long GetShotgunAllPeptideTimsTableCount();
        object[] GetShotgunAllPeptideTimsTableRow(long row);
        long GetShotgunAifMsmsTableCount();
        object[] GetShotgunAifMsmsTableRow(long row);
        long GetShotgunLibraryMatchTableCount();
        object[] GetShotgunLibraryMatchTableRow(long row);
        long GetShotgunMatchedFeaturesTableCount();
        object[] GetShotgunMatchedFeaturesTableRow(long row);
        long GetShotgunMzRangeTableCount();
        object[] GetShotgunMzRangeTableRow(long row);
        long GetShotgunParametersTableCount();
        object[] GetShotgunParametersTableRow(long row);
        long GetShotgunSummaryTableCount();
        object[] GetShotgunSummaryTableRow(long row);
        /// <summary>
        /// The site tables are selected by modification index. The row call also takes the
        /// modification name.
        /// </summary>
        long GetShotgunSiteTableCount(int imod);
        object[] GetShotgunSiteTableRow(long row, string modName, int imod);
    }
}
