/*
 * Holds the rows in memory as a list of DataRow2 objects and answers the table interface from that
 * list, while the column definitions come from the base class. AddColumn widens every existing
 * row, so each row's item array keeps one slot per column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Table {
	/// <summary>
	/// A table held in memory, row by row.
	/// </summary>
	[Serializable]
	public class DataTable2 : TableModelBase, IDataTable {
		public DataTable2(string name) : this(name, "") { }
		public DataTable2(string name, string description) : base(name, description) { }

		public List<DataRow2> Rows { get; } = new List<DataRow2>();
		public override long RowCount => Rows.Count;

		public override void AddColumn(string name, int width, ColumnType type, string description = "") {
			base.AddColumn(name, width, type, description);
			foreach (DataRow2 row in Rows) {
				object[] items = row.ItemArray;
				// Array.Resize keeps the old entries and leaves the new slot null; for example,
				// going from 3 to 4 columns gives items[3] = null.
				Array.Resize(ref items, ColumnCount);
				row.ItemArray = items;
			}
		}

		public void AddRow(DataRow2 row) => Rows.Add(row);
		public DataRow2 GetRow(long row) => Rows[(int) row];
		public void RemoveRow(long row) => Rows.RemoveAt((int) row);

		public void RemoveRows(IList<int> rows) {
			// Removing distinct indices from highest to lowest keeps the lower indices valid; for
			// example, {1, 3, 1} removes row 3 and then row 1.
			foreach (int row in rows.Distinct().OrderByDescending(r => r)) {
				Rows.RemoveAt(row);
			}
		}

		public override void Clear() => Rows.Clear();
		public override object GetEntry(long row, int col) => Rows[(int) row][col];
		public override void SetEntry(long row, int col, object value) => Rows[(int) row][col] = value;
	}
}
