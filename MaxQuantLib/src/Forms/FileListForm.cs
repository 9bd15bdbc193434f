using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Table;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// A small window with the table of raw files of the viewer; selecting a row shows that run.
    /// Closing only hides it.
    /// </summary>
    public class FileListForm : Form {
        public TableView RawFilesTableView { get; }

        public FileListForm() {
            Text = "Raw files";
            Size = new Size(500, 400);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            RawFilesTableView = new TableView {Dock = DockStyle.Fill};
            Controls.Add(RawFilesTableView);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Visible = false;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
