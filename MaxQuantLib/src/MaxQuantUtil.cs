/*
 * Builds the main application window after basic file checks and chooses how the server session is
 * hosted. In PMD builds a startup dialog picks the mode, port and options. Other builds always run
 * a local in-process session with the defaults. The session proxy is initialised with the workflow
 * model, then handed with the client model, mode and map flag to the main form's constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Graph;
using BaseLibS.Util;
using MaxQuantLib.Forms;
using MaxQuantLib.Properties;
using MaxQuantLibS;
using MaxQuantLibS.Base;
using Utils;
using Thread = System.Threading.Thread;

namespace MaxQuantLib {
    public static class MaxQuantUtil {
        public static readonly Color partialProcessingColor = Color.PaleGoldenrod;
        public static readonly Color selectedColor = Color.Pink;
        public static readonly Color unselectedColor = Color.PowderBlue;

        /// <summary>
        /// This method returns an instance of a form for some controller model interface
        /// </summary>
        public static Form GetForm(IWorkflowModel wmodel, IClientModel clientModel) {
            // Uses MaxQuantPMainForm as the concrete window type.
            return GetForm(wmodel, clientModel, typeof(MaxQuantPMainForm));
        }

        public static Form GetForm(IWorkflowModel wmodel, IClientModel clientModel, Type mainFormType) {
            string err = FileUtils.BasicChecks();
            // Any non-empty message from the checks stops startup: the user sees it and the caller
            // gets null, as also happens when the startup dialog is cancelled.
            if (!string.IsNullOrEmpty(err)) {
                MessageBox.Show(err, Resources.MaxQuantUtil_GetForm_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            // These defaults apply unless the PMD startup dialog overrides them.
            var mode = ApplicationMode.Local;
            int port = 8082;
            bool showServerShell = false;
            bool expressVersion = false;
            bool disableMap = false;

            if (BuildType.versionType == VersionType.PMD) {
                var form = new StartupForm();
                form.Icon = clientModel.GetIcon();
                if (form.ShowDialog() == DialogResult.OK) {
                    mode = form.Mode;
                    port = form.PortNumber;
                    showServerShell = form.ShowServerShell;
                    expressVersion = form.ExpressVersion;
                    disableMap = form.DisableMap;
                } else {
                    return null;
                }
            }
            IServerSessionProxy server;
            switch (mode) {
                case ApplicationMode.Local:
                    server = new ServerSessionProxy();
                    server.Init(wmodel, expressVersion);
                    break;
                case ApplicationMode.Multiprocess:
                    // Multiprocess mode runs the server in a separate process listening on the
                    // chosen port, and reaches it through a remoting proxy addressed by localhost
                    // and that port.
                    MaxQuantUtils.StartServerProcess(port, showServerShell);
                    Thread.Sleep(200); // need this to make sure server has started
                    server = (IServerSessionProxy)Activator.GetObject(typeof(ServerSessionProxy), "tcp://localhost:" + port + "/MaxQuantServer");
                    server.Init(wmodel, expressVersion);
                    break;
                case ApplicationMode.Multicomputer:
                    throw new NotImplementedException();
                default:
                    throw new Exception("Never get here.");
            }

            // mainFormType must derive from MaxQuantMainForm and offer a constructor taking these
            // five arguments in this order, or creating the form or casting it fails.
            var mainForm = (MaxQuantMainForm)Activator.CreateInstance(mainFormType, wmodel, server, clientModel, mode, disableMap);
            mainForm.Icon = clientModel.GetIcon();
            return mainForm;
        }
    }
}
