/*
 * Hosts the main raw-data viewer. It lays out an MS heat map with its toolbar, a tab strip holding
 * the spectrum, chromatogram, 3D, multi-map and extra viewers, and right-hand panels built by the
 * client model. LoadRawFiles queues raw files, and a background worker registers them with the
 * server session and fills the file table. Selecting a table row sets selectedFileIndex, widens
 * every viewer's ranges and marks the maps stale. Selection state (file, MS1 scan, isotope
 * cluster, polarity, centroid flags, resolution) lives here, and the child viewers read it back
 * through their ViewerControl reference. Zoom is synchronised both ways between the spectrum or
 * chromatogram viewers and the heat maps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Table;
using BaseLib.Graphic;
using BaseLib.Query;

using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using MaxQuantLib.Properties;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantLibS.Graph;
using MaxQuantLibS.Masses;
using MaxQuantLibS.Realtime;
using Utils.Mol;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using Point = System.Drawing.Point;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The constructor calls InitializeComponent first because InitializeViewerControl,
    /// AddHeatMapControl and FillMapButtons add children to leftTabControl, leftViewerPanel and
    /// heatMapMsToolStrip1. All three of those are created there, so a different order would
    /// dereference null.
    /// </summary>
    public class ViewerControl : UserControl {
        /// <summary>
        /// Full paths of every raw file accepted so far, in load order. WorkOnLoadQueue adds a path
        /// here, a row to rawFileTable and a run to the server session in the same step, so the
        /// three sequences keep the same order. The row index of the file table is used as the
        /// session's file index.
        /// </summary>
        private readonly List<string> allRawFilePaths = new List<string>();
        /// <summary>
        /// Index of the raw file currently shown. It is passed as the file index to every
        /// server-session query made here. The file table's selection handler sets it, and so does
        /// SelectFile when it picks a different row.
        /// </summary>
        public int selectedFileIndex;
        /// <summary>
        /// Index of the selected MS1 scan within the current file and polarity.
        /// SelectMs1(Dictionary) sets it to -1 when a file's index list is empty, and
        /// ShowMs1RegionInMap does nothing while it is negative.
        /// </summary>
        public int selectedMs1Index;
        /// <summary>
        /// Index of the selected isotope cluster, set by SelectIsoCluster. It is -1 when the list
        /// passed for the file is empty.
        /// </summary>
        public int selectedIsoClusterIndex;
        /// <summary>
        /// Paths waiting to be registered. Every access locks the queue object itself, because
        /// LoadRawFiles enqueues on the caller's thread while WorkOnLoadQueue dequeues on its own
        /// thread.
        /// </summary>
        private readonly Queue<string> loadQueue = new Queue<string>();
        public readonly IServerSessionProxy serverSession;
        private Ms1SpectrumViewer ms1SpectrumViewer;
        private IsotopeViewer isotopeViewer;
        private ChromatogramControl chromatogramViewer;
        private RtAlignmentViewer rtAlignmentViewer;
        private IThreeDRenderer threeDControl;
        private MultiMapViewer multiMapViewer;

        /// <summary>
        /// These four delegates are filled through out parameters of cmodel.CreateRightSideOld in
        /// the constructor. loadCombinedFolder, clearTables and enableTables are null-checked
        /// before each call made here.
        /// </summary>
        private readonly System.Action<string> loadCombinedFolder;
        private readonly System.Action clearTables;
        private readonly System.Action enableTables;
        internal readonly System.Action<string, int[]> selectMs2InTables;

        /// <summary>
        /// Name shown in the main window title. LoadRawFiles fills it from the first path only
        /// while it is still empty, and the file table's selection handler overwrites it with the
        /// selected row's Name.
        /// </summary>
        public string currentFilename = "";
        private readonly FileListForm fileListForm;

        /// <summary>
        /// Thread running WorkOnLoadQueue. The worker resets this to null inside the queue lock
        /// once the queue is empty, and LoadRawFiles checks it under the same lock before deciding
        /// whether to start a new worker.
        /// </summary>
        private Thread loadMapThread;
        /// <summary>
        /// Thread that hands the combined result folder to loadCombinedFolder. LoadRawFiles starts
        /// a new one only when none exists or the previous one has finished.
        /// </summary>
        private Thread loadResultThread;

        /// <summary>
        /// Table behind the file list. The load worker creates it when the first new file arrives
        /// and attaches it to the file list view once; later loads append rows to this same
        /// instance.
        /// </summary>
        private DataTable2 rawFileTable;
        private ToolStripButton mapSizeButtonMs;
        private ToolStripButton mapSizeButtonMsms;
        private ToolStripButton recalMassesButton;
        private ToolStripButton recalTimesButton1;
        private readonly IMaxQuantMainForm mainWindow;
        private readonly System.Action invalidateMs2Data;
        public readonly System.Action<string, bool> exportSpectrumImage;
        internal ToolStripButton multiMapRowsButton;
        internal ToolStripButton multiMapWidthButon;
        internal ToolStripButton multiMapHeightButon;
        private ToolStripTextBox ms1SpectrumNumberTextBox;
        private ToolStripSplitButton dataButton;
        private ToolStripMenuItem r1;
        private ToolStripMenuItem r2;
        private ToolStripMenuItem r3;
        private TabPage rtAlignmentTab;
        private TabPage massCalibrationTab;
        private TabPage isotopeSimulationTab;
        private TabPage msmsMapTab;
        internal IWorkflowModel wmodel;
        internal IClientModel cmodel;
        private ToolStripSplitButton chromatogramVisibleDataButton;
        private ToolStripSplitButton multiMapVisibleDataButton;
        private ToolStripSplitButton threeDVisibleDataButton;

        /// <summary>
        /// Peak line width used by the multi-map view. It starts at 1 and is changed only through
        /// the button made by CreateLineWidthMultiButton, which redraws the multi-map images after
        /// a change.
        /// </summary>
        public int PeakLineWidthMulti { get; set; }

        public IServerSessionProxy ServerSession {
            get { return serverSession; }
        }

        public int SelectedFileIndex {
            get { return selectedFileIndex; }
        }

        private ToolStripSplitButton multiResolutionButton;
        private HeatMapControlMs heatMapControl;
        private ToolStripComboBox diaBox;

        /// <summary>
        /// Builds the control in a fixed order: designer layout, the MS/MS viewer, the child
        /// viewers and tab pages, the optional heat maps, the right-hand panels, and finally event
        /// wiring and map toolbar buttons. With disableMap true no heat map is created, so
        /// HeatMapViewerMs, HeatMapMs and their MS/MS counterparts return null. The
        /// null-conditional calls in the selection handler and the zoom wiring then do nothing.
        /// </summary>
        public ViewerControl(IMaxQuantMainForm mainWindow, IWorkflowModel wmodel, IClientModel cmodel, IServerSessionProxy serverSession, bool disableMap) {
            InitializeComponent();
            this.serverSession = serverSession;
            PeakLineWidthMulti = 1;
            HasIonMobility = false;
            Positive = true;
            this.mainWindow = mainWindow;
            this.wmodel = wmodel;
            this.cmodel = cmodel;
            // The client model creates the MS/MS spectrum viewer and returns, through out
            // parameters, the delegates that invalidate its data and export its image. This must
            // run before InitializeViewerControl, whose MS/MS tab page adds Ms2SpectrumViewer as a
            // child control.
            Ms2SpectrumViewer = cmodel.CreateMs2Viewer(this, out invalidateMs2Data, out exportSpectrumImage);

            // InitializeViewerControl sets each viewer's ViewerControl to null while configuring
            // it. The back-references are therefore assigned only after it returns.
            InitializeViewerControl();
           
            ms1SpectrumViewer.ViewerControl = this;
            isotopeViewer.ViewerControl = this;
            chromatogramViewer.ViewerControl = this;
            rtAlignmentViewer.ViewerControl = this;
            multiMapViewer.ViewerControl = this;

            // The file list form must exist before its table's SelectionChanged handler is
            // attached below, and before FillMapButtons wires the file-list button to show it.
            fileListForm = new FileListForm();

            // Without this call neither heat map control exists. ZIndMin, ZIndMax and Resolution
            // then report NaN, and the map properties return null.
            if (!disableMap) {
                AddHeatMapControl();
            }

            Control rightSide, tables;
            // The client model builds both the upper right panel and the table panel, and hands
            // back the table-related delegates. Each returned control fills its host panel with no
            // margin.
            rightSide = cmodel.CreateRightSideOld(this, out loadCombinedFolder, out clearTables, out enableTables, out tables, out selectMs2InTables);
            rightSide.Dock = DockStyle.Fill;
            rightSide.Margin = new Padding(0);
            tables.Dock = DockStyle.Fill;
            tables.Margin = new Padding(0);
            upperRightPanel.Controls.Add(rightSide);
            lowerRightPanel.Controls.Add(tables);


            // Runs whenever the file table's selection changes, including when WorkOnLoadQueue
            // selects row 0 after loading. Only the first selected row counts. An empty selection
            // returns at once, so the previously shown file stays current.
            fileListForm.RawFilesTableView.SelectionChanged += delegate {
                int[] selectedRows = fileListForm.RawFilesTableView.GetSelectedRows();
                if (selectedRows.Length == 0) {
                    return;
                }
                int index = selectedRows[0];
                ITableModel model = fileListForm.RawFilesTableView.TableModel;
                string name = (string)model.GetEntry(index, "Name");
                // Ranges are widened using the new row index passed explicitly, before
                // selectedFileIndex is updated a few lines below.
                SetViewerRanges(index);
                // Invoke runs the title update on the control's UI thread, whichever thread raised
                // the selection event. mainWindow.SetTitle reads the new name.
                Invoke(new System.Action(() => {
                    currentFilename = name;
                    mainWindow.SetTitle();
                }));
                // The MS/MS selection refers to the previous file, so it is cleared in the session
                // before the new file index is stored.
                serverSession.ClearMs2Selection();
                selectedFileIndex = index;
                // Every map, mass strip, chromatogram and RT alignment view is marked stale and
                // repainted so each re-reads data for the new selectedFileIndex. When the heat
                // maps were not created, their steps are skipped by the null-conditional operator.
                HeatMapMs?.InvalidateData(false);
                HeatMapMs?.Invalidate();
                HeatMapMsms?.InvalidateData(false);
                HeatMapMsms?.Invalidate();
                HeatMapViewerMs?.massInfoStrip.InvalidateData();
                HeatMapViewerMs?.massInfoStrip.Invalidate();
                HeatMapViewerMsms?.massInfoStrip.InvalidateData();
                HeatMapViewerMsms?.massInfoStrip.Invalidate();
                chromatogramViewer?.InvalidateData();
                chromatogramViewer?.Invalidate(true);
                rtAlignmentViewer?.InvalidateData();
                rtAlignmentViewer?.Invalidate(true);
                // Shows or hides map buttons according to the new file's ion-mobility and
                // multi-resolution capabilities.
                AdjustButtonsToRawFile(index);
            };
            // MultiSelect is switched off so that a single row is selected, matching the handler's
            // use of the first selected row.
            fileListForm.RawFilesTableView.ColumnHeaderHeight = 22;
            fileListForm.RawFilesTableView.MultiSelect = false;
            // Viewer-to-map zoom sync. m/z zoom in the MS1 and isotope viewers sets the MS map's
            // horizontal axis, and time zoom in the chromatogram or RT alignment viewer sets the
            // vertical axis of both maps. The map-to-viewer direction is registered through Init
            // in AddHeatMapControl.
            ms1SpectrumViewer.OnZoomChange += (o, min, max) => {HeatMapViewerMs?.SetHorizontalZoom(min, max); };
            isotopeViewer.OnZoomChange += (o, min, max) => { HeatMapViewerMs?.SetHorizontalZoom(min, max); };
            chromatogramViewer.OnZoomChange += (o, min, max) => { HeatMapViewerMs?.SetVerticalZoom(min, max); };
            rtAlignmentViewer.OnZoomChange += (o, min, max) => { HeatMapViewerMs?.SetVerticalZoom(min, max); };
            chromatogramViewer.OnZoomChange += (o, min, max) => { HeatMapViewerMsms?.SetVerticalZoom(min, max); };
            rtAlignmentViewer.OnZoomChange += (o, min, max) => { HeatMapViewerMsms?.SetVerticalZoom(min, max); };

            // Fills the MS map toolbar. It runs after fileListForm and the heat maps exist,
            // because the buttons' handlers use both.
            FillMapButtons(cmodel);
           // Mass list selection updates the MS map's mass strip and rebuilds the compound table
           // below it.
           massListView.SelectionChanged += MassListView_OnSelectionChanged;
           auxView.SelectionChanged += CompoundView_OnSelectionChanged;
        }

        /// <summary>
        /// Creates the MS heat map with its toolbar in the upper left panel and the MS/MS heat map
        /// in the MS/MS map tab, then links them. serverSession is assigned before
        /// InitializeComponent2 is called. msmsMapTab must already exist, which holds because the
        /// constructor runs InitializeViewerControl first.
        /// </summary>
        private void AddHeatMapControl() {
            heatMapControl = new HeatMapControlMs();
            leftViewerPanel.Panel1.Controls.Add(heatMapControl);
            // The toolbar is added after the map. WinForms docks later-added controls first, so
            // the toolbar takes the top edge and the fill-docked map takes the remaining space.
            leftViewerPanel.Panel1.Controls.Add(heatMapMsToolStrip1);
            //
            // heatMapControl
            //
            this.heatMapControl.BackColor = System.Drawing.Color.White;
            this.heatMapControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.heatMapControl.Location = new System.Drawing.Point(0, 25);
            this.heatMapControl.Margin = new System.Windows.Forms.Padding(0);
            this.heatMapControl.Name = "heatMapControl";
            this.heatMapControl.Size = new System.Drawing.Size(434, 456);
            this.heatMapControl.TabIndex = 0;
            this.heatMapControl.serverSession = serverSession;
            this.heatMapControl.InitializeComponent2();
            HeatMapViewerMs.ViewerControl = this;
            // The MS/MS map control fills the MS/MS map tab page without margins.
            HeatMapControlMsms = new HeatMapControlMsms {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Margin = new System.Windows.Forms.Padding(0)
            };
            // Both the map's slider and the MS map control receive a reference to the MS/MS
            // control.
            heatMapControl.slider.HeatMapControlMsms = HeatMapControlMsms;
            heatMapControl.HeatMapControlMsms = HeatMapControlMsms;
            msmsMapTab.Controls.Add(HeatMapControlMsms);
            // Map-to-viewer zoom callbacks. Horizontal zoom of the MS map moves the MS1 and
            // isotope viewers, horizontal zoom of the MS/MS map moves only the isotope viewer, and
            // vertical zoom of either map moves the chromatogram and RT alignment viewers.
            HeatMapViewerMs.Init(UpdateZoomHorizontalMs, UpdateZoomVerticalMs, this);
            HeatMapViewerMsms.Init(UpdateZoomHorizontalMsms, UpdateZoomVerticalMsms, this);
        }

        public int SelectedMs1Index {
            get { return selectedMs1Index; }
            set { selectedMs1Index = value; }
        }
        public string GetSelectedFileName() {
            return currentFilename;
        }

        /// <summary>
        /// Adapts the map toolbar to the file at fileIndex. The ion-mobility mode of the map
        /// control is switched only when the flag changes, the ion-mobility values are reloaded for
        /// every such file, and the resolution button is visible only when the session reports
        /// several resolutions.
        /// </summary>
        private void AdjustButtonsToRawFile(int fileIndex) {
            bool hasIonMobility = serverSession.HasIms(fileIndex);
            if (HasIonMobility != hasIonMobility) {
                HasIonMobility = hasIonMobility;
                heatMapControl?.SetHasIonMobility(hasIonMobility);
            }
            if (hasIonMobility)
                heatMapControl?.SetValues(serverSession, fileIndex);
            bool hasMultipleResolutions = serverSession.HasMultipleResolutions(fileIndex, true);
            multiResolutionButton.Visible = hasMultipleResolutions;
        }

        /// <summary>
        /// ZIndMin and ZIndMax return NaN when the MS heat map was not created.
        /// </summary>
        public double ZIndMin {
            get { return heatMapControl?.ZIndMin ?? double.NaN; }
        }
        public double ZIndMax {
            get { return heatMapControl?.ZIndMax ?? double.NaN; }
        }
        public int ZIndMinMsms {
            get { return HeatMapControlMsms.ZIndMin; }
        }
        public int ZIndMaxMsms {
            get { return HeatMapControlMsms.ZIndMax; }
        }


        /// <summary>
        /// Reads the DIA combo box through Invoke so that code on other threads can query it. When
        /// nothing is selected (SelectedIndex -1), the result is 0.
        /// </summary>
        public int DiaIndex {
            get {
                int ind = 0;
                Invoke(new System.Action(() => {
                    ind = diaBox.SelectedIndex >= 0 ? diaBox.SelectedIndex : 0;
                }));
                return ind;
            }
        }

        public MassInfoData MassInfoData {
            get { return massInfoData; }
        }
        public IWorkflowModel Wmodel {
            get { return wmodel; }
        }

        public System.Action<string, int[]> SelectMs2InTables {
            get { return selectMs2InTables; }
        }

        /// <summary>
        /// Resolution is NaN when the MS heat map was not created.
        /// </summary>
        public float Resolution {
            get { return heatMapControl?.Resolution ?? float.NaN; }
        }

        /// <summary>
        /// Both map viewer properties return null when the corresponding map control does not
        /// exist. Most callers below guard with ?. for that case.
        /// </summary>
        public HeatMapPanel HeatMapViewerMs {
            get { return heatMapControl?.heatMapViewer; }
        }
        internal HeatMapPanel HeatMapViewerMsms  {
            get { return HeatMapControlMsms?.heatMapViewer; }
        }

        /// <summary>
        /// Panel2 of leftViewerPanel holds tableView1, the mass list and the compound table.
        /// InitializeComponent creates it collapsed.
        /// </summary>
        public void ShowMassLists() {
            leftViewerPanel.Panel2Collapsed = false;
        }

        public void HideMassLists() {
            leftViewerPanel.Panel2Collapsed = true;
        }

        /// <summary>
        /// Builds the caption button for the multi-map row count. A click opens an IntQueryForm
        /// seeded with the current count, with 1 and 9 as its further arguments. Only a confirmed,
        /// changed value updates the caption and the viewer and redraws the plot.
        /// </summary>
        private ToolStripButton CreateRowsButton() {
            ToolStripButton button = new ToolStripButton {
                Width = 35,
                Height = 22,
                BackColor = MaxQuantUtil.unselectedColor,
                ToolTipText = Resources.ViewerControl_CreateRowsButton__Number_of_rows,
                Text = "" + multiMapViewer.NRows
            };


            button.Click += delegate {
                int nRows = multiMapViewer.NRows;
                // The dialog is placed 21 pixels below and 1 pixel right of this control's
                // top-left corner on screen, computed from PointToScreen of the origin.
                Point screenLocation = PointToScreen(new Point(0, 0));
                IntQueryForm intQueryForm = new IntQueryForm(nRows, 1, 9) { Top = screenLocation.Y + 21, Left = screenLocation.X + 1 };

                if (intQueryForm.ShowDialog() == DialogResult.OK) {
                    int value = intQueryForm.Value;
                    if (value != nRows) {
                        button.Text = "" + value;
                        multiMapViewer.NRows = value;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// Same pattern as the row button, for plot width, with 1 and 100000 as the further
        /// arguments to the query form.
        /// </summary>
        private ToolStripButton CreateWidthButton() {
            ToolStripButton button = new ToolStripButton {
                Width = 35,
                Height = 22,
                BackColor = MaxQuantUtil.unselectedColor,
                ToolTipText = Resources.ViewerControl_CreateWidthButton_Plot_width,
                Text = "" + multiMapViewer.PlotWidth
            };


            button.Click += delegate {
                int w = multiMapViewer.PlotWidth;
                Point screenLocation = PointToScreen(new Point(0, 0));
                IntQueryForm intQueryForm = new IntQueryForm(w, 1, 100000) { Top = screenLocation.Y + 21, Left = screenLocation.X + 1 };
                if (intQueryForm.ShowDialog() == DialogResult.OK) {
                    int value = intQueryForm.Value;
                    if (value != w) {
                        button.Text = "" + value;
                        multiMapViewer.PlotWidth = value;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// Same pattern for plot height, again with 1 and 100000.
        /// </summary>
        private ToolStripButton CreateHeightButton() {
            ToolStripButton button = new ToolStripButton {
                Width = 35,
                Height = 22,
                BackColor = MaxQuantUtil.unselectedColor,
                ToolTipText = Resources.ViewerControl_CreateHeightButton_Plot_height,
                Text = "" + multiMapViewer.PlotHeight
            };


            button.Click += delegate {
                int h = multiMapViewer.PlotHeight;
                Point screenLocation = PointToScreen(new Point(0, 0));
                IntQueryForm intQueryForm = new IntQueryForm(h, 1, 100000) { Top = screenLocation.Y + 21, Left = screenLocation.X + 1 };
                if (intQueryForm.ShowDialog() == DialogResult.OK) {
                    int value = intQueryForm.Value;
                    if (value != h) {
                        button.Text = "" + value;
                        multiMapViewer.PlotHeight = value;
                        multiMapViewer.RefreshPlot();
                    }
                }
            };
            return button;
        }

        /// <summary>
        /// Export button that delegates saving of the multi-map image to the viewer.
        /// </summary>
        private ToolStripButton CreateSaveImageButton() {
            ToolStripButton saveImageButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateSaveImageButton_Save_image
            };
            saveImageButton.Click += delegate {
                multiMapViewer.SaveImage();
            };
            return saveImageButton;
        }

        private ToolStripButton CreateSelectFilesButton() {
            ToolStripButton selectFilesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.filesButton,
                ToolTipText = Resources.ViewerControl_CreateSelectFilesButton_Select_files
            };
            selectFilesButton.Click += delegate {
                multiMapViewer.SelectFiles();
            };
            return selectFilesButton;
        }

        private ToolStripButton CreateZoomInButton() {
            ToolStripButton zoomInButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.zoomInButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
            };
            // ZoomIn can change the plot size, so both size captions are refreshed from the viewer
            // before the plot is redrawn.
            zoomInButton.Click += delegate {
                multiMapViewer.ZoomIn();
                multiMapHeightButon.Text = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Text = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return zoomInButton;
        }

        private ToolStripButton CreateZoomOutButton() {
            ToolStripButton zoomOutButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.zoomOutButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
            };
            // Mirrors zoom-in: after ZoomOut the width and height captions are re-read from the
            // viewer.
            zoomOutButton.Click += delegate {
                multiMapViewer.ZoomOut();
                multiMapHeightButon.Text = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Text = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return zoomOutButton;
        }

        private ToolStripButton CreateFitHeightButton() {
            ToolStripButton fitHeightButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.fitHeightButton,
                ToolTipText = Resources.ViewerControl_CreateFitHeightButton_Fit_height
            };
            // Fitting the height changes only PlotHeight, so only the height caption is refreshed.
            fitHeightButton.Click += delegate {
                multiMapViewer.FitHeight();
                multiMapHeightButon.Text = "" + multiMapViewer.PlotHeight;
                multiMapViewer.RefreshPlot();
            };
            return fitHeightButton;
        }

        private ToolStripButton CreateFitWidthButton() {
            ToolStripButton fitWidthButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.fitWidthButton,
                ToolTipText = Resources.ViewerControl_CreateFitWidthButton_Fit_width
            };
            // Fitting the width changes only PlotWidth, so only the width caption is refreshed.
            fitWidthButton.Click += delegate {
                multiMapViewer.FitWidth();
                multiMapWidthButon.Text = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return fitWidthButton;
        }

        private ToolStripButton CreateFitAllButton() {
            ToolStripButton fitAllButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.fitAllButton,
                ToolTipText = Resources.ViewerControl_CreateFitAllButton_Fit_all
            };
            // Fits both dimensions in turn, then refreshes both captions and redraws once.
            fitAllButton.Click += delegate {
                multiMapViewer.FitHeight();
                multiMapViewer.FitWidth();
                multiMapHeightButon.Text = "" + multiMapViewer.PlotHeight;
                multiMapWidthButon.Text = "" + multiMapViewer.PlotWidth;
                multiMapViewer.RefreshPlot();
            };
            return fitAllButton;
        }

        private ToolStripButton CreateMultiMapRefreshButton() {
            ToolStripButton refreshButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.refreshButton,
                ToolTipText = Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            refreshButton.Click += (sender, args) => multiMapViewer.RefreshPlot();
            return refreshButton;
        }

        /// <summary>
        /// Picks the MS1 drawing style for the data kind: sticks when centroids are read, lines
        /// otherwise. The profile menu item calls it with the current MS centroid flag.
        /// </summary>
        public void SetDisplayStyle(bool readCentroids) {
            if (readCentroids) {
                SetDisplayStyleSticks();
            } else {
                SetDisplayStyleLines();
            }
        }

        /// <summary>
        /// Builds the MS1 drawing-style drop-down. r1, r2 and r3 stand for lines, sticks, and lines
        /// with points. The three SetDisplayStyle methods below each check exactly one of them and
        /// update the caption together with the viewer.
        /// </summary>
        private ToolStripSplitButton GetDisplayStyleButton() {
            dataButton = new ToolStripSplitButton {
                Width = 120,
                Height = 20,
                Text = Resources.ViewerControl_GetDisplayStyleButton_Lines,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_GetDisplayStyleButton_Display_style
            };
            r1 = new ToolStripMenuItem { Text = Resources.ViewerControl_GetDisplayStyleButton_Lines };
            r2 = new ToolStripMenuItem { Text = Resources.ViewerControl_SetDisplayStyleSticks_Sticks, Checked = true };
            r3 = new ToolStripMenuItem { Text = Resources.ViewerControl_SetDisplayStyleLinesAndPoints_Lines_and_points };

            r1.Click += (sender, args) => SetDisplayStyleLines();
            r2.Click += (sender, args) => SetDisplayStyleSticks();
            r3.Click += (sender, args) => SetDisplayStyleLinesAndPoints();

            dataButton.DropDownItems.Add(r1);
            dataButton.DropDownItems.Add(r2);
            dataButton.DropDownItems.Add(r3);

            return dataButton;
        }

        /// <summary>
        /// Each style setter changes the button caption, the MS1 viewer's style and the three check
        /// marks in one step, so the menu and the viewer stay in agreement.
        /// </summary>
        private void SetDisplayStyleSticks() {
            dataButton.Text = Resources.ViewerControl_SetDisplayStyleSticks_Sticks;
            ms1SpectrumViewer.SelectStyleSticks();
            r1.Checked = false;
            r2.Checked = true;
            r3.Checked = false;
        }

        private void SetDisplayStyleLinesAndPoints() {
            dataButton.Text = Resources.ViewerControl_SetDisplayStyleLinesAndPoints_Lines_and_points;
            ms1SpectrumViewer.SelectStyleLinesAndPoints();
            r1.Checked = false;
            r2.Checked = false;
            r3.Checked = true;
        }

        private void SetDisplayStyleLines() {
            dataButton.Text = Resources.ViewerControl_GetDisplayStyleButton_Lines;
            ms1SpectrumViewer.SelectStyleLines();
            r1.Checked = true;
            r2.Checked = false;
            r3.Checked = false;
        }


        /// <summary>
        /// Converts the selected MS1 index into a scan number for the current file and polarity and
        /// shows it in the scan box. SelectMs1FromInput performs the reverse conversion.
        /// </summary>
        public void UpdateMsScanNumber() {
            int scanNumber = serverSession.GetMs1ScanNumber(selectedFileIndex, Positive, selectedMs1Index);
            ms1SpectrumNumberTextBox.Text = "" + scanNumber;
        }

        /// <summary>
        /// Chromatogram display-type drop-down. The TIC item and the mass-trace item each switch
        /// the chromatogram viewer and keep exactly one item checked.
        /// </summary>
        private ToolStripSplitButton CreateChromatogramDisplayTypeButton() {
            ToolStripSplitButton button0 = new ToolStripSplitButton {
                Width = 90,
                Height = 20,
                Text = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Display_type
            };
            ToolStripMenuItem b1 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC, Checked = true };
            ToolStripMenuItem b2 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Mass_traces };

            b1.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_TIC;
                DisplayTic();
                b1.Checked = true;
                b2.Checked = false;
            };

            b2.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateChromatogramDisplayTypeButton_Mass_traces;
                DisplayMassTraces();
                b1.Checked = false;
                b2.Checked = true;
            };

            button0.DropDownItems.Add(b1);
            button0.DropDownItems.Add(b2);

            return button0;
        }

        /// <summary>
        /// Chooses which heat map feeds the 3D view. The MS item sets threeDFromMainView true, so
        /// ThreeDVisibleData and ThreeDdiaInd read the MS map, and the MS/MS item sets it false to
        /// read the MS/MS map. The items also switch the chromatogram to TIC or to mass traces
        /// respectively.
        /// </summary>
        private ToolStripSplitButton Create3DVisibleDataButton() {
            ToolStripSplitButton button0 = new ToolStripSplitButton {
                Width = 90,
                Height = 20,
                Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem b1 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS, Checked = true };
            ToolStripMenuItem b2 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS };

            b1.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                DisplayTic();
                b1.Checked = true;
                b2.Checked = false;
                threeDFromMainView = true;
            };

            b2.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS;
                DisplayMassTraces();
                b1.Checked = false;
                b2.Checked = true;
                threeDFromMainView = false;
            };

            button0.DropDownItems.Add(b1);
            button0.DropDownItems.Add(b2);


            return button0;
        }


        /// <summary>
        /// The multi-map data drop-down has a single MS item, so clicking it can set
        /// MultiMapVisibleData only to Ms.
        /// </summary>
        private ToolStripSplitButton CreateMultiMapVisibleDataButton() {
            ToolStripSplitButton button0 = new ToolStripSplitButton {
                Width = 90,
                Height = 20,
                Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem b1 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS, Checked = true };

            b1.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                MultiMapVisibleData = VisibleData.Ms;
                b1.Checked = true;
            };

            button0.DropDownItems.Add(b1);
            return button0;
        }

        public VisibleData ChromatogramVisibleData { get; set; }

        /// <summary>
        /// ThreeDVisibleData and ThreeDdiaInd follow threeDFromMainView, which starts true, so both
        /// read the MS map until the MS/MS item is chosen.
        /// </summary>
        public VisibleData ThreeDVisibleData {
            get { return threeDFromMainView ? HeatMapMs.VisibleData : HeatMapMsms.VisibleData; }
        }

        public int ThreeDdiaInd {
            get { return threeDFromMainView ? HeatMapMs.DiaInd : HeatMapMsms.DiaInd; }
        }

        /// <summary>
        /// Like the multi-map button, the chromatogram data drop-down offers only an MS item, which
        /// sets ChromatogramVisibleData to Ms.
        /// </summary>
        private ToolStripSplitButton CreateChromatogramVisibleDataButton() {
            ToolStripSplitButton button0 = new ToolStripSplitButton {
                Width = 90,
                Height = 20,
                Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_Data
            };
            ToolStripMenuItem b1 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS, Checked = true };

            b1.Click += delegate {
                button0.Text = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS;
                ChromatogramVisibleData = VisibleData.Ms;
                b1.Checked = true;
            };

            button0.DropDownItems.Add(b1);
            return button0;
        }

        public VisibleData MultiMapVisibleData { get; set; }

        private void DisplayMassTraces() {
            chromatogramViewer.DisplayMassTraces();
        }

        /// <summary>
        /// Repaints the MS map when the chromatogram's mass traces change.
        /// </summary>
        public void MassTracesChanged() {
            HeatMapMs.Invalidate();
        }

        private void DisplayTic() {
            chromatogramViewer.DisplayTic();
        }

        /// <summary>
        /// Refresh buttons for the chromatogram and the RT alignment viewer each just ask their
        /// viewer to redraw its plot.
        /// </summary>
        private ToolStripButton CreateChromatogramRefreshButton() {
            ToolStripButton refreshButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.refreshButton,
                ToolTipText = Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            refreshButton.Click += (sender, args) => chromatogramViewer.RefreshPlot();
            return refreshButton;
        }

        private ToolStripButton CreateRtAlignmentRefreshButton() {
            ToolStripButton refreshButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.refreshButton,
                ToolTipText = Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            refreshButton.Click += (sender, args) => rtAlignmentViewer.RefreshPlot();
            return refreshButton;
        }

        /// <summary>
        /// Finds the loaded path whose file name without extension equals rawfilename. If two paths
        /// share that name, the first one loaded wins. First throws InvalidOperationException when
        /// no path matches.
        /// </summary>
        public string GetRawfilePath(string rawfilename) {
            return allRawFilePaths.First(x => Path.GetFileNameWithoutExtension(x) == rawfilename);
        }

        /// <summary>
        /// Selects the file table row whose Name equals filename, using exact, case-sensitive
        /// comparison. Unknown names are ignored. The view is touched only when a different row
        /// would be selected, so asking for the current file changes nothing.
        /// </summary>
        public void SelectFile(string filename) {
            int index = -1;
            ITableModel model = fileListForm.RawFilesTableView.TableModel;
            for (int i = 0; i < model.RowCount; i++) {
                string name = (string)model.GetEntry(i, "Name");
                if (name.Equals(filename)) {
                    index = i;
                    break;
                }
            }
            if (index < 0) {
                return;
            }
            int oldViewIndex = -1;
            int[] selectedRows = fileListForm.RawFilesTableView.GetSelectedRows();
            if (selectedRows.Length > 0) {
                oldViewIndex = selectedRows[0];
            }
            if (oldViewIndex != index) {
                // selectedFileIndex is set directly as well as through the view, so it holds the
                // new value right after this call.
                selectedFileIndex = index;
                fileListForm.RawFilesTableView.SetSelectedViewIndex(index);
            }
        }

        /// <summary>
        /// Entry point for opening raw files from any thread. It lets the session prepare combined
        /// data for the files, queues the paths for the background worker, and starts loading
        /// results for the combined folder the session returns. Null or empty input does nothing.
        /// </summary>
        public void LoadRawFiles(IList<string> fileNames) {
            if (fileNames == null || fileNames.Count == 0) {
                return;
            }
            // The title is set only while nothing is shown yet. It uses the first path's file name
            // including its extension, unlike the table rows, which drop the extension.
            Invoke(new System.Action(() => {
                if (string.IsNullOrEmpty(currentFilename)) {
                    currentFilename = Path.GetFileName(fileNames[0]);
                    mainWindow.SetTitle();
                }
            }));
            string combinedFolder = serverSession.InitCombinedData(fileNames);
            // Enqueueing and the worker check share the lock the worker takes before deciding to
            // stop. Either the running worker will dequeue the new paths, or it has already nulled
            // loadMapThread and a fresh worker is started here. Queued paths are therefore never
            // left without a worker.
            lock (loadQueue) {
                foreach (string rawPath in fileNames) {
                    loadQueue.Enqueue(rawPath);
                }
                if (loadMapThread == null || !loadMapThread.IsAlive) {
                    loadMapThread = new Thread(WorkOnLoadQueue);
                    loadMapThread.Start();
                }
            }
            // Result loading starts only if no loader is running and the session returned a
            // non-empty combined folder path.
            if (loadResultThread == null || !loadResultThread.IsAlive) {
                if (!string.IsNullOrEmpty(combinedFolder)) {
                    loadResultThread = new Thread(SetResultTable);
                    loadResultThread.Start(combinedFolder);
                }
            }
        }

        /// <summary>
        /// Runs on loadResultThread and receives the folder as object because Thread.Start passes a
        /// single object argument. The table delegate is then run on the UI thread through Invoke.
        /// </summary>
        private void SetResultTable(object obj) {
            string combinedFolder = obj as string;
            if (combinedFolder == null || loadCombinedFolder == null) {
                return;
            }
                Invoke(new System.Action(() => loadCombinedFolder(combinedFolder)));
        }


        /// <summary>
        /// Reads seven values from the session for fileIndex, in the order assigned below: MS1 m/z
        /// bounds, MS2 m/z bounds, time bounds and maximal intensity. Each viewer's range is
        /// widened with them. The isotope viewer gets the outer hull of both m/z ranges: for MS1
        /// 300–1800 and MS2 100–2000, ms1Max becomes 100 and ms2Min becomes 2000.
        /// </summary>
        private void SetViewerRanges(int fileIndex) {
            var ranges = serverSession.GetRanges(fileIndex);
            double mzMs1Min = ranges.Item1;
            double mzMs1Max = ranges.Item2;
            double mzMs2Min = ranges.Item3;
            double mzMs2Max = ranges.Item4;
            double tMin = ranges.Item5;
            double tMax = ranges.Item6;
            double maxInt = ranges.Item7;
            double ms1Max = Math.Min(mzMs1Min, mzMs2Min);
            double ms2Min = Math.Max(mzMs1Max, mzMs2Max);

            HeatMapViewerMs?.WidenRange(mzMs1Min, mzMs1Max, tMin, tMax, false);
            HeatMapViewerMsms?.WidenRange(mzMs2Min, mzMs2Max, tMin, tMax, false);
            ms1SpectrumViewer.WidenRange(mzMs1Min, mzMs1Max, false);
            isotopeViewer.WidenRange(ms1Max, ms2Min, false);
            chromatogramViewer.WidenRange(tMin, tMax, false);
            rtAlignmentViewer.WidenRange(tMin, tMax, false);
            // The color scale maximum is only raised, never lowered. It keeps the largest
            // intensity among the files passed here.
            if (HeatMapViewerMs != null) {
                HeatMapViewerMs.ColorScale.Max = Math.Max(HeatMapViewerMs.ColorScale.Max, maxInt);
            }
            if (HeatMapViewerMsms != null) {
                HeatMapViewerMsms.ColorScale.Max = Math.Max(HeatMapViewerMsms.ColorScale.Max, maxInt);
            }
            // Repainting the colour form goes through Invoke because this method is also called
            // from the load worker thread.
            Invoke(new System.Action(() => { HeatMapViewerMs?.colorsForm.Invalidate(true); }));
        }


        /// <summary>
        /// Appends one row for rawFilePath. Name is the file name without extension. When the
        /// session has parameters, Fraction and Experiment are taken from the parameter arrays at
        /// that file's index. A fraction equal to int.MaxValue or a null experiment leaves the cell
        /// empty.
        /// </summary>
        private void AddToRawFileList(string rawFilePath, IDataTable rawFileTable1) {
            if (rawFileTable1 == null) {
                return;
            }
            string rawFileName = Path.GetFileNameWithoutExtension(rawFilePath);
            DataRow2 dataRow = rawFileTable1.NewRow();
                dataRow["Name"] = rawFileName;
            if (serverSession.HasParams) {
                if (serverSession.BasicParams.HasFractions) {
                    // The parameter arrays are indexed by the position GetRawFileIndex reports for
                    // this file name, not by load order.
                    int index = serverSession.BasicParams.GetRawFileIndex(rawFileName);
                    int fraction = serverSession.BasicParams.Fractions[index];
                    if (fraction != int.MaxValue) {
                        dataRow["Fraction"] = fraction;
                    }
                }
                int rawIndex = serverSession.BasicParams.GetRawFileIndex(rawFileName);
                if (serverSession.BasicParams.HasExperiments) {
                    string experiment = serverSession.BasicParams.Experiments[rawIndex];
                    if (experiment != null) {
                        dataRow["Experiment"] = experiment;
                    }
                }
            }
            rawFileTable1.AddRow(dataRow);
        }

        /// <summary>
        /// Always adds a Name column. Fraction and Experiment columns are added only when the
        /// session has parameters with those entries, under the same conditions AddToRawFileList
        /// uses to fill the cells.
        /// </summary>
        private DataTable2 CreateRawFileTable() {
            DataTable2 rawFileTable = new DataTable2("SampleTable");
            rawFileTable.AddColumn("Name", 400, ColumnType.String);
            if (!serverSession.HasParams) {
                return rawFileTable;
            }
            if (serverSession.BasicParams.HasFractions) {
                rawFileTable.AddColumn("Fraction", 50, ColumnType.Int);
            }
            if (serverSession.BasicParams.HasExperiments) {
                rawFileTable.AddColumn("Experiment", 80, ColumnType.String);
            }
            return rawFileTable;
        }

        /// <summary>
        /// Background loop that drains loadQueue. While it runs, the control is disabled and the
        /// wait cursor is shown. Each new path is recorded, added as a table row and registered
        /// with the session, and repeated paths are collected for one message. When the queue is
        /// empty it re-enables the UI, attaches the table if needed and selects row 0, which fires
        /// the file selection handler.
        /// </summary>
        private void WorkOnLoadQueue() {
            List<string> alreadyLoadedRawFiles = new List<string>();
            Invoke(new System.Action(() => {
                mainWindow.SetWaitCursor();
                Enabled = false;
            }));
            while (true) {
                string rawPath;
                lock (loadQueue) {
                    if (loadQueue.Count == 0) {
                        // Setting loadMapThread to null inside the lock is the signal that makes
                        // LoadRawFiles start a new worker for any paths queued afterwards.
                        loadMapThread = null;
                        break;
                    }
                    rawPath = loadQueue.Dequeue();
                }
                // Duplicates are detected by exact path string. The same file reached through a
                // differently written path counts as new.
                if (!allRawFilePaths.Contains(rawPath)) {
                    allRawFilePaths.Add(rawPath);
                    if (rawFileTable == null) {
                        rawFileTable = CreateRawFileTable();
                    }
                    if (rawFileTable != null) {
                        AddToRawFileList(rawPath, rawFileTable);
                    }
                    serverSession.AddRun(rawPath);
                    // Ranges are applied when the first file is registered. Every later file
                    // widens them when its row is selected.
                    if (allRawFilePaths.Count == 1) {
                        SetViewerRanges(0);
                    }
                } else {
                    alreadyLoadedRawFiles.Add(rawPath);
                }
            }
            Invoke(new System.Action(() => {
                Enabled = true;
                // Tab pages are enabled one by one as well as the control itself.
                foreach (TabPage page in leftTabControl.Controls) {
                    page.Enabled = true;
                }
                enableTables?.Invoke();
                mainWindow.SetDefaultCursor();
            }));
            // The view's model is read on the UI thread, and the result is returned through the
            // captured isNull variable.
            bool isNull = false;
            Invoke(new System.Action(() => { isNull = fileListForm.RawFilesTableView.TableModel == null; }));
            // The table is attached to the view only once. Later loads add rows to the same
            // rawFileTable, and RepaintRawFileTable makes the view show them.
            if (isNull && rawFileTable != null) {
                Invoke(new System.Action(() => fileListForm.RawFilesTableView.TableModel = rawFileTable));
                // Sorting is turned off so view rows keep load order, matching the indices used
                // for allRawFilePaths and the session runs.
                fileListForm.RawFilesTableView.Sortable = false;
            }
            Invoke(new System.Action(RepaintRawFileTable));
            if (alreadyLoadedRawFiles.Count > 0) {
                StringBuilder alreadyLoadedStr = new StringBuilder("The following raw files have already been loaded:");
                foreach (string rawPath in alreadyLoadedRawFiles) {
                    alreadyLoadedStr.Append("\r\n" + rawPath);
                }
                MessageBox.Show(alreadyLoadedStr.ToString());
            }
            if (rawFileTable != null) {
                // Selecting row 0 raises the file selection handler for the first file. Any
                // exception from this final step or the repaint is caught, so the worker still
                // ends normally.
                try {
                    Invoke(new System.Action(() => fileListForm.RawFilesTableView.SetSelectedIndex(0)));
                    Invoke(new System.Action(() => Invalidate(true)));
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Hands the status label to the MS heat map. The map must exist when this is called.
        /// </summary>
        public void SetStatusLabel(ToolStripStatusLabel slabel) {
            HeatMapMs.SetStatusLabel(slabel);
        }

        /// <summary>
        /// Forces the MS map to reload its data and redraws it together with its mass strip.
        /// </summary>
        public void InvalidateMsHeatmapData() {
            HeatMapMs.InvalidateData(true);
            HeatMapMs.Invalidate();
            HeatMapViewerMs.massInfoStrip.InvalidateData();
            HeatMapViewerMs.massInfoStrip.Invalidate();
        }

        /// <summary>
        /// Frames a region in the MS map. The data window adds 5% of the time span on each side,
        /// while the visible zoom adds 30% of each span. For m/z 500–502 and time 30–32: the
        /// window's time is 29.9–32.1, the zoom's m/z is 499.4–502.6 and its time is 29.4–32.6.
        /// </summary>
        public void SetWindow(double mzmin, double mzmax, double tmin, double tmax) {
            double deltaT = tmax - tmin;
            double deltaMz = mzmax - mzmin;
            HeatMapMs.DefineWindow(mzmin, mzmax, tmin - 0.05 * deltaT, tmax + 0.05 * deltaT);
            HeatMapViewerMs.SetHorizontalZoom(mzmin - deltaMz * 0.3, mzmax + deltaMz * 0.3);
            HeatMapViewerMs.SetVerticalZoom(tmin - deltaT * 0.3, tmax + deltaT * 0.3);
        }

        /// <summary>
        /// Index 1 is the MS/MS spectra page, because InitializeViewerControl adds it second.
        /// </summary>
        public void EnsureMs2TabVisible() {
            leftTabControl.SelectedIndex = 1;
        }

        /// <summary>
        /// Uses only the first entry with a non-empty key, in the dictionary's enumeration order.
        /// Its first index becomes the selected MS1 scan, or -1 for an empty list. The MS1 views
        /// are refreshed and that file is selected. A null dictionary does nothing.
        /// </summary>
        public void SelectMs1(Dictionary<string, List<int>> toSelect) {
            if (toSelect == null) {
                return;
            }
            foreach (string file in toSelect.Keys) {
                if (string.IsNullOrEmpty(file)) {
                    continue;
                }
                if (toSelect[file].Count > 0) {
                    selectedMs1Index = toSelect[file][0];
                } else {
                    selectedMs1Index = -1;
                }
                // Ms1SelectionChanged runs before SelectFile, so the views are invalidated while
                // selectedFileIndex may still hold the previous file.
                Ms1SelectionChanged();
                SelectFile(file);
                break;
            }
        }

        /// <summary>
        /// Same selection logic as SelectMs1(Dictionary), applied to the isotope cluster index
        /// instead of the MS1 scan index.
        /// </summary>
        public void SelectIsoCluster(Dictionary<string, List<int>> toSelect) {
            if (toSelect == null) {
                return;
            }
            foreach (string file in toSelect.Keys) {
                if (string.IsNullOrEmpty(file)) {
                    continue;
                }
                if (toSelect[file].Count > 0) {
                    selectedIsoClusterIndex = toSelect[file][0];
                } else {
                    selectedIsoClusterIndex = -1;
                }
                IsoClusterSelectionChanged();
                SelectFile(file);
                break;
            }
        }

        /// <summary>
        /// Focuses the file table view and redraws it so rows added by the load worker appear. It
        /// is invoked on the UI thread.
        /// </summary>
        private void RepaintRawFileTable() {
            fileListForm.RawFilesTableView.Select();
            fileListForm.RawFilesTableView.Invalidate(true);
        }

        /// <summary>
        /// Pushes the state of a real-time simulation step into the MS map. The time strip is
        /// repainted on every call; the map itself is repainted only when peaks are given and its
        /// values need no recalculation.
        /// </summary>
        public void RealtimeRepaint(double realTime, RealTimePeak[] realTimePeaks, int realTimeColoring, List<Candidate> candidates, List<Candidate> sequenced) {
            HeatMapMs.RealTime = realTime;
            HeatMapMs.RealTimePeaks = realTimePeaks;
            HeatMapMs.RealTimeColoring = realTimeColoring;
            HeatMapMs.SetRealTimeSequencing(sequenced);
            HeatMapMs.SetRealTimeCandidates(candidates);
            HeatMapViewerMs.timeInfoStrip.Invalidate();
            if (realTimePeaks != null && !HeatMapMs.ValuesNeedRecalc()) {
                HeatMapViewerMs.heatMap.Invalidate();
            }
        }

        public void ExportSpectrumImage(string outfile, bool b) {
            exportSpectrumImage(outfile, b);
        }

        /// <summary>
        /// Marks the MS1 and isotope viewers stale and repaints them along with the MS time strip.
        /// Null checks allow the call while some parts do not exist.
        /// </summary>
        private void Ms1SelectionChanged() {
            HeatMapViewerMs?.timeInfoStrip?.Invalidate();
            if (ms1SpectrumViewer != null) {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
            if (isotopeViewer != null) {
                isotopeViewer.InvalidateData();
                isotopeViewer.Invalidate(true);
            }
        }


        /// <summary>
        /// Performs the same refresh steps as Ms1SelectionChanged for a changed isotope cluster.
        /// </summary>
        private void IsoClusterSelectionChanged() {
            HeatMapViewerMs?.timeInfoStrip?.Invalidate();
            if (ms1SpectrumViewer != null) {
                ms1SpectrumViewer.InvalidateData();
                ms1SpectrumViewer.Invalidate(true);
            }
            if (isotopeViewer != null) {
                isotopeViewer.InvalidateData();
                isotopeViewer.Invalidate(true);
            }
        }

        /// <summary>
        /// Invalidates the MS/MS viewer's data through the delegate supplied by the client model
        /// and repaints it. It then rebuilds the MS map image and repaints the MS/MS time strip.
        /// </summary>
        public void Ms2SelectionChanged() {
            HeatMapViewerMsms?.timeInfoStrip?.Invalidate();
            if (Ms2SpectrumViewer != null) {
                invalidateMs2Data?.Invoke();
                Ms2SpectrumViewer.Invalidate(true);
            }
            if (HeatMapMs != null) { 
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            }
        }

        /// <summary>
        /// Stores index and refreshes the views only when the value changed, so selecting the
        /// current scan again does nothing. When the MS map shows traces, it is repainted as well.
        /// </summary>
        public void SelectMs1(int index) {
            bool differ = index != selectedMs1Index;
            selectedMs1Index = index;
            if (differ) {
                Ms1SelectionChanged();
                if (ShowTracesMs) {
                    HeatMapMs.Invalidate();
                }
            }
        }

        /// <summary>
        /// Selects the single MS/MS index in the session, passing false for both flags and
        /// ms2Count. It then refreshes the MS/MS displays, and the MS/MS map too when it shows
        /// traces.
        /// </summary>
        public void SelectMs2(int index, int ms2Count) {
            serverSession.SelectMs2(new List<int> { index }, false, false, ms2Count);
            Ms2SelectionChanged();
            if (ShowTracesMsms) {
                HeatMapMsms.Invalidate();
            }
        }

        /// <summary>
        /// The viewer's visible m/z range is captured before its data is invalidated, and reloading
        /// then uses the same window. MaxIntensity is reset to NaN, the value set during
        /// construction.
        /// </summary>
        public void ProvideMs1Data() {
            double minX = ms1SpectrumViewer.GetMinX();
            double maxX = ms1SpectrumViewer.GetMaxX();
            ms1SpectrumViewer.InvalidateData();
            ms1SpectrumViewer.MaxIntensity = double.NaN;
            if (serverSession == null) {
                return;
            }
            ms1SpectrumViewer.ProvideMs1Data(selectedMs1Index, selectedFileIndex, minX, maxX);
        }

        /// <summary>
        /// Time bounds are narrowed to float before being passed on. The RT alignment method below
        /// follows the same steps for its own viewer.
        /// </summary>
        public void ProvideChromatogramData() {
            float minX = (float) chromatogramViewer.GetMinX();
            float maxX = (float) chromatogramViewer.GetMaxX();
            chromatogramViewer.InvalidateData();
            chromatogramViewer.MaxIntensity = double.NaN;
            chromatogramViewer.ProvideChromatogramData(minX, maxX); 
        }

        public void ProvideRtAlignData() {
            float minX = (float)rtAlignmentViewer.GetMinX();
            float maxX = (float)rtAlignmentViewer.GetMaxX();
            rtAlignmentViewer.InvalidateData();
            rtAlignmentViewer.MaxIntensity = double.NaN;
            rtAlignmentViewer.ProvideChromatogramData(minX, maxX);
        }

        /// <summary>
        /// Callback registered with the MS map for horizontal zoom. It keeps the MS1 and isotope
        /// viewers on the map's m/z range.
        /// </summary>
        private void UpdateZoomHorizontalMs(double min, double max) {
            ms1SpectrumViewer.SetZoom(min, max);
            isotopeViewer.SetZoom(min, max);
        }

        /// <summary>
        /// The MS/MS map's horizontal zoom is forwarded only to the isotope viewer.
        /// </summary>
        private void UpdateZoomHorizontalMsms(double min, double max) {
            isotopeViewer.SetZoom(min, max);
        }

        /// <summary>
        /// Vertical zoom of either map is time, so both callbacks move the chromatogram and RT
        /// alignment viewers.
        /// </summary>
        private void UpdateZoomVerticalMs(double min, double max) {
            chromatogramViewer.SetZoom(min, max);
            rtAlignmentViewer.SetZoom(min, max);
        }

        private void UpdateZoomVerticalMsms(double min, double max) {
            chromatogramViewer.SetZoom(min, max);
            rtAlignmentViewer.SetZoom(min, max);
        }

        /// <summary>
        /// Turns the typed scan number into an MS1 index for the current file and polarity, then
        /// selects it. An empty or non-numeric box yields -1, which is still passed to the session
        /// lookup.
        /// </summary>
        internal void SelectMs1FromInput() {
            int scanNumber = GetScanNumberFromControl();
            int index = serverSession.GetIndexFromMs1ScanNumber(selectedFileIndex, Positive, scanNumber);
            SelectMs1(index);
        }

        /// <summary>
        /// Returns -1 for an empty box or text that int.TryParse rejects. For example, "1234" gives
        /// 1234 and "12a" gives -1.
        /// </summary>
        public int GetScanNumberFromControl() {
            if (string.IsNullOrEmpty(ms1SpectrumNumberTextBox.Text)) {
                return -1;
            }
            int result;
            if (!int.TryParse(ms1SpectrumNumberTextBox.Text, out result)) {
                return -1;
            }
            return result;
        }

        /// <summary>
        /// Copies the isotope viewer's m/z zoom to the MS map's horizontal axis and redraws the
        /// map.
        /// </summary>
        public void ShowIsotopeRegionInMap() {
            double min1, max1;
            isotopeViewer.GetZoom(out min1, out max1);
            HeatMapViewerMs.SetHorizontalZoom(min1, max1);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// Does nothing when no scan is selected. Otherwise it copies the MS1 viewer's m/z zoom to
        /// the map and centres time on the scan's retention time with a margin of 1.4 on each side:
        /// a scan at 42.0 shows 40.6 to 43.4.
        /// </summary>
        public void ShowMs1RegionInMap() {
            if (selectedMs1Index < 0) {
                return;
            }
            double min1, max1;
            ms1SpectrumViewer.GetZoom(out min1, out max1);
            HeatMapViewerMs.SetHorizontalZoom(min1, max1);
            double rt = serverSession.GetMs1Rt(selectedFileIndex, Positive, selectedMs1Index);
            HeatMapViewerMs.SetVerticalZoom(rt - 1.4, rt + 1.4);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// x is an MS/MS index in the current file and polarity. The map shows its m/z with a
        /// margin of 6 and its retention time with a margin of 1.4 on each side: for m/z 650.3 at
        /// time 20 that is m/z 644.3–656.3 and time 18.6–21.4.
        /// </summary>
        public void ShowMs2RegionInMap(int x) {
            double mz = serverSession.GetMs2Mz(selectedFileIndex, Positive, x);
            double min = mz - 6;
            double max = mz + 6;
            HeatMapViewerMs.SetHorizontalZoom(min, max);
            double rt = serverSession.GetMs2Rt(selectedFileIndex, Positive, x);
            HeatMapViewerMs.SetVerticalZoom(rt - 1.4, rt + 1.4);
            HeatMapViewerMs.Invalidate(true);
        }

        /// <summary>
        /// ShowTracesMs and ShowTracesMsms read straight from the heat maps, which must exist when
        /// these are used.
        /// </summary>
        public bool ShowTracesMs {
            get { return HeatMapMs.ShowTraces; }
        }
        internal bool ShowTracesMsms {
            get { return HeatMapMsms.ShowTraces; }
        }

        public void SetMultiMapRowsButtonLabel(string s) {
            multiMapRowsButton.Text = s;
        }

        /// <summary>
        /// Shows the map size on the toolbar as the size label followed by =[width,height], for
        /// example =[800,600]. Calls made before the button exists are ignored.
        /// </summary>
        public void SetSizeMs(int width, int height) {
            if (mapSizeButtonMs != null) {
                mapSizeButtonMs.Text = Resources.ViewerControl_SetSizeMs_Size + @"=[" + width + "," + height + "]";
            }
        }

        public void SetSizeMsms(int width, int height) {
            if (mapSizeButtonMsms != null) {
                mapSizeButtonMsms.Text = Resources.ViewerControl_SetSizeMs_Size + @"=[" + width + "," + height + "]";
            }
        }

        public int RawFileCount {
            get { return allRawFilePaths.Count; }
        }

        public HeatMap HeatMapMs {
            get { return HeatMapViewerMs?.heatMap; }
        }

        public HeatMap HeatMapMsms {
            get { return HeatMapViewerMsms?.heatMap; }
        }

        /// <summary>
        /// Creates the six child viewers and sets their appearance, then builds the tab pages. MS
        /// spectra, MS/MS spectra, chromatogram, 3D and multi-map pages are added in every build.
        /// Isotope simulation, mass calibration, RT alignment and MS/MS map pages are created in
        /// every build but added only when the build type is not limited.
        /// </summary>
        private void InitializeViewerControl() {
            ms1SpectrumViewer = new Ms1SpectrumViewer();
            isotopeViewer = new IsotopeViewer();
            chromatogramViewer = new ChromatogramControl();
            ThreeDViewer threeDViewer = new ThreeDViewer();
            // The 3D control is taken from the ThreeDViewer and may be null. It is checked before
            // a MapModel is attached, and in the 3D tab's button handlers.
            threeDControl = threeDViewer.threeDControl;
            multiMapViewer = new MultiMapViewer();
            rtAlignmentViewer = new RtAlignmentViewer();
            // 
            // ms1SpectrumViewer
            // 
            ms1SpectrumViewer.BackColor = System.Drawing.Color.White;
            // Each viewer is configured in two blocks. Where a property appears in both, the later
            // assignment is the one in effect, for instance Size 693 by 237 and the second Name.
            ms1SpectrumViewer.Data = null;
            ms1SpectrumViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            ms1SpectrumViewer.FillColor = System.Drawing.Color.White;
            ms1SpectrumViewer.LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", 10F);
            ms1SpectrumViewer.LineColor = BaseLibS.Graph.Color2.Black;
            ms1SpectrumViewer.LineWidth = 0.5F;
            ms1SpectrumViewer.Location = new System.Drawing.Point(0, 0);
            ms1SpectrumViewer.Logarithmic = false;
            ms1SpectrumViewer.MajorTickLength = 6;
            ms1SpectrumViewer.MajorTickLineWidth = 1F;
            ms1SpectrumViewer.Margin = new System.Windows.Forms.Padding(0);
            ms1SpectrumViewer.MaxIntensity = double.NaN;
            ms1SpectrumViewer.MinorTickLength = 3;
            ms1SpectrumViewer.MinorTickLineWidth = 1F;
            ms1SpectrumViewer.Name = "spectrumPlot";
            ms1SpectrumViewer.NumbersFont = new BaseLibS.Graph.Font2("Arial", 8F);
            ms1SpectrumViewer.Size = new System.Drawing.Size(570, 600);
            ms1SpectrumViewer.TabIndex = 9;
            // ViewerControl is set to null during configuration. The constructor assigns the real
            // reference after this method returns.
            ms1SpectrumViewer.ViewerControl = null;
            // 
            // Ms1SpectrumViewer
            // 
            ms1SpectrumViewer.Location = new System.Drawing.Point(0, 0);
            // Second configuration block for the MS1 viewer. Its Name, Size, TabIndex and axis
            // labels are the values that remain in effect.
            ms1SpectrumViewer.Margin = new System.Windows.Forms.Padding(0);
            ms1SpectrumViewer.Name = "ms1SpectrumViewer";
            ms1SpectrumViewer.Size = new System.Drawing.Size(693, 237);
            ms1SpectrumViewer.TabIndex = 1;
            ms1SpectrumViewer.ViewerControl = null;
            ms1SpectrumViewer.XLabel = "m/z";
            ms1SpectrumViewer.YLabel = "Intensity";
            // 
            // isotopeViewer
            // 
            isotopeViewer.BackColor = System.Drawing.Color.White;
            isotopeViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            isotopeViewer.FillColor = System.Drawing.Color.White;
            isotopeViewer.LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", 10F);
            isotopeViewer.LineColor = BaseLibS.Graph.Color2.Black;
            isotopeViewer.LineWidth = 0.5F;
            isotopeViewer.Location = new System.Drawing.Point(0, 0);
            isotopeViewer.Logarithmic = false;
            isotopeViewer.MajorTickLength = 6;
            isotopeViewer.MajorTickLineWidth = 1F;
            isotopeViewer.Margin = new System.Windows.Forms.Padding(0);
            isotopeViewer.MaxIntensity = double.NaN;
            isotopeViewer.MinorTickLength = 3;
            isotopeViewer.MinorTickLineWidth = 1F;
            isotopeViewer.Name = "spectrumPlot";
            isotopeViewer.NumbersFont = new BaseLibS.Graph.Font2("Arial", 8F);
            isotopeViewer.Size = new System.Drawing.Size(570, 600);
            isotopeViewer.TabIndex = 9;
            isotopeViewer.Location = new System.Drawing.Point(0, 0);
            isotopeViewer.Margin = new System.Windows.Forms.Padding(0);
            isotopeViewer.Name = "ms1SpectrumViewer";
            isotopeViewer.Size = new System.Drawing.Size(693, 237);
            isotopeViewer.TabIndex = 1;
            isotopeViewer.ViewerControl = null;
            isotopeViewer.XLabel = "m/z";
            isotopeViewer.YLabel = "Intensity";
            // 
            // ChromatogramViewer
            // 
            chromatogramViewer.BackColor = System.Drawing.Color.White;
            chromatogramViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            chromatogramViewer.FillColor = System.Drawing.Color.White;
            chromatogramViewer.LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", 10F);
            chromatogramViewer.LineColor = BaseLibS.Graph.Color2.Black;
            chromatogramViewer.LineWidth = 0.5D;
            chromatogramViewer.Location = new System.Drawing.Point(0, 0);
            chromatogramViewer.Logarithmic = false;
            chromatogramViewer.MajorTickLength = 6;
            chromatogramViewer.MajorTickLineWidth = 0.5D;
            chromatogramViewer.MaxIntensity = double.NaN;
            chromatogramViewer.MinorTickLength = 3;
            chromatogramViewer.MinorTickLineWidth = 0.5D;
            chromatogramViewer.NumbersFont = new BaseLibS.Graph.Font2("Arial", 8F);
            chromatogramViewer.Size = new Size(467, 416);
            chromatogramViewer.TabIndex = 1;
            chromatogramViewer.Values = null;
            chromatogramViewer.ViewerControl = null;
            // 
            // chromatogramViewer
            // 
            chromatogramViewer.Dock = DockStyle.Fill;
            chromatogramViewer.Location = new Point(0, 0);
            chromatogramViewer.Margin = new Padding(0);
            chromatogramViewer.Name = "chromatogramViewer";
            chromatogramViewer.ShowMassTraces = false;
            chromatogramViewer.Size = new Size(693, 237);
            chromatogramViewer.TabIndex = 0;
            chromatogramViewer.ViewerControl = null;
            chromatogramViewer.XLabel = "Retention time";
            chromatogramViewer.YLabel = "Intensity";
            // 
            // RtAlignmentViewer
            // 
            rtAlignmentViewer.BackColor = Color.White;
            // The RT alignment viewer gets the same look as the chromatogram. Only its name and
            // the x-axis label Time differ.
            rtAlignmentViewer.Dock = DockStyle.Fill;
            rtAlignmentViewer.FillColor = Color.White;
            rtAlignmentViewer.LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", 10F);
            rtAlignmentViewer.LineColor = BaseLibS.Graph.Color2.Black;
            rtAlignmentViewer.LineWidth = 0.5D;
            rtAlignmentViewer.Location = new Point(0, 0);
            rtAlignmentViewer.Logarithmic = false;
            rtAlignmentViewer.MajorTickLength = 6;
            rtAlignmentViewer.MajorTickLineWidth = 0.5D;
            rtAlignmentViewer.MaxIntensity = double.NaN;
            rtAlignmentViewer.MinorTickLength = 3;
            rtAlignmentViewer.MinorTickLineWidth = 0.5D;
            rtAlignmentViewer.NumbersFont = new BaseLibS.Graph.Font2("Arial", 8F);
            rtAlignmentViewer.Size = new Size(467, 416);
            rtAlignmentViewer.TabIndex = 1;
            rtAlignmentViewer.Values = null;
            rtAlignmentViewer.ViewerControl = null;
            //
            //rtAlignmentViewer 
            //
            rtAlignmentViewer.Location = new Point(0, 0);
            rtAlignmentViewer.Margin = new Padding(0);
            rtAlignmentViewer.Name = "rtAlignmentViewer";
            rtAlignmentViewer.ShowMassTraces = false;
            rtAlignmentViewer.Size = new Size(693, 237);
            rtAlignmentViewer.TabIndex = 0;
            rtAlignmentViewer.ViewerControl = null;
            rtAlignmentViewer.XLabel = "Time";
            rtAlignmentViewer.YLabel = "Intensity";
            
            // 
            // threeDControl
            // 
            if (threeDControl != null) {
                // The 3D control gets a map model built over this control.
                threeDControl.MapModel = new MapModel(this); 
            }
            // 
            // MultiMapViewer
            // 
            multiMapViewer.Dock = DockStyle.Fill;
            // The multi-map viewer starts with NRows 0 and already points back to this control,
            // unlike the other viewers.
            multiMapViewer.Location = new Point(0, 0);
            multiMapViewer.Name = "multiMapViewer";
            multiMapViewer.NRows = 0;
            multiMapViewer.Size = new Size(693, 237);
            multiMapViewer.TabIndex = 0;
            multiMapViewer.ViewerControl = this;
            // 
            // LeftTabControl
            // 
            leftTabControl.Controls.Add(CreateMs1SpectrumViewerTabPage());
            // Pages are added in a fixed order. EnsureMs2TabVisible relies on the MS/MS spectra
            // page being second (index 1), right after the MS spectra page added on the line
            // above.
            leftTabControl.Controls.Add(CreateMs2SpectrumViewerTabPage());
            leftTabControl.Controls.Add(CreateChromatogramViewerTabPage());
            leftTabControl.Controls.Add(Create3DViewerTabPage(threeDViewer));
            leftTabControl.Controls.Add(CreateMultiMapTabPage());
            isotopeSimulationTab = CreateIsotopeSimulationTabPage();
            massCalibrationTab = CreateMassCalibrationTabPage();
            rtAlignmentTab = CreateRtAlignmentTabPage();
            msmsMapTab = CreateMsmsMapTabPage();
            // The four pages below are created in every build, so their fields are never null.
            // Only their visibility depends on the build type.
            if (Utils.BuildType.versionType != Utils.VersionType.limited) {
                leftTabControl.Controls.Add(isotopeSimulationTab);
                leftTabControl.Controls.Add(massCalibrationTab);
                leftTabControl.Controls.Add(rtAlignmentTab);
                leftTabControl.Controls.Add(msmsMapTab);
            }
        }

        /// <summary>
        /// Builds the MS/MS map page with the DIA combo box, the map size caption and an export
        /// button. An empty Control is added before the toolbar, and AddHeatMapControl later adds
        /// the MS/MS heat map to this page.
        /// </summary>
        private TabPage CreateMsmsMapTabPage() {
            mapSizeButtonMsms = new ToolStripButton {
                Width = 90,
                Height = 22,
                Text = "",
                BackColor = MaxQuantUtil.unselectedColor
            };
            ToolStripButton exportGraphicsButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportGraphicsButton.Click += delegate { HeatMapViewerMsms.SaveAs(); };
            ToolStrip toolStrip = new ToolStrip();
            // diaBox is stored in a field because DiaIndex reads its selection.
            diaBox = CreateDiaDropDown();
            toolStrip.Items.Add(diaBox);
            toolStrip.Items.Add(mapSizeButtonMsms);
            toolStrip.Items.Add(exportGraphicsButton);
            TabPage msmsMapTabPage = new TabPage(Resources.ViewerControl_CreateMsmsMapTabPage_MS_MS_map);
            msmsMapTabPage.Controls.Add(new Control());
            msmsMapTabPage.Controls.Add(toolStrip);
            return msmsMapTabPage;
        }

        /// <summary>
        /// Returns an empty combo box. DiaIndex reports 0 while it has no selection.
        /// </summary>
        private ToolStripComboBox CreateDiaDropDown() {
            ToolStripComboBox box = new ToolStripComboBox {

            };
            return box;
        }

        /// <summary>
        /// RT alignment page: the viewer is added before its toolbar, so the toolbar docks on top
        /// and the viewer fills the rest.
        /// </summary>
        private TabPage CreateRtAlignmentTabPage() {
            ToolStrip rtAlignToolStrip = new ToolStrip();
            rtAlignToolStrip.Items.Add(CreateRtAlignmentRefreshButton());
            TabPage rtAlignTabPage = new TabPage(Resources.ViewerControl_CreateRtAlignmentTabPage_RT_alignment);
            rtAlignTabPage.Controls.Add(rtAlignmentViewer);
            rtAlignTabPage.Controls.Add(rtAlignToolStrip);
            return rtAlignTabPage;
        }

        /// <summary>
        /// Mass calibration page holding only an empty layout panel and toolbar. It is static
        /// because it uses no instance state.
        /// </summary>
        private static TabPage CreateMassCalibrationTabPage() {
            ToolStrip calibToolStrip = new ToolStrip();
            TabPage calibrationTabPage = new TabPage(Resources.ViewerControl_CreateMassCalibrationTabPage_Mass_calibration);
            calibrationTabPage.Controls.Add(new TableLayoutPanel());
            calibrationTabPage.Controls.Add(calibToolStrip);
            return calibrationTabPage;
        }

        /// <summary>
        /// Builds the isotope simulation page. Three text boxes hold a composition, a resolution
        /// (default 300000) and a charge (default +1), and buttons run the simulation, toggle log
        /// scale, show the region in the map, export graphics and open properties.
        /// </summary>
        private TabPage CreateIsotopeSimulationTabPage() {
            ToolStripTextBox elem = new ToolStripTextBox {
                Width = 120,
                Height = 22,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition,
                Text = "H13C6O6"
            };
            ToolStripTextBox res = new ToolStripTextBox {
                Width = 120,
                Height = 22,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Resolution,
                Text = "300000"
            };
            ToolStripTextBox ch = new ToolStripTextBox {
                Width = 98,
                Height = 22,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge,
                Text = "+1"
            };
            ToolStripButton goButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.goButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Go
            };
            // Validates the three boxes in order and stops with a message at the first bad one.
            // The composition must construct a Molecule, the resolution must parse as a double and
            // the charge as an int. An empty resolution or charge box is refilled with its
            // default. Only when all three pass does the isotope viewer receive them.
            goButton.Click += delegate {
                string compString = elem.Text;
                if (string.IsNullOrEmpty(compString)) {
                    MessageBox.Show(Resources.ViewerControl_CreateIsotopeSimulationTabPage_Please_specify_an_elemental_composition_);
                    return;
                }
                Molecule comp;
                try {
                    comp = new Molecule(compString);
                } catch (Exception) {
                    MessageBox.Show(compString + Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_composition_);
                    return;
                }
                string resolution = res.Text;
                if (string.IsNullOrEmpty(resolution)) {
                    res.Text = "300000";
                    resolution = "300000";
                }
                double resol;
                if (!Parser.TryDouble(resolution, out resol)) {
                    MessageBox.Show(resolution + Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_resolution_);
                    return;
                }
                string charge = ch.Text;
                if (string.IsNullOrEmpty(charge)) {
                    ch.Text = "+1";
                    charge = "1";
                }
                int z;
                if (!Parser.TryInt(charge, out z)) {
                    MessageBox.Show(charge + Resources.ViewerControl_CreateIsotopeSimulationTabPage__is_not_a_valid_charge_);
                    return;
                }
                isotopeViewer.SetData(comp, resol, z);
            };
            ToolStripButton ln = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.logButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Log
            };
            // The log toggle uses CheckOnClick, so Checked already holds the new state when Click
            // runs.
            ln.Click += delegate { isotopeViewer.Logarithmic = ln.Checked; };

            ToolStripButton showButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.dataTypeDownButton_Image,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Show_in_map
            };
            showButton.Click += delegate { ShowIsotopeRegionInMap(); };

            ToolStripButton exportGraphicsButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportGraphicsButton.Click += delegate { ExportGraphics.ExportGraphic(isotopeViewer, null); };

            ToolStripButton propertiesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.propertiesButton_Image,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Properties
            };
            propertiesButton.Click += delegate { isotopeViewer.PropertiesButtonClick(); };

            ToolStrip isotopeToolStrip = new ToolStrip();
            isotopeToolStrip.Items.Add(elem);
            isotopeToolStrip.Items.Add(res);
            isotopeToolStrip.Items.Add(ch);
            isotopeToolStrip.Items.Add(goButton);
            isotopeToolStrip.Items.Add(ln);
            isotopeToolStrip.Items.Add(showButton);
            isotopeToolStrip.Items.Add(exportGraphicsButton);
            isotopeToolStrip.Items.Add(propertiesButton);
            TabPage isotopeSimulationTabPage = new TabPage(Resources.ViewerControl_CreateIsotopeSimulationTabPage_Isotope_simulation);
            isotopeSimulationTabPage.Controls.Add(isotopeViewer);
            isotopeSimulationTabPage.Controls.Add(isotopeToolStrip);
            return isotopeSimulationTabPage;
        }

        /// <summary>
        /// The row, width and height buttons are kept in fields because the zoom and fit handlers
        /// update their captions at click time. They are created here before those handlers can
        /// run.
        /// </summary>
        private TabPage CreateMultiMapTabPage() {
            multiMapRowsButton = CreateRowsButton();
            multiMapWidthButon = CreateWidthButton();
            multiMapHeightButon = CreateHeightButton();
            multiMapVisibleDataButton = CreateMultiMapVisibleDataButton();
            ToolStrip multiMapToolStrip = new ToolStrip();
            multiMapToolStrip.Items.Add(CreateMultiMapRefreshButton());
            multiMapToolStrip.Items.Add(CreateFitHeightButton());
            multiMapToolStrip.Items.Add(CreateSelectFilesButton());
            multiMapToolStrip.Items.Add(CreateZoomInButton());
            multiMapToolStrip.Items.Add(CreateFitWidthButton());
            multiMapToolStrip.Items.Add(CreateSaveImageButton());
            multiMapToolStrip.Items.Add(CreateZoomOutButton());
            multiMapToolStrip.Items.Add(CreateFitAllButton());
            multiMapToolStrip.Items.Add(CreateLineWidthMultiButton());
            multiMapToolStrip.Items.Add(multiMapRowsButton);
            multiMapToolStrip.Items.Add(multiMapWidthButon);
            multiMapToolStrip.Items.Add(multiMapHeightButon);
            multiMapToolStrip.Items.Add(multiMapVisibleDataButton);
            TabPage multiMapTabPage = new TabPage(Resources.ViewerControl_CreateMultiMapTabPage_Multi_map);
            multiMapTabPage.Controls.Add(multiMapViewer);
            multiMapTabPage.Controls.Add(multiMapToolStrip);
            return multiMapTabPage;
        }

        /// <summary>
        /// Builds the 3D page. The refresh and export handlers use ?. because threeDControl may be
        /// null.
        /// </summary>
        private TabPage Create3DViewerTabPage(ThreeDViewer threeDViewer) {
            threeDVisibleDataButton = Create3DVisibleDataButton();
            ToolStripButton refreshButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.refreshButton,
                ToolTipText = Resources.ViewerControl_CreateChromatogramRefreshButton_Refresh
            };
            refreshButton.Click += (sender, args) => {
                threeDControl?.RefreshMe();
            };
            ToolStripButton exportGraphicsButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportGraphicsButton.Click += (sender, args) => {
                threeDControl?.SaveImage();
            };
            ToolStrip x3DToolStrip = new ToolStrip();
            x3DToolStrip.Items.Add(refreshButton);
            x3DToolStrip.Items.Add(exportGraphicsButton);
            x3DToolStrip.Items.Add(threeDVisibleDataButton);
            TabPage threeDTabPage = new TabPage(Resources.ViewerControl_Create3DViewerTabPage__3D);
            threeDViewer.Dock = DockStyle.Fill;
            threeDViewer.Margin = new Padding(0);
            threeDTabPage.Controls.Add(threeDViewer);
            threeDTabPage.Controls.Add(x3DToolStrip);
            return threeDTabPage;
        }

        /// <summary>
        /// Chromatogram page with refresh, data drop-down, display-type drop-down and export. The
        /// viewer is added before the toolbar so the toolbar docks on top.
        /// </summary>
        private TabPage CreateChromatogramViewerTabPage() {
            chromatogramVisibleDataButton = CreateChromatogramVisibleDataButton();
            ToolStripButton exportGraphicsButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportGraphicsButton.Click += delegate { chromatogramViewer.SaveAs(); };
            ToolStrip chromatogramToolStrip = new ToolStrip();
            chromatogramToolStrip.Items.Add(CreateChromatogramRefreshButton());
            chromatogramToolStrip.Items.Add(chromatogramVisibleDataButton);
            chromatogramToolStrip.Items.Add(CreateChromatogramDisplayTypeButton());
            chromatogramToolStrip.Items.Add(exportGraphicsButton);
            TabPage chromatogramTabPage = new TabPage(Resources.ViewerControl_CreateChromatogramViewerTabPage_Chromatogram);
            chromatogramTabPage.Controls.Add(chromatogramViewer);
            chromatogramTabPage.Controls.Add(chromatogramToolStrip);
            return chromatogramTabPage;
        }

        /// <summary>
        /// The MS/MS page wraps the viewer that the constructor obtained from the client model.
        /// </summary>
        private TabPage CreateMs2SpectrumViewerTabPage() {
            TabPage ms2SpectrumViewerTabPage = new TabPage(Resources.ViewerControl_CreateMs2SpectrumViewerTabPage_MS_MS_spectra);
            ms2SpectrumViewerTabPage.Controls.Add(Ms2SpectrumViewer);
            return ms2SpectrumViewerTabPage;
        }

        /// <summary>
        /// Builds the MS spectra page with two toolbars. The first moves and zooms the view and
        /// steps between scans; its first-scan button selects index 0 through SelectMs1, while the
        /// other steps are left to the viewer. The second holds log scale, fixed axis, scan number
        /// entry and drawing style.
        /// </summary>
        private TabPage CreateMs1SpectrumViewerTabPage() {
            ToolStrip ms1SpectrumToolStrip = new ToolStrip();
            ToolStripButton moveLeftButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.moveLeftButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_left
            };
            moveLeftButton.Click += delegate { ms1SpectrumViewer.MoveLeft(); };
            ms1SpectrumToolStrip.Items.Add(moveLeftButton);
            ToolStripButton moveRightButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.moveRightButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Move_right
            };
            moveRightButton.Click += delegate { ms1SpectrumViewer.MoveRight(); };
            ms1SpectrumToolStrip.Items.Add(moveRightButton);
            ToolStripButton zoomInButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.zoomInButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_in
            };
            zoomInButton.Click += delegate { ms1SpectrumViewer.ZoomIn(); };
            ms1SpectrumToolStrip.Items.Add(zoomInButton);
            ToolStripButton zoomOutButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.zoomOutButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Zoom_out
            };
            zoomOutButton.Click += delegate { ms1SpectrumViewer.ZoomOut(); };
            ms1SpectrumToolStrip.Items.Add(zoomOutButton);
            ToolStripButton fullRangesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.fullRangesButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Full_ranges
            };
            fullRangesButton.Click += delegate { ms1SpectrumViewer.FullRange(); };
            ms1SpectrumToolStrip.Items.Add(fullRangesButton);
            ToolStripButton firstButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.firstButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_First
            };
            firstButton.Click += delegate { SelectMs1(0); };
            ms1SpectrumToolStrip.Items.Add(firstButton);
            ToolStripButton previousButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.previousButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Previous
            };
            previousButton.Click += delegate { ms1SpectrumViewer.GoToPreviousScan(); };
            ms1SpectrumToolStrip.Items.Add(previousButton);

            ToolStripButton nextButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.nextButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Next
            };
            nextButton.Click += delegate { ms1SpectrumViewer.GoToNextScan(); };
            ms1SpectrumToolStrip.Items.Add(nextButton);

            ToolStripButton lastButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.lastButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Last
            };
            lastButton.Click += delegate { ms1SpectrumViewer.GoToLastScan(); };
            ms1SpectrumToolStrip.Items.Add(lastButton);

            ToolStripButton propertiesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.propertiesButton_Image,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Properties
            };
            propertiesButton.Click += delegate { ms1SpectrumViewer.PropertiesButtonClick(); };
            ms1SpectrumToolStrip.Items.Add(propertiesButton);

            ToolStripButton showButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.dataTypeDownButton_Image,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Show_in_map
            };
            showButton.Click += delegate { ShowMs1RegionInMap(); };
            ms1SpectrumToolStrip.Items.Add(showButton);

            ToolStripButton exportGraphicsButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.pdf_icon_small,
                ToolTipText = Resources.ViewerControl_CreateChromatogramViewerTabPage_Export_graphics
            };
            exportGraphicsButton.Click += delegate { ms1SpectrumViewer.SaveAs(); };
            ms1SpectrumToolStrip.Items.Add(exportGraphicsButton);

            ToolStrip ms1SpectrumSetupToolStrip = new ToolStrip();
            ToolStripButton ln = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.logButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Log
            };
            ln.Click += delegate { ms1SpectrumViewer.Logarithmic = ln.Checked; };
            ms1SpectrumSetupToolStrip.Items.Add(ln);

            ToolStripButton dyn = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.logButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Fixed_y_axis,
                Checked = true
            };
            // The button starts checked, and a click sets FixedScale to the opposite of its new
            // state: checked gives false, unchecked gives true. Nothing is applied until the first
            // click.
            dyn.Click += delegate { ms1SpectrumViewer.FixedScale = !dyn.Checked; };
            ms1SpectrumSetupToolStrip.Items.Add(dyn);

            ms1SpectrumNumberTextBox = new ToolStripTextBox {
                Width = 98,
                Height = 22,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Scan_number,
                Text = ""
            };
            ToolStripButton goButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.goButton,
                ToolTipText = Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_Go
            };
            goButton.Click += delegate { SelectMs1FromInput(); };
            ms1SpectrumSetupToolStrip.Items.Add(ms1SpectrumNumberTextBox);
            ms1SpectrumSetupToolStrip.Items.Add(goButton);
            ms1SpectrumSetupToolStrip.Items.Add(GetDisplayStyleButton());

            // Both toolbars are added after the viewer, and the later-added one docks first. The
            // navigation toolbar therefore sits above the setup toolbar, and the viewer fills what
            // is left.
            TabPage ms1SpectrumViewerTabPage = new TabPage(Resources.ViewerControl_CreateMs1SpectrumViewerTabPage_MS_spectra) { Enabled = true };
            ms1SpectrumViewerTabPage.Controls.Add(ms1SpectrumViewer);
            ms1SpectrumViewerTabPage.Controls.Add(ms1SpectrumSetupToolStrip);
            ms1SpectrumViewerTabPage.Controls.Add(ms1SpectrumToolStrip);
            return ms1SpectrumViewerTabPage;
        }

        /// <summary>
        /// Resolution drop-down: Iresolution 0 is low and 1 is high. Choosing the active level does
        /// nothing. A switch reloads data and images of both maps and their mass strips. The button
        /// starts hidden until AdjustButtonsToRawFile finds a file with several resolutions.
        /// </summary>
        private ToolStripSplitButton CreateMultiResolutionButton() {
            ToolStripSplitButton result = new ToolStripSplitButton {
                Height = 22,
                Image = Resources.Letter_L_icon,
                ToolTipText = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Resolution
            };
            ToolStripMenuItem lowResMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateMultiResolutionButton_Low_res,
                Image = Resources.Letter_L_icon,
                Checked = true
            };
            ToolStripMenuItem hiResMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateMultiResolutionButton_High_res,
                Image = Resources.Letter_H_icon
            };
            lowResMenuItem.Click += (sender, args) => {
                if (Iresolution != 0) {
                    result.Image = Resources.Letter_L_icon;
                    Iresolution = 0;
                    lowResMenuItem.Checked = true;
                    hiResMenuItem.Checked = false;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs.massInfoStrip.InvalidateData();
                    HeatMapViewerMs.massInfoStrip.Invalidate();
                    HeatMapViewerMsms.massInfoStrip.InvalidateData();
                    HeatMapViewerMsms.massInfoStrip.Invalidate();
                }
            };
            hiResMenuItem.Click += (sender, args) => {
                if (Iresolution != 1) {
                    result.Image = Resources.Letter_H_icon;
                    Iresolution = 1;
                    lowResMenuItem.Checked = false;
                    hiResMenuItem.Checked = true;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs.massInfoStrip.InvalidateData();
                    HeatMapViewerMs.massInfoStrip.Invalidate();
                    HeatMapViewerMsms.massInfoStrip.InvalidateData();
                    HeatMapViewerMsms.massInfoStrip.Invalidate();
                }
            };
            result.DropDownItems.Add(lowResMenuItem);
            result.DropDownItems.Add(hiResMenuItem);
            result.Visible = false;
            return result;
        }

        /// <summary>
        /// Polarity drop-down that sets Positive, which is passed to the session's scan, m/z and
        /// time queries. Choosing the current polarity does nothing, and a change reloads both maps
        /// and their mass strips.
        /// </summary>
        private ToolStripSplitButton CreatePolarityButton() {
            ToolStripSplitButton polarityButton = new ToolStripSplitButton {
                Height = 22,
                Image = Resources.addButton,
                ToolTipText = Resources.ViewerControl_CreatePolarityButton_Polarity
            };
            ToolStripMenuItem plusMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreatePolarityButton_Positive,
                Image = Resources.addButton,
                Checked = true
            };
            ToolStripMenuItem minusMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreatePolarityButton_Negative,
                Image = Resources.removeButton
            };
            plusMenuItem.Click += (sender, args) => {
                if (!Positive) {
                    polarityButton.Image = Resources.addButton;
                    Positive = true;
                    plusMenuItem.Checked = true;
                    minusMenuItem.Checked = false;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs.massInfoStrip.InvalidateData();
                    HeatMapViewerMs.massInfoStrip.Invalidate();
                    HeatMapViewerMsms.massInfoStrip.InvalidateData();
                    HeatMapViewerMsms.massInfoStrip.Invalidate();
                }
            };
            minusMenuItem.Click += (sender, args) => {
                if (Positive) {
                    polarityButton.Image = Resources.removeButton;
                    Positive = false;
                    plusMenuItem.Checked = false;
                    minusMenuItem.Checked = true;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    HeatMapViewerMs.massInfoStrip.InvalidateData();
                    HeatMapViewerMs.massInfoStrip.Invalidate();
                    HeatMapViewerMsms.massInfoStrip.InvalidateData();
                    HeatMapViewerMsms.massInfoStrip.Invalidate();
                }
            };
            polarityButton.DropDownItems.Add(plusMenuItem);
            polarityButton.DropDownItems.Add(minusMenuItem);
            return polarityButton;
        }

        /// <summary>
        /// Profile/centroid drop-down for the MS or MS/MS data given by visibleData. Choosing the
        /// active type does nothing. A switch reloads both maps and the MS1 and isotope viewers.
        /// When MS switches back to profile, SetDisplayStyle gets false and picks lines.
        /// </summary>
        private ToolStripSplitButton CreateSpecTypeButton(VisibleData visibleData) {
            ToolStripSplitButton specTypeButton = new ToolStripSplitButton {
                Height = 22,
                Image = Resources.profileButton,
                ToolTipText = Resources.ViewerControl_CreateSpecTypeButton_Type_of_spectra
            };
            ToolStripMenuItem profileMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateSpecTypeButton_Profile,
                Image = Resources.profileButton,
                Checked = true
            };
            ToolStripMenuItem centroidMenuItem = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateSpecTypeButton_Centroid,
                Image = Resources.centroidButton
            };
            profileMenuItem.Click += (sender, args) => {
                if (ReadCentroids(visibleData)) {
                    specTypeButton.Image = Resources.profileButton;
                    SetReadCentroids(false, visibleData);
                    profileMenuItem.Checked = true;
                    centroidMenuItem.Checked = false;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    if (visibleData == VisibleData.Ms) {
                        SetDisplayStyle(ReadCentroids(visibleData));
                    }
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            centroidMenuItem.Click += (sender, args) => {
                if (!ReadCentroids(visibleData)) {
                    specTypeButton.Image = Resources.centroidButton;
                    SetReadCentroids(true, visibleData);
                    profileMenuItem.Checked = false;
                    centroidMenuItem.Checked = true;
                    HeatMapMs.InvalidateData(true);
                    HeatMapMs.InvalidateImage();
                    HeatMapMs.Invalidate();
                    HeatMapMsms.InvalidateData(true);
                    HeatMapMsms.InvalidateImage();
                    HeatMapMsms.Invalidate();
                    ms1SpectrumViewer.InvalidateData();
                    ms1SpectrumViewer.Invalidate(true);
                    isotopeViewer.InvalidateData();
                    isotopeViewer.Invalidate(true);
                }
            };
            specTypeButton.DropDownItems.Add(profileMenuItem);
            specTypeButton.DropDownItems.Add(centroidMenuItem);
            return specTypeButton;
        }

        /// <summary>
        /// Any value other than Ms is treated as MS/MS.
        /// </summary>
        private void SetReadCentroids(bool val, VisibleData visibleData) {
            if (visibleData == VisibleData.Ms) {
                ReadCentroidsMs = val;
            } else {
                ReadCentroidsMsms = val;
            }
        }

        /// <summary>
        /// Reports the centroid flag for visibleData. Both flags start false, matching the profile
        /// item that starts checked.
        /// </summary>
        public bool ReadCentroids(VisibleData visibleData) {
            return visibleData == VisibleData.Ms ? ReadCentroidsMs : ReadCentroidsMsms;
        }

        /// <summary>
        /// Fills the MS map toolbar from left to right: file list, polarity, spectrum type, MS/MS
        /// button, show-only-selected toggle, resolution, peak display, peak colouring,
        /// recalibrated times and masses, size caption, line width and real-time simulation.
        /// </summary>
        private void FillMapButtons(IClientModel wmodel1) {
            ToolStripButton filesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.filesButton,
                ToolTipText = Resources.ViewerControl_FillMapButtons_File_list
            };
            filesButton.Click += (sender, args) => {
                fileListForm.Visible = true;
            };
            heatMapMsToolStrip1.Items.Add(filesButton);
            heatMapMsToolStrip1.Items.Add(CreatePolarityButton());
            heatMapMsToolStrip1.Items.Add(CreateSpecTypeButton(VisibleData.Ms));


            // The MS/MS button is created disabled. When clicked it only rebuilds and repaints the
            // MS map image.
            ToolStripButton ms2Button = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.msmsButton_Image,
                ToolTipText = Resources.ViewerControl_CreateMultiMapVisibleDataButton_MS_MS,
                Enabled = false
            };
            ms2Button.Click += MsmsButtonClick;
            heatMapMsToolStrip1.Items.Add(ms2Button);


            ToolStripButton showOnlyMs2Button = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.showOnlySelectedMs2Button_Image,
                ToolTipText = Resources.ViewerControl_FillMapButtons_Show_only_selected_MS_MS,
                Checked = true
            };
            // The toggle starts checked, but the session flag is set only on a click, from the
            // toggle's new state.
            showOnlyMs2Button.Click += (sender, args) => {
                serverSession.ShowOnlySelectedMsms = showOnlyMs2Button.Checked;
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(showOnlyMs2Button);

            multiResolutionButton = CreateMultiResolutionButton();
            heatMapMsToolStrip1.Items.Add(multiResolutionButton);

            heatMapMsToolStrip1.Items.Add(CreateShowPeaksButton(VisibleData.Ms));
            heatMapMsToolStrip1.Items.Add(CreateColorPeaksButton(VisibleData.Ms));
            recalTimesButton1 = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.recalibratedTimesButton,
                ToolTipText = Resources.ViewerControl_FillMapButtons_Recalibrated_times
            };
            // Recalibrated times and masses are flags read from this control. Toggling either one
            // reloads the MS map's data and redraws it.
            recalTimesButton1.Click += (sender, args) => {
                RecalTimes = recalTimesButton1.Checked;
                HeatMapMs.InvalidateData(true);
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(recalTimesButton1);
            recalMassesButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                CheckOnClick = true,
                Image = Resources.recalibratedMassesButton,
                ToolTipText = Resources.ViewerControl_FillMapButtons_Recalibrated_masses
            };
            recalMassesButton.Click += (sender, args) => {
                RecalMasses = recalMassesButton.Checked;
                HeatMapMs.InvalidateData(true);
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            };
            heatMapMsToolStrip1.Items.Add(recalMassesButton);
            mapSizeButtonMs = new ToolStripButton {
                Width = 90,
                Height = 22,
                Text = "",
                BackColor = MaxQuantUtil.unselectedColor
            };
            ToolStripButton lineWidthButton = CreateLineWidthButton(VisibleData.Ms);
            heatMapMsToolStrip1.Items.Add(mapSizeButtonMs);
            heatMapMsToolStrip1.Items.Add(lineWidthButton);

            ToolStripButton realtimeSimulationButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                Image = Resources.realtimeButton,
                ToolTipText = Resources.ViewerControl_FillMapButtons_Realtime_simulation
            };
            // The real-time simulation button is hidden in limited builds. When shown, it asks the
            // workflow model to open the simulation form for this control.
            if (Utils.BuildType.versionType == Utils.VersionType.limited) {
                realtimeSimulationButton.Visible = false;
            }
            realtimeSimulationButton.Click += delegate {
                wmodel1.CreateRealtimeSimulationForm(this);
            };
            heatMapMsToolStrip1.Items.Add(realtimeSimulationButton);
        }

        /// <summary>
        /// Peak line width button for one map. The caption is read from the session when the button
        /// is created, and the current value is read again on each click. The query form gets 1 and
        /// 9 as further arguments, and a changed value is saved to the session before that map is
        /// redrawn.
        /// </summary>
        private ToolStripButton CreateLineWidthButton(VisibleData visibleData) {
            ToolStripButton lineWidthButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                BackColor = MaxQuantUtil.unselectedColor,
                ToolTipText = Resources.ViewerControl_CreateLineWidthMultiButton_Line_width,
                Text = "" + serverSession.GetPeakLineWidth(visibleData)
            };


            lineWidthButton.Click += delegate {
                int value0 = serverSession.GetPeakLineWidth(visibleData);

                Point screenLocation = PointToScreen(new Point(0, 0));
                IntQueryForm intQueryForm = new IntQueryForm(value0, 1, 9) {
                    Top = screenLocation.Y + 21,
                    Left = screenLocation.X + 1
                };
                if (intQueryForm.ShowDialog() == DialogResult.OK) {
                    int value = intQueryForm.Value;
                    if (value != value0) {
                        lineWidthButton.Text = "" + value;
                        serverSession.SetPeakLineWidth(value, visibleData);
                        InvalidateHeatMap(visibleData);
                    }
                }
                
            };
            return lineWidthButton;
        }

        /// <summary>
        /// Same dialog pattern for the multi-map. The width is kept in PeakLineWidthMulti, and the
        /// multi-map images are invalidated after a change.
        /// </summary>
        private ToolStripButton CreateLineWidthMultiButton() {
            ToolStripButton lineWidthButton = new ToolStripButton {
                Width = 22,
                Height = 22,
                BackColor = MaxQuantUtil.unselectedColor,
                ToolTipText = Resources.ViewerControl_CreateLineWidthMultiButton_Line_width,
                Text = "" + PeakLineWidthMulti
            };


            lineWidthButton.Click += delegate {
                int value0 = PeakLineWidthMulti;
                Point screenLocation = PointToScreen(new Point(0, 0));
                IntQueryForm intQueryForm = new IntQueryForm(value0, 1, 9) { Top = screenLocation.Y + 21, Left = screenLocation.X + 1 };
                if (intQueryForm.ShowDialog() == DialogResult.OK) {
                    int value = intQueryForm.Value;
                    if (value != value0) {
                        lineWidthButton.Text = "" + value;
                        PeakLineWidthMulti = value;
                        multiMapViewer.InvalidateImages();
                        multiMapViewer.Invalidate(true);
                    }
                }
            };
            return lineWidthButton;
        }

        /// <summary>
        /// Drop-down for which peaks the map shows: none, multiplets, isotope patterns, charge
        /// pairs or all. Each item updates the caption, leaves only itself checked, stores the mode
        /// in the session for visibleData and redraws that map.
        /// </summary>
        private ToolStripSplitButton CreateShowPeaksButton(VisibleData visibleData) {
            ToolStripSplitButton showPeaksButton = new ToolStripSplitButton {
                Width = 113,
                Height = 20,
                Text = Resources.ViewerControl_CreateShowPeaksButton_No_peaks,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateShowPeaksButton_Which_peaks_to_show
            };
            ToolStripMenuItem showPeakMenuItem1 = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateShowPeaksButton_No_peaks,
                Checked = true
            };
            ToolStripMenuItem showPeakMenuItem2 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateShowPeaksButton_Multiplets };
            ToolStripMenuItem showPeakMenuItem3 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateShowPeaksButton_Isotope_patterns };
            ToolStripMenuItem showPeakMenuItem4 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateShowPeaksButton_Charge_pairs };
            ToolStripMenuItem showPeakMenuItem5 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateShowPeaksButton_All };
            showPeakMenuItem1.Click += delegate {
                showPeaksButton.Text = Resources.ViewerControl_CreateShowPeaksButton_No_peaks;
                showPeakMenuItem1.Checked = true;
                showPeakMenuItem2.Checked = false;
                showPeakMenuItem3.Checked = false;
                showPeakMenuItem4.Checked = false;
                showPeakMenuItem5.Checked = false;
                serverSession.SetShowPeakMode(ShowPeakMode.nothing, visibleData);
                InvalidateHeatMap(visibleData);
            };
            showPeakMenuItem2.Click += delegate {
                showPeaksButton.Text = Resources.ViewerControl_CreateShowPeaksButton_Multiplets;
                showPeakMenuItem1.Checked = false;
                showPeakMenuItem2.Checked = true;
                showPeakMenuItem3.Checked = false;
                showPeakMenuItem4.Checked = false;
                showPeakMenuItem5.Checked = false;
                serverSession.SetShowPeakMode(ShowPeakMode.multiplets, visibleData);
                InvalidateHeatMap(visibleData);
            };
            showPeakMenuItem3.Click += delegate {
                showPeaksButton.Text = Resources.ViewerControl_CreateShowPeaksButton_Isotope_patterns;
                showPeakMenuItem1.Checked = false;
                showPeakMenuItem2.Checked = false;
                showPeakMenuItem3.Checked = true;
                showPeakMenuItem4.Checked = false;
                showPeakMenuItem5.Checked = false;
                serverSession.SetShowPeakMode(ShowPeakMode.isotopePatterns, visibleData);
                InvalidateHeatMap(visibleData);
            };
            showPeakMenuItem4.Click += delegate {
                showPeaksButton.Text = Resources.ViewerControl_CreateShowPeaksButton_Charge_pairs;
                showPeakMenuItem1.Checked = false;
                showPeakMenuItem2.Checked = false;
                showPeakMenuItem3.Checked = false;
                showPeakMenuItem4.Checked = true;
                showPeakMenuItem5.Checked = false;
                serverSession.SetShowPeakMode(ShowPeakMode.chargePairs, visibleData);
                InvalidateHeatMap(visibleData);
            };
            showPeakMenuItem5.Click += delegate {
                showPeaksButton.Text = Resources.ViewerControl_CreateShowPeaksButton_All;
                showPeakMenuItem1.Checked = false;
                showPeakMenuItem2.Checked = false;
                showPeakMenuItem3.Checked = false;
                showPeakMenuItem4.Checked = false;
                showPeakMenuItem5.Checked = true;
                serverSession.SetShowPeakMode(ShowPeakMode.all, visibleData);
                InvalidateHeatMap(visibleData);
            };
            showPeaksButton.DropDownItems.Add(showPeakMenuItem1);
            showPeaksButton.DropDownItems.Add(showPeakMenuItem2);
            showPeaksButton.DropDownItems.Add(showPeakMenuItem3);
            showPeaksButton.DropDownItems.Add(showPeakMenuItem4);
            showPeaksButton.DropDownItems.Add(showPeakMenuItem5);
            return showPeaksButton;
        }

        /// <summary>
        /// Rebuilds and repaints only the map selected by visibleData. Any value other than Ms
        /// selects the MS/MS map.
        /// </summary>
        private void InvalidateHeatMap(VisibleData visibleData) {
            if (visibleData == VisibleData.Ms) {
                HeatMapMs.InvalidateImage();
                HeatMapMs.Invalidate();
            } else {
                HeatMapMsms.InvalidateImage();
                HeatMapMsms.Invalidate();
            }
        }

        /// <summary>
        /// Drop-down for how peaks are coloured: multiplet, isotope pattern, charge, charge pair or
        /// peak. The items follow the same update pattern as the peak display menu, with the mode
        /// stored in the session for visibleData.
        /// </summary>
        private ToolStripSplitButton CreateColorPeaksButton(VisibleData visibleData) {
            ToolStripSplitButton colorPeaksButton = new ToolStripSplitButton {
                Width = 113,
                Height = 20,
                Text = Resources.ViewerControl_CreateColorPeaksButton_Multiplet,
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = Resources.ViewerControl_CreateColorPeaksButton_Peaks_are_colored_by
            };
            ToolStripMenuItem colorPeakMenuItem1 = new ToolStripMenuItem {
                Text = Resources.ViewerControl_CreateColorPeaksButton_Multiplet,
                Checked = true
            };
            ToolStripMenuItem colorPeakMenuItem2 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern };
            ToolStripMenuItem colorPeakMenuItem3 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge };
            ToolStripMenuItem colorPeakMenuItem4 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateColorPeaksButton_Charge_pair };
            ToolStripMenuItem colorPeakMenuItem6 = new ToolStripMenuItem { Text = Resources.ViewerControl_CreateColorPeaksButton_Peak };

            colorPeakMenuItem1.Click += delegate {
                colorPeaksButton.Text = Resources.ViewerControl_CreateColorPeaksButton_Multiplet;
                colorPeakMenuItem1.Checked = true;
                colorPeakMenuItem2.Checked = false;
                colorPeakMenuItem3.Checked = false;
                colorPeakMenuItem4.Checked = false;
                colorPeakMenuItem6.Checked = false;
                serverSession.SetPeakColorMode(PeakColorMode.multiplet, visibleData);
                InvalidateHeatMap(visibleData);
            };

            colorPeakMenuItem2.Click += delegate {
                colorPeaksButton.Text = Resources.ViewerControl_CreateColorPeaksButton_Isotope_pattern;
                colorPeakMenuItem1.Checked = false;
                colorPeakMenuItem2.Checked = true;
                colorPeakMenuItem3.Checked = false;
                colorPeakMenuItem4.Checked = false;
                colorPeakMenuItem6.Checked = false;
                serverSession.SetPeakColorMode(PeakColorMode.isotopePattern, visibleData);
                InvalidateHeatMap(visibleData);
            };

            colorPeakMenuItem3.Click += delegate {
                colorPeaksButton.Text = Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge;
                colorPeakMenuItem1.Checked = false;
                colorPeakMenuItem2.Checked = false;
                colorPeakMenuItem3.Checked = true;
                colorPeakMenuItem4.Checked = false;
                colorPeakMenuItem6.Checked = false;
                serverSession.SetPeakColorMode(PeakColorMode.charge, visibleData);
                InvalidateHeatMap(visibleData);
            };

            colorPeakMenuItem4.Click += delegate {
                colorPeaksButton.Text = Resources.ViewerControl_CreateColorPeaksButton_Charge_pair;
                colorPeakMenuItem1.Checked = false;
                colorPeakMenuItem2.Checked = false;
                colorPeakMenuItem3.Checked = false;
                colorPeakMenuItem4.Checked = true;
                colorPeakMenuItem6.Checked = false;
                serverSession.SetPeakColorMode(PeakColorMode.chargePair, visibleData);
                InvalidateHeatMap(visibleData);
            };

            colorPeakMenuItem6.Click += delegate {
                colorPeaksButton.Text = Resources.ViewerControl_CreateColorPeaksButton_Peak;
                colorPeakMenuItem1.Checked = false;
                colorPeakMenuItem2.Checked = false;
                colorPeakMenuItem3.Checked = false;
                colorPeakMenuItem4.Checked = false;
                colorPeakMenuItem6.Checked = true;
                serverSession.SetPeakColorMode(PeakColorMode.peak, visibleData);
                InvalidateHeatMap(visibleData);
            };

            colorPeaksButton.DropDownItems.Add(colorPeakMenuItem1);
            colorPeaksButton.DropDownItems.Add(colorPeakMenuItem2);
            colorPeaksButton.DropDownItems.Add(colorPeakMenuItem3);
            colorPeaksButton.DropDownItems.Add(colorPeakMenuItem4);
            colorPeaksButton.DropDownItems.Add(colorPeakMenuItem6);
            return colorPeaksButton;
        }

        private bool HasIonMobility { get; set; }

        /// <summary>
        /// Rebuilds the MS map image and repaints it.
        /// </summary>
        internal void MsmsButtonClick(object sender, EventArgs e) {
            HeatMapMs.InvalidateImage();
            HeatMapMs.Invalidate();
        }

        internal bool ReadCentroidsMsms { get; private set; }

        internal bool ReadCentroidsMs { get; private set; }

        /// <summary>
        /// Polarity used in every session query here. It starts true in the constructor, and the
        /// polarity drop-down changes it.
        /// </summary>
        public bool Positive { get; set; }

        public Control Ms2SpectrumViewer { get; set; }
        public bool RecalMasses { get; private set; }
        public bool RecalTimes { get; private set; }


        /// <summary>
        /// Mass list state. Its mode decides which branch GetMassesOnGrid and CreateAuxTable take.
        /// </summary>
        internal readonly MassInfoData massInfoData = new MassInfoData();
       
        /// <summary>
        /// True selects the MS map as the 3D source, false the MS/MS map.
        /// </summary>
        private bool threeDFromMainView = true;
        private HeatMapControlMsms HeatMapControlMsms { get; set; }
        /// <summary>
        /// Resolution level, 0 low and 1 high. It starts at 0, matching the checked low item.
        /// </summary>
        public int Iresolution { get; set; }

        /// <summary>
        /// Copies the MS map's horizontal zoom to the MS1 and isotope viewers.
        /// </summary>
        internal void TransferMassRangeMs() {
            ms1SpectrumViewer.SetZoom(HeatMapMs.ZoomXMin, HeatMapMs.ZoomXMax);
            isotopeViewer.SetZoom(HeatMapMs.ZoomXMin, HeatMapMs.ZoomXMax);
        }

        /// <summary>
        /// Splits m/z from minMz into mzCount bins of width mzStep and returns one flag per bin,
        /// set when the bin holds a listed mass. Only custom and small-molecule modes search. Other
        /// modes return all false with selectedInd -1, and an unknown mode throws. As a side
        /// effect, the mass list table is rebuilt.
        /// </summary>
        public bool[] GetMassesOnGrid(double minMz, double mzStep, int mzCount, out int selectedInd) {
            switch (massInfoData.mode) {
                case MassListMode.atom:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.lipid:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.custom:
                    return GetMassesCustom(minMz, mzStep, mzCount, out selectedInd);
                case MassListMode.nn:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.occupancy:
                    selectedInd = -1;
                    return new bool[mzCount];
                case MassListMode.smallmolecule:
                    return GetMassesSmallMolecules(minMz, mzStep, mzCount, out selectedInd);
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Bin i spans start = minMz + i·mzStep to start + mzStep. With minMz 100 and mzStep 0.5,
        /// bin 3 covers 101.5 to 102.0. Hits collect their masses and extra columns into the list
        /// table. Column count and names come from customData[0].
        /// </summary>
        private bool[] GetMassesCustom(double minMz, double mzStep, int mzCount, out int selectedInd) {
            bool[] result = new bool[mzCount];
            List<double> allMasses = new List<double>();
            CustomMassListData data = massInfoData.customData[0];
            List<string>[] allOtherColumns = new List<string>[data.ColumnCount];
            for (int i = 0; i < allOtherColumns.Length; i++) {
                allOtherColumns[i] = new List<string>();
            }
            for (int i = 0; i < mzCount; i++) {
                double start = minMz + mzStep * i;
                double end = start + mzStep;
                List<string>[] otherCols;
                double[] mzvalues = massInfoData.GetCustomMzValuesBetween(start, end, out otherCols);
                if (mzvalues.Length > 0) {
                    result[i] = true;
                    allMasses.AddRange(mzvalues);
                    for (int j = 0; j < allOtherColumns.Length; j++) {
                        // Each extra column list grows by the same count as the masses, so row i
                        // of the table lines up across all columns.
                        allOtherColumns[j].AddRange(otherCols[j]);
                    }
                }
            }
            massListView.TableModel = CreateCustomMassListTable(allMasses, allOtherColumns, data.remainingColNames);
            massListView.VisibleY = 0;
            if (massListView.RowCount > 0) {
                massListView.SetSelectedRow(0);
                double mass = GetSelectedMass();
                // The first row is selected and its mass mapped back to a bin. Mass 101.7 with
                // minMz 100 and step 0.5 gives 3.4, which the cast truncates to bin 3.
                selectedInd = (int)((mass - minMz) / mzStep);
            } else {
                selectedInd = -1;
            }
            massListView.Invalidate(true);
            return result;
        }

        /// <summary>
        /// Like the custom search, but the session polarity is passed and compositions and charges
        /// are collected. With no hits, the compound table is also cleared.
        /// </summary>
        private bool[] GetMassesSmallMolecules(double minMz, double mzStep, int mzCount, out int selectedInd) {
            bool[] result = new bool[mzCount];
            List<double> allMasses = new List<double>();
            List<string> allCompositions = new List<string>();
            List<int> allCharges = new List<int>();
            for (int i = 0; i < mzCount; i++) {
                double start = minMz + mzStep * i;
                double end = start + mzStep;
                string[] compositions;
                int[] charges;
                double[] mzvalues = massInfoData.GetSmallMoleculeMzvaluesBetween(start, end, Positive, out compositions, out charges);
                if (mzvalues.Length > 0) {
                    result[i] = true;
                    allMasses.AddRange(mzvalues);
                    allCompositions.AddRange(compositions);
                    allCharges.AddRange(charges);
                }
            }
            massListView.TableModel = CreateSmallMoleculeMassListTable(allMasses, allCompositions, allCharges);
            massListView.VisibleY = 0;
            if (massListView.RowCount > 0) {
                massListView.SetSelectedRow(0);
                double mass = GetSelectedMass();
                selectedInd = (int)((mass - minMz) / mzStep);
            } else {
                auxView.TableModel = CreateCompoundTable(new ChemCompound[0]);
                auxView.VisibleY = 0;
                auxView.Invalidate(true);
                selectedInd = -1;
            }
            massListView.Invalidate(true);
            return result;
        }


        /// <summary>
        /// Returns NaN when no row is selected. Otherwise it returns the row's m/z cell read as a
        /// double.
        /// </summary>
        private double GetSelectedMass() {
            int selectedRow = massListView.GetSelectedRow();
            if (selectedRow < 0) {
                return double.NaN;
            } else {

                ITableModel model = massListView.TableModel;
                return (double)model.GetEntry(selectedRow, "m/z");
            }
        }

        /// <summary>
        /// Builds the small-molecule list with m/z, composition and charge columns. The three lists
        /// must have the same length, one row per index.
        /// </summary>
        private static ITableModel CreateSmallMoleculeMassListTable(IList<double> allMasses, IList<string> allCompositions, IList<int> allCharges) {
            DataTable2 result = new DataTable2("masses");
            result.AddColumn("m/z", 80, ColumnType.Double);
            result.AddColumn(Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition, 80, ColumnType.String);
            result.AddColumn(Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge, 34, ColumnType.Double);
            for (int i = 0; i < allMasses.Count; i++) {
                DataRow2 row = result.NewRow();
                row["m/z"] = allMasses[i];
                row[Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition] = allCompositions[i];
                row[Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge] = allCharges[i];
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// Builds the custom list: an m/z column, then one string column per name. Cell j of row i
        /// comes from otherCols[j][i].
        /// </summary>
        private static ITableModel CreateCustomMassListTable(IList<double> allMasses, IList<List<string>> otherCols, IList<string> remainingColNames) {
            DataTable2 result = new DataTable2("masses");
            result.AddColumn("m/z", 80, ColumnType.Double);
            foreach (string colName in remainingColNames) {
                result.AddColumn(colName, 80, ColumnType.String);
            }
            for (int i = 0; i < allMasses.Count; i++) {
                DataRow2 row = result.NewRow();
                row["m/z"] = allMasses[i];
                for (int j = 0; j < remainingColNames.Count; j++) {
                    row[remainingColNames[j]] = otherCols[j][i];
                }
               
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// Passes the selected mass to the MS map's mass strip (NaN when none) and rebuilds the
        /// compound table for the new row.
        /// </summary>
        private void MassListView_OnSelectionChanged(object sender, EventArgs e) {
            double mass = GetSelectedMass();
            HeatMapViewerMs.massInfoStrip.SetSelectedMz(mass);
            HeatMapViewerMs.massInfoStrip.Invalidate();
            auxView.TableModel = CreateAuxTable();
            auxView.VisibleY = 0;
            auxView.Invalidate(true);
        }

        /// <summary>
        /// Only small-molecule mode produces a compound table. Every other known mode returns null,
        /// and an unknown mode throws.
        /// </summary>
        private ITableModel CreateAuxTable() {
            switch (massInfoData.mode) {
                case MassListMode.atom:
                    return null;
                case MassListMode.lipid:
                    return null;
                case MassListMode.custom:
                    return null;
                case MassListMode.nn:
                    return null;
                case MassListMode.occupancy:
                    return null;
                case MassListMode.smallmolecule:
                    return CreateCompoundTable(GetSelectedComposition());
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Compound table with CAS and Name columns, one row per compound. An empty input yields an
        /// empty table.
        /// </summary>
        private static ITableModel CreateCompoundTable(IEnumerable<ChemCompound> comps) {
            DataTable2 result = new DataTable2("compounds");
            result.AddColumn("CAS", 75, ColumnType.String);
            result.AddColumn("Name", 119, ColumnType.String);
            foreach (ChemCompound comp in comps) {
                DataRow2 row = result.NewRow();
                row["CAS"] = comp.cas;
                row["Name"] = comp.name;
                result.AddRow(row);
            }
            return result;
        }

        /// <summary>
        /// Turns the selected ion composition back into a neutral formula. A positive charge z
        /// subtracts z hydrogens and a negative charge adds that many; for charge +1, one H is
        /// removed. The unlabeled empirical formula is then looked up in the compound dictionary.
        /// No selection, an empty composition or an unknown formula gives an empty list.
        /// </summary>
        private IEnumerable<ChemCompound> GetSelectedComposition() {
            int selectedRow = massListView.GetSelectedRow();
            if (selectedRow < 0) {
                return new List<ChemCompound>();
            }
            string comp = (string)massListView.TableModel.GetEntry(selectedRow, Resources.ViewerControl_CreateIsotopeSimulationTabPage_Composition);
            if (string.IsNullOrEmpty(comp)) {
                return new List<ChemCompound>();
            }
            int charge = (int)massListView.TableModel.GetEntry(selectedRow, Resources.ViewerControl_CreateIsotopeSimulationTabPage_Charge);
            Molecule result = charge < 0 ? Molecule.Sum(new Molecule(comp), new Molecule("H" + Math.Abs(charge))) : Molecule.Subtract(new Molecule(comp), new Molecule("H" + Math.Abs(charge)));
            comp = result.GetUnlabeledVersion().GetEmpiricalFormula(false);
            if (!ChemCompounds.compositionToCompounds.ContainsKey(comp)) {
                return new List<ChemCompound>();
            }
            return ChemCompounds.compositionToCompounds[comp];
        }

        private void CompoundView_OnSelectionChanged(object sender, EventArgs e) {
        }

        /// <summary>
        /// Clears the right-side tables through the delegate from the client model, if it was
        /// provided.
        /// </summary>
        public void Clear() {
            clearTables?.Invoke();
        }
        /// <summary>
        /// Layout containers and table views created by InitializeComponent. The fields below it
        /// hold the panels the constructor fills.
        /// </summary>
        public SplitContainer splitContainer1;
        public SplitContainer splitContainer2;
        private SplitContainer splitContainer3;
        private TabControl leftTabControl;
        private Panel upperRightPanel;
        private Panel lowerRightPanel;
        private SplitContainer leftViewerPanel;
        private SplitContainer splitContainer5;
        private SplitContainer splitContainer6;
        private TableView tableView1;
        private TableView massListView;
        private TableView auxView;
        private ToolStrip heatMapMsToolStrip1;

        /// <summary>
        /// splitContainer2 holds the map panel and the tab control. Toggling its orientation
        /// switches between side by side (Vertical) and stacked (Horizontal).
        /// </summary>
        public void ChangeOrientation() {
            splitContainer2.Orientation = splitContainer2.Orientation == Orientation.Horizontal ? Orientation.Vertical : Orientation.Horizontal;
        }

        /// <summary>
        /// Disposes the designer components container, when present, before the base control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Designer layout. splitContainer1 splits the viewers on the left from the right panels.
        /// splitContainer2 splits the map area (leftViewerPanel) from the tab control.
        /// leftViewerPanel's second panel, initially collapsed, stacks tableView1, massListView and
        /// auxView. splitContainer3 stacks the upper and lower right panels that the constructor
        /// fills.
        /// </summary>
        private void InitializeComponent() {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.leftViewerPanel = new System.Windows.Forms.SplitContainer();
            this.heatMapMsToolStrip1 = new System.Windows.Forms.ToolStrip();
            this.splitContainer5 = new System.Windows.Forms.SplitContainer();
            this.tableView1 = new BaseLib.Forms.Table.TableView();
            this.splitContainer6 = new System.Windows.Forms.SplitContainer();
            this.massListView = new BaseLib.Forms.Table.TableView();
            this.auxView = new BaseLib.Forms.Table.TableView();
            this.leftTabControl = new System.Windows.Forms.TabControl();
            this.splitContainer3 = new System.Windows.Forms.SplitContainer();
            this.upperRightPanel = new System.Windows.Forms.Panel();
            this.lowerRightPanel = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.leftViewerPanel)).BeginInit();
            this.leftViewerPanel.Panel1.SuspendLayout();
            this.leftViewerPanel.Panel2.SuspendLayout();
            this.leftViewerPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).BeginInit();
            this.splitContainer5.Panel1.SuspendLayout();
            this.splitContainer5.Panel2.SuspendLayout();
            this.splitContainer5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer6)).BeginInit();
            this.splitContainer6.Panel1.SuspendLayout();
            this.splitContainer6.Panel2.SuspendLayout();
            this.splitContainer6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).BeginInit();
            this.splitContainer3.Panel1.SuspendLayout();
            this.splitContainer3.Panel2.SuspendLayout();
            this.splitContainer3.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.splitContainer3);
            this.splitContainer1.Size = new System.Drawing.Size(926, 481);
            this.splitContainer1.SplitterDistance = 684;
            this.splitContainer1.TabIndex = 0;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.leftViewerPanel);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.leftTabControl);
            this.splitContainer2.Size = new System.Drawing.Size(684, 481);
            this.splitContainer2.SplitterDistance = 434;
            this.splitContainer2.TabIndex = 0;
            // 
            // leftViewerPanel
            // 
            this.leftViewerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftViewerPanel.Location = new System.Drawing.Point(0, 0);
            this.leftViewerPanel.Margin = new System.Windows.Forms.Padding(0);
            this.leftViewerPanel.Name = "leftViewerPanel";
            // 
            // leftViewerPanel.Panel2
            // 
            this.leftViewerPanel.Panel2.Controls.Add(this.splitContainer5);
            this.leftViewerPanel.Panel2Collapsed = true;
            this.leftViewerPanel.Size = new System.Drawing.Size(434, 481);
            this.leftViewerPanel.SplitterDistance = 278;
            this.leftViewerPanel.TabIndex = 1;
            // 
            // heatMapMsToolStrip1
            // 
            this.heatMapMsToolStrip1.Location = new System.Drawing.Point(0, 0);
            this.heatMapMsToolStrip1.Name = "heatMapMsToolStrip1";
            this.heatMapMsToolStrip1.Size = new System.Drawing.Size(434, 25);
            this.heatMapMsToolStrip1.TabIndex = 1;
            this.heatMapMsToolStrip1.Text = "toolStrip1";
            // 
            // splitContainer5
            // 
            this.splitContainer5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer5.Location = new System.Drawing.Point(0, 0);
            this.splitContainer5.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer5.Name = "splitContainer5";
            this.splitContainer5.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer5.Panel1
            // 
            this.splitContainer5.Panel1.Controls.Add(this.tableView1);
            // 
            // splitContainer5.Panel2
            // 
            this.splitContainer5.Panel2.Controls.Add(this.splitContainer6);
            this.splitContainer5.Size = new System.Drawing.Size(96, 100);
            this.splitContainer5.SplitterDistance = 30;
            this.splitContainer5.TabIndex = 0;
            // 
            // tableView1
            // 
            this.tableView1.ColumnHeaderHeight = 26;
            this.tableView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableView1.HasSelectionAgent = false;
            this.tableView1.Location = new System.Drawing.Point(0, 0);
            this.tableView1.Margin = new System.Windows.Forms.Padding(0);
            this.tableView1.MultiSelect = true;
            this.tableView1.Name = "tableView1";
            this.tableView1.RowHeaderWidth = 70;
            this.tableView1.Size = new System.Drawing.Size(96, 30);
            this.tableView1.Sortable = true;
            this.tableView1.TabIndex = 4;
            this.tableView1.TableModel = null;
            this.tableView1.VisibleX = 0;
            this.tableView1.VisibleY = 0;
            // 
            // splitContainer6
            // 
            this.splitContainer6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer6.Location = new System.Drawing.Point(0, 0);
            this.splitContainer6.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer6.Name = "splitContainer6";
            this.splitContainer6.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer6.Panel1
            // 
            this.splitContainer6.Panel1.Controls.Add(this.massListView);
            // 
            // splitContainer6.Panel2
            // 
            this.splitContainer6.Panel2.Controls.Add(this.auxView);
            this.splitContainer6.Size = new System.Drawing.Size(96, 66);
            this.splitContainer6.SplitterDistance = 29;
            this.splitContainer6.TabIndex = 0;
            // 
            // massListView
            // 
            this.massListView.ColumnHeaderHeight = 26;
            this.massListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.massListView.HasSelectionAgent = false;
            this.massListView.Location = new System.Drawing.Point(0, 0);
            this.massListView.Margin = new System.Windows.Forms.Padding(0);
            this.massListView.MultiSelect = true;
            this.massListView.Name = "massListView";
            this.massListView.RowHeaderWidth = 70;
            this.massListView.Size = new System.Drawing.Size(96, 29);
            this.massListView.Sortable = true;
            this.massListView.TabIndex = 4;
            this.massListView.TableModel = null;
            this.massListView.VisibleX = 0;
            this.massListView.VisibleY = 0;
            // 
            // auxView
            // 
            this.auxView.ColumnHeaderHeight = 26;
            this.auxView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.auxView.HasSelectionAgent = false;
            this.auxView.Location = new System.Drawing.Point(0, 0);
            this.auxView.Margin = new System.Windows.Forms.Padding(0);
            this.auxView.MultiSelect = true;
            this.auxView.Name = "auxView";
            this.auxView.RowHeaderWidth = 70;
            this.auxView.Size = new System.Drawing.Size(96, 33);
            this.auxView.Sortable = true;
            this.auxView.TabIndex = 4;
            this.auxView.TableModel = null;
            this.auxView.VisibleX = 0;
            this.auxView.VisibleY = 0;
            // 
            // leftTabControl
            // 
            this.leftTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.leftTabControl.Location = new System.Drawing.Point(0, 0);
            this.leftTabControl.Margin = new System.Windows.Forms.Padding(0);
            this.leftTabControl.Name = "leftTabControl";
            this.leftTabControl.SelectedIndex = 0;
            this.leftTabControl.Size = new System.Drawing.Size(246, 481);
            this.leftTabControl.TabIndex = 0;
            // 
            // splitContainer3
            // 
            this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer3.Location = new System.Drawing.Point(0, 0);
            this.splitContainer3.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer3.Name = "splitContainer3";
            this.splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer3.Panel1
            // 
            this.splitContainer3.Panel1.Controls.Add(this.upperRightPanel);
            // 
            // splitContainer3.Panel2
            // 
            this.splitContainer3.Panel2.Controls.Add(this.lowerRightPanel);
            this.splitContainer3.Size = new System.Drawing.Size(238, 481);
            this.splitContainer3.SplitterDistance = 326;
            this.splitContainer3.TabIndex = 0;
            // 
            // upperRightPanel
            // 
            this.upperRightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.upperRightPanel.Location = new System.Drawing.Point(0, 0);
            this.upperRightPanel.Margin = new System.Windows.Forms.Padding(0);
            this.upperRightPanel.Name = "upperRightPanel";
            this.upperRightPanel.Size = new System.Drawing.Size(238, 326);
            this.upperRightPanel.TabIndex = 0;
            // 
            // lowerRightPanel
            // 
            this.lowerRightPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lowerRightPanel.Location = new System.Drawing.Point(0, 0);
            this.lowerRightPanel.Margin = new System.Windows.Forms.Padding(0);
            this.lowerRightPanel.Name = "lowerRightPanel";
            this.lowerRightPanel.Size = new System.Drawing.Size(238, 151);
            this.lowerRightPanel.TabIndex = 0;
            // 
            // ViewerControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "ViewerControl";
            this.Size = new System.Drawing.Size(926, 481);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.leftViewerPanel.Panel1.ResumeLayout(false);
            this.leftViewerPanel.Panel1.PerformLayout();
            this.leftViewerPanel.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.leftViewerPanel)).EndInit();
            this.leftViewerPanel.ResumeLayout(false);
            this.splitContainer5.Panel1.ResumeLayout(false);
            this.splitContainer5.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer5)).EndInit();
            this.splitContainer5.ResumeLayout(false);
            this.splitContainer6.Panel1.ResumeLayout(false);
            this.splitContainer6.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer6)).EndInit();
            this.splitContainer6.ResumeLayout(false);
            this.splitContainer3.Panel1.ResumeLayout(false);
            this.splitContainer3.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer3)).EndInit();
            this.splitContainer3.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
