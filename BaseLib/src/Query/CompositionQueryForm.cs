/*
 * Builds a fixed tool window with a composition text box, a mass label and OK and Cancel buttons.
 * Each edit of the text box reruns Check, which asks ChemElements for the mass and then either
 * shows it or shows the error message in red and disables OK. The caller reads Composition after
 * the dialog closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using BaseLibS.Mol;

namespace BaseLib.Query {
    /// <summary>
    /// A small dialog for an elemental composition such as "C2H3NO" or "H(-2) O". The
    /// monoisotopic mass is shown while typing; OK is enabled only for a valid composition.
    /// </summary>
    public class CompositionQueryForm : Form {
        private readonly TextBox textBox;
        private readonly Label massLabel;
        private readonly Button ok;

        public CompositionQueryForm(string composition) {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // With a manual start position the form opens at its Location, so the caller sets
            // Location before showing it.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 80);
            textBox = new TextBox {Text = composition ?? "", Location = new Point(6, 6), Width = 288};
            massLabel = new Label {Location = new Point(6, 32), Width = 288, AutoSize = false};
            ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Location = new Point(138, 52), Width = 75};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(219, 52), Width = 75};
            Controls.AddRange(new Control[] {textBox, massLabel, ok, cancel});
            AcceptButton = ok;
            CancelButton = cancel;
            textBox.TextChanged += (s, e) => Check();
            // Runs once after wiring so the label and the OK state already match the initial text
            // before the first edit.
            Check();
        }

        private void Check() {
            // Only argument, format and overflow exceptions mark the text as invalid; any other
            // exception leaves Check.
            try {
                double m = ChemElements.GetMassFromComposition(textBox.Text);
                massLabel.Text = "Mass: " + m.ToString("0.000000", CultureInfo.InvariantCulture);
                massLabel.ForeColor = SystemColors.ControlText;
                ok.Enabled = true;
            } catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException) {
                massLabel.Text = e.Message;
                massLabel.ForeColor = Color.Red;
                ok.Enabled = false;
            }
        }

        /// <summary>
        /// Trimmed here, while the mass shown was computed from the untrimmed text.
        /// </summary>
        public string Composition => textBox.Text.Trim();
    }
}
