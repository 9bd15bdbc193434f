/*
 * Builds the table of MS1 scans in two roles: a virtual table whose row count and rows come from a
 * server session, and static helpers that declare the columns and fill one row per MS1 scan of a
 * raw file. FillTable sets cells by the column names CreateColumns declares, so renaming a column
 * means changing both methods. FillTable opens a Run, reads per-scan arrays from the positive
 * layer's raw file layer and retention-time interpolators from its peak list layer, and adds one
 * row per scan index. After the last row it deep-disposes the run.
 */
using MaxQuantLibS.Base;
using System;
using System.Collections.Generic;

using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using BaseLibS.Num;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Virtual view: rows are not stored locally but fetched from the server session by index.
    /// </summary>
    public class MsScansTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count, which is read once in the constructor, and the data of
        /// every row.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is queried from the session here and passed to the base constructor along
        /// with the name and an empty description.
        /// </summary>
        public MsScansTable(string name, IServerSessionProxy serverSession) :
            base(name, "", serverSession.GetShotgunMsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Returns the server's values for the given row index as they come, with no conversion or
        /// rounding here.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunMsScansTableRow(row);
        }

        /// <summary>
        /// Columns are added in a fixed order. Fraction is added only when mqpar has fractions,
        /// Experiment only when it has experiments, and the three MS/MS rate columns only when the
        /// data provider reports MS/MS.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, MaxQuantParams mqpar) 
        {
            table.Description =
                "The msScans table contains information about the full scans, which can be used to verify data quality and generated useful statistics about the interaction between the samples and LC.";
            table.AddColumn("Raw file", 120, ColumnType.String, "The name of the RAW-file the mass spectral data originates from.");
            table.AddColumn("Scan number", 70, ColumnType.Int,
                "The scan number (defined in the raw-file) at which the full scan was made.");
            table.AddColumn("Scan index", 70, ColumnType.Int,
                "The consecutive index of this full scan.");
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "The retention time at which the full scan was made.");
            table.AddColumn("Cycle time", 70, ColumnType.Double,
                "The total time (full scan including the tandem MS scans) this full scan has taken up.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double,
                "The total injection time that was required to capture the specified amount of ions. This value is limited by a maximum, which can be used to determine whether the time has maxed out (indicative of a bad acquisition).");
            table.AddColumn("Base peak intensity", 70, ColumnType.Double,
                "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double,
                "The total intensity acquired in the full scan.");
            table.AddColumn("MS/MS count", 70, ColumnType.Int,
                "The number of tandem MS scans that were made based on this full scan (e.g. a top 10 method selects the top 10 most intense ions in the scan and fragments those).");
            table.AddColumn("Mass calibration", 70, ColumnType.Double,
                "The applied mass correction in Th to the full scan.");
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Int,
                    "The fraction measured with this full scan.");
            }
            // This array has one element when experiments exist and none otherwise, so the loop
            // adds the Experiment column at most once. FillTable builds the same array to fill it.
            string[] experimentNames = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            foreach (string experimentName in experimentNames)
                table.AddColumn(experimentName, 35, ColumnType.String);

            table.AddColumn("Peak length", 70, ColumnType.Double, "The average time between the start and the end of the peaks detected in the full scan.");
            table.AddColumn("Isotope pattern length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns detected in the full scan.");
            table.AddColumn("Multiplet length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns of the labeling multiplets detected in the full scan.");
            table.AddColumn("Peaks / s", 70, ColumnType.Double, "The average number of peaks detected per second of chromatography.");
            table.AddColumn("Single peaks / s", 70, ColumnType.Double, "The average number of single peaks detected per second of chromatography.");
            table.AddColumn("Isotope patterns / s", 70, ColumnType.Double, "The average number of isotope patterns detected per second of chromatography.");
            table.AddColumn("Single isotope patterns / s", 70, ColumnType.Double, "The average number of single isotope patterns detected per of second chromatography.");
            table.AddColumn("Multiplets / s", 70, ColumnType.Double, "The average number of labeling multiplets detected per of second chromatography.");
            table.AddColumn("Identified multiplets / s", 70, ColumnType.Double, "The percentage of labeling multiplets actually identified.");
            table.AddColumn("Multiplet identification rate [%]", 70, ColumnType.Double, "The percentage of the detected labeling multiplets that were identified.");
            
            if (serverSession.HasMsms)
            {
                table.AddColumn("MS/MS / s", 70, ColumnType.Double, "The average number of MS/MS events per second of chromatography.");
                table.AddColumn("Identified MS/MS / s", 70, ColumnType.Double, "The average number of identified MS/MS events per second of chromatography.");
                table.AddColumn("MS/MS identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }

            // The last four columns are typed FormattedDouble and are filled unrounded from each
            // scan's diagnostic data.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.FormattedDouble, "Taken from the Thermo RAW file.");
            table.AddColumn("CTCD Comp", 80, ColumnType.FormattedDouble, "Taken from the Thermo RAW file.");
            table.AddColumn("RawOvFtT", 80, ColumnType.FormattedDouble, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.");
            table.AddColumn("AGC Fill", 80, ColumnType.FormattedDouble, "Taken from the Thermo RAW file.");
        }

        /// <summary>
        /// rawFileIndex selects this file's entry in mqpar.Fractions and mqpar.Experiments, so it
        /// must be a valid index there whenever fractions or experiments are enabled.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, GroupParams param, MaxQuantParams mqpar, CombinedData data)
        {
            // The run and its layers must stay open through the whole loop, because every per-scan
            // value is read from them. DeepDispose runs after the last row has been added.
            var run = new Run(rawFile);
            RunLayer layer = run.GetPosLayer();
            PeakListLayer peakListLayer = layer.PeakListLayer;
            var rawFileLayer = layer.RawFileLayer;
            // The Ms1 arrays are indexed by scan index. rts holds the MS2 retention times and is
            // searched by time to count MS/MS scans between neighbouring MS1 scans.
            var scanNumbers = rawFileLayer.Ms1ScanNumbers;
            var times = rawFileLayer.Ms1Rt;
            var iit = rawFileLayer.Ms1IonInjectionTimes;
            var basePeakIntensity = rawFileLayer.Ms1BasepeakIntensities;
            var t2m = rawFileLayer.Ms1ElapsedTimes;
            var t2ms2 = rawFileLayer.Ms2ElapsedTimes;
            var tics = rawFileLayer.Ms1Tic;
            var rts = rawFileLayer.Ms2Rt;
            var masCal = peakListLayer.ScanDependentCalibration;

            // The row count is the length of the MS1 retention time array. The other arrays are
            // guarded by their own length checks below.
            int nScans = times.Length;
            // short.MaxValue marks that there is no fraction; the Fraction cell is written only
            // when fr differs from it.
            short fr = short.MaxValue;
            if (mqpar.HasFractions)
                fr = mqpar.Fractions[rawFileIndex];

            string[] experimentNames = mqpar.HasExperiments ? new[] { "Experiment" } : new string[0];
            // Maps the single Experiment column name to this raw file's experiment, so every row
            // gets the same value.
            Dictionary<string, string> experimentNameToExperimentDict = new Dictionary<string, string>();
            foreach (string experimentName in experimentNames)
                experimentNameToExperimentDict[experimentName] = mqpar.Experiments[rawFileIndex];

            // The complexity data holds interpolators over retention time. Each one may be null,
            // and its column is then left unset.
            var complexityInfo = peakListLayer.GetComplexityData();

            for (int scanIndex = 0; scanIndex < nScans; scanIndex++)
            {
                var row = table.NewRow();
                row["Raw file"] = layer.RawFileName;

                row["Scan index"] = scanIndex;
                // When scanNumbers is not empty it is read at scanIndex with no bounds check, so
                // it must be at least nScans long.
                if (scanNumbers.Length > 0)
                    row["Scan number"] = scanNumbers[scanIndex];

                // Inside the loop times is never empty, because nScans is its length. getTime is
                // therefore always this scan's retention time.
                double getTime = 0;
                if (times.Length > 0)
                {
                    getTime = times[scanIndex];
                    // Rounded to 5 significant digits, e.g. 12.345678 becomes 12.346.
                    row["Retention time"] = NumUtils.RoundSignificantDigits(getTime, 5);
                }

                if (times.Length > 0 && t2m.Length > 0)
                {
                    // Cycle time needs the next MS1 scan, so the last scan gets neither a cycle
                    // time nor an MS/MS count.
                    if (scanIndex < nScans - 1)
                    {
                        // This is the gap to the next MS1 scan times 60. For example, retention
                        // times 10.00 and 10.02 give 1.2.
                        double CycleTime = (times[scanIndex + 1] - times[scanIndex]) * 60;
                        // These two indices bracket the MS2 retention times that lie between this
                        // MS1 scan and the next one. A result of -1 is treated as no such index.
                        var startMs2Scan = ArrayUtils.CeilIndex(rts, times[scanIndex]);
                        var endMs2Scan = ArrayUtils.FloorIndex(rts, times[scanIndex + 1]);
                        row["Cycle time"] = NumUtils.RoundSignificantDigits(CycleTime, 5);
                        if (t2ms2.Length > 0)
                        {
                            int ms2Count = 0;
                            // The count is inclusive: indices 5 through 14 give 10 MS/MS scans. If
                            // either bound is -1, the count stays 0.
                            if (startMs2Scan != -1 && endMs2Scan != -1)
                                ms2Count = endMs2Scan - startMs2Scan + 1;
                            row["MS/MS count"] = ms2Count;
                        }
                    }
                }
                // These arrays may be shorter than the scan count. For scans past their end the
                // cell is left unset instead of being read out of range.
                if (iit.Length > 0 && scanIndex < iit.Length)
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(iit[scanIndex], 5);
                if (basePeakIntensity.Length > 0 && scanIndex < basePeakIntensity.Length)
                    row["Base peak intensity"] = NumUtils.RoundSignificantDigits(basePeakIntensity[scanIndex], 5);
                if (tics.Length > 0 && scanIndex < tics.Length)
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(tics[scanIndex], 5);
                // The calibration array may also be null, and the cell is then skipped.
                if (masCal != null && masCal.Length > 0 && scanIndex < masCal.Length)
                    row["Mass calibration"] = NumUtils.RoundSignificantDigits(masCal[scanIndex], 5);
                if (fr != short.MaxValue)
                    row["Fraction"] = fr;
                foreach (string experimentName in experimentNames)
                    row[experimentName] = experimentNameToExperimentDict[experimentName];

                // Each complexity value is the interpolator evaluated at this scan's retention
                // time, rounded to 4 significant digits.
                if (complexityInfo.peakLengthTInt != null)
                    row["Peak length"] = NumUtils.RoundSignificantDigits(complexityInfo.peakLengthTInt.Get(getTime), 4);
                if (complexityInfo.isoLengthTInt != null)
                    row["Isotope pattern length"] = NumUtils.RoundSignificantDigits(complexityInfo.isoLengthTInt.Get(getTime), 4);
                if (complexityInfo.silLengthTInt != null)
                    row["Multiplet length"] = NumUtils.RoundSignificantDigits(complexityInfo.silLengthTInt.Get(getTime), 4);
                if (complexityInfo.peakHistTInt != null)
                    row["Peaks / s"] = NumUtils.RoundSignificantDigits(complexityInfo.peakHistTInt.Get(getTime), 4);
                if (complexityInfo.peakNoIsoHistTInt != null)
                    row["Single peaks / s"] = NumUtils.RoundSignificantDigits(complexityInfo.peakNoIsoHistTInt.Get(getTime), 4);
                if (complexityInfo.isoHistTInt != null)
                    row["Isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityInfo.isoHistTInt.Get(getTime), 4);
                if (complexityInfo.isoNoSilHistTInt != null)
                    row["Single isotope patterns / s"] = NumUtils.RoundSignificantDigits(complexityInfo.isoNoSilHistTInt.Get(getTime), 4);
                // A missing interpolator gives NaN. NaN > 0 is false, so the rate is then skipped,
                // while the two per-second cells are still written.
                double multiplets = complexityInfo.silHistTInt?.Get(getTime) ?? double.NaN;
                double multipletsIdentified = complexityInfo.silHistIdenTInt?.Get(getTime) ?? double.NaN;
                // Example: 2.0 identified out of 8.0 multiplets gives 25.
                if (multiplets > 0)
                    row["Multiplet identification rate [%]"] = NumUtils.RoundSignificantDigits(multipletsIdentified / multiplets * 100, 4);
                row["Multiplets / s"] = NumUtils.RoundSignificantDigits(multiplets, 4);
                row["Identified multiplets / s"] = NumUtils.RoundSignificantDigits(multipletsIdentified, 4);
                // MS/MS rates are filled only for the standard LC-MS run type and only when the
                // combined data has MS/MS.
                if (Equals(param.lcmsRunType, LcmsRunTypes.standard) && data.HasMsms)
                {
                    double msms = complexityInfo.msmsHistTInt.Get(getTime);
                    double identifiedMsms = complexityInfo.msmsIdenHistTInt?.Get(getTime) ?? double.NaN;
                    row["MS/MS / s"] = NumUtils.RoundSignificantDigits(msms, 4);
                    row["Identified MS/MS / s"] = NumUtils.RoundSignificantDigits(identifiedMsms, 4);
                    // The rate is written only for a positive MS/MS value, e.g. 3.0 identified of
                    // 12.0 gives 25.
                    if (msms > 0)
                        row["MS/MS identification rate [%]"] = NumUtils.RoundSignificantDigits(identifiedMsms / msms * 100, 4);
                }

                // The four per-scan diagnostic factors come back through out parameters and are
                // stored without rounding.
                layer.RawFileLayer.GetMs1DiagnosticData(scanIndex,
                    out double intensityCompFactor,
                    out double conTimeCompFactor,
                    out double ovrflTimeCompFactor,
                    out double agcFillCompFactor);
                row["Intens Comp Factor"] = intensityCompFactor;
                row["CTCD Comp"] = conTimeCompFactor;
                row["RawOvFtT"] = ovrflTimeCompFactor;
                row["AGC Fill"] = agcFillCompFactor;

                table.AddRow(row);
            }

            run.DeepDispose();
        }
    }
}
