/*
 * Defines the raw-file table columns and moves the experimental design between that table and
 * parallel arrays. Create and EnsureColumns build the columns, AddRow and Write fill the rows, and
 * Read and GetFilePaths read them back. An empty Fraction cell and NoFraction stand for each other
 * in both directions.
 */
using System.Collections.Generic;
using BaseLibS.Table;
using MaxQuantLib.Data;

namespace MaxQuantLib.Table {
    /// <summary>
    /// The layout of the raw file table of the main window (one row per raw file) and the reading and
    /// writing of its rows. A fraction of NoFraction means the file has no fraction (an empty cell).
    /// </summary>
    public static class RawFileTable {
        public const string File = "File";
        public const string Exists = "Exists";
        public const string Size = "Size";
        public const string DataFormat = "Data format";
        public const string ParameterGroup = "Parameter group";
        public const string Experiment = "Experiment";
        public const string Fraction = "Fraction";
        public const string Ptm = "PTM";
        /// <summary>
        /// short.MaxValue is used as the marker for no fraction, so it cannot be stored as a real
        /// fraction number.
        /// </summary>
        public const short NoFraction = short.MaxValue;

        public static DataTable2 Create() {
            DataTable2 table = new DataTable2("Raw files", "The raw files of the analysis with their experimental design");
            EnsureColumns(table);
            return table;
        }

        /// <summary>
        /// Adds the columns of the layout that the table lacks.
        /// </summary>
        public static void EnsureColumns(DataTable2 table) {
            // Each column is added only if missing, so this can run on an existing table. On a new
            // table the order of these calls sets the column order.
            Add(table, File, 300, ColumnType.Text, "Path of the raw file");
            Add(table, Exists, 50, ColumnType.Boolean, "Whether the raw file exists");
            Add(table, Size, 90, ColumnType.Integer, "Size of the raw data in bytes");
            Add(table, DataFormat, 90, ColumnType.Text, "Format of the raw data");
            Add(table, ParameterGroup, 100, ColumnType.Integer, "Index of the parameter group of the file");
            Add(table, Experiment, 120, ColumnType.Text, "Name of the experiment the file belongs to");
            Add(table, Fraction, 70, ColumnType.Integer, "Fraction number (empty: no fraction)");
            Add(table, Ptm, 50, ColumnType.Boolean, "Whether the file is a PTM-enriched sample");
        }

        private static void Add(DataTable2 table, string name, int width, ColumnType type, string description) {
            if (table.GetColumnIndex(name) < 0) {
                table.AddColumn(name, width, type, description);
            }
        }

        public static void AddRow(DataTable2 table, string path, int group, string experiment, short fraction, bool ptm) {
            // Exists, Size and Format are read from the file through RawFileInfo when the row is
            // added, not when it is shown.
            RawFileInfo info = new RawFileInfo(path);
            DataRow2 row = table.NewRow();
            row[File] = path;
            row[Exists] = info.Exists;
            row[Size] = info.Size;
            row[DataFormat] = info.Format;
            row[ParameterGroup] = group;
            row[Experiment] = experiment ?? "";
            row[Fraction] = FractionEntry(fraction);
            row[Ptm] = ptm;
            table.AddRow(row);
        }

        /// <summary>
        /// The table entry for a fraction: empty for NoFraction.
        /// </summary>
        public static object FractionEntry(short fraction) {
            // NoFraction becomes null, which is the empty cell. Any other value is boxed as a
            // short.
            return fraction == NoFraction ? null : (object) fraction;
        }

        public static string[] GetFilePaths(ITableModel table) {
            string[] result = new string[table.RowCount];
            for (int i = 0; i < result.Length; i++) {
                // A direct cast: a null entry stays null, and a non-string entry throws
                // InvalidCastException.
                result[i] = (string) table.GetEntry(i, File);
            }
            return result;
        }

        public static void Read(ITableModel table, out string[] filePaths, out int[] groupIndices,
            out string[] experiments, out short[] fractions, out bool[] ptms) {
            int n = (int) table.RowCount;
            filePaths = new string[n];
            groupIndices = new int[n];
            experiments = new string[n];
            fractions = new short[n];
            ptms = new bool[n];
            for (int i = 0; i < n; i++) {
                filePaths[i] = (string) table.GetEntry(i, File);
                groupIndices[i] = ToInt(table.GetEntry(i, ParameterGroup));
                experiments[i] = (string) table.GetEntry(i, Experiment) ?? "";
                object f = table.GetEntry(i, Fraction);
                // An empty cell reads back as NoFraction. Other values go through ToInt and an
                // unchecked cast to short, which wraps values outside the short range.
                fractions[i] = f == null ? NoFraction : (short) ToInt(f);
                object p = table.GetEntry(i, Ptm);
                // Only a stored true counts. Null or non-bool entries read as false.
                ptms[i] = p is bool b && b;
            }
        }

        /// <summary>
        /// Replaces the rows of the table by the given files.
        /// </summary>
        public static void Write(DataTable2 table, IList<string> filePaths, IList<int> groupIndices,
            IList<string> experiments, IList<short> fractions, IList<bool> ptms) {
            // Rows are rebuilt from filePaths alone. Any other list may be null or shorter, and
            // missing entries default to group 0, an empty experiment, NoFraction and false.
            table.Clear();
            for (int i = 0; i < filePaths.Count; i++) {
                AddRow(table, filePaths[i], groupIndices != null && i < groupIndices.Count ? groupIndices[i] : 0,
                    experiments != null && i < experiments.Count ? experiments[i] : "",
                    fractions != null && i < fractions.Count ? fractions[i] : NoFraction,
                    ptms != null && i < ptms.Count && ptms[i]);
            }
        }

        /// <summary>
        /// Tolerant conversion of a cell value: null gives 0, long and double are truncated (3.9
        /// gives 3), and a string that does not parse gives 0. Any other type goes to
        /// Convert.ToInt32, which can throw.
        /// </summary>
        private static int ToInt(object o) {
            switch (o) {
                case null: return 0;
                case int i: return i;
                case short s: return s;
                case long l: return (int) l;
                case double d: return (int) d;
                case string str: return int.TryParse(str, out int v) ? v : 0;
                default: return System.Convert.ToInt32(o);
            }
        }
    }
}
