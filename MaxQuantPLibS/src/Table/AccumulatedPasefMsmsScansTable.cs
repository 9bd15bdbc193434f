/*
 * Presents accumulated PASEF MS/MS scan rows served by a server session as a virtual table. The
 * row count is requested from the session once, in the constructor. Each GetRowData call forwards
 * the requested index to the session and returns its array as is. Separately, the static
 * CreateColumns declares the layout used when the table is written, at present a single
 * categorical raw file column.
 */
using BaseLibS.Table;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MsLib.Data.Protein;

namespace MaxQuantPLibS.Table
{
    public class AccumulatedPasefMsmsScansTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;

        //------------------------------------------------------

        public AccumulatedPasefMsmsScansTable(string name, IServerSessionProxy serverSession) :
            base(name, "", serverSession.GetShotgunAccumulatedPasefMsmsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        //------------------------------------------------------
        // VirtualDataAccess
        //------------------------------------------------------

        public override object[] GetRowData(long row)
        {
            // The index reaches the session unchecked, so callers should keep it below the count
            // fetched in the constructor.
            return serverSession.GetShotgunAccumulatedPasefMsmsScansTableRow(row);
        }

        //------------------------------------------------------

        public static void CreateColumns(DataTableWriterSerializer table, MaxQuantParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Categorical,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
        }

        //------------------------------------------------------

        public static void FillTable(DataTableWriterSerializer table, string mqparFilePath, int index,
            ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            
        }
    }
}
