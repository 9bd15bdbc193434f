/*
 * Declares what the main window offers its data object: title, cursor and progress feedback,
 * enabling the form and ribbon, tab selection, main panel contents, partial-processing setup and
 * cleanup, and group changes.
 */
using System.Windows.Forms;
using BaseLibS.Param;

namespace MaxQuantLib.Forms {
    public interface IMaxQuantMainForm {
        void SetTitle();
        void SetWaitCursor();
        void SetDefaultCursor();
        void SetChanged(bool changed);
        IMainFormData FormData { get;}

        float SfX { get; }

        void DispatcherInvoke(System.Action a);
        void EnableChecked();
        void SetProgressBar(bool b);
        void DisableForm();
        void EnableForm();
        void SetSelectedTab(int ind);
        int GetSelectedTab();
        void SetRibbonIsEnabled(bool value);
        void ClearMainPanel();
        void AddToMainPanel(Control p);
        void PartialProcessingInit(Control p);
        void PartialProcessingCleanup();
        void SelectTab();
        void RemoveGroup(int oldGind);
        void RemoveAllGroups();
        /// <summary>
        /// Takes a group index and its Parameters, matching IMainFormData.AddGroupParameters.
        /// </summary>
        void AddGroup(int gind, Parameters gp);
        void GetResultsWindowBack();
    }
}
