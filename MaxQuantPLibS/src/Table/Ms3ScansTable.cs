using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Table;
using MsLib;
using MsLib.Data.Protein;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Denovo;
using System.Linq;
using System.Collections.Generic;
using System;

namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// Exposes MS3 scans as a virtual table whose rows are fetched one at a time from a server
    /// session instead of being held in memory.
    /// </summary>
    public class Ms3ScansTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is asked of the session once, while the base table is built, and the
        /// session is kept so that rows can be fetched later.
        /// </summary>
        public Ms3ScansTable(string name, IServerSessionProxy serverSession) :
            base(name, "", serverSession.GetShotgunMs3ScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the row index straight to the session, which builds the cell values for that row.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunMs3ScansTableRow(row);
        }

        /// <summary>
        /// Adds five columns in a fixed order. FillTable writes cells by these exact names, so a
        /// renamed column here must also be renamed there.
        /// </summary>
        public static void CreateColumns(ITable table,
            ICombinedDataProvider serverSession, MaxQuantParams mqpar)
        {
            var geneNamesAvail = serverSession.HasGeneNames;
            var proteinNamesAvail = serverSession.HasProteinNames;
            table.AddColumn("Raw file", 120, ColumnType.Text,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", 70, ColumnType.Int,
                "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double,
                "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double,
                "The total ion current of the MS/MS scan. For Thermo data this value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is about 25% of the value reported here).");
        }

        /// <summary>
        /// Opens the run for one raw file, reads its MS3 scan arrays, and adds one row per scan to
        /// the table. The run is disposed once all rows are added.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile,
            int rawFileIndex, CombinedData combinedData, ProteinSet proteinSet,
            MaxQuantParams mqpar)
        {
            var rawFileInfo = new Run(rawFile);
            var posLayer = rawFileInfo.GetPosLayer();
            var geneNamesAvail = combinedData.HasGeneNames;
            var proteinNamesAvail = combinedData.HasProteinNames;
            var peakListLayer = posLayer.PeakListLayer;
            var spectrumLayer = posLayer.RawFileLayer;
            var denovo = posLayer.DenovoIdentifications;
            denovo.Read();
            var scanNums = spectrumLayer.Ms3ScanNumbers;
            var times = spectrumLayer.Ms3Rt;
            var rawfile = posLayer.RawFileName;
            // Retention times set the loop length, but the loop also stops at the end of the scan
            // numbers, so rows = min of both lengths. For example, 10 times and 8 scan numbers
            // give 8 rows.
            var lines = times.Length;
            // With no fractions set up, the fraction keeps Int16.MaxValue.
            short fraction = Int16.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            var expAvail = mqpar.HasExperiments;
            // Holds the experiment name for this raw file only when experiments are set up.
            // Otherwise the dictionary stays empty.
            var colNames = expAvail ? new[] { "Experiment" } : new string[] { };
            var colContents = new Dictionary<string, string>();
            foreach (var colName in colNames)
            {
                colContents[colName] = mqpar.Experiments[rawFileIndex];
            }
            double[] ionInjectionTimes = spectrumLayer.Ms3IonInjectionTimes;
            double[] totalIonCurrents = spectrumLayer.Ms3Tic;
            for (int c = 0; c < lines; c++)
            {
                if (c >= scanNums.Length)
                {
                    break;
                }
                int scanNum = scanNums[c];
                var row = table.NewRow();
                row["Raw file"] = rawfile;
                row["Scan number"] = scanNum;
                if (times.Length > 0)
                {
                    double time = times[c];
                    // Rounds to five significant digits, so 12.345678 becomes 12.346.
                    row["Retention time"] = NumUtils.RoundSignificantDigits(time, 5);
                }
                // The cell is written only when this array has an entry for index c. If it has 3
                // entries, rows from index 3 onward leave the cell empty.
                if (ionInjectionTimes.Length > 0 && c < ionInjectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ionInjectionTimes[c], 5);
                }
                if (totalIonCurrents.Length > 0 && c < totalIonCurrents.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(totalIonCurrents[c], 5);
                }
                table.AddRow(row);
            }
            // Called after the loop, because the layers read above belong to this run and are used
            // until the last row.
            rawFileInfo.DeepDispose();
        }
    }
}
