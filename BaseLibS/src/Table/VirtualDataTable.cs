using System;

namespace BaseLibS.Table {
	/// <summary>
	/// A table whose rows are not held but produced on demand by <see cref="GetRowData"/>.
	/// Entries that are set are kept on top of the produced rows.
	/// </summary>
	public abstract class VirtualDataTable : TableModelBase {
		private long rowCount;
		private readonly System.Collections.Generic.Dictionary<long, object[]> edited =
			new System.Collections.Generic.Dictionary<long, object[]>();

		protected VirtualDataTable(string name, string description, long rowCount) : base(name, description) {
			this.rowCount = rowCount;
		}

		public abstract object[] GetRowData(long row);

		public override long RowCount => rowCount;

		public override void Clear() {
			rowCount = 0;
			edited.Clear();
		}

		public override object GetEntry(long row, int col) {
			object[] data = GetRow(row);
			return data == null || col >= data.Length ? null : data[col];
		}

		public override void SetEntry(long row, int col, object value) {
			if (!edited.TryGetValue(row, out object[] data)) {
				object[] orig = GetRowData(row);
				data = new object[Math.Max(ColumnCount, orig?.Length ?? 0)];
				orig?.CopyTo(data, 0);
				edited.Add(row, data);
			}
			data[col] = value;
		}

		private object[] GetRow(long row) => edited.TryGetValue(row, out object[] data) ? data : GetRowData(row);
	}
}
