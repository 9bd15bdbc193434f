/*
 * Supplies a WinForms Form base usable as IMaxQuantMainForm whose members are all abstract. A
 * concrete main window implements the title, cursors, progress bar, tab selection, main-panel
 * content, parameter groups and viewer clearing itself.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace MaxQuantLib.Forms
{
    public abstract class MaxQuantMainForm : Form, IMaxQuantMainForm
    {
        /// <summary>
        /// Only getters are declared, so callers cannot assign these through this type.
        /// </summary>
        public abstract IMainFormData FormData { get; }
        public abstract float SfX { get; }
      
        public abstract void SetTitle();
        public abstract void SetWaitCursor();
        public abstract void SetDefaultCursor();
        public abstract void SetChanged(bool changed);
        public abstract void DispatcherInvoke(Action a);
        public abstract void EnableChecked();
        public abstract void SetProgressBar(bool b);

        public abstract void DisableForm();
        public abstract void EnableForm();
        public abstract void SetSelectedTab(int ind);
        public abstract int GetSelectedTab();
        public abstract void SetRibbonIsEnabled(bool value);
        public abstract void ClearMainPanel();
        public abstract void AddToMainPanel(Control p);
        public abstract void PartialProcessingInit(Control p);
        public abstract void PartialProcessingCleanup();
        public abstract void SelectTab();
        public abstract void RemoveGroup(int oldGind);
        public abstract void RemoveAllGroups();
        public abstract void AddGroup(int gind, Parameters gp);
        public abstract void GetResultsWindowBack();
        public abstract void ClearViewer();
    }
}
