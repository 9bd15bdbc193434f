/*
 * Shows four labeled text boxes filled from the constructor's values in invariant culture, with
 * NaN shown as an empty box, and parses the box again each time a Min or Max property is read. OK
 * and Cancel set the dialog result; the properties can be read whichever button closed the form.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BaseLib.Forms {
    /// <summary>
    /// Asks for a rectangular window [MinX, MaxX] x [MinY, MaxY]; a field that holds no number
    /// gives NaN.
    /// </summary>
    public class DefineWindowForm : Form {
        private readonly TextBox minX;
        private readonly TextBox maxX;
        private readonly TextBox minY;
        private readonly TextBox maxY;

        public DefineWindowForm(double minX, double maxX, double minY, double maxY) {
            Text = "Define window";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(260, 150);
            this.minX = AddRow("Min x", minX, 0);
            this.maxX = AddRow("Max x", maxX, 1);
            this.minY = AddRow("Min y", minY, 2);
            this.maxY = AddRow("Max y", maxY, 3);
            Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Location = new Point(98, 118), Width = 75};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(179, 118), Width = 75};
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Rows are 27 pixels apart, and each label sits 3 pixels lower than its box so the text
        /// lines up.
        /// </summary>
        private TextBox AddRow(string name, double value, int row) {
            Controls.Add(new Label {Text = name, Location = new Point(6, 9 + row * 27), Width = 80});
            TextBox t = new TextBox {
                Text = double.IsNaN(value) ? "" : value.ToString(CultureInfo.InvariantCulture),
                Location = new Point(90, 6 + row * 27), Width = 164
            };
            Controls.Add(t);
            return t;
        }

        private static double Parse(TextBox t) {
            // Invariant culture with NumberStyles.Float accepts forms such as 1.5 and -2e3
            // whatever the user's locale, but no thousands separators; surrounding spaces are
            // trimmed first.
            return double.TryParse(t.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ? x : double.NaN;
        }

        public double MinX => Parse(minX);
        public double MaxX => Parse(maxX);
        public double MinY => Parse(minY);
        public double MaxY => Parse(maxY);
    }
}
