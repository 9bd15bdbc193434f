using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace BaseLibS.Table {
	/// <summary>
	/// A table that is not held in memory: each added row is written at once as one tab-separated
	/// line to the text file and, as an object array serialized with a <see cref="BinaryFormatter"/>, to
	/// the serialization file. The start position of each row in the serialization file is recorded
	/// (<see cref="GetFilePos"/>), so that single rows can be read back later by seeking there and
	/// deserializing one object array.
	/// </summary>
	public class DataTableWriterSerializer : TableModelBase, IDataTable, IDisposable {
		private readonly string filenameTxt;
		private readonly bool append;
		private readonly bool verboseColumnHeaders;
		private readonly bool omitHeader;
		private StreamWriter txtWriter;
		private FileStream serWriter;
		private readonly BinaryFormatter formatter = new BinaryFormatter();
		private readonly List<long> filePos = new List<long>();
		private long rowCount;

		public DataTableWriterSerializer(string filenameTxt, string filenameSer, bool verboseColumnHeaders) :
			this(filenameTxt, filenameSer, false, true, verboseColumnHeaders, false) { }

		/// <param name="append">Rows are appended to existing files and no header is written.</param>
		/// <param name="writeSer">Whether the serialization file is written.</param>
		/// <param name="omitHeader">No header line is written at all.</param>
		public DataTableWriterSerializer(string filenameTxt, string filenameSer, bool append, bool writeSer,
			bool verboseColumnHeaders, bool omitHeader) : base(Path.GetFileNameWithoutExtension(filenameTxt), "") {
			this.filenameTxt = filenameTxt;
			this.append = append && File.Exists(filenameTxt);
			this.verboseColumnHeaders = verboseColumnHeaders;
			this.omitHeader = omitHeader;
			txtWriter = new StreamWriter(new FileStream(filenameTxt, this.append ? FileMode.Append : FileMode.Create,
				FileAccess.Write), new UTF8Encoding(false));
			if (writeSer && !string.IsNullOrEmpty(filenameSer)) {
				serWriter = new FileStream(filenameSer, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
			}
		}

		public override long RowCount => rowCount;

		public override void AddColumn(string name, int width, ColumnType type, string description = "") {
			if (rowCount > 0) {
				throw new InvalidOperationException("Columns must be defined before rows are added.");
			}
			base.AddColumn(name, width, type, description);
		}

		public void AddRow(DataRow2 row) {
			if (rowCount == 0 && !append && !omitHeader) {
				WriteHeader();
			}
			object[] items = row.ItemArray;
			StringBuilder line = new StringBuilder();
			for (int i = 0; i < ColumnCount; i++) {
				if (i > 0) {
					line.Append('\t');
				}
				line.Append(ToText(i < items.Length ? items[i] : null));
			}
			txtWriter.WriteLine(line.ToString());
			if (serWriter != null) {
				filePos.Add(serWriter.Position);
				object[] values = new object[ColumnCount];
				Array.Copy(items, values, Math.Min(items.Length, values.Length));
				formatter.Serialize(serWriter, values);
			}
			rowCount++;
		}

		/// <summary>
		/// The rows are not held, so there is nothing to drop; rows already written stay in the files.
		/// </summary>
		public override void Clear() {
			txtWriter?.Flush();
		}

		public long[] GetFilePos() => filePos.ToArray();

		public void Close() {
			if (txtWriter != null && rowCount == 0 && !append && !omitHeader) {
				WriteHeader();
			}
			txtWriter?.Close();
			txtWriter = null;
			serWriter?.Close();
			serWriter = null;
		}

		public void Dispose() => Close();

		public override object GetEntry(long row, int col) {
			throw new NotSupportedException("Rows of " + filenameTxt + " are written, not held.");
		}

		public override void SetEntry(long row, int col, object value) {
			throw new NotSupportedException("Rows of " + filenameTxt + " are written, not held.");
		}

		private void WriteHeader() {
			txtWriter.WriteLine(string.Join("\t", columnNames));
			if (verboseColumnHeaders) {
				txtWriter.WriteLine("#!{Description}" + string.Join("\t", columnDescriptions));
			}
		}

		public static string ToText(object value) {
			switch (value) {
				case null:
					return "";
				case string s:
					return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
				case double d:
					return FormatDouble(d);
				case float f:
					return FormatDouble(f);
				case decimal m:
					return m.ToString(CultureInfo.InvariantCulture);
				case bool b:
					return b ? "True" : "False";
				case IFormattable fo:
					return fo.ToString(null, CultureInfo.InvariantCulture);
				case IEnumerable e:
					List<string> parts = new List<string>();
					foreach (object o in e) {
						parts.Add(ToText(o));
					}
					return string.Join(";", parts);
				default:
					return ToText(value.ToString());
			}
		}

		private static string FormatDouble(double d) {
			if (double.IsNaN(d)) {
				return "NaN";
			}
			if (double.IsPositiveInfinity(d)) {
				return "Infinity";
			}
			if (double.IsNegativeInfinity(d)) {
				return "-Infinity";
			}
			return d.ToString(CultureInfo.InvariantCulture);
		}
	}
}
