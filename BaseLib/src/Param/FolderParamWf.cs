/*
 * Edits a folder path in a text box with a Browse button. The button opens a folder dialog that
 * starts at the current text and writes the chosen folder back into the box. Value changes only
 * when SetValueFromControl is called.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    [Serializable]
    public class FolderParamWf : FolderParam {
        [NonSerialized] private TextBox textBox;

        public FolderParamWf(string name, string value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (textBox != null) {
                Value = textBox.Text;
            }
        }

        public override void UpdateControlFromValue() {
            if (textBox != null) {
                // A null value shows as an empty box, so a later read-back stores "" instead of
                // null.
                textBox.Text = Value ?? "";
            }
        }

        public override object CreateControl() {
            textBox = new TextBox {Text = Value ?? "", Dock = DockStyle.Fill};
            Button button = new Button {Text = "Browse", Dock = DockStyle.Right, Width = 70};
            button.Click += (s, e) => {
                // The dialog starts at whatever path is typed, and a cancelled dialog leaves the
                // text unchanged.
                FolderBrowserDialog dialog = new FolderBrowserDialog {SelectedPath = textBox.Text};
                if (dialog.ShowDialog() == DialogResult.OK) {
                    textBox.Text = dialog.SelectedPath;
                }
            };
            Panel panel = new Panel();
            panel.Controls.Add(textBox);
            panel.Controls.Add(button);
            return panel;
        }
    }
}
