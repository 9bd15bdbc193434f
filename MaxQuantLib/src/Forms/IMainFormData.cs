/*
 * Declares the state and operations behind the main window: the raw-file table, global and
 * per-group parameter panels, the tab indices of the viewer, configuration, QC, server and
 * performance pages, and the buttons that start, stop or partly run processing. Start and Stop
 * methods come in pairs for the performance table, the done check and the message check, and each
 * pair has a matching Loop method. Group data is keyed by an int group index throughout. Folder
 * loading receives remove-group and add-group callbacks, so the caller supplies how group changes
 * are applied.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLibS.Param;
using BaseLibS.Table;
using MaxQuantLibS.Base;

namespace MaxQuantLib.Forms {
    public interface IMainFormData {

        /// <summary>
        /// Back reference to the window, whose FormData property points back here, so each
        /// interface can reach the other.
        /// </summary>
        IMaxQuantMainForm MainForm { get; set; }

        TableView FileTableView { get; set; }
        TableView processTableView { get; set; }

        IClientModel cmodel { get; set; }
        ParameterPanel[] globalParameterPanels { get; set; }
        /// <summary>
        /// Get-only, so callers change the dictionary's entries rather than replace it; its int
        /// keys are group indices, the same kind taken by GetGroupParameters, AddGroupParameters
        /// and RemoveGroupParameterPanels.
        /// </summary>
        Dictionary<int, ParameterPanel[]> groupParameterPanels { get; }
        IServerSessionProxy serverSessionProxy { get; set; }
        Parameters parameters { get; set; }

        IWorkflowModel wmodel { get; set; }
        string FileName { get; set; }

        bool viewerFirstTime { get; set; }

        int performanceTabIndex { get; set; }
        int viewerTabIndex { get; set; } // the index of the spectrum viewer tab
        int configTabIndex { get; set; }
        int qcTabIndex { get; set; }
        int serverTabIndex { get; set; }
        int previouslySelectedTabInd { get; set; }

        int globalHeadingsIndex { get; set; }
        int groupHeadingsIndex { get; set; }
        int parameterGroupIndex { get; set; }

        ApplicationMode mode { get; set; }

        ViewerControl viewerControl { get; set; }
        Control configPanel { get; set; }
        QcControl qcPanel { get; set; }
        Control qcPanelHost { get; set; }
        ServerControl serverPanel { get; set; }
        MaxQuantAuxForm auxWindow { get; set; }

        Button partialProcessingButton { get; set; }
        Button startButton { get; set; }
        NumericUpDown numUpDown { get; set; }
        /// <summary>
        /// Get-only: the table object stays fixed and only its rows change.
        /// </summary>
        DataTable2 FileTable { get; }

        void StopPerformanceTable();
        void StopCheckDoneThread();
        void StopCheckMessageThread();
        void Message(string text);

        void EnableParameterPanels();

        int AddRawFiles(string[] sourceList, string exp, bool showError);
        void SetInstrumentType(MsLib.Instrument.MsInstrument instrument);

        /// <summary>
        /// The two Action&lt;int&gt; callbacks each take a group index and are passed in by the
        /// caller.
        /// </summary>
        int AddRawFilesInFolderRecursive(string path, string expName, Action<int> removeGroup, Action<int> addGroup);

        Tuple<int[], int[]> SetGroups();

        int[] GetCurrentParamGroups(int columnindex);

        Parameters GetGroupParameters(int i);

        void AddGroupParameters(int i, Parameters p);
        int[] GetGroupParameterKeys();

        /// <summary>
        /// Gives the table back as five out arrays for file path, group index, experiment, fraction
        /// and ptm flag.
        /// </summary>
        void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments, out short[] fractions, out bool[] ptms);
        /// <summary>
        /// Overload of the parameterless OpenFolder, taking the path, a recursion flag and
        /// callbacks for group changes, table refresh and error messages.
        /// </summary>
        void OpenFolder(string path, bool recursive, Action<int> removeGroup, Action<int> addGroup, Action invalidateFileTable,
            Action<string> messageErrorDispatched);
        void RemoveGroupParameterPanels(int grp);
        void ClosePartialProcessing();
        void InvalidateFileTable();
        void ReadFromFileButton_OnClick();
        void MessageErrorDispatched(string text);
        void MessageDispatched(string text);
        bool MessageYesNo(string text, string caption);
        void StartPerformanceTable();
        void StartCheckDoneThread();
        void StartCheckMessageThread();
        void UpdatePerformanceTableLoop();
        void CheckDoneLoop();
        void CheckMessageLoop();

        BasicParams LoadParameters(string filename);
        /// <summary>
        /// getGroupParams has the same shape as GetGroupParams, so an implementer can pass its own
        /// method; numThreads and sendEmail match what GetNumThreads and GetSendEmail return.
        /// </summary>
        void UpdateMqParameters(int numThreads, bool sendEmail, Func<Parameters,BasicGroupParams> getGroupParams);

        TableLayoutPanel AddButtonRow(float sfX);
        void EmailButton_OnClick(object sender, EventArgs e);
        void EmailToggleButton_OnChecked(object sender, EventArgs e);
        void StartButton_OnClick(object sender, EventArgs e);
        /// <summary>
        /// Takes the list of work dispatchers to choose from and returns a flag together with an
        /// int array.
        /// </summary>
        Tuple<bool, int[]> PartialProcessing(List<BaseLibS.Util.WorkDispatcher> jobs);
        void StopButton_OnClick(object sender, EventArgs e);
        void Disable();
        void Enable();
        void ClearViewer();
        void UpdateParameters();
        /// <summary>
        /// Builds the per-group settings from one Parameters object; used as the getGroupParams
        /// argument of UpdateMqParameters.
        /// </summary>
        BasicGroupParams GetGroupParams(Parameters p);
        bool GetSendEmail();
        int GetNumThreads();
        void PartialProcessingButton_OnClick(object sender, EventArgs e);
        void DisableParameterPanels();
        void SetSelectedParameterGroups(string value);
        void SetSelectedExperiment(string value);
        /// <summary>
        /// Takes two ints, unlike the other SetSelected methods, which take one value or none.
        /// </summary>
        void SetSelectedFraction(int value1, int value2);
        void SetSelectedPtm();
        bool AreAllTrue(int col, int[] sel);
        bool LoadParams(string filename);
        /// <summary>
        /// Takes the same thread count and email flag pair as UpdateMqParameters.
        /// </summary>
        void SetExecutionDetails(int numThreads, bool sendEmail);
        void OpenFiles();
        void LoadButton_OnClick();
        void OpenFolder();
        void SaveParametersMenuItem_OnClick();
        void NoFractionsButton_OnClick();
        void SetParameterButton_OnClick();
        void SetFractionsButton_OnClick();
        void SetPtmButton_OnClick();
        void SetExperimentButton_OnClick();
        void WriteTemplateButton_OnClick();
        void ChangeFolderButton_OnClick();
        void LoadFolderButton_OnClick();
        void RemoveButton_OnClick();
        void Help();

        string[] GetAllGroupHeadings();
    }
}
