using System;
using System.Collections.Generic;

namespace BaseLibS.Table {
	/// <summary>
	/// One row of a table: one entry per column, addressed by column index or column name.
	/// </summary>
	[Serializable]
	public class DataRow2 {
		private readonly Dictionary<string, int> nameMap;

		public DataRow2(int ncolumns, Dictionary<string, int> nameMap) {
			ItemArray = new object[ncolumns];
			this.nameMap = nameMap;
		}

		public object[] ItemArray { get; set; }

		public object this[int col] {
			get => ItemArray[col];
			set => ItemArray[col] = value;
		}

		public object this[string colName] {
			get => ItemArray[GetIndex(colName)];
			set => ItemArray[GetIndex(colName)] = value;
		}

		/// <summary>
		/// Stores the value rounded to the given number of decimal digits (NaN and infinities as they are).
		/// </summary>
		public void SetDouble(string colName, double value, int digits) {
			this[colName] = double.IsNaN(value) || double.IsInfinity(value) ? value : Math.Round(value, digits);
		}

		private int GetIndex(string colName) {
			if (!nameMap.TryGetValue(colName, out int index)) {
				throw new ArgumentException("Unknown column: " + colName);
			}
			return index;
		}
	}
}
