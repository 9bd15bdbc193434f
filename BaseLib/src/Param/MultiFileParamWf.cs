/*
 * Edits a list of file paths in a multi-select list box. Add opens an open-file dialog (with
 * Filter when one is set) and appends any chosen paths not already listed; Remove deletes the
 * selected entries. Value is rebuilt from the list only when SetValueFromControl is called.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A list of file paths with buttons to add files and remove the selected ones.
    /// </summary>
    [Serializable]
    public class MultiFileParamWf : MultiFileParam {
        [NonSerialized] private ListBox listBox;

        public MultiFileParamWf(string name, string[] value) : base(name, value) { }

        public override float Height => 120;

        public override void SetValueFromControl() {
            if (listBox != null) {
                // Items come only from Value and from dialog file names, so every item is a string
                // and the cast holds.
                Value = listBox.Items.Cast<string>().ToArray();
            }
        }

        public override void UpdateControlFromValue() {
            if (listBox == null) {
                return;
            }
            // Clearing first means a repeat call replaces the items instead of appending them
            // again.
            listBox.Items.Clear();
            listBox.Items.AddRange(Value.Cast<object>().ToArray());
        }

        public override object CreateControl() {
            listBox = new ListBox {Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false};
            UpdateControlFromValue();
            Button add = new Button {Text = "Add", Dock = DockStyle.Top};
            Button remove = new Button {Text = "Remove", Dock = DockStyle.Top};
            add.Click += (s, e) => {
                OpenFileDialog dialog = new OpenFileDialog {Multiselect = true};
                if (!string.IsNullOrEmpty(Filter)) {
                    dialog.Filter = Filter;
                }
                if (dialog.ShowDialog() == DialogResult.OK) {
                    foreach (string f in dialog.FileNames) {
                        // Contains compares strings by value, so a listed path is not added twice;
                        // paths that differ only in case count as different.
                        if (!listBox.Items.Contains(f)) {
                            listBox.Items.Add(f);
                        }
                    }
                }
            };
            remove.Click += (s, e) => {
                // The selection is copied to an array first, because removing items changes the
                // live selection while it is being enumerated.
                foreach (object o in listBox.SelectedItems.Cast<object>().ToArray()) {
                    listBox.Items.Remove(o);
                }
            };
            Panel buttons = new Panel {Dock = DockStyle.Right, Width = 80};
            buttons.Controls.Add(remove);
            // The buttons dock to the top in reverse order of adding, so Add sits above Remove.
            buttons.Controls.Add(add);
            Panel panel = new Panel();
            // The list box is added before the right-docked buttons, so it fills the space that
            // remains.
            panel.Controls.Add(listBox);
            panel.Controls.Add(buttons);
            return panel;
        }
    }
}
