/*
 * Shows a NumericUpDown with OK and Cancel in a fixed tool window; the caller reads Value after
 * the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Query {
    /// <summary>
    /// A small dialog asking for a whole number between min and max.
    /// </summary>
    public class IntQueryForm : Form {
        private readonly NumericUpDown upDown;

        public IntQueryForm(int value, int min, int max) {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(170, 58);
            // The start value is clamped into [min, max] first, because NumericUpDown rejects a
            // Value outside its range; for example value 15 with min 0 and max 10 starts at 10.
            upDown = new NumericUpDown {
                Minimum = min, Maximum = max, Value = System.Math.Max(min, System.Math.Min(max, value)),
                Location = new Point(6, 6), Width = 158
            };
            Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Location = new Point(8, 30), Width = 75};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(89, 30), Width = 75};
            Controls.AddRange(new Control[] {upDown, ok, cancel});
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Converts the control's decimal back to int.
        /// </summary>
        public int Value => (int) upDown.Value;
    }
}
