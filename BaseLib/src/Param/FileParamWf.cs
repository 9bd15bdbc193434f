/*
 * Edits a file path in a text box with a Browse button beside it. The button opens a save or an
 * open dialog depending on Save, applies Filter when one is set, and writes the chosen path into
 * the box. The path reaches Value only when SetValueFromControl is called.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A text box for the path with a button that opens a file dialog (a save dialog when Save).
    /// </summary>
    [Serializable]
    public class FileParamWf : FileParam {
        [NonSerialized] private TextBox textBox;

        public FileParamWf(string name, string value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (textBox != null) {
                Value = textBox.Text;
            }
        }

        public override void UpdateControlFromValue() {
            if (textBox != null) {
                // A null value shows as an empty box, and reading it back then stores "" rather
                // than null.
                textBox.Text = Value ?? "";
            }
        }

        public override object CreateControl() {
            textBox = new TextBox {Text = Value ?? "", Dock = DockStyle.Fill};
            Button button = new Button {Text = "Browse", Dock = DockStyle.Right, Width = 70};
            button.Click += (s, e) => {
                // The cast gives both branches the type FileDialog, so one variable serves both
                // kinds of dialog.
                FileDialog dialog = Save ? (FileDialog) new SaveFileDialog() : new OpenFileDialog();
                if (!string.IsNullOrEmpty(Filter)) {
                    dialog.Filter = Filter;
                }
                if (dialog.ShowDialog() == DialogResult.OK) {
                    // Cancelling the dialog leaves the text unchanged.
                    textBox.Text = dialog.FileName;
                }
            };
            Panel panel = new Panel();
            // The Fill text box is added before the right-docked button, so the button claims its
            // 70 width and the box takes the rest.
            panel.Controls.Add(textBox);
            panel.Controls.Add(button);
            return panel;
        }
    }
}
