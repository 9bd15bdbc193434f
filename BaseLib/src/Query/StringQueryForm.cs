/*
 * Shows one text box with OK and Cancel in a fixed tool window; the caller reads Value after the
 * dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Query {
    /// <summary>
    /// A small dialog asking for one line of text; Enter confirms, Escape cancels.
    /// </summary>
    public class StringQueryForm : Form {
        private readonly TextBox textBox;

        public StringQueryForm(string value) {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 58);
            // A null start value shows an empty box.
            textBox = new TextBox {Text = value ?? "", Location = new Point(6, 6), Width = 288};
            Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Location = new Point(138, 30), Width = 75};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(219, 30), Width = 75};
            Controls.AddRange(new Control[] {textBox, ok, cancel});
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returned as typed, without trimming.
        /// </summary>
        public string Value => textBox.Text;
    }
}
