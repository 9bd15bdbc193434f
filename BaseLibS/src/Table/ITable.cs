namespace BaseLibS.Table {
	/// <summary>
	/// A table whose columns can be defined.
	/// </summary>
	public interface ITable : ITableModel {
		void AddColumn(string name, int width, ColumnType type, string description = "");
		void Clear();
	}
}
