namespace BaseLibS.Table {
	/// <summary>
	/// A table that rows can be added to.
	/// </summary>
	public interface IDataTable : ITable {
		DataRow2 NewRow();
		void AddRow(DataRow2 row);
	}
}
