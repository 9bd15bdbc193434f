using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLibS.Table;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The quality control tab: a table of quality measures (one row per raw file) with a title.
    /// </summary>
    public class QcControl : UserControl {
        private readonly Label titleLabel;

        public TableView TableView { get; }

        public QcControl() {
            titleLabel = new Label {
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

        public void SetTable(ITableModel table) {
            TableView.TableModel = table;
            titleLabel.Text = table == null ? "Quality control" : "Quality control: " + table.Name;
            TableView.Invalidate(true);
        }
    }
}
