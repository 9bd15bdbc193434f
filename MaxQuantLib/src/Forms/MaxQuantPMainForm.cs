/*
 * Builds and drives the main window: a tab strip on top whose pages carry only command buttons, a
 * shared main panel below it that shows the content of the selected tab, and a row of run buttons
 * at the bottom. The constructor turns the workflow model's parameter sets into panels, adds the
 * tabs in a fixed order and records each tab's position in FormData. SelectTab and DeselectTab
 * compare against those positions on every tab change. Parameter group panels are kept in FormData
 * by group index, with one ribbon button per group in groupButtons, so AddGroup and RemoveGroup
 * must keep both in step. Drag-and-drop, the menu items and shutdown pass their work on to
 * FormData and the server session proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MaxQuantLib.Properties;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLib.Param;
using BaseLib.Query;
using BaseLibS.Ms;
using BaseLibS.Param;
using BaseLibS.Table;
using MaxQuantLibS.Base;
using MsLib.Util;
using BaseLibS.Util;

namespace MaxQuantLib.Forms
{
    /// <summary>
    /// Main window used when the workflow is edited through a tab strip; most session state lives
    /// in FormData rather than in fields of this class.
    /// </summary>
    public sealed class MaxQuantPMainForm : MaxQuantMainForm
    {
        /// <summary>
        /// One ribbon button per parameter group, keyed by group index; AddGroup and RemoveGroup
        /// keep these keys matched with the group panels in FormData.
        /// </summary>
        private readonly Dictionary<int, ToolStripButton> groupButtons = new Dictionary<int, ToolStripButton>();
        /// <summary>
        /// Set only when the workflow model has a configuration tab; it stays null otherwise and is
        /// packed only under that same check.
        /// </summary>
        private readonly CommandTabControl configCommands;
        /// <summary>
        /// Content area placed in row 1 of tableLayoutPanel17, under the tab strip; the control for
        /// the selected tab is swapped in and out of it.
        /// </summary>
        private readonly Panel mainPanel;
        /// <summary>
        /// Its Enabled flag doubles as the form-wide enabled state: SelectTab refuses to open the
        /// viewer while it is false.
        /// </summary>
        private readonly TabPage rawFilesTab;
        /// <summary>
        /// Null when the model has no viewer; DisableForm and EnableForm swap it with
        /// viewerDummyTab at the same index.
        /// </summary>
        private readonly TabPage viewerTab;
        /// <summary>
        /// Blank page of the same position that stands in for the viewer tab while the form is
        /// disabled, so the index of every later tab stays the same.
        /// </summary>
        private readonly TabPage viewerDummyTab;
        private Panel buttonPanel;
        /// <summary>
        /// Holds tableLayoutPanel17 normally; partial processing puts a different control here for
        /// a while.
        /// </summary>
        private Panel containerPanel;
        private ToolStripStatusLabel dummyLabel;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem fileToolStripMenuItem;
        private CommandTabControl globalCommands;
        /// <summary>
        /// One button per global heading, in the same order as FormData.globalParameterPanels, so
        /// index k of both refers to the same heading.
        /// </summary>
        private ToolStripButton[] globalHeadingsButtons;
        private CommandSectionControl globalParameterSection;
        private CommandSectionControl groupButtonGroup;
        /// <summary>
        /// Its length sets how many parameter panels AddGroupParameterPanels builds for each group;
        /// it is created only in InitParameters.
        /// </summary>
        private ToolStripButton[] groupHeadingsButtons;
        private CommandSectionControl groupParameterSection;
        private CommandTabControl groupSpecificCommands;
        private ToolStripMenuItem helpToolStripMenuItem1;
        private ToolStripMenuItem helpToolStripMenuItem2;
        private ToolStripMenuItem horizontalverticalSplitToolStripMenuItem;
        private ToolStripMenuItem loadParametersToolStripMenuItem;
        private TableLayoutPanel mainGrid;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem renameSessionToolStripMenuItem;
        private ToolStripMenuItem saveParametersToolStripMenuItem;
        private ToolStripMenuItem splitjoinWindowToolStripMenuItem;
        private ToolStripStatusLabel statusLabel;
        private StatusStrip statusStrip1;
        private TabControl tabControl1;
        private TableLayoutPanel tableLayoutPanel17;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripProgressBar toolStripProgressBar1;
        private ToolTip toolTip1;
        private ToolStripStatusLabel versionLabel;
        private ToolStripMenuItem windowToolStripMenuItem;
        /// <summary>
        /// Holds toolTip1 so that Dispose releases it.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Unscaled height of the tab strip in pixels, taller on Unix; it is multiplied by SfX
        /// wherever it is used, so 92 at a scale of 1.5 gives 138.
        /// </summary>
        private readonly int tabControlHeight = FileUtils.IsUnix() ? 120 : 92;

        public override IMainFormData FormData { get; } = new MainFormData();

        /// <summary>
        /// Display scale factor, read once in the constructor before any control is sized; every
        /// size and font that depends on it reads it from here.
        /// </summary>
        public override float SfX { get; }


        /// <summary>
        /// Order matters here: SfX has to be set before InitializeComponent2 sizes controls with
        /// it, and every tab index has to be stored in FormData before SelectTab(0) compares
        /// against them.
        /// </summary>
        public MaxQuantPMainForm(IWorkflowModel wmodel, IServerSessionProxy serverSessionProxy, IClientModel cmodel, ApplicationMode mode, bool disableMap)
        {

            InitializeComponent();

            // Measures the scale from a Graphics object of this form; all later sizes and fonts
            // are multiplied by it.
            SfX = FormUtils.GetDpiScale(CreateGraphics());

            // Builds the menu, status strip and layout panels, several of them sized with SfX.
            InitializeComponent2();

            Icon = cmodel.GetIcon();
            FormData.MainForm = this;

            StartPosition = FormStartPosition.CenterScreen;

            // The run button row comes from FormData, which keeps its buttons; the tooltips below
            // refer to FormData.partialProcessingButton, numUpDown and startButton.
            buttonPanel.Controls.Add(FormData.AddButtonRow(SfX));

            FormData.mode = mode;
            // Default session name, for example Session followed by 1; SetTitle puts it first in
            // the window title and RenameButton_OnClick replaces it.
            FormData.FileName = Loc.Session + "1";
            FormData.wmodel = wmodel;
            Closed += MainWindow_Closed;

            FormData.serverSessionProxy = serverSessionProxy;

            FormData.cmodel = cmodel;

            FormData.parameters = wmodel.GetGlobalParameters();
            // Global parameters pass through WinFormsParameterFactory.Convert before panels are
            // built from them in InitParameters.
            FormData.parameters.Convert(WinFormsParameterFactory.Convert);
            var groupParams = wmodel.GetGroupParameters();
            groupParams.Convert(WinFormsParameterFactory.Convert);
            // The first parameter group always gets index 0, matching the ribbon button created
            // for group 0 below and AddGroupParameterPanels(0) in InitParameters.
            FormData.AddGroupParameters(0, groupParams);

            // The location and size given here are only starting values; Dock Fill resizes the
            // panel to its cell.
            this.mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Location = new Point(0, 50),
                Margin = new Padding(0),
                Name = "mainPanel",
                Size = new Size(1063, 246),
                TabIndex = 0
            };

            // Row 1 of tableLayoutPanel17 is the row set to 100 percent, so the content area takes
            // all height left under the tab strip in row 0.
            tableLayoutPanel17.Controls.Add(mainPanel, 0, 1);

            // The raw files tab is always added first, at index 0; SelectTab and DeselectTab treat
            // index 0 as this tab.
            rawFilesTab = CreateRawFilesTab();
            tabControl1.ShowToolTips = true;

            tabControl1.TabPages.Add(rawFilesTab);

            // Running count of the tabs added so far, used as the index of the next tab; FormData
            // stores it for each optional tab.
            int cnt;
            // Express sessions get one combined parameters tab instead of the separate group and
            // global tabs, which moves the performance tab from index 3 to index 2.
            if (serverSessionProxy.IsExpress)
            {
                tabControl1.TabPages.Add(CreateExpressParametersTab());
                cnt = 2;
                InitParametersExpress();
            }
            else
            {
                tabControl1.TabPages.Add(CreateGroupSpecificParametersTab());

                tabControl1.TabPages.Add(CreateGlobalParametersTab());
                // In this branch the group tab is at index 1 and the global tab at index 2, the
                // fixed numbers SelectTab and DeselectTab test outside express mode.
                cnt = 3;
                InitParameters();

                groupSpecificCommands.Pack(2, 25, SfX);
                globalCommands.Pack(2, 25, SfX);
            }

            tabControl1.TabPages.Add(CreatePerformanceTab());
            // The performance tab always follows the parameter tabs; its position is stored before
            // cnt moves on to the optional tabs.
            FormData.performanceTabIndex = cnt;
            cnt++;

            // The split and orientation items act on the viewer, so they stay off until SelectTab
            // opens the viewer tab.
            splitjoinWindowToolStripMenuItem.Enabled = false;
            horizontalverticalSplitToolStripMenuItem.Enabled = false;

            // Version text gets a one-letter suffix by build type, checked in order: an express
            // session always gives e, even on an internal or demo build.
            string q = Loc.Version + " " + wmodel.Version;
            if (serverSessionProxy.IsExpress)
                q += "e";
            else if (Utils.BuildType.versionType == Utils.VersionType.Intern)
                q += "i";
            else if (Utils.BuildType.versionType == Utils.VersionType.Demo)
                q += "d";
            versionLabel.Text = q;

            // Express sessions have no group tab, so the group 0 button is only made when the
            // group section exists; CreateRibbonButton1 with selected true also makes group 0 the
            // current group.
            if (!serverSessionProxy.IsExpress)
            {
                var ribbonButton = CreateRibbonButton1(0, true);
                groupButtonGroup.Buttons.Add(ribbonButton);
                groupButtons.Add(0, ribbonButton);
            }

            // Both tables are created here but shown only when SelectTab puts them into the
            // content area for the raw files or performance tab.
            FormData.FileTableView = new TableView { TableModel = serverSessionProxy.GetFileTable() };

            FormData.processTableView = new TableView { TableModel = serverSessionProxy.GetProcessTable() };

            toolTip1.SetToolTip(FormData.partialProcessingButton, StringUtils.ReturnAtWhitespace(LocMq.PartialProcessingDescription));
            toolTip1.SetToolTip(FormData.numUpDown,
                StringUtils.ReturnAtWhitespace(
                    "The degree of parallel execution of MaxQuant can be specified here. " +
                    "This number should never exceed the available number of logical processors on your computer. " +
                    "For instance, on a quad core computer with hyperthreading this number should not exceed 8. " +
                    "If you intend to use other programs during the running time of MaxQuant it is advisable to save " +
                    "at least one core for this purpose."));
            toolTip1.SetToolTip(FormData.startButton, StringUtils.ReturnAtWhitespace(LocMq.StartDescription));

            // Tools menu entries come from the client model as parallel arrays of header texts and
            // actions.
            AddToolsMenuItems(toolsToolStripMenuItem, cmodel);

            if (wmodel.HasViewer)
            {
                // The viewer control is created inside CreateViewerTab and stored in FormData; the
                // tab page itself stays empty.
                viewerTab = CreateViewerTab(disableMap);
                viewerDummyTab = new TabPage("");
                tabControl1.TabPages.Add(viewerTab);
                FormData.viewerTabIndex = cnt;
                cnt++;
            }

            if (wmodel.HasConfig)
            {
                // CreateConfig hands back both the tab page and the panel shown for it; the page's
                // first control is expected to be a CommandTabControl, and the cast throws if it
                // is not.
                var configTab = cmodel.CreateConfig(out var configPanel, this);
                FormData.configPanel = configPanel;
                configCommands = (CommandTabControl)configTab.Controls[0];
                tabControl1.TabPages.Add(configTab);
                FormData.configTabIndex = cnt;
                cnt++;
            }

            // Server and quality control tabs are left out in express mode, so their indexes in
            // FormData are never assigned there.
            if (wmodel.HasServer && !serverSessionProxy.IsExpress)
            {
                tabControl1.TabPages.Add(CreateServerTab());
                FormData.serverTabIndex = cnt;
                cnt++;
            }

            if (wmodel.HasQc && !serverSessionProxy.IsExpress)
            {
                // The quality control tab is the last optional tab, so cnt is not advanced after
                // it.
                tabControl1.TabPages.Add(CreateQcTab());
                FormData.qcTabIndex = cnt;
            }

            // Uses a null check because groupSpecificCommands is never created in express mode.
            groupSpecificCommands?.Pack(2, 25, SfX);


            // The title is set before any tab is selected, so at this point it shows only the
            // session name and the proxy title.
            SetTitle();
            DragEnter += MainFormDragEnter;
            DragDrop += MainFormDragDrop;

            loadParametersToolStripMenuItem.Click += delegate { LoadParametersMenuItem_OnClick(); };
            saveParametersToolStripMenuItem.Click += delegate { FormData.SaveParametersMenuItem_OnClick(); };
            helpToolStripMenuItem2.Click += HelpMenuItem_OnClick;
            exitToolStripMenuItem.Click += ExitMenuItem_OnClick;

            // Every later tab change goes through Ribbon1_OnSelectionChanged, which clears the
            // previous tab's content before showing the new one.
            tabControl1.SelectedIndexChanged += Ribbon1_OnSelectionChanged;

            horizontalverticalSplitToolStripMenuItem.Click += OrientationButton_OnClick;
            renameSessionToolStripMenuItem.Click += RenameButton_OnClick;
            splitjoinWindowToolStripMenuItem.Click += SplitWindowButton_OnClick;
            Closing += MaxQuantMainWindow_OnClosing;



            // Shows the file table for the raw files tab at startup; without this call the content
            // area stays empty until the user changes tab.
            SelectTab(0);

            if (wmodel.HasConfig)
            {
                // Packed only after the config tab has been added and the first tab selected.
                configCommands.Pack(2, 25, SfX);
            }

            PerformLayout();
        }

        public override void ClearMainPanel()
        {
            // Removes whatever the selected tab had shown; the removed control is kept by FormData
            // or the closures, so it can be added again later.
            mainPanel.Controls.Clear();
        }

        /// <summary>
        /// A null control is ignored, so a tab whose panel was never created leaves the content
        /// area empty instead of throwing.
        /// </summary>
        public override void AddToMainPanel(Control p)
        {
            if (p == null)
                return;
            // Fill docking and zero margin make each swapped-in control take the whole content
            // area.
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            mainPanel.Controls.Add(p);
        }

        /// <summary>
        /// Shows the content for the current tab again, for example after its table or panel has
        /// been replaced; DeselectTab is not called, so any control already shown stays in the
        /// content area.
        /// </summary>
        public override void SelectTab()
        {
            var ind = tabControl1.SelectedIndex;
            SelectTab(ind);
        }

        /// <summary>
        /// Swapping the viewer page for the blank page at the same index keeps the index of every
        /// later tab the same, so the stored indexes still match.
        /// </summary>
        public override void DisableForm()
        {
            rawFilesTab.Enabled = false;
            loadParametersToolStripMenuItem.Enabled = false;
            if (viewerTab != null)
            {
                tabControl1.TabPages.RemoveAt(FormData.viewerTabIndex);
                tabControl1.TabPages.Insert(FormData.viewerTabIndex, viewerDummyTab);
            }
        }

        /// <summary>
        /// Undoes DisableForm; it assumes the blank page is at viewerTabIndex, so calling it
        /// without a prior DisableForm would remove the real viewer page and insert it again.
        /// </summary>
        public override void EnableForm()
        {
            rawFilesTab.Enabled = true;
            loadParametersToolStripMenuItem.Enabled = true;
            if (viewerTab != null)
            {
                tabControl1.TabPages.RemoveAt(FormData.viewerTabIndex);
                tabControl1.TabPages.Insert(FormData.viewerTabIndex, viewerTab);
            }
        }

        /// <summary>
        /// FormData.Enable touches controls, so when called off the UI thread it is marshalled
        /// through Invoke and runs synchronously there.
        /// </summary>
        public override void EnableChecked()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(FormData.Enable));
                return;
            }
            FormData.Enable();
        }

        public override void SetProgressBar(bool run)
        {
            // Always goes through Invoke, so it blocks until the UI thread runs it; a running job
            // shows the marquee animation and Continuous turns it off.
            Invoke(new Action(() => { toolStripProgressBar1.Style = run ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; }));
        }

        public override void SetSelectedTab(int ind)
        {
            tabControl1.SelectedIndex = ind;
        }

        public override int GetSelectedTab()
        {
            return tabControl1.SelectedIndex;
        }

        public override void SetRibbonIsEnabled(bool value)
        {
            tabControl1.Enabled = value;
        }

        /// <summary>
        /// The first group added while no buttons exist becomes the selected group. A null
        /// parameter set is replaced by fresh defaults from the workflow model. The group index
        /// must not be in use already, since both dictionary adds throw on a duplicate key.
        /// </summary>
        public override void AddGroup(int gind, Parameters gp)
        {
            var ribbonButton = CreateRibbonButton1(gind, groupButtons.Count == 0);
            groupButtonGroup.Buttons.Add(ribbonButton);
            groupButtons.Add(gind, ribbonButton);
            if (gp == null)
                gp = FormData.wmodel.GetGroupParameters();
            // Parameters given by the caller pass through the same conversion as the defaults,
            // before panels are built from them.
            gp.Convert(WinFormsParameterFactory.Convert);
            FormData.AddGroupParameters(gind, gp);
            AddGroupParameterPanels(gind);
            groupSpecificCommands.Pack(2, 25, SfX);
        }

        public override void RemoveAllGroups()
        {
            // Takes a copy of the keys first, because RemoveGroup changes the dictionary and
            // changing it while enumerating its live key collection would throw.
            foreach (int ind in groupButtons.Keys.ToArray())
            {
                RemoveGroup(ind);
            }
        }

        /// <summary>
        /// The group index must exist in groupButtons, or the lookup throws KeyNotFoundException.
        /// </summary>
        public override void RemoveGroup(int oldGind)
        {
            groupButtonGroup.Buttons.Remove(groupButtons[oldGind]);
            groupButtons.Remove(oldGind);

            // When the selected group is removed, selection moves to the first key the dictionary
            // enumerates and its button is checked. If no group is left, parameterGroupIndex keeps
            // pointing at the removed group.
            if (FormData.parameterGroupIndex == oldGind && groupButtons.Any())
            {
                FormData.parameterGroupIndex = groupButtons.Keys.ToArray()[0];
                groupButtons[FormData.parameterGroupIndex].Checked = true;
            }

            FormData.RemoveGroupParameterPanels(oldGind);

            groupSpecificCommands.Pack(2, 25, SfX);
        }

        /// <summary>
        /// Adds the viewer's current file only while the viewer tab is selected and a file is open,
        /// giving for example Session1, the proxy title and the file name separated by dashes.
        /// </summary>
        public override void SetTitle()
        {
            string s;
            if (FormData.viewerControl != null && tabControl1.SelectedIndex == FormData.viewerTabIndex &&
                !string.IsNullOrEmpty(FormData.viewerControl.currentFilename))
            {
                s = FormData.FileName + " - " + FormData.serverSessionProxy.GetTitle() + " - " +
                    FormData.viewerControl.currentFilename;
            }
            else
            {
                s = FormData.FileName + " - " + FormData.serverSessionProxy.GetTitle();
            }
            Text = s;
        }

        public override void SetWaitCursor()
        {
            Cursor = Cursors.WaitCursor;
        }

        public override void SetDefaultCursor()
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// When changed is true, every page except those whose text begins with the configuration
        /// label gets Visible set to false; false sets it back to true.
        /// </summary>
        public override void SetChanged(bool changed)
        {
            foreach (TabPage page in tabControl1.TabPages)
            {
                if (page.Text.StartsWith(LocMq.Configuration))
                    continue;
                page.Visible = !changed;
            }
        }

        public override void DispatcherInvoke(Action a)
        {
            // Synchronous: the caller waits until the action has run on the UI thread.
            Invoke(a);
        }

        /// <summary>
        /// Replaces the whole tab strip and content area with the given control;
        /// PartialProcessingCleanup is what puts tableLayoutPanel17 back.
        /// </summary>
        public override void PartialProcessingInit(Control p)
        {
            p.Dock = DockStyle.Fill;
            p.Margin = new Padding(0);
            containerPanel.Controls.Clear();
            containerPanel.Controls.Add(p);
        }

        public override void PartialProcessingCleanup()
        {
            // Restores the normal layout; the tab strip and its state are unchanged, since
            // tableLayoutPanel17 was only taken out of the panel, not recreated.
            containerPanel.Controls.Clear();
            containerPanel.Controls.Add(tableLayoutPanel17);
        }

        /// <summary>
        /// Builds the fixed window layout: the menu strip on top, the status strip, and mainGrid
        /// filling the rest with containerPanel above the run button row.
        /// </summary>
        private void InitializeComponent2()
        {
            this.components = new System.ComponentModel.Container();
            this.mainGrid = new System.Windows.Forms.TableLayoutPanel();
            this.buttonPanel = new System.Windows.Forms.Panel();
            this.containerPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel17 = new System.Windows.Forms.TableLayoutPanel();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.dummyLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.versionLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadParametersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveParametersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.windowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameSessionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.horizontalverticalSplitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.splitjoinWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.helpToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            // Layout is suspended while properties are set so each panel lays out once at the end
            // instead of after every change.
            this.mainGrid.SuspendLayout();
            this.containerPanel.SuspendLayout();
            this.tableLayoutPanel17.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainGrid
            // 
            this.mainGrid.ColumnCount = 1;
            this.mainGrid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainGrid.Controls.Add(this.buttonPanel, 0, 1);
            this.mainGrid.Controls.Add(this.containerPanel, 0, 0);
            this.mainGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainGrid.Location = new System.Drawing.Point(0, 24);
            this.mainGrid.Margin = new System.Windows.Forms.Padding(0);
            this.mainGrid.Name = "mainGrid";
            this.mainGrid.RowCount = 2;
            this.mainGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            // The button row gets a fixed height of 46 scaled pixels, for example 69 at a scale of
            // 1.5; SetButtonHeight later rebuilds these row styles for each tab.
            this.mainGrid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 46*SfX));
            this.mainGrid.Size = new System.Drawing.Size(1077, 512);
            this.mainGrid.TabIndex = 1;
            // 
            // buttonPanel
            // 
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonPanel.Location = new System.Drawing.Point(0, 466);
            this.buttonPanel.Margin = new System.Windows.Forms.Padding(0);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Size = new System.Drawing.Size(1077, 46);
            this.buttonPanel.TabIndex = 1;

            // 
            // containerPanel
            // 
            this.containerPanel.Controls.Add(this.tableLayoutPanel17);
            this.containerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.containerPanel.Location = new System.Drawing.Point(0, 0);
            this.containerPanel.Margin = new System.Windows.Forms.Padding(0);
            this.containerPanel.Name = "containerPanel";
            this.containerPanel.Size = new System.Drawing.Size(1077, 466);
            this.containerPanel.TabIndex = 2;
            
            // 
            // tableLayoutPanel17
            // 
            this.tableLayoutPanel17.BackColor = System.Drawing.Color.White;
            this.tableLayoutPanel17.ColumnCount = 1;
            this.tableLayoutPanel17.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel17.Controls.Add(this.tabControl1, 0, 0);
            this.tableLayoutPanel17.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel17.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel17.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel17.Name = "tableLayoutPanel17";
            this.tableLayoutPanel17.RowCount = 2;
            // Row 0 has an automatic size and holds the tab strip; row 1 takes the rest and later
            // gets mainPanel from the constructor.
            this.tableLayoutPanel17.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel17.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel17.Size = new System.Drawing.Size(1077, 466);
            this.tableLayoutPanel17.TabIndex = 1;
            // 
            // tabControl1
            // 
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            // Starting height of the tab strip, for example 92 times 1.25 giving 115 on Windows;
            // SelectTab shrinks it to 22 scaled pixels on the viewer tab.
            this.tabControl1.Size = new System.Drawing.Size(1077, (int)(tabControlHeight * SfX));
            this.tabControl1.TabIndex = 0;
            // Fonts are sized 8.1 points times SfX here and in CreateRibbonButton2, so text grows
            // with the display scale.
            this.tabControl1.Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * SfX));
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.dummyLabel,
            this.toolStripProgressBar1,
            this.versionLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 536);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1077, (int)(22 * SfX));
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "";
            this.statusStrip1.Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * SfX));
            // 
            // statusLabel
            // 
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.statusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // dummyLabel
            // 
            this.dummyLabel.Name = "dummyLabel";
            this.dummyLabel.Size = new System.Drawing.Size(915, 17);
            // Spring makes this empty label take up the spare width, which pushes the progress bar
            // and version label to the right end.
            this.dummyLabel.Spring = true;
            // 
            // toolStripProgressBar1
            // 
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size((int)(100 * SfX), (int)(16 * SfX));
            // 
            // versionLabel
            // 
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(45, 17);
            // Replaced in the constructor by the version number with its build suffix.
            this.versionLabel.Text = BaseLibS.Util.Loc.Version;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.windowToolStripMenuItem,
            this.helpToolStripMenuItem1});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1077, 24);
            this.menuStrip1.TabIndex = 2;
            this.menuStrip1.Text = "";
            this.menuStrip1.Font = new Font(FontFamily.GenericSansSerif, (float)(8.1 * SfX));
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loadParametersToolStripMenuItem,
            this.saveParametersToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = BaseLibS.Util.Loc.File;
            // 
            // loadParametersToolStripMenuItem
            // 
            this.loadParametersToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.loadFromFileButton;
            this.loadParametersToolStripMenuItem.Name = "loadParametersToolStripMenuItem";
            this.loadParametersToolStripMenuItem.Size = new System.Drawing.Size(162, (int)(22 * SfX));
            this.loadParametersToolStripMenuItem.Text = LocMq.LoadParameters;
            // 
            // saveParametersToolStripMenuItem
            // 
            this.saveParametersToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.save;
            this.saveParametersToolStripMenuItem.Name = "saveParametersToolStripMenuItem";
            this.saveParametersToolStripMenuItem.Size = new System.Drawing.Size(162, (int)(22 * SfX));
            this.saveParametersToolStripMenuItem.Text = LocMq.SaveParameters;
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.exit;
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size((int)(162 * SfX), (int)(22 * SfX));
            this.exitToolStripMenuItem.Text = BaseLibS.Util.Loc.Exit;
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(47, 20);
            this.toolsToolStripMenuItem.Text = BaseLibS.Util.Loc.Tools;
            // 
            // windowToolStripMenuItem
            // 
            this.windowToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.renameSessionToolStripMenuItem,
            this.horizontalverticalSplitToolStripMenuItem,
            this.splitjoinWindowToolStripMenuItem});
            this.windowToolStripMenuItem.Name = "windowToolStripMenuItem";
            this.windowToolStripMenuItem.Size = new System.Drawing.Size(63, 20);
            this.windowToolStripMenuItem.Text = BaseLibS.Util.Loc.Window;
            // 
            // renameSessionToolStripMenuItem
            // 
            this.renameSessionToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.blue;
            this.renameSessionToolStripMenuItem.Name = "renameSessionToolStripMenuItem";
            this.renameSessionToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.renameSessionToolStripMenuItem.Text = BaseLibS.Util.Loc.RenameSession;
            // 
            // horizontalverticalSplitToolStripMenuItem
            // 
            this.horizontalverticalSplitToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.rotate;
            this.horizontalverticalSplitToolStripMenuItem.Name = "horizontalverticalSplitToolStripMenuItem";
            this.horizontalverticalSplitToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.horizontalverticalSplitToolStripMenuItem.Text = BaseLibS.Util.Loc.HorizontalVerticalOrientation;
            // 
            // splitjoinWindowToolStripMenuItem
            // 
            this.splitjoinWindowToolStripMenuItem.Image = global::MaxQuantLib.Properties.Resources.monitors;
            this.splitjoinWindowToolStripMenuItem.Name = "splitjoinWindowToolStripMenuItem";
            this.splitjoinWindowToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.splitjoinWindowToolStripMenuItem.Text = LocMq.SplitJoinWindow;
            // 
            // helpToolStripMenuItem1
            // 
            this.helpToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.helpToolStripMenuItem2});
            this.helpToolStripMenuItem1.Name = "helpToolStripMenuItem1";
            this.helpToolStripMenuItem1.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem1.Text = BaseLibS.Util.Loc.Help;
            // 
            // helpToolStripMenuItem2
            // 
            this.helpToolStripMenuItem2.Image = global::MaxQuantLib.Properties.Resources.help;
            this.helpToolStripMenuItem2.Name = "helpToolStripMenuItem2";
            this.helpToolStripMenuItem2.Size = new System.Drawing.Size(152, 22);
            this.helpToolStripMenuItem2.Text = BaseLibS.Util.Loc.Help;
            // 
            // MaxQuantMainForm
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1077, 558);
            // Docking handles the last added control first, so the menu and status strips take
            // their edges and mainGrid, added first, fills what is left.
            this.Controls.Add(this.mainGrid);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Name = "MaxQuantMainForm";
            this.Text = BaseLibS.Util.Loc.MaxQuant;
            this.mainGrid.ResumeLayout(false);
            this.containerPanel.ResumeLayout(false);
            this.tableLayoutPanel17.ResumeLayout(false);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private static void MainWindow_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the whole application, including any other open windows
            // such as the split-off viewer window.
            Application.Exit();
        }

        /// <summary>
        /// Builds the raw files ribbon with three sections: loading and removing files, the
        /// experimental design file, and editing the design; the page's content area shows the file
        /// table, not this tab.
        /// </summary>
        private TabPage CreateRawFilesTab()
        {
            var rawFilesTab = new TabPage
            {
                Text = LocMq.RawData,
                ToolTipText = StringUtils.ReturnAtWhitespace(Resources.MaxQuantMainForm_CreateRawFilesTab_The_Raw_files_tab_displays_information)
            };

            var rawFilesTabSpace = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            rawFilesTab.Controls.Add(rawFilesTabSpace);

            //task: RawDataInput
            var rawDataInputSection = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateRawFilesTab_Input_data,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            
            // Each button just calls the matching FormData handler; this tab only lays out the
            // commands.
            rawDataInputSection.Buttons.Add(CreateRibbonButton2("Load", FormData.LoadButton_OnClick, SfX));
            rawDataInputSection.Buttons.Add(CreateRibbonButton2("Load folder", FormData.LoadFolderButton_OnClick, SfX));
            rawDataInputSection.Buttons.Add(CreateRibbonButton2("Remove", FormData.RemoveButton_OnClick, SfX));
            rawDataInputSection.Buttons.Add(CreateRibbonButton2("Change folder", FormData.ChangeFolderButton_OnClick, SfX));

            rawFilesTabSpace.Panels.Add(rawDataInputSection);

            //task: ExperimentalDesignReadIn
            var experimentalDesignReadInSection = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateRawFilesTab_Exp__design_file,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            experimentalDesignReadInSection.Buttons.Add(CreateRibbonButton2("Write template", FormData.WriteTemplateButton_OnClick, SfX));
            experimentalDesignReadInSection.Buttons.Add(CreateRibbonButton2("Read from file", FormData.ReadFromFileButton_OnClick, SfX));
            
            rawFilesTabSpace.Panels.Add(experimentalDesignReadInSection);

            //task: ExperimentalDesign
            var experimentalDesignSection = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateRawFilesTab_Edit_exp__design,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            experimentalDesignSection.Buttons.Add(CreateRibbonButton2("Set experiment", FormData.SetExperimentButton_OnClick, SfX));
            // Fraction buttons are added only when the model supports fractions, and the PTM
            // button only when it supports PTMs, so the button count in this section depends on
            // the model.
            if (FormData.wmodel.HasFractions)
            {
                experimentalDesignSection.Buttons.Add(CreateRibbonButton2("Set fractions", FormData.SetFractionsButton_OnClick, SfX));
            }
            experimentalDesignSection.Buttons.Add(CreateRibbonButton2("Set parameter group", FormData.SetParameterButton_OnClick, SfX));
            if (FormData.wmodel.HasFractions)
            {
                experimentalDesignSection.Buttons.Add(CreateRibbonButton2("No fractions", FormData.NoFractionsButton_OnClick, SfX));                
            }
            if (FormData.wmodel.HasPtm)
            {
                experimentalDesignSection.Buttons.Add(CreateRibbonButton2("Set PTM", FormData.SetPtmButton_OnClick, SfX));
            }
            
            rawFilesTabSpace.Panels.Add(experimentalDesignSection);
            rawFilesTabSpace.Pack(2, 25, SfX);
            return rawFilesTab;
        }

        /// <summary>
        /// Measures the text in the scaled font so the button is as wide as its label, for example
        /// in a 10.125 point font at scale 1.25.
        /// </summary>
        private static ToolStripButton CreateRibbonButton2(string text, Action action, float sfX)
        {
            var font = new Font(FontFamily.GenericSansSerif, (float) (8.1 * sfX));

            var button = new ToolStripButton
            {
                Text = text,
                Width = TextRenderer.MeasureText(text, font).Width,
                Font = font,
                Margin = new Padding(3)
            };
            // Wraps the Action so the handler ignores the sender and event arguments.
            button.Click += (s, e) => action();
            return button;
        }

        
        /// <summary>
        /// Returns an empty page; InitParametersExpress adds nothing to it.
        /// </summary>
        private static TabPage CreateExpressParametersTab()
        {
            return new TabPage {Text = Resources.MaxQuantMainForm_CreateExpressParametersTab_Parameters};
        }

        /// <summary>
        /// Creates the group-specific ribbon: groupButtonGroup gets one button per parameter group,
        /// and groupParameterSection gets one per heading once InitParameters runs.
        /// </summary>
        private TabPage CreateGroupSpecificParametersTab()
        {
            var groupSpecificParameters = new TabPage
            {
                Text = LocMq.GroupSpecificParameters,
                ToolTipText = StringUtils.ReturnAtWhitespace(Resources.MaxQuantMainForm_CreateGroupSpecificParametersTab_)
            };

            groupSpecificCommands = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            groupSpecificParameters.Controls.Add(groupSpecificCommands);

            //task: ParameterGroup
            groupButtonGroup = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateGroupSpecificParametersTab_Parameter_group,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            groupSpecificCommands.Panels.Add(groupButtonGroup);

            //task: WithinParameterGroupSections
            groupParameterSection = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateGlobalParametersTab_Parameter_section,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            groupSpecificCommands.Panels.Add(groupParameterSection);
            groupSpecificCommands.Pack(2, 25, SfX);
            return groupSpecificParameters;
        }

        /// <summary>
        /// Creates the global parameters ribbon; its section stays empty until InitParameters adds
        /// one button per global heading.
        /// </summary>
        private TabPage CreateGlobalParametersTab()
        {
            var globalParameters = new TabPage
            {
                Text = LocMq.GlobalParameters,
                ToolTipText = StringUtils.ReturnAtWhitespace(Resources.MaxQuantMainForm_CreateGlobalParametersTab_)
            };

            globalCommands = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            globalParameters.Controls.Add(globalCommands);

            //task: ParameterGroup
            globalParameterSection = new CommandSectionControl
            {
                Text = Resources.MaxQuantMainForm_CreateGlobalParametersTab_Parameter_section,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            globalCommands.Panels.Add(globalParameterSection);
            globalCommands.Pack(2, 25, SfX);
            return globalParameters;
        }

        private TabPage CreatePerformanceTab()
        {
            var performance = new TabPage
            {
                Text = LocMq.Performance,
                ToolTipText = StringUtils.ReturnAtWhitespace(Resources.MaxQuantMainForm_CreatePerformanceTab_Here_you_can_monitor_the_progress_of_the_calculations_)
            };

            var performanceCommands = new CommandTabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            performance.Controls.Add(performanceCommands);

            var performanceSection = new CommandSectionControl
            {
                Text = "",
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };

            performanceCommands.Panels.Add(performanceSection);

            // CheckOnClick flips Checked before Click fires, so the handler passes the new state
            // to the server session proxy.
            var showAllActivitiesButton = new ToolStripButton {Text = Resources.MaxQuantMainForm_CreatePerformanceTab_Show_all_activities, CheckOnClick = true};
            showAllActivitiesButton.Click += (sender, args) => { FormData.serverSessionProxy.SetShowAllActivities(showAllActivitiesButton.Checked); };
            performanceSection.Buttons.Add(showAllActivitiesButton);
            performanceCommands.Pack(2, 25, SfX);
            return performance;
        }

        /// <summary>
        /// The page gets no controls; the viewer control is stored in FormData and shown in the
        /// content area by SelectTab. Its constructor gets this form, both models and the proxy.
        /// </summary>
        private TabPage CreateViewerTab(bool disableMap)
        {
            var viewer = new TabPage
            {
                Text = LocMq.Visualization,
                ToolTipText = StringUtils.ReturnAtWhitespace(Resources.MaxQuantMainForm_CreateViewerTab_The_integrated_viewer_tool_allows_to_visualize_LC_MS_data_in_many_ways_)
            };

            FormData.viewerControl = new ViewerControl(this, FormData.wmodel, FormData.cmodel, FormData.serverSessionProxy, disableMap);
            return viewer;
        }

        private void MainFormDragDrop(object sender, DragEventArgs e)
        {
            // Assumes DataFormats.FileDrop data is present, which MainFormDragEnter requires
            // before it allows a drop.
            var files = (string[]) e.Data.GetData(DataFormats.FileDrop, false);
            if (files.Length == 0)
                return;
            // A single existing file ending in .xml, in any letter case since the name is
            // upper-cased first, is loaded as a parameter file instead of as raw data.
            if (files.Length == 1 && File.Exists(files[0]) && files[0].ToUpper().EndsWith(".XML"))
            {
                DropMqpar(files[0]);
                return;
            }
            // An empty error message means the workflow model accepts the dropped files as raw
            // data as they are.
            var errMes = FormData.wmodel.AreSuitableFiles(files);
            int i = 0;
            if (string.IsNullOrEmpty(errMes))
            {
                // AddRawFiles returns how many files were added; when any were added, SetGroups
                // reports the group indexes to remove first and those to add second, so the
                // buttons and panels follow the new files.
                i = FormData.AddRawFiles(files, "", true);
                if (i > 0)
                {
                    var change = FormData.SetGroups();
                    foreach (var ind in change.Item1)
                    {
                        RemoveGroup(ind);
                    }
                    foreach (var ind in change.Item2)
                    {
                        AddGroup(ind, null);
                    }
                }
                // Returns only after files were really added; if none were, or the model rejected
                // them, each dropped path is searched as a folder instead.
                if (i > 0)
                    return;
            }
            foreach (var file in files)
            {
                // The folder search gets RemoveGroup and a wrapper around AddGroup with default
                // parameters, so groups it changes get their buttons and panels updated.
                i += FormData.AddRawFilesInFolderRecursive(file, "",  RemoveGroup, gind => AddGroup(gind, null));
            }
            // For SILAC data the fraction setting is passed to the proxy and the file table is
            // redrawn after the files are added.
            if (FormData.wmodel.DataType == MsDataType.Silac)
            {
                FormData.serverSessionProxy.NoFractions(FormData.wmodel.HasFractions);
                FormData.InvalidateFileTable();
            }
        }

        /// <summary>
        /// LoadParams returning false stops everything here, leaving the viewer, title and window
        /// as they were.
        /// </summary>
        private void DropMqpar(string filename)
        {
            var mod = FormData.LoadParams(filename);
            if (!mod)
                return;
            // Only a viewer that is on screen gets the newly loaded files; otherwise SelectTab
            // loads them when the viewer tab is next opened.
            if (FormData.viewerControl != null && tabControl1.SelectedIndex == FormData.viewerTabIndex)
            {
                LoadIntoViewer();
            }
            SetTitle();
            Invalidate(true);
        }

        private static void MainFormDragEnter(object sender, DragEventArgs e)
        {
            // A drop is allowed as a copy only for a non-empty file list; any other data, or an
            // empty list, is refused.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var fileList = (string[]) e.Data.GetData(DataFormats.FileDrop, false);
                e.Effect = fileList.Length == 0 ? DragDropEffects.None : DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }


        /// <summary>
        /// Expects headers and actions as parallel arrays with at least as many actions as headers;
        /// header i runs action i.
        /// </summary>
        private static void AddToolsMenuItems(ToolStripMenuItem menu, IClientModel wmodel1)
        {
            var headers = wmodel1.GetToolsHeaders();
            var actions = wmodel1.GetToolsActions();
            for (var i = 0; i < headers.Length; i++)
            {
                var newMenuItem = new ToolStripMenuItem {Text = headers[i]};

                // A for loop has one variable for all iterations, so without this copy every menu
                // item would run the action at the final value of i.
                var i1 = i;
                newMenuItem.Click += (sender, args) => actions[i1]();
                menu.DropDownItems.Add(newMenuItem);
            }
        }


        /// <summary>
        /// Shows the content for tab ind in the content area; DeselectTab must have cleared the
        /// previous content first, since AddToMainPanel only adds.
        /// </summary>
        private void SelectTab(int ind)
        {
            // The viewer tab needs only the 22 scaled pixel tab strip, leaving more height for the
            // viewer; every other tab gets the full ribbon height.
            tabControl1.Height = (int)(ind == FormData.viewerTabIndex ? 22 * SfX : tabControlHeight * SfX);

            // Leaving the viewer closes the split-off viewer window, if any, and forgets it.
            if (ind != FormData.viewerTabIndex && FormData.auxWindow != null)
            {
                FormData.auxWindow.Close();
                FormData.auxWindow = null;
            }

            if (ind == 0)
            {
                SetButtonHeight((int)(46 * SfX));
                if (FormData.FileTableView != null)
                {
                    AddToMainPanel(FormData.FileTableView);
                }
            }
            else if (ind == FormData.viewerTabIndex)
            {
                // A disabled raw files tab means the form is disabled, so the viewer does not
                // open; this early return also skips SetTitle.
                if (!rawFilesTab.Enabled)
                    return;
                // The viewer only opens when every raw data path still exists; otherwise a message
                // is shown and the content area stays empty.
                var filesExist = FormData.serverSessionProxy.CheckIfFilesExist();
                if (!filesExist)
                {
                    FormData.Message("Cannot open viewer because some of the raw data paths do not exist.");
                    return;
                }
                // A height of 0 hides the run button row so the viewer gets the full height.
                SetButtonHeight(0);
                AddToMainPanel(FormData.viewerControl);

                splitjoinWindowToolStripMenuItem.Enabled = true;
                horizontalverticalSplitToolStripMenuItem.Enabled = true;

                LoadIntoViewer();
            }
            else if (ind == FormData.performanceTabIndex)
            {
                SetButtonHeight((int)(46 * SfX));
                if (FormData.processTableView != null)
                {
                    AddToMainPanel(FormData.processTableView);
                }
            }
            else if (ind == FormData.configTabIndex)
            {
                SetButtonHeight(0);
                AddToMainPanel(FormData.configPanel);
            }
            else if (ind == FormData.qcTabIndex)
            {
                SetButtonHeight(0);
                AddToMainPanel(FormData.qcPanel);
            }
            else if (ind == FormData.serverTabIndex)
            {
                SetButtonHeight(0);
                AddToMainPanel(FormData.serverPanel);
            }

            // Outside express mode indexes 1 and 2 are always the group and global parameter tabs,
            // as added by the constructor, so they are tested by number rather than through a
            // stored index.
            if (!FormData.serverSessionProxy.IsExpress)
            {
                if (ind == 1)
                {
                    SetButtonHeight((int)(46 * SfX));
                    // The group panel shown is picked by the current group and the current
                    // heading, so switching groups keeps the same heading on screen.
                    if (FormData.groupParameterPanels.ContainsKey(FormData.parameterGroupIndex))
                    {
                        AddToMainPanel(FormData.groupParameterPanels[FormData.parameterGroupIndex][FormData.groupHeadingsIndex]);
                    }
                }
                else if (ind == 2)
                {
                    SetButtonHeight((int)(46 * SfX));
                    AddToMainPanel(FormData.globalParameterPanels[FormData.globalHeadingsIndex]);
                }
            }

            SetTitle();
        }


        /// <summary>
        /// Row styles are rebuilt so the content row keeps 100 percent and the button row gets
        /// exactly i pixels; 0 hides it.
        /// </summary>
        private void SetButtonHeight(int i)
        {
            mainGrid.RowStyles.Clear();
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, i));
        }


        private void LoadIntoViewer()
        {
            // Files load into the viewer only once per session, and only when the proxy has files;
            // with none the flag stays set so a later visit tries again.
            if (FormData.viewerFirstTime)
            {
                var filenames = FormData.serverSessionProxy.GetFilenames();
                if (filenames.Length != 0)
                {
                    FormData.viewerFirstTime = false;
                    FormData.viewerControl.LoadRawFiles(filenames);
                }
            }
        }


        /// <summary>
        /// Clears the content shown for tab ind; for the file table, the process table and the
        /// group tab it clears only when that content was present.
        /// </summary>
        private void DeselectTab(int ind)
        {
            if (ind == 0)
            {
                if (FormData.FileTableView != null)
                {
                    ClearMainPanel();
                }
            }
            else if (ind == FormData.performanceTabIndex)
            {
                if (FormData.processTableView != null)
                {
                    ClearMainPanel();
                }
            }
            else if (ind == FormData.viewerTabIndex)
            {
                // The split and orientation menu items apply only to the viewer, so they are
                // turned off again when it is left.
                ClearMainPanel();
                splitjoinWindowToolStripMenuItem.Enabled = false;
                horizontalverticalSplitToolStripMenuItem.Enabled = false;
            }
            else if (ind == FormData.configTabIndex)
            {
                ClearMainPanel();
            }
            else if (ind == FormData.qcTabIndex)
            {
                ClearMainPanel();
            }
            else if (ind == FormData.serverTabIndex)
            {
                ClearMainPanel();
            }

            if (!FormData.serverSessionProxy.IsExpress)
            {
                if (ind == 1)
                {
                    if (FormData.groupParameterPanels.ContainsKey(FormData.parameterGroupIndex))
                    {
                        ClearMainPanel();
                    }
                }
                else if (ind == 2)
                {
                    ClearMainPanel();
                }
            }
        }


        private TabPage CreateQcTab()
        {
            // The previous quality control panel is kept in qcPanelHost before a new QcControl
            // takes its place; SelectTab shows qcPanel.
            var view = new TabPage {Text = Resources.MaxQuantMainForm_CreateQcTab_Quality_control};
            FormData.qcPanelHost = FormData.qcPanel;
            FormData.qcPanel = new QcControl();
            return view;
        }

        private TabPage CreateServerTab()
        {
            var view = new TabPage {Text = Resources.MaxQuantMainForm_CreateServerTab_Server};
            FormData.serverPanel = new ServerControl();
            return view;
        }

        /// <summary>
        /// Builds the ribbon button for parameter group gind, labelled with the group word and the
        /// number, for example Group 2. When selected is true the group also becomes the current
        /// group right away.
        /// </summary>
        private ToolStripButton CreateRibbonButton1(int gind, bool selected)
        {
            var b = new ToolStripButton
            {
                Text = Resources.MaxQuantMainForm_CreateRibbonButton1_Group + " " + gind,
                Checked = selected,
                Margin = new Padding(3)
            };
            // A click unchecks every group button, checks this one, makes gind the current group
            // and shows its panel for the current heading; the panel array for gind must exist by
            // then.
            b.Click += (sender, e) =>
                {
                    ClearGroupButtons();
                    var t = (ToolStripButton) sender;
                    t.Checked = true;
                    ClearMainPanel();
                    FormData.parameterGroupIndex = gind;
                    AddToMainPanel(FormData.groupParameterPanels[FormData.parameterGroupIndex][FormData.groupHeadingsIndex]);
                };
            if (selected)
            {
                FormData.parameterGroupIndex = gind;
            }
            return b;
        }


        private void InitParametersExpress()
        {
        }

        /// <summary>
        /// Global headings get one button and one panel each, the first checked, and the click
        /// handlers are attached in a second loop once all buttons exist. Group headings come from
        /// FormData, and panels for group 0 are built from them.
        /// </summary>
        private void InitParameters()
        {
            var globalHeadings = FormData.parameters.GetAllGroupHeadings();
            globalHeadingsButtons = new ToolStripButton[globalHeadings.Length];
            FormData.globalParameterPanels = new ParameterPanel[globalHeadings.Length];
            for (int k = 0; k < globalHeadings.Length; k++)
            {
                var heading = globalHeadings[k];
                globalHeadingsButtons[k] = new ToolStripButton {Text = heading, Checked = (k == 0), Width = 100};
                globalParameterSection.Buttons.Add(globalHeadingsButtons[k]);
                var p = new ParameterPanel();
                p.Init(FormData.parameters.GetSubGroupAt(k));
                FormData.globalParameterPanels[k] = p;
            }
            for (int k = 0; k < globalHeadings.Length; k++)
            {
                // Copy of the loop variable for the closure, as in AddToolsMenuItems.
                var k1 = k;
                globalHeadingsButtons[k].Click += (sender, args) =>
                {
                    // The click handler unchecks every heading button, checks the clicked one and
                    // shows the panel for its index.
                    ClearGlobalHeadings();
                    var t1 = (ToolStripButton)sender;
                    t1.Checked = true;
                    ClearMainPanel();
                    FormData.globalHeadingsIndex = k1;
                    AddToMainPanel(FormData.globalParameterPanels[FormData.globalHeadingsIndex]);
                };
            }
            var headings = FormData.GetAllGroupHeadings();
            groupHeadingsButtons = new ToolStripButton[headings.Length];
            for (int j = 0; j < headings.Length; j++)
            {
                var heading = headings[j];
                groupHeadingsButtons[j] = new ToolStripButton {Text = heading, Checked = (j == 0)};
                groupParameterSection.Buttons.Add(groupHeadingsButtons[j]);
            }
            // Must follow the loop above, since AddGroupParameterPanels sizes its panel array from
            // groupHeadingsButtons.
            AddGroupParameterPanels(0);
            for (int j = 0; j < headings.Length; j++)
            {
                var j1 = j;
                // The handler keeps the current group and changes only the heading, so panels for
                // the same heading in other groups are left alone.
                groupHeadingsButtons[j].Click += (sender, args) =>
                {
                    ClearGroupSpecificHeadings();
                    var t1 = (ToolStripButton)sender;
                    t1.Checked = true;
                    ClearMainPanel();
                    FormData.groupHeadingsIndex = j1;
                    AddToMainPanel(FormData.groupParameterPanels[FormData.parameterGroupIndex][FormData.groupHeadingsIndex]);
                };
            }

            groupSpecificCommands.Pack(2, 25, SfX);
            globalCommands.Pack(2, 25, SfX);
        }

        /// <summary>
        /// Builds one scrolling panel per group heading for group grp from that group's parameters
        /// in FormData. The group must not have panels yet, since Dictionary.Add throws on a
        /// duplicate key, and groupHeadingsButtons must already exist.
        /// </summary>
        private void AddGroupParameterPanels(int grp)
        {
            FormData.groupParameterPanels.Add(grp, new ParameterPanel[groupHeadingsButtons.Length]);
            for (var i = 0; i < groupHeadingsButtons.Length; i++)
            {
                var pp = new ParameterPanel();
                pp.Init(FormData.GetGroupParameters(grp).GetSubGroupAt(i));
                pp.AutoScroll = true;
                pp.AutoScrollMinSize = new Size(0, 0);
                pp.Dock = DockStyle.Fill;
                FormData.groupParameterPanels[grp][i] = pp;
            }
        }

        private void ClearGlobalHeadings()
        {
            foreach (var b in globalHeadingsButtons)
            {
                b.Checked = false;
            }
        }

        private void ClearGroupSpecificHeadings()
        {
            foreach (var b in groupHeadingsButtons)
            {
                b.Checked = false;
            }
        }

        /// <summary>
        /// Unchecks all group buttons so the click handler can then check just one, keeping one
        /// group selected.
        /// </summary>
        private void ClearGroupButtons()
        {
            foreach (var b in groupButtons.Values)
            {
                b.Checked = false;
            }
        }


        /// <summary>
        /// The previous tab is cleared before the new one is shown; the index is recorded
        /// afterwards so the next change knows what to clear.
        /// </summary>
        private void Ribbon1_OnSelectionChanged(object sender, EventArgs e)
        {
            var ind = tabControl1.SelectedIndex;
            DeselectTab(FormData.previouslySelectedTabInd);
            SelectTab(ind);
            FormData.previouslySelectedTabInd = ind;
        }

        private void MaxQuantMainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // Cancels the close unless the user confirms; nothing is stopped in that case.
            if (!FormData.MessageYesNo(BaseLibS.Util.Loc.DoYouReallyWantToExit, BaseLibS.Util.Loc.PleaseConfirm))
            {
                e.Cancel = true;
                return;
            }

            e.Cancel = false;
            // Stops the proxy, then the performance table and the two background checks, then
            // resets the progress bar and runs FormData.Enable on the UI thread.
            FormData.serverSessionProxy.StopIt();
            FormData.StopPerformanceTable();
            FormData.StopCheckDoneThread();
            FormData.StopCheckMessageThread();
            SetProgressBar(false);
            Invoke(new Action(FormData.Enable));
            // In desktop mode every local process with the server process name is killed,
            // including ones not started by this window.
            if (FormData.mode == ApplicationMode.Desktop)
            {
                var pp = Process.GetProcessesByName("MaxQuantServer");
                foreach (Process p in pp)
                {
                    p.Kill();
                }
            }
        }

        public override void ClearViewer()
        {
            FormData.viewerControl.Clear();
        }

        internal void LoadParametersMenuItem_OnClick()
        {
            // Only one file can be chosen, and the filter from the resources limits the choice to
            // parameter XML files.
            var fd = new OpenFileDialog
            {
                Multiselect = false,
                Filter = Resources.MaxQuantMainForm_LoadParametersMenuItem_OnClick_MaxQuant_parameter_file____xml____xml___XML
            };
            if (fd.ShowDialog() == DialogResult.OK)
            {
                var loadModified = FormData.LoadParams(fd.FileName);
                // A load that returns false stops here; otherwise the viewer, title, window and
                // file table are refreshed.
                if (!loadModified)
                    return;
            }
            if (FormData.viewerControl != null && GetSelectedTab() == FormData.viewerTabIndex)
            {
                LoadIntoViewer();
            }
            SetTitle();
            Invalidate(true);
            FormData.InvalidateFileTable();
        }

        private void HelpMenuItem_OnClick(object sender, EventArgs e)
        {
            FormData.Help();
        }

        private void ExitMenuItem_OnClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens the rename dialog at the top-left screen point of the tab strip; on OK the new
        /// name replaces the session name in the title.
        /// </summary>
        internal void RenameButton_OnClick(object sender, EventArgs e)
        {
            var q = new StringQueryForm(FormData.FileName);
            var p = tabControl1.PointToScreen(new Point(0, 0));
            q.Top = p.Y;
            q.Left = p.X;
            if (q.ShowDialog() == DialogResult.OK)
            {
                FormData.FileName = q.Value;
                SetTitle();
            }
        }

        private void SplitWindowButton_OnClick(object sender, EventArgs e)
        {
            // The first call moves the viewer's inner split container into a new separate window
            // and sets the viewer's splitter to 0; the next call closes that window.
            if (FormData.auxWindow == null)
            {
                FormData.auxWindow = new MaxQuantAuxForm(this){Icon = FormData.cmodel.GetIcon()};
                var control = FormData.viewerControl.splitContainer2;
                FormData.viewerControl.splitContainer1.Panel1.Controls.Remove(control);
                FormData.viewerControl.splitContainer1.SplitterDistance = 0;
                FormData.auxWindow.Controls.Add(control);
                FormData.auxWindow.Show();
            }
            else
            {
                FormData.auxWindow.Close();
                FormData.auxWindow = null;
            }
            SetTitle();
        }

        /// <summary>
        /// Moves the first control of the split-off window back into the viewer and puts the
        /// splitter in the middle, for example at 500 for a width of 1000.
        /// </summary>
        public override void GetResultsWindowBack()
        {
            var c = FormData.auxWindow.Controls[0];
            FormData.auxWindow.Controls.Remove(c);
            FormData.viewerControl.splitContainer1.Panel1.Controls.Add(c);
            FormData.viewerControl.splitContainer1.SplitterDistance = FormData.viewerControl.splitContainer1.Width / 2;
        }

        private void OrientationButton_OnClick(object sender, EventArgs e)
        {
            // Passes the orientation toggle on to the viewer control.
            FormData.viewerControl.ChangeOrientation();
        }

        protected override void Dispose(bool disposing)
        {
            // Only managed components are released here; base.Dispose then disposes the form and
            // its child controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Has no body; every control is built in InitializeComponent2, which the constructor calls
        /// after SfX is set.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}
