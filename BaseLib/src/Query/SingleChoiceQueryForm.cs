/*
 * Shows a caption label and a combo box of the given items with OK and Cancel in a fixed tool
 * window. The first item is preselected when there is one. After the dialog closes the caller
 * reads SelectedIndex or SelectedText; Label can be set before showing to caption the choice.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BaseLib.Query {
    /// <summary>
    /// A small dialog for choosing one of the items.
    /// </summary>
    public class SingleChoiceQueryForm : Form {
        private readonly ComboBox comboBox;
        private readonly Label label;

        public SingleChoiceQueryForm(string[] items) {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ClientSize = new Size(260, 58);
            label = new Label {Location = new Point(6, 9), Width = 90, AutoSize = false};
            // DropDownList allows no typed text, so the selection is always one of the items or
            // nothing.
            comboBox = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 6), Width = 154};
            // AddRange takes objects, so the strings are cast one by one.
            comboBox.Items.AddRange(items.Cast<object>().ToArray());
            // For an empty list nothing is selected, SelectedIndex stays -1 and SelectedText is
            // null.
            if (items.Length > 0) {
                comboBox.SelectedIndex = 0;
            }
            Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Location = new Point(98, 30), Width = 75};
            Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(179, 30), Width = 75};
            Controls.AddRange(new Control[] {label, comboBox, ok, cancel});
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Text of the caption shown to the left of the combo box.
        /// </summary>
        public string Label {
            get => label.Text;
            set => label.Text = value;
        }

        public int SelectedIndex => comboBox.SelectedIndex;
        public string SelectedText => comboBox.SelectedItem as string;
    }
}
