using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The quality control tab: a titled table view for the quality measures of the runs (one row per
    /// raw file); its TableView takes the table model.
    /// </summary>
    public class QcControl : UserControl {
        public TableView TableView { get; }

        public QcControl() {
            Label titleLabel = new Label {
                Dock = DockStyle.Top,
                Height = 24,
                Text = "Quality control",
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold)
            };
            TableView = new TableView {Dock = DockStyle.Fill};
            Controls.Add(TableView);
            Controls.Add(titleLabel);
            BackColor = Color.White;
        }
    }
}
