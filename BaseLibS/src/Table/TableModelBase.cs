/*
 * Keeps column definitions in parallel lists, where position i of each list describes column i and
 * nameMap maps a name to that i. Subclasses supply the row storage through RowCount, GetEntry,
 * SetEntry and Clear. The name-based entry methods resolve the name to an index and then call
 * them. NewRow hands each row this same nameMap object, so a row finds columns by name through it.
 */
using System;
using System.Collections.Generic;

namespace BaseLibS.Table {
	/// <summary>
	/// Column definitions shared by the table implementations.
	/// </summary>
	[Serializable]
	public abstract class TableModelBase : ITable {
		protected readonly List<string> columnNames = new List<string>();
		protected readonly List<string> columnDescriptions = new List<string>();
		protected readonly List<ColumnType> columnTypes = new List<ColumnType>();
		protected readonly List<int> columnWidths = new List<int>();
		protected readonly Dictionary<string, int> nameMap = new Dictionary<string, int>();

		protected TableModelBase(string name, string description) {
			Name = name;
			Description = description;
		}

		public string Name { get; set; }
		public string Description { get; set; }
		public abstract long RowCount { get; }
		public int ColumnCount => columnNames.Count;
		public string GetColumnName(int col) => columnNames[col];
		public string GetColumnDescription(int col) => columnDescriptions[col];
		public ColumnType GetColumnType(int col) => columnTypes[col];
		public int GetColumnWidth(int col) => columnWidths[col];
		/// <summary>
		/// Unlike ColumnIndexOf, an unknown name gives -1 here instead of an exception.
		/// </summary>
		public int GetColumnIndex(string name) => nameMap.TryGetValue(name, out int index) ? index : -1;

		public virtual void AddColumn(string name, int width, ColumnType type, string description = "") {
			// A duplicate name is rejected before any list changes, so all the lists keep the same
			// length.
			if (nameMap.ContainsKey(name)) {
				throw new ArgumentException("Column exists already: " + name);
			}
			// The new index is the count before adding; for example, the third column gets index
			// 2.
			nameMap.Add(name, columnNames.Count);
			columnNames.Add(name);
			columnWidths.Add(width);
			columnTypes.Add(type);
			// A null description is stored as "".
			columnDescriptions.Add(description ?? "");
		}

		public abstract void Clear();
		public abstract object GetEntry(long row, int col);
		public abstract void SetEntry(long row, int col, object value);

		public object GetEntry(long row, string colName) => GetEntry(row, ColumnIndexOf(colName));
		public void SetEntry(long row, string colName, object value) => SetEntry(row, ColumnIndexOf(colName), value);

		public DataRow2 NewRow() => new DataRow2(ColumnCount, nameMap);

		protected int ColumnIndexOf(string colName) {
			if (!nameMap.TryGetValue(colName, out int index)) {
				throw new ArgumentException("Unknown column: " + colName);
			}
			return index;
		}
	}
}
