/*
 * Reads PASEF MS/MS precursor records from a Bruker TDF analysis and writes them as table rows,
 * one per record. The same class also serves such rows from a server session as a virtual table,
 * with the row count fetched once at construction and each index forwarded to the session.
 * CreateColumns declares the nine columns whose names FillTable uses as row keys, so renaming a
 * column means changing it in both places.
 */
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Table;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Protein;
using PluginRawBrukerTdf;

namespace MaxQuantPLibS.Table
{
    public class PasefMsmsScansTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;

        //------------------------------------------------------

        public PasefMsmsScansTable(string name, IServerSessionProxy serverSession) :
            base(name, "", serverSession.GetShotgunPasefMsmsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        //------------------------------------------------------
        // VirtualDataAccess
        //------------------------------------------------------

        public override object[] GetRowData(long row)
        {
            return serverSession.GetShotgunPasefMsmsScansTableRow(row);
        }

        //------------------------------------------------------

        public static void CreateColumns(DataTableWriterSerializer table, MaxQuantParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Categorical,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Frame", 70, ColumnType.Integer);
            table.AddColumn("Precursor", 70, ColumnType.Integer);
            table.AddColumn("IsolationMz", 70, ColumnType.Numeric);
            table.AddColumn("IsolationWidth", 70, ColumnType.Numeric);
            table.AddColumn("ScanNumBegin", 70, ColumnType.Integer);
            table.AddColumn("ScanNumEnd", 70, ColumnType.Integer);
            table.AddColumn("CollisionEnergy", 70, ColumnType.Numeric);
            table.AddColumn("Index", 70, ColumnType.Integer);
        }

        //------------------------------------------------------

        public static void FillTable(DataTableWriterSerializer table, string rawFilePath, int index,
            ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            Run run = new Run(rawFilePath);
            RunLayer layer = run.GetPosLayer();
            var rawFile = run.RawFile;
            // For any raw file that is not a Bruker TDF file, the method returns before adding any
            // rows, and the table is left untouched.
            if (!(rawFile is BrukerTdfRawFile)) return;
            // The metadata file is looked for directly inside the raw file's path. For example, a
            // path of sample.d is combined with analysis.tdf.
            string tdfFilename = Path.Combine(rawFile.Path, "analysis.tdf");
            TdfRawFileData data =
                PluginRawBrukerTdf.BrukerTdfRawFile.ReadFromSql(tdfFilename);
            PasefFrameMsMsInfo[] frameMsMsInfos = data.pasefFrameMsMsInfos;
            for (var i = 0; i < frameMsMsInfos.Length; i++)
            {
                DataRow2 row = table.NewRow();
                PasefFrameMsMsInfo info = frameMsMsInfos[i];
                row["Raw file"] = layer.RawFileName;
                row["Frame"] = info.Frame;
                row["Precursor"] = info.Precursor;
                // The IsolationMz column is filled from the record's trigger mass.
                row["IsolationMz"] = info.TriggerMass;
                row["IsolationWidth"] = info.IsolationWidth;
                row["ScanNumBegin"] = info.ScanNumBegin;
                row["ScanNumEnd"] = info.ScanNumEnd;
                row["CollisionEnergy"] = info.CollisionEnergy;
                // Index is the record's zero-based position in the array read from the file, not a
                // value stored in the TDF data.
                row["Index"] = i;
                table.AddRow(row);
            }
        }
    }
}
