using System.Drawing;
using System.Windows.Forms;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The separate window that holds the viewer's result tables while the window is split. Closing it
    /// hands the tables back to the main window.
    /// </summary>
    public class MaxQuantAuxForm : Form {
        private readonly MaxQuantMainForm mainForm;

        public MaxQuantAuxForm(MaxQuantMainForm mainForm) {
            this.mainForm = mainForm;
            Text = mainForm.Text;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(900, 700);
            Location = new Point(mainForm.Right, mainForm.Top);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (Controls.Count > 0) {
                mainForm.GetResultsWindowBack();
            }
            if (mainForm.FormData.auxWindow == this) {
                mainForm.FormData.auxWindow = null;
            }
            base.OnFormClosing(e);
        }
    }
}
