/*
 * Keeps the main window's state and handlers on top of the session's file table. Each edit of raw
 * file rows goes through FileTable; AfterTableChange then copies the rows into the workflow
 * model's BasicParams and refreshes the table view. Parameter groups live in a dictionary keyed by
 * group number: SetGroups compares its keys with the group numbers the rows use, and UpdateGroups
 * passes the differences to the form's remove and add callbacks on the UI thread. A run starts
 * once the checks pass and UpdateParameters has pushed the window's values into the model; the
 * window is then disabled and three background loops follow the run until CheckDoneLoop or the
 * stop button enables it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLib.Query;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLib.Data;
using MaxQuantLib.Table;
using MaxQuantLibS.Base;
using MsLib.Instrument;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The state and handlers behind the main window: the raw file table (rows of RawFileTable in the
    /// session's file table), the parameter groups and their panels, the button row (threads, partial
    /// processing, start, stop, email) and the background loops that follow a run.
    /// </summary>
    public class MainFormData : IMainFormData {
        /// <summary>
        /// Keys need not be contiguous; UpdateMqParameters sizes its array by the largest key and
        /// leaves the gaps null.
        /// </summary>
        private readonly Dictionary<int, Parameters> groupParameters = new Dictionary<int, Parameters>();
        /// <summary>
        /// Created by AddButtonRow and null until then, which is why every use checks it.
        /// </summary>
        private CheckBox emailToggleButton;
        private Button stopButton;
        /// <summary>
        /// Each loop has its own Running flag, so stopping one leaves the others going.
        /// </summary>
        private readonly BackgroundLoop performanceLoop = new BackgroundLoop();
        private readonly BackgroundLoop checkDoneLoop = new BackgroundLoop();
        private readonly BackgroundLoop checkMessageLoop = new BackgroundLoop();
        /// <summary>
        /// Makes Disable and Enable idempotent: the stop button and CheckDoneLoop can both call
        /// Enable for the same run, and only the first call changes anything.
        /// </summary>
        private bool disabled;

        public IMaxQuantMainForm MainForm { get; set; }
        public TableView FileTableView { get; set; }
        public TableView processTableView { get; set; }
        public IClientModel cmodel { get; set; }
        public ParameterPanel[] globalParameterPanels { get; set; }
        public Dictionary<int, ParameterPanel[]> groupParameterPanels { get; } = new Dictionary<int, ParameterPanel[]>();
        public IServerSessionProxy serverSessionProxy { get; set; }
        public Parameters parameters { get; set; }
        public IWorkflowModel wmodel { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// While true, AddRawFiles does not push newly added runs into the viewer.
        /// </summary>
        public bool viewerFirstTime { get; set; } = true;
        /// <summary>
        /// -1 means the tab does not exist; StartRun switches to the performance tab only when this
        /// is 0 or more.
        /// </summary>
        public int performanceTabIndex { get; set; } = -1;
        public int viewerTabIndex { get; set; } = -1;
        public int configTabIndex { get; set; } = -1;
        public int qcTabIndex { get; set; } = -1;
        public int serverTabIndex { get; set; } = -1;
        public int previouslySelectedTabInd { get; set; }
        public int globalHeadingsIndex { get; set; }
        public int groupHeadingsIndex { get; set; }
        /// <summary>
        /// AddRawFiles puts new rows into this group when it exists, otherwise into the lowest
        /// existing group.
        /// </summary>
        public int parameterGroupIndex { get; set; }
        public ApplicationMode mode { get; set; }
        public ViewerControl viewerControl { get; set; }
        public Control configPanel { get; set; }
        public QcControl qcPanel { get; set; }
        public Control qcPanelHost { get; set; }
        public ServerControl serverPanel { get; set; }
        public MaxQuantAuxForm auxWindow { get; set; }
        public Button partialProcessingButton { get; set; }
        public Button startButton { get; set; }
        public NumericUpDown numUpDown { get; set; }

        /// <summary>
        /// The session's file table, with the columns of RawFileTable.
        /// </summary>
        public DataTable2 FileTable {
            get {
                // Each get asks the proxy again, so methods take it into a local once. A result
                // that is not a DataTable2, or a missing proxy, gives null; otherwise
                // EnsureColumns runs first so callers can address the RawFileTable column names.
                DataTable2 table = serverSessionProxy?.GetFileTable() as DataTable2;
                if (table != null) {
                    RawFileTable.EnsureColumns(table);
                }
                return table;
            }
        }

        /// <summary>
        /// These casts give null when the model or proxy lacks the interface; callers report that
        /// to the user instead of failing.
        /// </summary>
        private IWorkflowParameterModel ParameterModel => wmodel as IWorkflowParameterModel;
        private IWorkflowRunner Runner => serverSessionProxy as IWorkflowRunner;
        private Control Window => MainForm as Control;

        /// <summary>
        /// Calls from another thread are run with a synchronous Invoke, which waits for the action
        /// and passes its exceptions back to the caller; before the window handle exists, or
        /// without a window, the action runs on the calling thread.
        /// </summary>
        private void OnUi(Action a) {
            Control w = Window;
            if (w != null && w.IsHandleCreated && w.InvokeRequired) {
                w.Invoke(a);
            } else {
                a();
            }
        }

        public void Message(string text) {
            // Goes through OnUi so the background loops can show messages too.
            OnUi(() => MessageBox.Show(Window, text));
        }

        public void MessageErrorDispatched(string text) {
            OnUi(() => MessageBox.Show(Window, text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        public void MessageDispatched(string text) {
            OnUi(() => MessageBox.Show(Window, text, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        /// <summary>
        /// Unlike the messages above it does not go through OnUi, so it must be called on the UI
        /// thread.
        /// </summary>
        public bool MessageYesNo(string text, string caption) {
            return MessageBox.Show(Window, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                   DialogResult.Yes;
        }

        // ---- parameter groups and panels

        public Parameters GetGroupParameters(int i) {
            // An unknown group number throws KeyNotFoundException; callers take the numbers from
            // GetGroupParameterKeys.
            return groupParameters[i];
        }

        public void AddGroupParameters(int i, Parameters p) {
            groupParameters[i] = p;
        }

        public int[] GetGroupParameterKeys() {
            // Sorted ascending, so callers can rely on the first key being the lowest group.
            int[] keys = groupParameters.Keys.ToArray();
            Array.Sort(keys);
            return keys;
        }

        public string[] GetAllGroupHeadings() {
            int[] keys = GetGroupParameterKeys();
            // Only the lowest group's headings are read; with no groups the result is empty.
            return keys.Length == 0 ? new string[0] : groupParameters[keys[0]].GetAllGroupHeadings();
        }

        /// <summary>
        /// The group's parameters are removed even when it had no panels.
        /// </summary>
        public void RemoveGroupParameterPanels(int grp) {
            if (groupParameterPanels.TryGetValue(grp, out ParameterPanel[] panels)) {
                foreach (ParameterPanel panel in panels) {
                    panel?.Dispose();
                }
                groupParameterPanels.Remove(grp);
            }
            groupParameters.Remove(grp);
        }

        /// <summary>
        /// Global panels come first, then each group's; entries may be null, and both callers skip
        /// them.
        /// </summary>
        private IEnumerable<ParameterPanel> AllPanels() {
            if (globalParameterPanels != null) {
                foreach (ParameterPanel p in globalParameterPanels) {
                    yield return p;
                }
            }
            foreach (ParameterPanel[] panels in groupParameterPanels.Values) {
                foreach (ParameterPanel p in panels) {
                    yield return p;
                }
            }
        }

        public void EnableParameterPanels() {
            foreach (ParameterPanel p in AllPanels()) {
                if (p != null) {
                    p.Enabled = true;
                }
            }
        }

        public void DisableParameterPanels() {
            foreach (ParameterPanel p in AllPanels()) {
                if (p != null) {
                    p.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Chooses the instrument in the parameters of every group.
        /// </summary>
        public void SetInstrumentType(MsInstrument instrument) {
            // Groups without the parameter, whose parameter is not a SingleChoiceWithSubParams, or
            // whose choice list lacks the instrument's name keep their setting.
            foreach (Parameters p in groupParameters.Values) {
                if (!p.HasParam("Instrument type")) {
                    continue;
                }
                if (p.GetParam("Instrument type") is SingleChoiceWithSubParams sc) {
                    int index = sc.Values.IndexOf(instrument.Name);
                    if (index >= 0) {
                        sc.Value = index;
                        // Pushes the new index into the shown control; otherwise the next
                        // UpdateParameters would read the old choice back from the control and
                        // overwrite it.
                        sc.UpdateControlFromValue();
                    }
                }
            }
        }

        // ---- the raw file table

        private void AfterTableChange(bool structural) {
            // The model is updated on the calling thread; only the view work goes to the UI
            // thread. Structural changes (rows added or removed) reassign TableModel so the view
            // rebuilds; cell edits only repaint.
            SyncToBasicParams();
            OnUi(() => {
                if (FileTableView != null) {
                    if (structural) {
                        FileTableView.TableModel = FileTable;
                    } else {
                        FileTableView.Invalidate(true);
                    }
                }
                MainForm?.SetTitle();
            });
        }

        /// <summary>
        /// Writes the rows of the file table into the workflow model's parameters.
        /// </summary>
        private void SyncToBasicParams() {
            // Does nothing without a workflow model or a file table.
            BasicParams bp = wmodel?.BasicParams;
            DataTable2 table = FileTable;
            if (bp == null || table == null) {
                return;
            }
            // The five arrays run parallel, one entry per table row.
            RawFileTable.Read(table, out string[] paths, out int[] groups, out string[] exps, out short[] fractions,
                out bool[] ptms);
            bp.FilePaths = paths;
            bp.ParamGroupIndices = groups;
            bp.Experiments = exps;
            bp.Fractions = fractions;
            bp.Ptms = ptms;
        }

        public int AddRawFiles(string[] sourceList, string exp, bool showError) {
            DataTable2 table = FileTable;
            if (table == null) {
                return 0;
            }
            // Holds full paths; each added path joins it, so a path given twice in sourceList is
            // added once and rejected the second time.
            HashSet<string> present = new HashSet<string>(RawFileTable.GetFilePaths(table));
            List<string> rejected = new List<string>();
            List<string> addedPaths = new List<string>();
            int count = 0;
            // New rows go into parameterGroupIndex when that group exists, otherwise into the
            // lowest group, or 0 when there are no groups.
            int group = groupParameters.ContainsKey(parameterGroupIndex) ? parameterGroupIndex : GetGroupParameterKeys().FirstOrDefault();
            foreach (string path in sourceList) {
                // Normalises relative and differently written paths so the same file counts once;
                // GetFullPath throws on malformed paths, which OpenFolder catches and reports.
                string full = Path.GetFullPath(path);
                // && binds tighter than ||: a path is rejected when it is already listed or when
                // it is neither an existing file nor an existing folder.
                if (present.Contains(full) || !File.Exists(full) && !Directory.Exists(full)) {
                    rejected.Add(path);
                    continue;
                }
                // New rows start with no fraction and the PTM flag off.
                RawFileTable.AddRow(table, full, group, exp, RawFileTable.NoFraction, false);
                present.Add(full);
                addedPaths.Add(full);
                count++;
            }
            if (count > 0) {
                AfterTableChange(true);
                // Once the viewer shows the runs, new runs are loaded into it right away.
                if (!viewerFirstTime && viewerControl != null) {
                    viewerControl.LoadRawFiles(addedPaths);
                }
            }
            // At most the first 20 rejected paths are listed in the message.
            if (showError && rejected.Count > 0) {
                MessageErrorDispatched("These files are already in the list or do not exist:\n" +
                                       string.Join("\n", rejected.Take(20)));
            }
            return count;
        }

        /// <summary>
        /// A path that is itself raw data is returned alone and not searched inside, so the files
        /// within a .d folder are never listed separately. Without recursion only the folder's
        /// direct children are checked.
        /// </summary>
        private List<string> FindRawData(string path, bool recursive) {
            List<string> result = new List<string>();
            if (RawFileInfo.IsRawData(path)) {
                result.Add(path);
                return result;
            }
            if (!Directory.Exists(path)) {
                return result;
            }
            foreach (string f in Directory.GetFiles(path)) {
                if (RawFileInfo.IsRawData(f)) {
                    result.Add(f);
                }
            }
            // Folders that count as raw data (.d or .raw) are added whole; other folders are
            // searched only when recursive is set.
            foreach (string d in Directory.GetDirectories(path)) {
                if (RawFileInfo.IsRawData(d)) {
                    result.Add(d);
                } else if (recursive) {
                    result.AddRange(FindRawData(d, true));
                }
            }
            return result;
        }

        private int AddRawDataInFolder(string path, string expName, bool recursive, Action<int> removeGroup,
            Action<int> addGroup) {
            List<string> found = FindRawData(path, recursive);
            if (found.Count > 0 && wmodel != null) {
                // Each path is checked alone and kept when AreSuitableFiles returns null or empty
                // for it, so one unsuitable file does not drop the others, unlike OpenFiles, which
                // rejects the whole selection.
                found = found.Where(f => string.IsNullOrEmpty(wmodel.AreSuitableFiles(new[] {f}))).ToList();
            }
            // showError is false: paths already in the table are skipped without a message here.
            int count = AddRawFiles(found.ToArray(), expName, false);
            if (count > 0) {
                UpdateGroups(removeGroup, addGroup);
            }
            return count;
        }

        public int AddRawFilesInFolderRecursive(string path, string expName, Action<int> removeGroup, Action<int> addGroup) {
            return AddRawDataInFolder(path, expName, true, removeGroup, addGroup);
        }

        private void UpdateGroups(Action<int> removeGroup, Action<int> addGroup) {
            // SetGroups reads the table on the calling thread; only the callbacks go to the UI
            // thread.
            Tuple<int[], int[]> change = SetGroups();
            OnUi(() => {
                // Removals run before additions.
                foreach (int g in change.Item1) {
                    removeGroup(g);
                }
                foreach (int g in change.Item2) {
                    addGroup(g);
                }
            });
        }

        private void UpdateGroups() {
            if (MainForm == null) {
                return;
            }
            // Without a main form there is nobody to show group changes, so nothing is compared.
            UpdateGroups(MainForm.RemoveGroup, g => MainForm.AddGroup(g, null));
        }

        /// <summary>
        /// Compares the parameter groups that the raw files use with the groups that exist: Item1 holds
        /// the groups no file uses any more (to remove), Item2 the groups files use that do not exist
        /// yet (to add). At least one group always remains.
        /// </summary>
        public Tuple<int[], int[]> SetGroups() {
            // Example: existing groups {0, 1, 2} and rows using {0, 3} give remove [1, 2] and add
            // [3].
            int[] used = GetCurrentParamGroups(-1);
            HashSet<int> existing = new HashSet<int>(groupParameters.Keys);
            int[] add = used.Where(g => !existing.Contains(g)).ToArray();
            int[] remove = existing.Where(g => !used.Contains(g)).OrderBy(g => g).ToArray();
            // When no row uses any group (for example an empty table) and all groups would go, the
            // lowest one stays: existing {0, 2} gives remove [2].
            if (used.Length == 0 && remove.Length == existing.Count && remove.Length > 0) {
                remove = remove.Skip(1).ToArray();
            }
            return new Tuple<int[], int[]>(remove, add);
        }

        /// <summary>
        /// The distinct values (sorted) of an integer column of the file table; a negative column index
        /// means the parameter group column.
        /// </summary>
        public int[] GetCurrentParamGroups(int columnindex) {
            DataTable2 table = FileTable;
            if (table == null) {
                return new int[0];
            }
            // Any non-negative argument is taken as a column index without checking its range.
            int col = columnindex < 0 ? table.GetColumnIndex(RawFileTable.ParameterGroup) : columnindex;
            SortedSet<int> result = new SortedSet<int>();
            for (int i = 0; i < table.RowCount; i++) {
                object o = table.GetEntry(i, col);
                // Empty cells are skipped; Convert.ToInt32 throws on an entry that is not numeric.
                if (o != null) {
                    result.Add(Convert.ToInt32(o));
                }
            }
            return result.ToArray();
        }

        public void ReadTable(out string[] filePaths, out int[] groupIndices, out string[] experiments,
            out short[] fractions, out bool[] ptms) {
            RawFileTable.Read(FileTable, out filePaths, out groupIndices, out experiments, out fractions, out ptms);
        }

        /// <summary>
        /// Errors go to the given callback rather than throwing; invalidateFileTable runs in every
        /// case, also after an exception.
        /// </summary>
        public void OpenFolder(string path, bool recursive, Action<int> removeGroup, Action<int> addGroup,
            Action invalidateFileTable, Action<string> messageErrorDispatched) {
            try {
                int count = AddRawDataInFolder(path, "", recursive, removeGroup, addGroup);
                if (count == 0) {
                    messageErrorDispatched("No raw data found in " + path + ".");
                }
            } catch (Exception e) {
                messageErrorDispatched(e.Message);
            }
            invalidateFileTable();
        }

        public void OpenFolder() {
            using (FolderBrowserDialog fd = new FolderBrowserDialog {Description = "Folder with raw data"}) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                // The wait cursor covers the folder search, which can take long on big folder
                // trees.
                MainForm?.SetWaitCursor();
                OpenFolder(fd.SelectedPath, true, MainForm.RemoveGroup, g => MainForm.AddGroup(g, null),
                    InvalidateFileTable, MessageErrorDispatched);
                MainForm?.SetDefaultCursor();
            }
        }

        public void OpenFiles() {
            using (OpenFileDialog fd = new OpenFileDialog {Multiselect = true, Title = "Raw files"}) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                // The whole selection is checked at once; any error message stops the load with
                // nothing added.
                string err = wmodel?.AreSuitableFiles(fd.FileNames);
                if (!string.IsNullOrEmpty(err)) {
                    MessageErrorDispatched(err);
                    return;
                }
                // Groups are compared only when at least one row was added.
                if (AddRawFiles(fd.FileNames, "", true) > 0) {
                    UpdateGroups();
                }
            }
        }

        public void InvalidateFileTable() {
            OnUi(() => FileTableView?.Invalidate(true));
        }

        private int[] SelectedRows() {
            return FileTableView?.GetSelectedRows() ?? new int[0];
        }

        /// <summary>
        /// Callers test the length themselves; the message has already been shown when it is 0.
        /// </summary>
        private int[] SelectedRowsOrMessage() {
            int[] sel = SelectedRows();
            if (sel.Length == 0) {
                Message(Loc.PleaseSelectSomeRows);
            }
            return sel;
        }

        public void SetSelectedParameterGroups(string value) {
            // Rejects text that is not an integer and negative numbers; a null value fails
            // TryParse too. No upper bound is checked here; the dialog in
            // SetParameterButton_OnClick offers 0 to 1000.
            if (!int.TryParse(value?.Trim(), out int group) || group < 0) {
                MessageErrorDispatched(value + " is not a valid parameter group.");
                return;
            }
            int[] sel = SelectedRowsOrMessage();
            foreach (int row in sel) {
                FileTable.SetEntry(row, RawFileTable.ParameterGroup, group);
            }
            if (sel.Length > 0) {
                AfterTableChange(false);
                // A changed group number can leave a group unused or refer to a new one, so the
                // groups are compared again.
                UpdateGroups();
            }
        }

        public void SetSelectedExperiment(string value) {
            int[] sel = SelectedRowsOrMessage();
            foreach (int row in sel) {
                FileTable.SetEntry(row, RawFileTable.Experiment, value ?? "");
            }
            if (sel.Length > 0) {
                AfterTableChange(false);
            }
        }

        /// <summary>
        /// The k-th selected row gets the fraction value1 + k * value2 (value2 = 0: all the same).
        /// </summary>
        public void SetSelectedFraction(int value1, int value2) {
            int[] sel = SelectedRowsOrMessage();
            for (int k = 0; k < sel.Length; k++) {
                // The value is computed in int and clamped to the short range: value1 1 and value2
                // 1 give 1, 2, 3 in selection order; value1 32760 and value2 5 give 32760, 32765,
                // then 32767 for the third row.
                FileTable.SetEntry(sel[k], RawFileTable.Fraction,
                    RawFileTable.FractionEntry((short) Math.Max(short.MinValue, Math.Min(short.MaxValue, value1 + k * value2))));
            }
            if (sel.Length > 0) {
                AfterTableChange(false);
            }
        }

        /// <summary>
        /// Toggles the PTM flag of the selected rows: all true becomes false, otherwise all become true.
        /// </summary>
        public void SetSelectedPtm() {
            int[] sel = SelectedRowsOrMessage();
            if (sel.Length == 0) {
                return;
            }
            // Rows {true, false} are not all true, so all become true; {true, true} all become
            // false.
            bool value = !AreAllTrue(FileTable.GetColumnIndex(RawFileTable.Ptm), sel);
            foreach (int row in sel) {
                FileTable.SetEntry(row, RawFileTable.Ptm, value);
            }
            AfterTableChange(false);
        }

        public bool AreAllTrue(int col, int[] sel) {
            DataTable2 table = FileTable;
            foreach (int row in sel) {
                // A null or non-bool entry counts as false.
                if (!(table.GetEntry(row, col) is bool b && b)) {
                    return false;
                }
            }
            return true;
        }

        public void LoadButton_OnClick() {
            OpenFiles();
        }

        public void LoadFolderButton_OnClick() {
            OpenFolder();
        }

        public void RemoveButton_OnClick() {
            int[] sel = SelectedRowsOrMessage();
            if (sel.Length == 0) {
                return;
            }
            FileTable.RemoveRows(sel);
            // Rows are removed, so the view is rebuilt and groups no longer used are dropped.
            AfterTableChange(true);
            UpdateGroups();
        }

        /// <summary>
        /// Moves the selected raw files (all when none is selected) to another folder: the path of each
        /// becomes the chosen folder plus its file name.
        /// </summary>
        public void ChangeFolderButton_OnClick() {
            DataTable2 table = FileTable;
            if (table == null || table.RowCount == 0) {
                return;
            }
            int[] sel = SelectedRows();
            if (sel.Length == 0) {
                // No selection means every row.
                sel = Enumerable.Range(0, (int) table.RowCount).ToArray();
            }
            using (FolderBrowserDialog fd = new FolderBrowserDialog {Description = "New folder of the raw files"}) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                foreach (int row in sel) {
                    string old = (string) table.GetEntry(row, RawFileTable.File);
                    // TrimEnd lets folder paths that end in a separator still give their name: a
                    // .d folder keeps its folder name in the new place.
                    string path = Path.Combine(fd.SelectedPath, Path.GetFileName(old.TrimEnd('/', '\\')));
                    // Existence and size are read again at the new place; the new path is written
                    // even where nothing exists there.
                    RawFileInfo info = new RawFileInfo(path);
                    table.SetEntry(row, RawFileTable.File, path);
                    table.SetEntry(row, RawFileTable.Exists, info.Exists);
                    table.SetEntry(row, RawFileTable.Size, info.Size);
                }
            }
            AfterTableChange(false);
        }

        public void NoFractionsButton_OnClick() {
            DataTable2 table = FileTable;
            for (int row = 0; row < table.RowCount; row++) {
                // Every row gets a null fraction, selection or not.
                table.SetEntry(row, RawFileTable.Fraction, null);
            }
            AfterTableChange(false);
        }

        public void SetParameterButton_OnClick() {
            if (SelectedRowsOrMessage().Length == 0) {
                return;
            }
            IntQueryForm q = new IntQueryForm(parameterGroupIndex, 0, 1000) {Text = "Parameter group"};
            if (q.ShowDialog(Window) == DialogResult.OK) {
                SetSelectedParameterGroups("" + q.Value);
            }
        }

        public void SetFractionsButton_OnClick() {
            if (SelectedRowsOrMessage().Length == 0) {
                return;
            }
            // The chosen value goes to the first selected row and each following row gets one
            // more.
            IntQueryForm q = new IntQueryForm(1, 1, short.MaxValue - 1) {Text = "Fraction of the first selected file"};
            if (q.ShowDialog(Window) == DialogResult.OK) {
                SetSelectedFraction(q.Value, 1);
            }
        }

        public void SetPtmButton_OnClick() {
            SetSelectedPtm();
        }

        public void SetExperimentButton_OnClick() {
            int[] sel = SelectedRowsOrMessage();
            if (sel.Length == 0) {
                return;
            }
            string current = (string) FileTable.GetEntry(sel[0], RawFileTable.Experiment) ?? "";
            StringQueryForm q = new StringQueryForm(current) {Text = "Experiment"};
            if (q.ShowDialog(Window) == DialogResult.OK) {
                SetSelectedExperiment(q.Value);
            }
        }

        /// <summary>
        /// Writes the experimental design of the raw files as tab-separated template (Name, Fraction,
        /// Experiment, PTM), to be edited and read back with "Read from file".
        /// </summary>
        public void WriteTemplateButton_OnClick() {
            DataTable2 table = FileTable;
            if (table == null || table.RowCount == 0) {
                Message("Please load some raw files first.");
                return;
            }
            // paths[0] exists because the table has rows.
            ReadTable(out string[] paths, out int[] _, out string[] exps, out short[] fractions, out bool[] ptms);
            using (SaveFileDialog fd = new SaveFileDialog {
                Filter = "Tab separated files (*.txt)|*.txt", FileName = "experimentalDesignTemplate.txt",
                InitialDirectory = Path.GetDirectoryName(paths[0])
            }) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                using (StreamWriter w = new StreamWriter(fd.FileName)) {
                    w.WriteLine("Name\tFraction\tExperiment\tPTM");
                    for (int i = 0; i < paths.Length; i++) {
                        // NoFraction is written as an empty cell; reading it back, the empty cell
                        // fails to parse and gives NoFraction again.
                        string f = fractions[i] == RawFileTable.NoFraction ? "" : "" + fractions[i];
                        // The name is the file or folder name without extension, the same key
                        // ReadFromFileButton_OnClick matches on.
                        w.WriteLine(Path.GetFileNameWithoutExtension(paths[i].TrimEnd('/', '\\')) + "\t" + f + "\t" +
                                    exps[i] + "\t" + (ptms[i] ? "True" : "False"));
                    }
                }
            }
        }

        /// <summary>
        /// Reads an experimental design file (columns Name, Fraction, Experiment, PTM; Name is the raw file
        /// name without extension) and applies it to the rows of the matching raw files.
        /// </summary>
        public void ReadFromFileButton_OnClick() {
            DataTable2 table = FileTable;
            if (table == null || table.RowCount == 0) {
                Message("Please load some raw files first.");
                return;
            }
            using (OpenFileDialog fd = new OpenFileDialog {Filter = "Tab separated files (*.txt)|*.txt"}) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                string[] lines = File.ReadAllLines(fd.FileName);
                if (lines.Length == 0) {
                    return;
                }
                string[] header = lines[0].Split('\t');
                // Header names are trimmed and compared case-insensitively; Fraction, Experiment
                // and PTM are optional, and a missing one leaves that field of every row as it
                // was.
                int nameCol = Array.FindIndex(header, h => h.Trim().Equals("Name", StringComparison.OrdinalIgnoreCase));
                int fracCol = Array.FindIndex(header, h => h.Trim().Equals("Fraction", StringComparison.OrdinalIgnoreCase));
                int expCol = Array.FindIndex(header, h => h.Trim().Equals("Experiment", StringComparison.OrdinalIgnoreCase));
                int ptmCol = Array.FindIndex(header, h => h.Trim().Equals("PTM", StringComparison.OrdinalIgnoreCase));
                if (nameCol < 0) {
                    MessageErrorDispatched("The file has no column called \"Name\".");
                    return;
                }
                Dictionary<string, int> rowOf = new Dictionary<string, int>();
                string[] paths = RawFileTable.GetFilePaths(table);
                for (int i = 0; i < paths.Length; i++) {
                    // Raw files with the same name in different folders share one key, and the
                    // later row wins, so only that row is updated.
                    rowOf[Path.GetFileNameWithoutExtension(paths[i].TrimEnd('/', '\\'))] = i;
                }
                List<string> unknown = new List<string>();
                for (int k = 1; k < lines.Length; k++) {
                    string[] w = lines[k].Split('\t');
                    // Lines too short to reach the Name column, or with a blank name, are skipped.
                    if (w.Length <= nameCol || string.IsNullOrWhiteSpace(w[nameCol])) {
                        continue;
                    }
                    // The name is trimmed for the lookup but listed untrimmed when it matches no
                    // row.
                    if (!rowOf.TryGetValue(w[nameCol].Trim(), out int row)) {
                        unknown.Add(w[nameCol]);
                        continue;
                    }
                    if (fracCol >= 0 && fracCol < w.Length) {
                        table.SetEntry(row, RawFileTable.Fraction,
                            RawFileTable.FractionEntry(short.TryParse(w[fracCol].Trim(), out short f) ? f : RawFileTable.NoFraction));
                    }
                    if (expCol >= 0 && expCol < w.Length) {
                        table.SetEntry(row, RawFileTable.Experiment, w[expCol].Trim());
                    }
                    if (ptmCol >= 0 && ptmCol < w.Length) {
                        // Only "True" in any case sets the flag; any other text clears it.
                        table.SetEntry(row, RawFileTable.Ptm, w[ptmCol].Trim().Equals("True", StringComparison.OrdinalIgnoreCase));
                    }
                }
                AfterTableChange(false);
                if (unknown.Count > 0) {
                    Message("These names do not match any raw file: " + string.Join(", ", unknown.Take(20)));
                }
            }
        }

        // ---- parameters

        /// <summary>
        /// Copies the values shown in all parameter panels into their parameters and these, with the raw
        /// file table, threads and email setting, into the workflow model's parameters.
        /// </summary>
        public void UpdateParameters() {
            // Values go from the controls into the Parameters objects first, then from those into
            // the model.
            parameters?.SetValuesFromControl();
            foreach (Parameters p in groupParameters.Values) {
                p.SetValuesFromControl();
            }
            UpdateMqParameters(GetNumThreads(), GetSendEmail(), GetGroupParams);
        }

        public void UpdateMqParameters(int numThreads, bool sendEmail, Func<Parameters, BasicGroupParams> getGroupParams) {
            SyncToBasicParams();
            BasicParams bp = wmodel?.BasicParams;
            if (bp != null) {
                bp.NumThreads = numThreads;
                bp.SendEmail = sendEmail;
            }
            IWorkflowParameterModel pm = ParameterModel;
            if (pm == null) {
                return;
            }
            int[] keys = GetGroupParameterKeys();
            // Sized by the largest key plus one: keys {0, 2} give length 3 with groups[1] left
            // null.
            BasicGroupParams[] groups = new BasicGroupParams[keys.Length == 0 ? 0 : keys.Max() + 1];
            foreach (int k in keys) {
                groups[k] = getGroupParams(groupParameters[k]);
            }
            pm.UpdateParameters(parameters, groups);
        }

        public BasicGroupParams GetGroupParams(Parameters p) {
            return ParameterModel?.GetGroupParams(p);
        }

        public BasicParams LoadParameters(string filename) {
            IWorkflowParameterModel pm = ParameterModel;
            if (pm == null) {
                MessageErrorDispatched("This workflow cannot read parameter files.");
                return null;
            }
            return pm.LoadParameters(filename);
        }

        /// <summary>
        /// Reads a parameter file and shows it: the raw file table, the parameter groups and all parameter
        /// values. Returns false when nothing was loaded.
        /// </summary>
        public bool LoadParams(string filename) {
            BasicParams bp;
            try {
                // Read errors are reported and give false; a null result, when the workflow cannot
                // read parameter files, has already been reported.
                bp = LoadParameters(filename);
            } catch (Exception e) {
                MessageErrorDispatched("Could not read " + filename + ": " + e.Message);
                return false;
            }
            if (bp == null) {
                return false;
            }
            IWorkflowParameterModel pm = ParameterModel;
            MainForm?.SetWaitCursor();
            DataTable2 table = FileTable;
            if (table != null) {
                // A file without paths clears the table's rows to none.
                RawFileTable.Write(table, bp.FilePaths ?? new string[0], bp.ParamGroupIndices, bp.Experiments,
                    bp.Fractions, bp.Ptms);
            }
            // pm is not null here: LoadParameters returns null without a parameter model, and that
            // case returned above.
            pm.SetParametersInGui(parameters);
            parameters.UpdateControlsFromValue();
            // At least one group is built even when the file has none.
            int groupCount = Math.Max(1, pm.ParameterGroupCount);
            // Express sessions get their group parameters built here without touching the form's
            // groups; otherwise all of the form's groups are replaced and AddGroup receives each
            // group's parameters.
            if (serverSessionProxy != null && serverSessionProxy.IsExpress) {
                groupParameters.Clear();
                for (int g = 0; g < groupCount; g++) {
                    Parameters p = wmodel.GetGroupParameters();
                    pm.SetGroupParametersInGui(g, p);
                    p.Convert(WinFormsParameterFactory.Convert);
                    groupParameters[g] = p;
                }
            } else if (MainForm != null) {
                MainForm.RemoveAllGroups();
                groupParameters.Clear();
                for (int g = 0; g < groupCount; g++) {
                    Parameters p = wmodel.GetGroupParameters();
                    pm.SetGroupParametersInGui(g, p);
                    MainForm.AddGroup(g, p);
                }
            }
            // Thread count and email setting from the file are shown in the button row, clamped to
            // the control's range.
            SetExecutionDetails(bp.NumThreads, bp.SendEmail);
            // Only the base name is kept: "mqpar.xml" gives "mqpar".
            FileName = Path.GetFileNameWithoutExtension(filename);
            AfterTableChange(true);
            ClearViewer();
            MainForm?.SetDefaultCursor();
            return true;
        }

        public void SaveParametersMenuItem_OnClick() {
            IWorkflowParameterModel pm = ParameterModel;
            if (pm == null) {
                MessageErrorDispatched("This workflow cannot write parameter files.");
                return;
            }
            using (SaveFileDialog fd = new SaveFileDialog {Filter = "Parameter file (*.xml)|*.xml", FileName = "mqpar.xml"}) {
                if (fd.ShowDialog(Window) != DialogResult.OK) {
                    return;
                }
                try {
                    // Takes the values currently shown in the window so the file matches them; its
                    // errors are reported like write errors.
                    UpdateParameters();
                    pm.SaveParameters(fd.FileName);
                } catch (Exception e) {
                    MessageErrorDispatched("Could not write " + fd.FileName + ": " + e.Message);
                }
            }
        }

        public void SetExecutionDetails(int numThreads, bool sendEmail) {
            OnUi(() => {
                if (numUpDown != null) {
                    // Clamped into the control's range: 64 threads from a file on an 8-core
                    // machine show as 32.
                    numUpDown.Value = Math.Max(numUpDown.Minimum, Math.Min(numUpDown.Maximum, numThreads));
                }
                if (emailToggleButton != null) {
                    emailToggleButton.Checked = sendEmail;
                }
            });
        }

        public bool GetSendEmail() {
            return emailToggleButton != null && emailToggleButton.Checked;
        }

        public int GetNumThreads() {
            // 1 before AddButtonRow has built the control.
            return numUpDown == null ? 1 : (int) numUpDown.Value;
        }

        // ---- the button row and running

        public TableLayoutPanel AddButtonRow(float sfX) {
            Font font = new Font(FontFamily.GenericSansSerif, 8.1f * sfX);
            TableLayoutPanel row = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 8, RowCount = 1, Margin = new Padding(0), Font = font
            };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Columns 0 to 3 are fixed for the thread count and email controls, column 4 takes the
            // remaining width and stays empty, and columns 5 to 7 are w wide each for the three
            // buttons.
            int w = (int) (120 * sfX);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int) (110 * sfX)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int) (60 * sfX)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int) (90 * sfX)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (int) (50 * sfX)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
            row.Controls.Add(new Label {
                Text = "Number of threads", TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill
            }, 0, 0);
            numUpDown = new NumericUpDown {
                Minimum = 1, Maximum = Math.Max(1, Environment.ProcessorCount * 4), Value = 1, Anchor = AnchorStyles.Left
            };
            row.Controls.Add(numUpDown, 1, 0);
            emailToggleButton = new CheckBox {Text = "Send email", Anchor = AnchorStyles.Left, AutoSize = true};
            emailToggleButton.CheckedChanged += EmailToggleButton_OnChecked;
            row.Controls.Add(emailToggleButton, 2, 0);
            Button emailButton = new Button {Text = "...", Anchor = AnchorStyles.Left, Width = (int) (30 * sfX)};
            emailButton.Click += EmailButton_OnClick;
            row.Controls.Add(emailButton, 3, 0);
            partialProcessingButton = new Button {Text = "Partial processing", Dock = DockStyle.Fill};
            partialProcessingButton.Click += PartialProcessingButton_OnClick;
            row.Controls.Add(partialProcessingButton, 5, 0);
            startButton = new Button {Text = "Start", Dock = DockStyle.Fill};
            startButton.Click += StartButton_OnClick;
            row.Controls.Add(startButton, 6, 0);
            // Stop starts disabled; SetStartControlsEnabled keeps it opposite to the start
            // controls.
            stopButton = new Button {Text = "Stop", Dock = DockStyle.Fill, Enabled = false};
            stopButton.Click += StopButton_OnClick;
            row.Controls.Add(stopButton, 7, 0);
            return row;
        }

        public void EmailButton_OnClick(object sender, EventArgs e) {
            BasicParams bp = wmodel?.BasicParams;
            if (bp == null) {
                return;
            }
            // Cancelling the address leaves both settings unchanged; cancelling the host keeps the
            // new address and the old host.
            StringQueryForm address = new StringQueryForm(bp.EmailAddress ?? "") {Text = "Email address for the end of the run"};
            if (address.ShowDialog(Window) != DialogResult.OK) {
                return;
            }
            bp.EmailAddress = address.Value;
            StringQueryForm host = new StringQueryForm(bp.SmtpHost ?? "") {Text = "SMTP host"};
            if (host.ShowDialog(Window) == DialogResult.OK) {
                bp.SmtpHost = host.Value;
            }
        }

        public void EmailToggleButton_OnChecked(object sender, EventArgs e) {
            if (wmodel?.BasicParams != null) {
                wmodel.BasicParams.SendEmail = GetSendEmail();
            }
        }

        private bool CheckBeforeRun() {
            DataTable2 table = FileTable;
            if (table == null || table.RowCount == 0) {
                Message("Please load some raw files first.");
                return false;
            }
            // serverSessionProxy is not null here, because a missing proxy makes FileTable null
            // and the check above returns.
            if (!serverSessionProxy.CheckIfFilesExist()) {
                MessageErrorDispatched("Some of the raw data paths do not exist.");
                return false;
            }
            if (Runner == null) {
                MessageErrorDispatched("This session cannot run the workflow.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The jobs of the run, after the checks and with the parameters taken from the window; null when
        /// a check fails or there is nothing to do (the user has been told).
        /// </summary>
        private List<WorkDispatcher> JobsToRun() {
            if (!CheckBeforeRun()) {
                return null;
            }
            // Parameters are taken from the window before GetJobs, so the jobs reflect the values
            // shown.
            UpdateParameters();
            List<WorkDispatcher> jobs = Runner.GetJobs();
            if (jobs == null || jobs.Count == 0) {
                Message("There is nothing to do.");
                return null;
            }
            return jobs;
        }

        public void StartButton_OnClick(object sender, EventArgs e) {
            List<WorkDispatcher> jobs = JobsToRun();
            if (jobs == null) {
                return;
            }
            // The full range, first job to last.
            StartRun(0, jobs.Count - 1);
        }

        public void PartialProcessingButton_OnClick(object sender, EventArgs e) {
            List<WorkDispatcher> jobs = JobsToRun();
            if (jobs == null) {
                return;
            }
            // Item2 is read only when Item1 confirms the choice; on cancel it is empty.
            Tuple<bool, int[]> choice = PartialProcessing(jobs);
            if (choice.Item1) {
                StartRun(choice.Item2[0], choice.Item2[1]);
            }
        }

        private void StartRun(int first, int last) {
            // The viewer lets go of the result files that the run writes anew.
            ClearViewer();
            Runner.StartProcessing(first, last);
            // The loops start after StartProcessing has been called, so CheckDoneLoop's first
            // poll, 500 ms later, looks at this run.
            Disable();
            MainForm?.SetProgressBar(true);
            StartCheckDoneThread();
            StartCheckMessageThread();
            StartPerformanceTable();
            // The tab is selected only when it exists.
            if (performanceTabIndex >= 0) {
                MainForm?.SetSelectedTab(performanceTabIndex);
            }
        }

        /// <summary>
        /// Lets the user choose the first and the last of the jobs to run. Item1 tells whether the choice
        /// was confirmed, Item2 holds the two job indices.
        /// </summary>
        public Tuple<bool, int[]> PartialProcessing(List<WorkDispatcher> jobs) {
            // Entries are numbered from 1 for display, "1. " plus the title; the returned indices
            // stay zero-based.
            string[] names = jobs.Select((j, i) => (i + 1) + ". " + j.Title).ToArray();
            using (Form form = new Form {
                Text = "Partial processing", Size = new Size(560, 460), StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false
            }) {
                ListBox firstBox = new ListBox {Dock = DockStyle.Fill, IntegralHeight = false};
                ListBox lastBox = new ListBox {Dock = DockStyle.Fill, IntegralHeight = false};
                firstBox.Items.AddRange(names.Cast<object>().ToArray());
                lastBox.Items.AddRange(names.Cast<object>().ToArray());
                firstBox.SelectedIndex = 0;
                // The dialog opens with the whole range chosen.
                lastBox.SelectedIndex = names.Length - 1;
                TableLayoutPanel grid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3};
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
                grid.Controls.Add(new Label {Text = "First job", Dock = DockStyle.Fill}, 0, 0);
                grid.Controls.Add(new Label {Text = "Last job", Dock = DockStyle.Fill}, 1, 0);
                grid.Controls.Add(firstBox, 0, 1);
                grid.Controls.Add(lastBox, 1, 1);
                Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right};
                Button cancel = new Button {Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right};
                grid.Controls.Add(cancel, 1, 2);
                grid.Controls.Add(ok, 0, 2);
                form.Controls.Add(grid);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog(Window) != DialogResult.OK) {
                    return new Tuple<bool, int[]>(false, new int[0]);
                }
                // Max turns a missing selection (-1) into 0, and a last job before the first is
                // raised to it: first 4 and last 2 give 4 to 4.
                int first = Math.Max(0, firstBox.SelectedIndex);
                int last = Math.Max(first, lastBox.SelectedIndex);
                return new Tuple<bool, int[]>(true, new[] {first, last});
            }
        }

        public void ClosePartialProcessing() {
            MainForm?.PartialProcessingCleanup();
        }

        public void StopButton_OnClick(object sender, EventArgs e) {
            if (!MessageYesNo("Do you really want to stop the processing?", Loc.PleaseConfirm)) {
                return;
            }
            // The window is enabled again right away, without waiting for the processing to end;
            // the stopped loops end on their next check.
            serverSessionProxy.StopIt();
            StopCheckDoneThread();
            StopCheckMessageThread();
            StopPerformanceTable();
            MainForm?.SetProgressBar(false);
            Enable();
        }

        public void Disable() {
            if (disabled) {
                return;
            }
            // Set before the form and panels change, so a nested call returns at once.
            disabled = true;
            MainForm?.DisableForm();
            DisableParameterPanels();
            SetStartControlsEnabled(false);
        }

        public void Enable() {
            if (!disabled) {
                return;
            }
            disabled = false;
            MainForm?.EnableForm();
            EnableParameterPanels();
            SetStartControlsEnabled(true);
        }

        /// <summary>The controls that start a run follow enabled; the stop button does the opposite.</summary>
        private void SetStartControlsEnabled(bool enabled) {
            // Each control may still be null when AddButtonRow has not run.
            if (startButton != null) {
                startButton.Enabled = enabled;
            }
            if (partialProcessingButton != null) {
                partialProcessingButton.Enabled = enabled;
            }
            if (numUpDown != null) {
                numUpDown.Enabled = enabled;
            }
            if (stopButton != null) {
                stopButton.Enabled = !enabled;
            }
        }

        /// <summary>
        /// Clears the result tables of the viewer. The runs it shows stay loaded.
        /// </summary>
        public void ClearViewer() {
            if (viewerControl != null) {
                // Clear is passed as a method group and runs on the UI thread.
                OnUi(viewerControl.Clear);
            }
        }

        // ---- background loops

        /// <summary>
        /// A loop on a background thread that runs while Running is set; Start does nothing while it runs.
        /// </summary>
        private sealed class BackgroundLoop {
            /// <summary>
            /// Volatile because the UI thread writes it and the loop thread reads it.
            /// </summary>
            public volatile bool Running;

            public void Start(ThreadStart loop, string name) {
                // A second Start while the loop runs is ignored, so a loop has one thread at a
                // time.
                if (Running) {
                    return;
                }
                Running = true;
                // A background thread does not keep the process alive when the window closes.
                new Thread(loop) {IsBackground = true, Name = name}.Start();
            }

            public void Stop() {
                Running = false;
            }
        }

        public void StartPerformanceTable() => performanceLoop.Start(UpdatePerformanceTableLoop, "performance table");
        public void StopPerformanceTable() => performanceLoop.Stop();
        public void StartCheckDoneThread() => checkDoneLoop.Start(CheckDoneLoop, "check done");
        public void StopCheckDoneThread() => checkDoneLoop.Stop();
        public void StartCheckMessageThread() => checkMessageLoop.Start(CheckMessageLoop, "check messages");
        public void StopCheckMessageThread() => checkMessageLoop.Stop();

        /// <summary>
        /// Redraws the process table once a second while it runs.
        /// </summary>
        public void UpdatePerformanceTableLoop() {
            while (performanceLoop.Running) {
                try {
                    // OnUi's Invoke passes exceptions back here; any of them ends the loop.
                    OnUi(() => processTableView?.Invalidate(true));
                } catch (Exception) {
                    // the window is closing
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Waits for the end of the run, then gives the window back to the user.
        /// </summary>
        public void CheckDoneLoop() {
            while (checkDoneLoop.Running) {
                Thread.Sleep(500);
                IWorkflowRunner runner = Runner;
                // Polls every 500 ms; with no runner or while processing it keeps waiting.
                if (runner == null || runner.IsProcessing) {
                    continue;
                }
                // Clearing its own flag ends the loop after this pass.
                checkDoneLoop.Running = false;
                try {
                    OnUi(() => {
                        StopPerformanceTable();
                        processTableView?.Invalidate(true);
                        MainForm?.SetProgressBar(false);
                        Enable();
                    });
                } catch (Exception) {
                    // the window is closing
                }
                // 600 ms is longer than the message loop's 500 ms pause, so it polls at least once
                // more and can show messages from the end of the run before it is stopped.
                Thread.Sleep(600);
                StopCheckMessageThread();
            }
        }

        /// <summary>
        /// Shows the messages of the run as they come.
        /// </summary>
        public void CheckMessageLoop() {
            while (checkMessageLoop.Running) {
                // Without a message it sleeps 500 ms; after a message it polls again at once, so
                // queued messages come one after another. Each box is modal and shown through
                // Invoke, so the loop waits until the user closes it.
                string message = Runner?.PollMessage();
                if (string.IsNullOrEmpty(message)) {
                    Thread.Sleep(500);
                    continue;
                }
                try {
                    MessageErrorDispatched(message);
                } catch (Exception) {
                    return;
                }
            }
        }

        public void Help() {
            // The help text ends with the version text and the workflow model's version, which is
            // empty when there is no model.
            MessageBox.Show(Window,
                "Raw data: load raw files or folders and define the experimental design (experiment, fraction, " +
                "parameter group).\nGroup-specific and global parameters: set the parameters of the analysis.\n" +
                "Start runs the analysis; the Performance tab shows its progress.\nFile > Save parameters writes all " +
                "settings to a parameter file that File > Load parameters reads back.\n\n" + Loc.Version + " " +
                wmodel?.Version, Loc.Help);
        }
    }
}
