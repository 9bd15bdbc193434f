/*
 * Edits a table of fasta file settings, one string array per file. CreateControl builds a grid
 * with one column per field of an empty FastaFileInfo and fills it from Value; Add appends a row
 * for each chosen file and Remove deletes the selected rows. SetValueFromControl reads every row
 * back as strings, so edits live only in the grid until it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Mol;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A grid with one row per fasta file: the path in the first column, further settings of the
    /// file in the following ones; buttons add files and remove the selected rows.
    /// </summary>
    [Serializable]
    public class FastaFilesParamWf : FastaFilesParam {
        [NonSerialized] private DataGridView grid;

        public FastaFilesParamWf(string name, string[][] value) : base(name, value) { }

        public override float Height => 200;

        public override void SetValueFromControl() {
            if (grid == null) {
                return;
            }
            // Each row becomes an array as wide as the grid, and an empty cell becomes "", so no
            // entry is null.
            List<string[]> rows = new List<string[]>();
            foreach (DataGridViewRow r in grid.Rows) {
                // Skips the placeholder row that a grid has when user-added rows are allowed; that
                // row holds no file.
                if (r.IsNewRow) {
                    continue;
                }
                string[] row = new string[grid.ColumnCount];
                for (int i = 0; i < row.Length; i++) {
                    row[i] = r.Cells[i].Value as string ?? "";
                }
                rows.Add(row);
            }
            Value = rows.ToArray();
        }

        public override void UpdateControlFromValue() {
            if (grid == null) {
                return;
            }
            // Clearing first means a repeat call replaces the rows instead of appending them
            // again.
            grid.Rows.Clear();
            foreach (string[] row in Value) {
                // Each stored array is passed through FastaFileInfo and back, so the row has the
                // form ToStringArray produces. Cells take objects, which is why the cast is
                // needed.
                grid.Rows.Add(new FastaFileInfo(row).ToStringArray().Cast<object>().ToArray());
            }
        }

        public override object CreateControl() {
            grid = new DataGridView {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            // One column per field of a FastaFileInfo, named after it.
            List<BaseLibS.Util.InputParameter> fields = new FastaFileInfo().vals;
            // The column count comes from the field list, so a field added to FastaFileInfo gets
            // its own column here with no further change.
            grid.ColumnCount = fields.Count;
            // Starts at 1 because column 0 gets its own heading and sizing below.
            for (int i = 1; i < fields.Count; i++) {
                grid.Columns[i].HeaderText = fields[i].Name;
            }
            grid.Columns[0].HeaderText = "Fasta file";
            grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[0].MinimumWidth = 200;
            // This call needs the columns to exist, so it comes after they are set up.
            UpdateControlFromValue();
            Button add = new Button {Text = "Add file", Dock = DockStyle.Top};
            Button remove = new Button {Text = "Remove", Dock = DockStyle.Top};
            add.Click += (s, e) => {
                OpenFileDialog dialog = new OpenFileDialog {Multiselect = true, Filter = "Fasta file (*.fasta)|*.fasta;*.fas;*.fa|All files (*.*)|*.*"};
                if (dialog.ShowDialog() == DialogResult.OK) {
                    foreach (string f in dialog.FileNames) {
                        // A new row gets whatever settings FastaFileInfo builds from the path
                        // alone, and the same path can end up in more than one row.
                        grid.Rows.Add(new FastaFileInfo(f).ToStringArray().Cast<object>().ToArray());
                    }
                }
            };
            remove.Click += (s, e) => {
                // The selection is copied to an array first, because removing rows changes the
                // live selected-rows collection while it is being enumerated.
                foreach (DataGridViewRow r in grid.SelectedRows.Cast<DataGridViewRow>().ToArray()) {
                    grid.Rows.Remove(r);
                }
            };
            Panel buttons = new Panel {Dock = DockStyle.Right, Width = 80};
            buttons.Controls.Add(remove);
            // Both buttons dock to the top, and the one added last docks first, so Add file sits
            // above Remove.
            buttons.Controls.Add(add);
            Panel panel = new Panel();
            // The grid is added before the right-docked button panel, so the buttons claim their
            // strip and the grid fills the rest.
            panel.Controls.Add(grid);
            panel.Controls.Add(buttons);
            return panel;
        }
    }
}
