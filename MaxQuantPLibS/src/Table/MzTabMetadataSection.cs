/*
 * Writes the metadata section of an mzTab export as a three-column table of marker, key and value
 * rows. Fill adds rows one at a time through AddRow, which puts the literal MTD marker in the
 * first column, so the call order is the output order. Version, mode and type are fixed constants,
 * and no other row takes a value. The virtual table is constructed with a row count of 1.
 */
using MaxQuantLibS.Base;

using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Table
{
    internal class MzTabMetadataSection : VirtualDataTable
    {
        private readonly CombinedData combinedData;

        /// <summary>
        /// The fixed name, an empty description and a row count of 1 are passed to the base.
        /// </summary>
        public MzTabMetadataSection(CombinedData combinedData) : base("MzTab Metadata", "", 1)
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(long row)
        {
            return null;
        }

        /// <summary>
        /// All three columns are declared Text, and they receive string values.
        /// </summary>
        public static void CreateColumns(DataTableWriterSerializer table, CombinedData combinedData, MaxQuantParams mqpar)
        {
            // AddRow sets cells by these exact column names, so they must match the names used
            // there.
            table.AddColumn("MTD", 60, ColumnType.Text);
            table.AddColumn("Key", 60, ColumnType.Text);
            table.AddColumn("Value", 60, ColumnType.Text);
        }

        /// <summary>
        /// The first three rows carry the constant version, mode and type. After them, keys such as
        /// description, mzTab-ID, title and the four colunit entries appear in this order with
        /// empty values, mixed with rows whose key is also empty.
        /// </summary>
        public static void Fill(DataTableWriterSerializer table, CombinedData combinedData, MaxQuantParams mqpar, string combinedFolder)
        {
            // These values are literals and are not read from combinedData, mqpar or
            // combinedFolder.
            AddRow("mzTab-version", "1.0.0", table);
            AddRow("mzTab-mode", "Complete", table);
            AddRow("mzTab-type", "Identification", table);
            AddRow("description", "", table);

            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);

            AddRow("mzTab-ID", "", table);
            AddRow("title", "", table);

            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);

            AddRow("", "", table);

            AddRow("", "", table);

            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);

            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);
            AddRow("", "", table);

            AddRow("colunit_protein", "", table);

            AddRow("colunit_peptide", "", table);

            // PSM
            AddRow("colunit_psm", "", table);

            // Small molecules
            AddRow("colunit_small_molecule", "", table);
        }

        /// <summary>
        /// Each call appends exactly one row, so the order of calls in Fill is the row order. The
        /// MTD, Key and Value columns must already exist from CreateColumns.
        /// </summary>
        private static void AddRow(string key, string value, DataTableWriterSerializer table)
        {
            var row = table.NewRow();
            row["MTD"] = "MTD";
            row["Key"] = key;
            row["Value"] = value;

            table.AddRow(row);
        }
    }
}
