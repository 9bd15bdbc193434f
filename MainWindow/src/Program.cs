using System;
using System.Windows.Forms;
using MaxQuantLib;
using MaxQuantPLib;
using MaxQuantPLibS.Basic;

namespace MainWindow {
    public static class Program {
        /// <summary>
        /// Starts the window program: the workflow model and the client model of the analysis, and the
        /// main window that MaxQuantUtil builds for them (none when the checks or the startup dialog
        /// end the start).
        /// </summary>
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form form = MaxQuantUtil.GetForm(new WorkflowModel(), new ClientModel());
            if (form != null) {
                Application.Run(form);
            }
        }
    }
}
