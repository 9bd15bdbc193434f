/*
 * Library match results in table form, used in two ways. An instance is a virtual table whose row
 * count and rows come from the server session on demand. The static CreateColumns and Fill build a
 * serialized table: Fill opens each raw file's run, takes its positive layer, skips layers without
 * library match data, and writes one row per matched entry. Each row holds derived values: mass
 * and retention time differences to the matched feature and, where present, to its label partner,
 * plus an intensity ratio.
 */
using System;
using BaseLibS.Num;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Matching;
using BaseLibS.Table;


namespace MaxQuantPLibS.Table
{
    /// <summary>
    /// A table showing the library match results per peptide.
    /// </summary>
    public class LibraryMatchTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count given to the base constructor and every row's data.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// Creates a new table.
        /// </summary>
        /// <param name="serverSession">Used to communicate with server computers for parallelization.</param>
        public LibraryMatchTable(IServerSessionProxy serverSession)
            : base("Library match", "", serverSession.GetShotgunLibraryMatchTableCount())
        {
            this.serverSession = serverSession;
        }

        ///See <see cref="BaseLibS.Table.IDataTable"/>.
        public override object[] GetRowData(long row)
        {
            // The row index goes straight to the server session, so it must lie below the count
            // the session reported at construction.
            return serverSession.GetShotgunLibraryMatchTableRow(row);
        }

        /// <summary>
        /// Creates the columns of the library match table.
        /// </summary>
        /// <param name="table">Table to create the columns for.</param>
        /// <param name="combinedData1">Combined data.</param>
        public static void CreateColumns(DataTableWriterSerializer table, CombinedData combinedData1)
        {
            table.Description = "";
            
            // These column names are the keys Fill writes to, so a rename here needs the same
            // rename there.
            table.AddColumn("Raw file", 200, ColumnType.String);
            table.AddColumn("m/z", 70, ColumnType.Number);
            table.AddColumn("Charge", 70, ColumnType.Integer);
            table.AddColumn("Retention time", 70, ColumnType.Number);
            table.AddColumn("m/z (feature)", 70, ColumnType.Number);
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Number);
            table.AddColumn("Retention time (feature)", 70, ColumnType.Number);
            table.AddColumn("Retention time difference", 70, ColumnType.Number);
            table.AddColumn("m/z difference", 70, ColumnType.Number);
            table.AddColumn("m/z (label)", 70, ColumnType.Number);
            table.AddColumn("m/z (label) error [mDa]", 70, ColumnType.Number);
            table.AddColumn("Retention time (label)", 70, ColumnType.Number);
            table.AddColumn("Retention time difference (label)", 70, ColumnType.Number);
            table.AddColumn("Intensity (feature)", 70, ColumnType.Number);
            table.AddColumn("Intensity (label)", 70, ColumnType.Number);
            table.AddColumn("Ratio", 70, ColumnType.Number);
        }

        /// <summary>
        /// Fills a library match table.
        /// </summary>
        /// <param name="table">Table to fill.</param>
        /// <param name="cdata">Data to use.</param>
        public static void Fill(DataTableWriterSerializer table, CombinedData cdata, MaxQuantParams mqpar)
        {
            // A file without library match data adds no rows but does not stop the loop.
            foreach (string path in mqpar.FilePaths)
            {
                Run run = new Run(path);
                RunLayer rl = run.GetPosLayer();
                if (!rl.HasLibraryMatch) continue;
                Fill(table, rl);
            }
        }

        /// <summary>
        /// Columns the current entry doesn't reach stay unset in the row.
        /// </summary>
        private static void Fill(IDataTable table, RunLayer rl)
        {
            LibraryMatchData lmd = rl.LibraryMatchData;
            for (int i = 0; i < lmd.Count; i++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = rl.RawFileName;
                double mz = lmd.mzs[i];
                row["m/z"] = mz;
                double rt = lmd.rts[i];
                row["Retention time"] = rt;
                row["Charge"] = lmd.chs[i];
                // An entry with no multiplet match is skipped entirely, so the row made above is
                // never added.
                if (lmd.multipletMatchInd[i] < 0) continue;
                double mzm = lmd.multipletMatchMz[i];
                row["m/z (feature)"] = mzm;
                // Relative error of the feature m/z in parts per million; e.g. library 500 and
                // feature 500.001 give 2 ppm.
                row["Mass error [ppm]"] = (mzm - mz) / mz * 1e6;
                double rtm = lmd.multipletMatchRt[i];
                row["Retention time (feature)"] = rtm;
                row["Retention time difference"] = rtm - rt;
                // The label mass difference divided by charge gives the m/z shift; e.g. 8 at
                // charge 2 gives 4.
                double mzd = lmd.labelMassDiffs[i] / lmd.chs[i];
                row["m/z difference"] = mzd;
                if (lmd.labelPartnerMultipletInd[i] >= 0)
                {
                    row["m/z (label)"] = lmd.labelPartnerMultipletMz[i];
                    // Error of the partner against the expected position mzm + mzd, scaled by 1000
                    // into mDa; e.g. 500 + 4 expected and 504.002 found gives 2 mDa.
                    row["m/z (label) error [mDa]"] = (lmd.labelPartnerMultipletMz[i] - (mzm + mzd)) * 1000.0;
                    row["Retention time (label)"] = lmd.labelPartnerMultipletRt[i];
                    row["Retention time difference (label)"] = lmd.labelPartnerMultipletRt[i] - rtm;
                }
                row["Intensity (feature)"] = lmd.multipletMatchIntensities[i];
                if (lmd.labelPartnerMultipletInd[i] >= 0)
                {
                    row["Intensity (label)"] = lmd.labelPartnerMultipletIntensities[i];
                    // Partner over feature intensity; a negative shift puts the partner at lower
                    // m/z, so the ratio is inverted to keep the higher-m/z intensity on top. E.g.
                    // partner 200, feature 100, shift -4 gives 0.5.
                    double ratio = lmd.labelPartnerMultipletIntensities[i] / lmd.multipletMatchIntensities[i];
                    if (mzd < 0) ratio = 1/ratio;
                    row["Ratio"] = ratio;
                }
                // Reached only for entries with a multiplet match; label columns are set only when
                // a partner exists.
                table.AddRow(row);
            }
        }

    }
}
