/*
 * Read and write access to a table: column metadata by column index, and entries by a long row
 * index together with a column index or a column name.
 */
namespace BaseLibS.Table {
	public interface ITableModel {
		string Name { get; set; }
		string Description { get; set; }
		long RowCount { get; }
		int ColumnCount { get; }
		string GetColumnName(int col);
		string GetColumnDescription(int col);
		ColumnType GetColumnType(int col);
		int GetColumnWidth(int col);
		int GetColumnIndex(string name);
		object GetEntry(long row, int col);
		object GetEntry(long row, string colName);
		void SetEntry(long row, int col, object value);
		void SetEntry(long row, string colName, object value);
	}
}
