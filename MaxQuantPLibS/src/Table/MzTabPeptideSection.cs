/*
 * Builds a peptide section with one row per identified peptide in CombinedData. The row count is
 * fixed from PeptideCount at construction, and GetRowData pulls each row from CombinedData on
 * demand. Separately, the static CreateColumns declares the PEH column, and Fill rebuilds the
 * whole table into that column.
 */
using BaseLibS.Table;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;

namespace MaxQuantPLibS.Table
{
    public class MzTabPeptideSection : VirtualDataTable
    {
        private readonly CombinedData combinedData;
        private const int cleaveWindowHalf = 8;

        // ---------------------------------------------------------

        public MzTabPeptideSection(CombinedData combinedData)
            : base("Peptides", "", combinedData.PeptideCount)
        {
            this.combinedData = combinedData;
        }

        // ---------------------------------------------------------
        // VirtualDataTable
        // ---------------------------------------------------------

        public override object[] GetRowData(long row)
        {            
            // The long index is narrowed to int because CombinedData addresses peptides by int, so
            // rows 0 to PeptideCount-1 map straight to peptide positions.
            return combinedData.GetPeptideTableRow((int)row);
        }

        //------------------------------------------------------
        // columns
        //------------------------------------------------------

        public static void CreateColumns(ITable table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            string[] internalMods = combinedData.GetInternalModifications();
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;

            table.Description =
                "The peptides table contains information on the identified peptides in the processed raw-files.";
            table.AddColumn("PEH", 60, ColumnType.Text);               
        }

        public static void Fill(IDataTable table, CombinedData combinedData, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            // Clearing first means a repeated Fill leaves one set of rows rather than appending a
            // second set.
            table.Clear();

            var hasProteinNames = combinedData.HasProteinNames;
            var hasGeneNames = combinedData.HasGeneNames;
            string[] internalMods = combinedData.GetInternalModifications();

            for (int row = 0; row < combinedData.PeptideCount; row++)
            {
                DataRow2 row0 = table.NewRow();
                IdentifiedPeptide peptide = combinedData.GetPeptideAt(row);
                MsmsHit bestPeptidePsm = peptide.GetBestPeptideHit();

                int[] proteinGroupIds = PeptideTable.GetProteinGroupIds(peptide, combinedData);
                // Only the first protein group id is used, so every peptide must carry at least
                // one id, or this indexing throws.
                ProteinGroup firstProteinGroup = combinedData.GetProteinGroupAt(proteinGroupIds[0]);

                // Every row holds the constant PEP marker under the PEH header, following the
                // mzTab prefixes for the peptide header and peptide lines.
                row0["PEH"] = "PEP";
                table.AddRow(row0);
            }
        }
    }
}
