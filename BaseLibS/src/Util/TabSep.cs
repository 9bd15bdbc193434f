using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Util {
	/// <summary>
	/// Reading columns of a separated text file whose first line holds the column names.
	/// </summary>
	public static class TabSep {
		public static string[] GetColumnNames(string file, char separator = '\t') {
			using (StreamReader reader = FileUtils.GetReader(file)) {
				string line = reader.ReadLine();
				return line == null ? new string[0] : line.Split(separator).Select(s => s.Trim()).ToArray();
			}
		}

		public static string[] GetColumn(string columnName, string file, char separator = '\t') {
			return GetColumns(new[] {columnName}, file, 0, separator)[0];
		}

		public static double[] GetDoubleColumn(string columnName, string file, char separator = '\t') {
			return GetColumn(columnName, file, separator).Select(Parser.Double).ToArray();
		}

		public static int[] GetIntColumn(string columnName, string file, char separator = '\t') {
			return GetColumn(columnName, file, separator).Select(Parser.Int).ToArray();
		}

		/// <summary>
		/// The named columns, one array each, skipping the given number of lines after the header
		/// and lines that start with '#'. Missing entries of short lines are empty.
		/// </summary>
		public static string[][] GetColumns(string[] columnNames, string file, int nskip, char separator = '\t') {
			string[] header = GetColumnNames(file, separator);
			int[] indices = columnNames.Select(n => Array.IndexOf(header, n)).ToArray();
			for (int i = 0; i < indices.Length; i++) {
				if (indices[i] < 0) {
					throw new ArgumentException("Column '" + columnNames[i] + "' not found in " + file);
				}
			}
			List<string>[] result = columnNames.Select(n => new List<string>()).ToArray();
			using (StreamReader reader = FileUtils.GetReader(file)) {
				reader.ReadLine();
				for (int i = 0; i < nskip; i++) {
					reader.ReadLine();
				}
				string line;
				while ((line = reader.ReadLine()) != null) {
					if (line.StartsWith("#")) {
						continue;
					}
					string[] w = line.Split(separator);
					for (int j = 0; j < indices.Length; j++) {
						result[j].Add(indices[j] < w.Length ? w[indices[j]].Trim() : "");
					}
				}
			}
			return result.Select(l => l.ToArray()).ToArray();
		}
	}
}
