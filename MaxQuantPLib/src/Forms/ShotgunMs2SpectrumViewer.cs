/*
 * Shows one selected MS2 spectrum in a plot above a tab area whose Sequence tab holds a peptide
 * plot, with two tool strips for panning, zooming, scan stepping, annotation style, properties,
 * map display and graphic export. The constructor builds the designer layout, adds the code-built
 * plot to the upper panel, caches its spectrum panel and then fills the tool strips. Scan
 * selection lives in viewerMainPanel.ServerSession, and every navigation call is followed by
 * viewerMainPanel.Ms2SelectionChanged(). ViewerMainPanel must therefore be set before any
 * navigation, scan-box or map action runs. Pan and zoom act on the bottom axis only, with a step
 * length taken from the bottom axis control's size.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Graphic;
using MaxQuantLib.Forms;
using MaxQuantLibS.Graph;
using BaseLibS.Graph;
using BaseLibS.Num.Vector;
using MaxQuantLib;
using BaseLib.Forms.Base;
using BaseLibS.Util;
using Utils;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// Arrow keys arrive through ProcessCmdKey; Ctrl+Shift shortcuts arrive only through
    /// KeyDownImpl, which a caller must forward key events to.
    /// </summary>
    public class ShotgunMs2SpectrumViewer : UserControl
    {
        /// <summary>
        /// Cached once in the constructor from spectrumPlot.SpectrumPanel. The annotation methods,
        /// InvalidateData and export use this field, while KeyDownImpl and EditProperties read the
        /// panel through spectrumPlot each time.
        /// </summary>
        private readonly Ms2SpectrumPanel spectrumPanel;
        private ViewerControl viewerMainPanel;
        private Ms2SpectrumPlot spectrumPlot;
        /// <summary>
        /// Created in AddButtons rather than the designer; UpdateScanNumber writes it and
        /// GetScanNumberFromControl parses it.
        /// </summary>
        private ToolStripTextBox ms2SpectrumNumberTextBox;
        private SplitContainer splitContainer1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private Panel upperPanel;
        private TabPage tabPage3;
        private TabPage tabPage4;
        /// <summary>
        /// ExportSpectrumImage borrows its peptidePlot and later gives it back through
        /// ReturnPeptidePlot; InvalidateData repaints that plot as well.
        /// </summary>
        internal PeptideControl peptideControl1;
        private ToolStrip toolStrip1;
        private ToolStrip toolStrip2;
        /// <summary>
        /// Nothing shown here assigns it, so Dispose skips it while it stays null.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// The order is required: InitializeComponent creates upperPanel and the tool strips,
        /// InitializeComponent2 needs upperPanel to host the plot, and the XLabel and YLabel
        /// setters dereference the plot's axes, so they can only run once the plot exists.
        /// </summary>
        public ShotgunMs2SpectrumViewer()
        {
            InitializeComponent();
            InitializeComponent2();
            spectrumPlot.Init(this);
            spectrumPanel = spectrumPlot.SpectrumPanel;
            XLabel = "m/z";
            YLabel = new[] { "Relative Abundance", "Intensity" };
            AddButtons();
        }

        /// <summary>
        /// toolStrip1 receives pan, zoom, full range, first/previous/next/last, properties,
        /// show-in-map and export, in that order. toolStrip2 receives the log toggle, the
        /// annotation split button, the scan number box and Go.
        /// </summary>
        private void AddButtons()
        {
            var leftButton = new ToolStripButton
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.moveLeftButton,
                    ToolTipText = "Move left"
                };
            leftButton.Click += (sender, args) => MoveLeft();
            toolStrip1.Items.Add(leftButton);
            var rightButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.moveRightButton,
                    ToolTipText = "Move right"
                };
            rightButton.Click += (sender, args) => MoveRight();
            toolStrip1.Items.Add(rightButton);

            var zoomInButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.zoomInButton,
                    ToolTipText = "Zoom in"
                };
            zoomInButton.Click += (sender, args) => ZoomIn();
            toolStrip1.Items.Add(zoomInButton);
            var zoomOutButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.zoomOutButton,
                    ToolTipText = "Zoom out"
                };
            zoomOutButton.Click += (sender, args) => ZoomOut();
            toolStrip1.Items.Add(zoomOutButton);
            var fullRangesButton = new ToolStripButton
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.fullRangesButton,
                    ToolTipText = "Full ranges"
                };
            fullRangesButton.Click += (sender, args) => FullRange();
            toolStrip1.Items.Add(fullRangesButton);

            var toFirstButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.firstButton,
                    ToolTipText = "First"
                };
            toFirstButton.Click += (sender, args) => GoToFirstScan();
            toolStrip1.Items.Add(toFirstButton);
            var toPreviousButton = new ToolStripButton
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.previousButton,
                    ToolTipText = "Previous"
                };
            toPreviousButton.Click += (sender, args) => GoToPreviousScan();
            toolStrip1.Items.Add(toPreviousButton);
            var toNextButton = new ToolStripButton
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.nextButton,
                    ToolTipText = "Next"
                };
            toNextButton.Click += (sender, args) => GoToNextScan();
            toolStrip1.Items.Add(toNextButton);
            var toLastButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.lastButton,
                    ToolTipText = "Last"
                };
            toLastButton.Click += (sender, args) => GoToLastScan();
            toolStrip1.Items.Add(toLastButton);

            var propertiesButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.propertiesButton,
                    ToolTipText = "Properties"
                };
            propertiesButton.Click += (sender, args) => EditProperties();
            toolStrip1.Items.Add(propertiesButton);
            var ms2InMsButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.dataTypeDownButton_Image,
                    ToolTipText = "Show in map"
                };
            ms2InMsButton.Click += (sender, args) => ShowMs2RegionInMap();
            toolStrip1.Items.Add(ms2InMsButton);
            var exportGraphicButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.pdf_icon,
                    ToolTipText = "Export graphics"
                };
            exportGraphicButton.Click += (sender, args) => ExportSpectrumImage("Spectrum", true);
            toolStrip1.Items.Add(exportGraphicButton);
            
            var logButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    CheckOnClick = true,
                    Image = Properties.Resources.logButton,
                    ToolTipText = "Log"
                };
            // With CheckOnClick the button flips Checked before Click is raised, so the handler
            // copies the new state into the plot.
            logButton.Click += (sender, args) =>
                {
                    spectrumPlot.Logarithmic = logButton.Checked;
                };
            toolStrip2.Items.Add(logButton);
            // Annotation style button
            toolStrip2.Items.Add(GetDataButton());

            ms2SpectrumNumberTextBox = new ToolStripTextBox()
                {
                    Width = 98, 
                    Height = 22,
                    ToolTipText = "Scan number",
                    Text = ""
                };
            var goButton = new ToolStripButton()
                {
                    Width = 22, 
                    Height = 22,
                    Image = Properties.Resources.goButton,
                    ToolTipText = "Go"
                };
            // Go reads whatever is typed in the scan box at the time of the click.
            goButton.Click += (sender, args) => SelectMs2FromInput();

            toolStrip2.Items.Add(ms2SpectrumNumberTextBox);
            toolStrip2.Items.Add(goButton);
        }

        /// <summary>
        /// Builds the spectrum plot in code and docks it to fill upperPanel; upperPanel must
        /// already exist from InitializeComponent.
        /// </summary>
        private void InitializeComponent2()
        {
            spectrumPlot = new Ms2SpectrumPlot
                {
                    BackColor = Color.White,
                    Dock = DockStyle.Fill,
                    FillColor = Color.White,
                    LabelFont = new Font2("Arial Unicode MS", 10f),
                    LineColor = Color2.FromArgb(0, 0, 0),
                    LineWidth = 0.5f,
                    Location = new Point(0, 0),
                    Logarithmic = false,
                    MajorTickLength = 6,
                    MajorTickLineWidth = 0.5f,
                    Margin = new Padding(0),
                    MinorTickLength = 3,
                    MinorTickLineWidth = 0.5f,
                    Name = "spectrumPlot",
                    NumbersFont = new Font2("Arial", 8f),
                    Size = new Size(600, 369),
                    TabIndex = 9
                };
            upperPanel.Controls.Add(spectrumPlot);
        }

        /// <summary>
        /// The typed scan number, or -1 when the box is empty or not parsed, goes unchanged to the
        /// session lookup for the selected file and polarity. The resulting index is selected as a
        /// one-element list together with the file's MS2 count, and the viewer is then told that
        /// the selection changed.
        /// </summary>
        public void SelectMs2FromInput()
        {
            int scanNumber = GetScanNumberFromControl();
            int index = viewerMainPanel.ServerSession.GetIndexFromMs2ScanNumber(
                viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive, scanNumber);
            List<int> indexList = new List<int>() { index };
            viewerMainPanel.ServerSession.SelectMs2(indexList, false, false,
                viewerMainPanel.ServerSession.GetMs2Count(viewerMainPanel.SelectedFileIndex,
                viewerMainPanel.Positive));
            viewerMainPanel.Ms2SelectionChanged();
        }

        /// <summary>
        /// Set-only. The same viewer is forwarded to the plot so both work on one session; every
        /// navigation method reads this field.
        /// </summary>
        public ViewerControl ViewerMainPanel
        {
            set
            {
                viewerMainPanel = value;
                spectrumPlot.ViewerMainPanel = value;
            }
        }

        private Ms2SpectrumPanel SpectrumPanel
        {
            get { return spectrumPlot.SpectrumPanel; }
        }

        /// <summary>
        /// A suffix is always appended, so "m/z" becomes the bottom axis text "m/z (zoom)".
        /// </summary>
        public string XLabel
        {
            set
            {
                spectrumPlot.BottomAxis.Text = value + " (zoom)";
            }
        }

        /// <summary>
        /// Needs at least two entries: element 0 labels the left axis and element 1 the right axis.
        /// A shorter array throws IndexOutOfRangeException.
        /// </summary>
        public string[] YLabel
        {
            set
            {
                spectrumPlot.LeftAxis.Text = value[0];
                spectrumPlot.RightAxis.Text = value[1];
            }
        }

        /// <summary>
        /// Layout is invalidated before the data, then the plot repaints with its children. The
        /// spectrum panel, the header and the peptide plot sit deeper than the plot's direct
        /// children, which are all that Invalidate(true) repaints under Mono, so they are
        /// invalidated themselves.
        /// </summary>
        public void InvalidateData()
        {
            spectrumPanel.InvalidateLayout();
            spectrumPlot.InvalidateData();
            spectrumPlot.Invalidate(true);
            spectrumPanel.Invalidate();
            spectrumPlot.SpectrumHeader.Invalidate();
            peptideControl1.peptidePlot.Invalidate();
        }

        /// <summary>
        /// Acts only when the modifiers are exactly Ctrl+Shift, so adding Alt disables the
        /// shortcuts, and only in builds whose version type is not public_. Other keys fall through
        /// the switch untouched.
        /// </summary>
        public void KeyDownImpl(KeyEventArgs e)
        {
            if (e.Modifiers == (Keys.Shift | Keys.Control))
            {
                var p = SpectrumPanel;
                if (Utils.BuildType.versionType != VersionType.public_)
                {
                    switch (e.KeyCode)
                    {
                        case Keys.E:
                            var dataType = p.AnnotationStyle;
                            // Toggles between two styles: Additional becomes Simple, while Simple
                            // or NoAnnotation becomes Additional.
                            p.AnnotationStyle = dataType == AnnotationStyle.Additional
                                                    ? AnnotationStyle.Simple
                                                    : AnnotationStyle.Additional;
                            // Layout is invalidated before the repaint so the new style's labels
                            // are placed afresh rather than drawn with the old layout.
                            p.InvalidateLayout();
                            p.Invalidate(true);
                            break;

                        case Keys.K:
                            // Repaints the panel without changing any setting.
                            p.Invalidate(true);
                            break;
                        case Keys.S:
                            // Flips the second-peptide display and repaints; the layout is left as
                            // it is.
                            p.ShowSecondPeptide = !p.ShowSecondPeptide;
                            p.Invalidate(true);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The step comes from the axis length in pixels of the bottom axis control, so wider plots
        /// zoom by a step suited to their size.
        /// </summary>
        private void ZoomIn()
        {
            var axis = spectrumPlot.BottomAxis;
            BasicControl control = spectrumPlot.BottomAxisControl;
            axis.ZoomIn(axis.GetLength(control.Width, control.Height));
        }

        private void ZoomOut()
        {
            var axis = spectrumPlot.BottomAxis;
            BasicControl control = spectrumPlot.BottomAxisControl;
            axis.ZoomOut(axis.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// Resets the bottom axis to full range, then runs the same handling the plot uses for a
        /// double-click on that axis.
        /// </summary>
        private void FullRange()
        {
            spectrumPlot.BottomAxis.FullZoom();

            spectrumPlot.BottomAxisDoubleClick();
        }

        /// <summary>
        /// Moves the view toward lower m/z via MoveDown, with the same pixel-length step as
        /// zooming; the Left arrow key does the same in ProcessCmdKey.
        /// </summary>
        private void MoveLeft()
        {
            var axis = spectrumPlot.BottomAxis;
            BasicControl control = spectrumPlot.BottomAxisControl;
            axis.MoveDown(axis.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// Moves the view toward higher m/z via MoveUp; the Right arrow key does the same in
        /// ProcessCmdKey.
        /// </summary>
        private void MoveRight()
        {
            var axis = spectrumPlot.BottomAxis;
            BasicControl control = spectrumPlot.BottomAxisControl;
            axis.MoveUp(axis.GetLength(control.Width, control.Height));
        }

        /// <summary>
        /// The three annotation setters are called from the split button menu. Each sets the style,
        /// invalidates layout and then repaints the panel with its children.
        /// </summary>
        private void NoAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.NoAnnotation;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        private void SimpleAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.Simple;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        private void AdditionalAnnotation()
        {
            spectrumPanel.AnnotationStyle = AnnotationStyle.Additional;
            spectrumPanel.InvalidateLayout();
            spectrumPanel.Invalidate(true);
        }

        /// <summary>
        /// Returns early when the plot or its spectrum panel is null.
        /// </summary>
        private void EditProperties()
        {
            if (spectrumPlot?.SpectrumPanel == null)
            {
                return;
            }

            // The dialog is seeded with the current grid, zero-line, color, tick, line-width and
            // font values. Font sizes are cast to int, so a size of 8.5 is shown as 8.
            var form = new PlanePropertiesForm(spectrumPlot.SpectrumPanel.HorizontalGridColor,
                spectrumPlot.SpectrumPanel.VerticalGridColor, spectrumPlot.SpectrumPanel.HorizontalGrid,
                spectrumPlot.SpectrumPanel.VerticalGrid, spectrumPlot.SpectrumPanel.HorizontalGridWidth,
                spectrumPlot.SpectrumPanel.VerticalGridWidth, spectrumPlot.FillColor.ToColor2(),
                spectrumPlot.BackColor.ToColor2(), spectrumPlot.LineColor,
                spectrumPlot.MajorTickLength, spectrumPlot.MajorTickLineWidth,
                spectrumPlot.MinorTickLength, spectrumPlot.MinorTickLineWidth, false,
                spectrumPlot.RightAxis.Visible, spectrumPlot.LineWidth,
                (int)spectrumPlot.NumbersFont.Size, spectrumPlot.NumbersFont.Bold,
                (int)spectrumPlot.LabelFont.Size, spectrumPlot.LabelFont.Bold,
                spectrumPlot.SpectrumPanel.HorizontalZeroColor, spectrumPlot.SpectrumPanel.VerticalZeroColor,
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth, spectrumPlot.SpectrumPanel.VerticalZeroWidth,
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible, spectrumPlot.SpectrumPanel.VerticalZeroVisible);

            form.ShowDialog();

            // Settings are copied back only when the dialog reports Ok; cancelling leaves the plot
            // unchanged.
            if (form.Ok)
            {
                spectrumPlot.SpectrumPanel.HorizontalGrid = form.HorizontalGrid;
                spectrumPlot.SpectrumPanel.VerticalGrid = form.VerticalGrid;
                spectrumPlot.SpectrumPanel.HorizontalGridColor = form.HorizontalGridColor;
                spectrumPlot.SpectrumPanel.VerticalGridColor = form.VerticalGridColor;
                spectrumPlot.SpectrumPanel.HorizontalGridWidth = form.HorizontalGridWidth;
                spectrumPlot.SpectrumPanel.VerticalGridWidth = form.VerticalGridWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroColor = form.HorizontalZeroColor;
                spectrumPlot.SpectrumPanel.VerticalZeroColor = form.VerticalZeroColor;
                spectrumPlot.SpectrumPanel.HorizontalZeroWidth = form.HorizontalZeroWidth;
                spectrumPlot.SpectrumPanel.VerticalZeroWidth = form.VerticalZeroWidth;
                spectrumPlot.SpectrumPanel.HorizontalZeroVisible = form.HorizontalZeroVisible;
                spectrumPlot.SpectrumPanel.VerticalZeroVisible = form.VerticalZeroVisible;
                spectrumPlot.FillColor = form.FillColor;
                spectrumPlot.LineColor = form.LineColor;
                spectrumPlot.BackColor = form.BackgroundColor.ToColor();
                spectrumPlot.RightAxis.Visible = form.RightAxesVisible;
                spectrumPlot.MajorTickLength = form.MajorTickLength;
                spectrumPlot.MajorTickLineWidth = form.MajorTickLineWidth;
                spectrumPlot.MinorTickLength = form.MinorTickLength;
                spectrumPlot.MinorTickLineWidth = form.MinorTickLineWidth;
                spectrumPlot.LineWidth = form.LineWidth;
                // Fonts are rebuilt with fixed families, Arial for numbers and Arial Unicode MS
                // for labels, so only size and bold carry over from the dialog.
                spectrumPlot.NumbersFont = new Font2("Arial", form.NumbersFontSize,
                    form.NumbersFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                spectrumPlot.LabelFont = new Font2("Arial Unicode MS", form.TitleFontSize,
                    form.TitleFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                // The plot and this control are both repainted so tick, font and color changes
                // show at once.
                spectrumPlot.Invalidate(true);
                Invalidate(true);
            }

            // Disposed whether or not the dialog was confirmed.
            form.Dispose();
        }

        /// <summary>
        /// Does nothing when no MS2 spectrum is selected; otherwise the viewer shows the region of
        /// the selected index.
        /// </summary>
        public void ShowMs2RegionInMap()
        {
            if (!viewerMainPanel.ServerSession.HasMs2Selected())
            {
                return;
            }

            int ms2Index = viewerMainPanel.ServerSession.GetSelectedMs2Index();
            viewerMainPanel.ShowMs2RegionInMap(ms2Index);
        }

        /// <summary>
        /// Down steps to the previous scan and Up to the next. Left and Right pan like the toolbar
        /// buttons. The key is then always passed on to base.ProcessCmdKey, and its result is
        /// returned, so these keys are not marked handled here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            BaseLib.Forms.NumericAxisView xAxis = spectrumPlot.BottomAxis;
            switch (keyData)
            {
                case Keys.Down:
                    GoToPreviousScan();
                    break;
                case Keys.Up:
                    GoToNextScan();
                    break;
                case Keys.Left:
                    xAxis.MoveDown(xAxis.GetLength(spectrumPlot.BottomAxisControl.Width,
                        spectrumPlot.BottomAxisControl.Height));
                    break;
                case Keys.Right:
                    xAxis.MoveUp(xAxis.GetLength(spectrumPlot.BottomAxisControl.Width,
                        spectrumPlot.BottomAxisControl.Height));
                    break;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
        
        /// <summary>
        /// First and previous take no file or polarity, while last and next pass SelectedFileIndex
        /// and Positive. Each call is followed by Ms2SelectionChanged so the viewer refreshes.
        /// </summary>
        private void GoToFirstScan()
        {
            viewerMainPanel.ServerSession.SelectFirstMs2Scan();
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToLastScan()
        {
            viewerMainPanel.ServerSession.SelectLastMs2Scan(viewerMainPanel.SelectedFileIndex, 
                viewerMainPanel.Positive);
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToNextScan()
        {
            viewerMainPanel.ServerSession.SelectNextMs2Scan(viewerMainPanel.SelectedFileIndex, 
                viewerMainPanel.Positive);
            viewerMainPanel.Ms2SelectionChanged();
        }

        private void GoToPreviousScan()
        {
            viewerMainPanel.ServerSession.SelectPreviousMs2Scan();
            viewerMainPanel.Ms2SelectionChanged();
        }
        
        /// <summary>
        /// Clears the box when nothing is selected; otherwise it shows the scan number of the
        /// selected index, so a scan number of 1234 becomes the text "1234".
        /// </summary>
        public void UpdateScanNumber()
        {
            int ms2Index = GetSelectedMs2Index();
            if (ms2Index < 0)
            {
                ms2SpectrumNumberTextBox.Text = "";
            }
            else
            {
                int scanNumber = viewerMainPanel.ServerSession.GetMs2ScanNumber(
                    viewerMainPanel.SelectedFileIndex, viewerMainPanel.Positive, ms2Index);
                ms2SpectrumNumberTextBox.Text = "" + scanNumber;
            }
        }

        /// <summary>
        /// Returns -1 as the no-selection marker, which UpdateScanNumber tests for.
        /// </summary>
        public int GetSelectedMs2Index()
        {
            if (viewerMainPanel.ServerSession.HasMs2Selected())
            {
                return viewerMainPanel.ServerSession.GetSelectedMs2Index();
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 for an empty box or for text that TryInt does not accept, so callers get -1
        /// for both cases.
        /// </summary>
        private int GetScanNumberFromControl()
        {
            if (string.IsNullOrEmpty(ms2SpectrumNumberTextBox.Text))
            {
                return -1;
            }
            int scanNumber;
            bool success = BaseLibS.Util.Parser.TryInt(ms2SpectrumNumberTextBox.Text, out scanNumber);
            if (!success)
            {
                scanNumber = -1;
            }
            return scanNumber;
        }

        /// <summary>
        /// Builds the annotation split button. It starts with the text "Standard" and that row
        /// checked. Each row sets the button text, applies its style and checks only itself, so at
        /// most one row is checked at a time. None maps to NoAnnotation, Standard to Simple and
        /// Advanced to Additional.
        /// </summary>
        private ToolStripSplitButton GetDataButton()
        {
            var dataButton = new ToolStripSplitButton()
            {
                Width = 80,
                Height = 20,
                Text = "Standard",
                Margin = new Padding(0, 1, 1, 1),
                ToolTipText = "Annotation",
            };

            var menuRow1 = new ToolStripMenuItem() { Text = "None" };
            var menuRow2 = new ToolStripMenuItem() { Text = "Standard", Checked = true };
            var menuRow3 = new ToolStripMenuItem() { Text = "Advanced" };

            menuRow1.Click += (sender, args) =>
            {
                dataButton.Text = "None";
                NoAnnotation();
                menuRow1.Checked = true;
                menuRow2.Checked = false;
                menuRow3.Checked = false;
            };

            menuRow2.Click += (sender, args) =>
            {
                dataButton.Text = "Standard";
                SimpleAnnotation();
                menuRow1.Checked = false;
                menuRow2.Checked = true;
                menuRow3.Checked = false;
            };

            menuRow3.Click += (sender, args) =>
            {
                dataButton.Text = "Advanced";
                AdditionalAnnotation();
                menuRow1.Checked = false;
                menuRow2.Checked = false;
                menuRow3.Checked = true;
            };

            dataButton.DropDownItems.Add(menuRow1);
            dataButton.DropDownItems.Add(menuRow2);
            dataButton.DropDownItems.Add(menuRow3);
            return dataButton;
        }

        internal void ExportSpectrumImage(string filename, bool showDialog)
        {
            // The spectrum of a new selection is fetched when the panel paints; the picture is
            // painted header and sequence first, so the spectrum is fetched before.
            spectrumPanel.RunGraphFactory();
            // The table holds the spectrum plot above the peptide plot, using their current sizes
            // as fixed row heights and a fixed column width.
            TableLayoutPanel layout = new TableLayoutPanel()
            {
                RowCount = 2,
                ColumnCount = 1
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, spectrumPlot.Height));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, peptideControl1.peptidePlot.Height));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, spectrumPlot.Width));

            // Adding the plots to the table moves them out of upperPanel and the Sequence tab, so
            // both must be put back after export.
            layout.Controls.Add(spectrumPlot, 0, 0);
            layout.Controls.Add(peptideControl1.peptidePlot, 0, 1);

            layout.Width = spectrumPlot.Width;
            // The height is the two plot heights plus 5, so heights of 369 and 127 give 501.
            layout.Height = spectrumPlot.Height + peptideControl1.peptidePlot.Height + 5;

            BaseLib.Graphic.ExportGraphics.ExportGraphic(layout, filename, showDialog);

            // The table is emptied first so both plots are detached before they are re-added.
            // Clearing upperPanel also removes anything else placed there, and the spectrum plot
            // is then restored as its only child.
            layout.Controls.Clear();
            this.upperPanel.Controls.Clear();
            this.upperPanel.Controls.Add(spectrumPlot);
            peptideControl1.ReturnPeptidePlot();
        }

        /// <summary>
        /// Only the designer container is disposed here; base.Dispose disposes the child controls
        /// held in Controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A horizontal split places upperPanel, which receives the plot in InitializeComponent2,
        /// above a tab control. Of its four tabs, only Sequence gets content, which is
        /// peptideControl1. The tool strips are added after the split container, so with docking
        /// processed from the last added control, toolStrip1 sits at the very top, toolStrip2 sits
        /// below it, and the split container fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new SplitContainer();
            this.upperPanel = new Panel();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.tabPage2 = new TabPage();
            this.tabPage3 = new TabPage();
            this.tabPage4 = new TabPage();
            this.toolStrip1 = new ToolStrip();
            this.toolStrip2 = new ToolStrip();
            this.peptideControl1 = new PeptideControl();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Margin = new Padding(0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.upperPanel);
            this.splitContainer1.Panel2.Controls.Add(this.tabControl1);
            this.splitContainer1.Size = new Size(527, 457);
            this.splitContainer1.SplitterDistance = 294;
            this.splitContainer1.TabIndex = 0;
            // 
            // upperPanel
            // 
            this.upperPanel.Dock = DockStyle.Fill;
            this.upperPanel.Location = new Point(0, 0);
            this.upperPanel.Margin = new Padding(0);
            this.upperPanel.Name = "upperPanel";
            this.upperPanel.Size = new Size(527, 294);
            this.upperPanel.TabIndex = 0;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Margin = new Padding(0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(527, 159);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.peptideControl1);
            this.tabPage1.Location = new Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(519, 133);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Sequence";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Location = new Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(519, 133);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "PSMs";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabPage3
            // 
            this.tabPage3.Location = new Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new Padding(3);
            this.tabPage3.Size = new Size(519, 133);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Fragments";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // tabPage4
            // 
            this.tabPage4.Location = new Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new Padding(3);
            this.tabPage4.Size = new Size(519, 133);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Properties";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // peptideControl1
            // 
            this.peptideControl1.CellWidth = 28;
            this.peptideControl1.Dock = DockStyle.Fill;
            this.peptideControl1.Location = new Point(3, 3);
            this.peptideControl1.Margin = new Padding(0);
            this.peptideControl1.Name = "peptideControl1";
            this.peptideControl1.Size = new Size(513, 127);
            this.peptideControl1.TabIndex = 0;
            this.peptideControl1.BackColor = Color.White;
            // 
            // ShotgunMs2SpectrumViewer
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolStrip2);
            this.Controls.Add(this.toolStrip1);
            this.Name = "ShotgunMs2SpectrumViewer";
            this.Size = new Size(527, 457);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
