/*
 * Describes each search-engine table as an array of Column entries and converts between three
 * forms of a row: file cells, DataTable2 rows and side-panel parameters. The public methods for
 * each table only choose its column array and pass it to shared private helpers, which append the
 * three audit columns. Recalculate recognises a table by the reference identity of its column
 * array, and NormalizeChoice recognises a list by that of its choices array, so these arrays must
 * be passed as they are and never copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BaseLib.Param;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;

namespace MaxQuantPLib.AndromedaConf {
	/// <summary>
	/// Reads, writes and edits the four search-engine configuration tables (modifications, proteases,
	/// sequence databases, cross-linkers). Each table is kept as a tab-separated text file with a
	/// header line in the "andromeda" folder of the configuration path (<see cref="SearchTableFiles"/>,
	/// which <see cref="Tables"/> reads too). While no file has been saved yet, a table starts from
	/// the current entries of <see cref="Tables"/>, i.e. the built-in definitions.
	/// </summary>
	public static class AndromedaConfigUtil {
		/// <summary>
		/// A column's Kind decides its DataTable2 type, how a file cell is parsed and which
		/// side-panel parameter edits it.
		/// </summary>
		private enum Kind {
			Text,
			Choice,
			Bool,
			Integer,
			Number,
			Date,
			Computed
		}

		/// <summary>
		/// The name serves as the file header, as the row key and as the parameter name. Choices is
		/// used only by Choice columns.
		/// </summary>
		private class Column {
			public readonly string name;
			public readonly Kind kind;
			public readonly int width;
			public readonly string[] choices;

			public Column(string name, Kind kind, int width, params string[] choices) {
				this.name = name;
				this.kind = kind;
				this.width = width;
				this.choices = choices;
			}

			/// <summary>
			/// Date cells are stamped by code and Computed cells are derived from a composition, so
			/// the side panel neither shows nor writes them.
			/// </summary>
			public bool Editable => kind != Kind.Date && kind != Kind.Computed;

			/// <summary>
			/// Computed shares Double with Number. Date falls to String, although its cells hold
			/// DateTime values (see NewDefaultRow and Parse).
			/// </summary>
			public ColumnType ColumnType {
				get {
					switch (kind) {
						case Kind.Bool: return ColumnType.Boolean;
						case Kind.Integer: return ColumnType.Integer;
						case Kind.Number:
						case Kind.Computed: return ColumnType.Double;
						default: return ColumnType.String;
					}
				}
			}
		}

		private const string creationDate = "Creation date";
		private const string lastModified = "Last modified";
		private const string user = "User";
		/// <summary>
		/// The same format is used to write dates and to parse them, so a saved date reads back to
		/// the second.
		/// </summary>
		private const string dateFormat = "yyyy-MM-dd HH:mm:ss";

		/// <summary>
		/// Appended after each table's own columns, in the table, in the file and on reading, so
		/// every row carries them.
		/// </summary>
		private static readonly Column[] audit = {
			new Column(creationDate, Kind.Date, 120), new Column(lastModified, Kind.Date, 120), new Column(user, Kind.Text, 80)
		};

		/// <summary>
		/// Fill gives a new row the first entry, anywhere. A SingleChoiceParam index refers to this
		/// order.
		/// </summary>
		private static readonly string[] positions = {
			ModificationPosition.anywhere.ToString(), ModificationPosition.proteinNterm.ToString(),
			ModificationPosition.proteinCterm.ToString(), ModificationPosition.anyNterm.ToString(),
			ModificationPosition.anyCterm.ToString(), ModificationPosition.notNterm.ToString(),
			ModificationPosition.notCterm.ToString(), ModificationPosition.notTerm.ToString()
		};

		/// <summary>
		/// GetValues lists aliased members separately, but each alias prints the same name, so
		/// Distinct keeps every name once.
		/// </summary>
		private static readonly string[] modTypes = Enum.GetValues(typeof(ModificationType)).Cast<ModificationType>()
			.Select(t => t.ToString()).Distinct().ToArray();

		/// <summary>
		/// Delta mass is always derived from Composition and never edited.
		/// </summary>
		private static readonly Column[] modificationColumns = {
			new Column("Name", Kind.Text, 180), new Column("Description", Kind.Text, 180),
			new Column("Composition", Kind.Text, 140), new Column("Delta mass", Kind.Computed, 90),
			new Column("Position", Kind.Choice, 90, positions), new Column("Type", Kind.Choice, 90, modTypes),
			new Column("Amino acids", Kind.Text, 80), new Column("Neutral losses", Kind.Text, 140),
			new Column("Diagnostic peaks", Kind.Text, 140), new Column("TMT-like correction", Kind.Bool, 60)
		};

		private static readonly Column[] proteaseColumns = {
			new Column("Name", Kind.Text, 120), new Column("Description", Kind.Text, 220),
			new Column("Cleave after", Kind.Text, 70), new Column("Not before", Kind.Text, 70),
			new Column("Cleave before", Kind.Text, 70), new Column("Not after", Kind.Text, 70)
		};

		private static readonly Column[] databaseColumns = {
			new Column("Name", Kind.Text, 180), new Column("Identifier parse rule", Kind.Text, 120),
			new Column("Description parse rule", Kind.Text, 120), new Column("Taxonomy parse rule", Kind.Text, 120),
			new Column("Variation parse rule", Kind.Text, 120), new Column("Modification parse rule", Kind.Text, 120),
			new Column("Taxonomy ID", Kind.Text, 80), new Column("Source", Kind.Text, 120)
		};

		/// <summary>
		/// Linked mass is derived from Linked composition alone.
		/// </summary>
		private static readonly Column[] crosslinkColumns = {
			new Column("Name", Kind.Text, 100), new Column("Specificity 1", Kind.Text, 70),
			new Column("Protein N-term 1", Kind.Bool, 60), new Column("Protein C-term 1", Kind.Bool, 60),
			new Column("Specificity 2", Kind.Text, 70), new Column("Protein N-term 2", Kind.Bool, 60),
			new Column("Protein C-term 2", Kind.Bool, 60), new Column("Linked composition", Kind.Text, 120),
			new Column("Saturated composition", Kind.Text, 120), new Column("Unsaturated composition", Kind.Text, 120),
			new Column("Cleavable", Kind.Bool, 60), new Column("Cleaved composition short", Kind.Text, 120),
			new Column("Cleaved composition long", Kind.Text, 120), new Column("Linked mass", Kind.Computed, 80)
		};

		//------------------------------------------------------ reading

		public static DataTable2 ReadModificationsTable() {
			// Defaults are passed as a function, so the built-in tables are enumerated only when
			// there is no saved file.
			return Read(SearchTableFiles.modifications, modificationColumns,
				() => Tables.ModificationList.Select(SearchTableFiles.ToRow));
		}

		public static DataTable2 ReadProteasesTable() {
			return Read(SearchTableFiles.proteases, proteaseColumns, () => Tables.Enzymes.Values.Select(SearchTableFiles.ToRow));
		}

		public static DataTable2 ReadDatabaseTable() {
			// The default database table has a single contaminants row. Its other columns keep the
			// empty values of NewDefaultRow.
			return Read(SearchTableFiles.databases, databaseColumns, () => new[] {
				new Dictionary<string, string> {
					{"Name", "contaminants.fasta"},
					{"Identifier parse rule", FileUtils.GetContaminantParseRule()},
					{"Description parse rule", FastaFileInfo.defaultDescriptionParseRule},
					{"Source", "Common contaminants"}
				}
			});
		}

		public static DataTable2 ReadCrosslinkTable() {
			return Read(SearchTableFiles.crosslinks, crosslinkColumns,
				() => Tables.CrossLinkers.Values.Select(SearchTableFiles.ToRow));
		}

		private static DataTable2 CreateTable(string name, Column[] columns) {
			DataTable2 table = new DataTable2(name);
			foreach (Column c in columns.Concat(audit)) {
				table.AddColumn(c.name, c.width, c.ColumnType);
			}
			return table;
		}

		/// <summary>
		/// The saved file where there is one, else the built-in rows that defaults gives.
		/// </summary>
		private static DataTable2 Read(string name, Column[] columns,
			Func<IEnumerable<Dictionary<string, string>>> defaults) {
			DataTable2 table = CreateTable(name, columns);
			Column[] all = columns.Concat(audit).ToArray();
			// A null from SearchTableFiles.Read switches to the defaults, but an empty sequence
			// gives an empty table.
			IEnumerable<Dictionary<string, string>> rows = SearchTableFiles.Read(name) ?? defaults();
			foreach (Dictionary<string, string> cells in rows) {
				// Starting from a default row means a column missing from the file keeps an empty
				// value, and missing audit cells keep the current time and user. File keys that
				// match no column are ignored.
				DataRow2 row = NewDefaultRow(table);
				foreach (Column c in all) {
					if (cells.TryGetValue(c.name, out string s)) {
						row[c.name] = Parse(c, s);
					}
				}
				// Recalculation replaces any stored mass, so a Delta mass or Linked mass in the
				// file is never kept.
				Recalculate(row, columns);
				table.AddRow(row);
			}
			return table;
		}

		//------------------------------------------------------ saving

		public static void SaveModificationsTable(DataTable2 table) {
			Save(SearchTableFiles.modifications, modificationColumns, table);
		}

		public static void SaveProteasesTable(DataTable2 table) {
			Save(SearchTableFiles.proteases, proteaseColumns, table);
		}

		public static void SaveDatabaseTable(DataTable2 table) {
			Save(SearchTableFiles.databases, databaseColumns, table);
		}

		public static void SaveCrosslinkTable(DataTable2 table) {
			Save(SearchTableFiles.crosslinks, crosslinkColumns, table);
		}

		/// <summary>
		/// Writes the table and makes <see cref="Tables"/> take up the saved modifications, proteases
		/// and cross-linkers.
		/// </summary>
		private static void Save(string name, Column[] columns, DataTable2 table) {
			Column[] all = columns.Concat(audit).ToArray();
			// The header and each row's cells follow the same order of columns, including audit.
			// Audit values are written as the rows hold them.
			SearchTableFiles.Write(name, all.Select(c => c.name).ToArray(),
				table.Rows.Select(row => all.Select(c => Format(row[c.name])).ToArray()));
			Tables.Reload();
		}

		/// <summary>
		/// The order of cases matters: DateTime and double are both IFormattable, so they must come
		/// before that case. "R" writes a double so it parses back exactly, and the invariant
		/// culture keeps the decimal point whatever the machine's locale.
		/// </summary>
		private static string Format(object value) {
			switch (value) {
				case null: return "";
				case DateTime d: return d.ToString(dateFormat, CultureInfo.InvariantCulture);
				case double x: return x.ToString("R", CultureInfo.InvariantCulture);
				case bool b: return b ? "True" : "False";
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				default: return value.ToString();
			}
		}

		/// <summary>
		/// Bad input never throws. A bad integer gives 0, a bad number NaN and a bad date the
		/// current time, so "abc" in an Integer column reads as 0.
		/// </summary>
		private static object Parse(Column c, string s) {
			switch (c.kind) {
				case Kind.Bool:
					return SearchTableFiles.ParseBool(s);
				case Kind.Integer:
					return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
				case Kind.Number:
				case Kind.Computed:
					return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : double.NaN;
				case Kind.Date:
					return DateTime.TryParseExact(s, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
						? d
						: DateTime.Now;
				case Kind.Choice:
					return NormalizeChoice(c, s);
				default:
					return s;
			}
		}

		/// <summary>
		/// Position and type names have aliases (e.g. PepNTerm and NTermPeptide); a file may hold
		/// another alias than the one the choice list shows, so the name is mapped to the listed one.
		/// </summary>
		private static string NormalizeChoice(Column c, string s) {
			// Enum.TryParse also accepts numeric strings. A number that is no member stays a
			// number string, which CreateParameters then shows as the first choice.
			if (c.choices == positions && Enum.TryParse(s, out ModificationPosition p)) {
				return p.ToString();
			}
			if (c.choices == modTypes && Enum.TryParse(s, out ModificationType t)) {
				return t.ToString();
			}
			return s;
		}

		//------------------------------------------------------ new rows

		/// <summary>
		/// Every cell gets the empty value of its column's kind, so that no cell is null.
		/// </summary>
		private static DataRow2 NewDefaultRow(DataTable2 table) {
			DataRow2 row = table.NewRow();
			for (int i = 0; i < table.ColumnCount; i++) {
				// Works by column type, so Date columns first get "" and are overwritten below.
				switch (table.GetColumnType(i)) {
					case ColumnType.Boolean:
						row[i] = false;
						break;
					case ColumnType.Integer:
						row[i] = 0;
						break;
					case ColumnType.Double:
						row[i] = 0.0;
						break;
					default:
						row[i] = "";
						break;
				}
			}
			// Read overwrites these with the file's values when the file has them.
			row[creationDate] = DateTime.Now;
			row[lastModified] = DateTime.Now;
			row[user] = Environment.UserName;
			return row;
		}

		/// <summary>
		/// Unlike NewDefaultRow, this works from the schema, so Choice cells get their first choice
		/// (anywhere for Position), and the audit cells of the given row are left untouched.
		/// </summary>
		private static void Fill(DataRow2 row, Column[] columns) {
			foreach (Column c in columns) {
				switch (c.kind) {
					case Kind.Bool:
						row[c.name] = false;
						break;
					case Kind.Integer:
						row[c.name] = 0;
						break;
					case Kind.Number:
					case Kind.Computed:
						row[c.name] = 0.0;
						break;
					case Kind.Choice:
						row[c.name] = c.choices[0];
						break;
					default:
						row[c.name] = "";
						break;
				}
			}
		}

		public static void NewModificationRow(DataRow2 row) {
			Fill(row, modificationColumns);
			row["Name"] = "New modification";
			row["Description"] = "New modification";
			// A non-empty composition makes Recalculate derive a real Delta mass instead of 0.
			row["Composition"] = "H";
			Recalculate(row, modificationColumns);
		}

		/// <summary>
		/// Proteases have no computed column, so nothing needs recalculating.
		/// </summary>
		public static void NewProteaseRow(DataRow2 row) {
			Fill(row, proteaseColumns);
			row["Name"] = "New protease";
			row["Description"] = "New protease";
		}

		public static void NewDatabaseRow(DataRow2 row) {
			Fill(row, databaseColumns);
			row["Name"] = "New database";
			row["Identifier parse rule"] = FastaFileInfo.defaultIdentifierParseRule;
			row["Description parse rule"] = FastaFileInfo.defaultDescriptionParseRule;
		}

		public static void NewCrosslinkRow(DataRow2 row) {
			Fill(row, crosslinkColumns);
			row["Name"] = "New crosslinker";
			// With Linked composition still empty, MassOf sets Linked mass to 0.
			Recalculate(row, crosslinkColumns);
		}

		/// <summary>
		/// The mass columns follow from the compositions; a composition that does not parse gives NaN.
		/// </summary>
		private static void Recalculate(DataRow2 row, Column[] columns) {
			// Reference comparison: a copied column array would leave the masses unchanged.
			if (columns == modificationColumns) {
				row["Delta mass"] = MassOf(row["Composition"] as string);
			} else if (columns == crosslinkColumns) {
				row["Linked mass"] = MassOf(row["Linked composition"] as string);
			}
		}

		/// <summary>
		/// A blank composition gives 0, but one that fails to parse gives NaN, so the two cases
		/// stay distinguishable. Any exception from the parser is caught.
		/// </summary>
		private static double MassOf(string composition) {
			if (string.IsNullOrWhiteSpace(composition)) {
				return 0;
			}
			try {
				return ChemElements.GetMassFromComposition(composition);
			} catch (Exception) {
				return double.NaN;
			}
		}

		//------------------------------------------------------ side panel

		public static Parameters CreateModificationParamPanel(DataRow2 row) {
			return CreateParameters(row, modificationColumns, "Modification");
		}

		public static Parameters CreateProteaseParamPanel(DataRow2 row) {
			return CreateParameters(row, proteaseColumns, "Protease");
		}

		public static Parameters CreateDatabasesParamPanel(DataRow2 row) {
			return CreateParameters(row, databaseColumns, "Sequence database");
		}

		public static Parameters CreateCrosslinksParamPanel(DataRow2 row) {
			return CreateParameters(row, crosslinkColumns, "Crosslinker");
		}

		/// <summary>
		/// One parameter per editable column, named like the column and holding the row's value.
		/// </summary>
		private static Parameters CreateParameters(DataRow2 row, Column[] columns, string heading) {
			List<Parameter> list = new List<Parameter>();
			// Only editable columns appear, so Date and Computed cells never reach the panel.
			foreach (Column c in columns.Where(c => c.Editable)) {
				object value = row[c.name];
				switch (c.kind) {
					case Kind.Bool:
						list.Add(new BoolParam(c.name, value is bool b && b));
						break;
					case Kind.Integer:
						list.Add(new IntParam(c.name, value is int i ? i : 0));
						break;
					case Kind.Number:
						list.Add(new DoubleParam(c.name, value is double x ? x : 0));
						break;
					case Kind.Choice:
						// A value not in the list gives IndexOf -1, which Math.Max turns into 0.
						// "xyz" therefore shows as the first choice.
						int index = Array.IndexOf(c.choices, value as string);
						list.Add(new SingleChoiceParam(c.name, Math.Max(0, index)) {Values = c.choices});
						break;
					default:
						list.Add(new StringParam(c.name, value as string ?? ""));
						break;
				}
			}
			Parameters result = new Parameters();
			result.AddParameterGroup(list, heading, false);
			// The side panel edits the Windows Forms versions, which have controls.
			result.Convert(WinFormsParameterFactory.Convert);
			return result;
		}

		public static void UpdateModificationTable(Parameters parameters, DataRow2[] rows) {
			Update(parameters, rows, modificationColumns);
		}

		public static void UpdateProteaseTable(Parameters parameters, DataRow2[] rows) {
			Update(parameters, rows, proteaseColumns);
		}

		public static void UpdateDatabaseTable(Parameters parameters, DataRow2[] rows) {
			Update(parameters, rows, databaseColumns);
		}

		public static void UpdateCrosslinkTable(Parameters parameters, DataRow2[] rows) {
			Update(parameters, rows, crosslinkColumns);
		}

		/// <summary>
		/// Writes the values shown in the side panel into the rows and stamps them as modified.
		/// </summary>
		private static void Update(Parameters parameters, DataRow2[] rows, Column[] columns) {
			// The same panel values go into every given row, so editing several rows at once sets
			// each shown column alike in all of them.
			foreach (DataRow2 row in rows) {
				// A column with no parameter of its name keeps its row value.
				foreach (Column c in columns.Where(c => c.Editable && parameters.HasParam(c.name))) {
					switch (c.kind) {
						case Kind.Bool:
							row[c.name] = parameters.GetParam<bool>(c.name).Value2;
							break;
						case Kind.Integer:
							row[c.name] = parameters.GetParam<int>(c.name).Value2;
							break;
						case Kind.Number:
							row[c.name] = parameters.GetParam<double>(c.name).Value2;
							break;
						case Kind.Choice:
							// A choice parameter holds the index, and an index out of range stores
							// the first choice.
							int index = parameters.GetParam<int>(c.name).Value2;
							row[c.name] = index >= 0 && index < c.choices.Length ? c.choices[index] : c.choices[0];
							break;
						default:
							row[c.name] = parameters.GetParam<string>(c.name).Value2 ?? "";
							break;
					}
				}
				// Masses are recalculated after all columns are written, so they follow the new
				// composition. Every row is then stamped, even if none of its values changed.
				Recalculate(row, columns);
				row[lastModified] = DateTime.Now;
				row[user] = Environment.UserName;
			}
		}

		//------------------------------------------------------ moving rows

		/// <summary>
		/// The rows that move one step up: the whole block from the first to the last selected row,
		/// ascending, so that the row above the block can be rotated to its end.
		/// </summary>
		public static int[] ToBeMovedUp(int[] selected) {
			// Up and down give the same block, and the caller applies the direction.
			return Block(selected);
		}

		/// <summary>
		/// The rows that move one step down: the block from the first to the last selected row.
		/// </summary>
		public static int[] ToBeMovedDown(int[] selected) {
			return Block(selected);
		}

		/// <summary>
		/// Selecting {5, 2, 3} gives min 2 and max 5, so rows 2, 3, 4 and 5 move, including the
		/// unselected row 4. An empty selection makes Min throw, so at least one index is needed.
		/// </summary>
		private static int[] Block(int[] selected) {
			int min = selected.Min();
			int max = selected.Max();
			return Enumerable.Range(min, max - min + 1).ToArray();
		}
	}
}
