using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BaseLibS.Util;

namespace BaseLibS.Table {
	/// <summary>
	/// A table that is not held in memory: each added row is written at once as one tab-separated
	/// line to the text file and, in binary form, to the serialization file. The start position of
	/// each row in the serialization file is recorded (<see cref="GetFilePos"/>), so that single rows
	/// can be read back later with <see cref="ReadRow(string, long)"/>.
	/// </summary>
	public class DataTableWriterSerializer : TableModelBase, IDataTable, IDisposable {
		private readonly string filenameTxt;
		private readonly bool append;
		private readonly bool verboseColumnHeaders;
		private readonly bool omitHeader;
		private StreamWriter txtWriter;
		private BinaryWriter serWriter;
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
				serWriter = new BinaryWriter(new FileStream(filenameSer, append ? FileMode.Append : FileMode.Create,
					FileAccess.Write));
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
				serWriter.Flush();
				filePos.Add(serWriter.BaseStream.Position);
				WriteRow(serWriter, items, ColumnCount);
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

		private enum EntryKind : byte { Null, String, Int, Long, Double, Float, Bool, StringArray, IntArray, DoubleArray }

		public static void WriteRow(BinaryWriter writer, object[] items, int ncolumns) {
			writer.Write(ncolumns);
			for (int i = 0; i < ncolumns; i++) {
				object value = i < items.Length ? items[i] : null;
				switch (value) {
					case null:
						writer.Write((byte) EntryKind.Null);
						break;
					case int x:
						writer.Write((byte) EntryKind.Int);
						writer.Write(x);
						break;
					case long x:
						writer.Write((byte) EntryKind.Long);
						writer.Write(x);
						break;
					case double x:
						writer.Write((byte) EntryKind.Double);
						writer.Write(x);
						break;
					case float x:
						writer.Write((byte) EntryKind.Float);
						writer.Write(x);
						break;
					case bool x:
						writer.Write((byte) EntryKind.Bool);
						writer.Write(x);
						break;
					case string[] x:
						writer.Write((byte) EntryKind.StringArray);
						FileUtils.Write(x, writer);
						break;
					case int[] x:
						writer.Write((byte) EntryKind.IntArray);
						FileUtils.Write(x, writer);
						break;
					case double[] x:
						writer.Write((byte) EntryKind.DoubleArray);
						FileUtils.Write(x, writer);
						break;
					case string x:
						writer.Write((byte) EntryKind.String);
						writer.Write(x);
						break;
					default:
						writer.Write((byte) EntryKind.String);
						writer.Write(ToText(value));
						break;
				}
			}
		}

		public static object[] ReadRow(BinaryReader reader) {
			int n = reader.ReadInt32();
			object[] result = new object[n];
			for (int i = 0; i < n; i++) {
				switch ((EntryKind) reader.ReadByte()) {
					case EntryKind.Null:
						break;
					case EntryKind.String:
						result[i] = reader.ReadString();
						break;
					case EntryKind.Int:
						result[i] = reader.ReadInt32();
						break;
					case EntryKind.Long:
						result[i] = reader.ReadInt64();
						break;
					case EntryKind.Double:
						result[i] = reader.ReadDouble();
						break;
					case EntryKind.Float:
						result[i] = reader.ReadSingle();
						break;
					case EntryKind.Bool:
						result[i] = reader.ReadBoolean();
						break;
					case EntryKind.StringArray:
						result[i] = FileUtils.ReadStringArray(reader);
						break;
					case EntryKind.IntArray:
						result[i] = FileUtils.ReadInt32Array(reader);
						break;
					case EntryKind.DoubleArray:
						result[i] = FileUtils.ReadDoubleArray(reader);
						break;
					default:
						throw new InvalidDataException("Unknown entry kind in serialized row.");
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the row that starts at the given position (one of <see cref="GetFilePos"/>) of a serialization file.
		/// </summary>
		public static object[] ReadRow(string filenameSer, long pos) {
			using (BinaryReader reader = new BinaryReader(File.OpenRead(filenameSer))) {
				reader.BaseStream.Seek(pos, SeekOrigin.Begin);
				return ReadRow(reader);
			}
		}
	}
}
