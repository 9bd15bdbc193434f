/*
 * Hosts an MS2 spectrum panel with a header strip above it and numeric axes on its left, right and
 * bottom, and keeps the axes and the panel's graph in step. The constructor builds the layout
 * grids, creates the default axes and their controls, then builds the header and spectrum panel in
 * code and wires the events. A zoom on the bottom axis pushes a mass range into the panel's graph,
 * a header change copies the panel's spectrum info into the header, and a double-click on the
 * bottom axis resets the mass range. The appearance properties copy one value to all three axes
 * and sometimes the header. The adjust methods set total and zoom ranges on the axes from data
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph.Axis;
using MaxQuantLib.Forms;
using MaxQuantLibS.Graph;
using MsLib.Search;
using static BaseLibS.Graph.Axis.AxisZoomType;
using static BaseLibS.Graph.GraphUtil;
using static MaxQuantLibS.Graph.AnnotationStyle;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// The outer grid holds the header in row 0 and a 3x3 inner grid in row 1; the inner grid has
    /// the draw panel in its centre cell, the left and right axes beside it, and the bottom axis
    /// below it.
    /// </summary>
    public class Ms2SpectrumPlot : BasicUserControl
    {
        /// <summary>
        /// Not readonly because the BottomAxis setter can swap in another axis or null.
        /// </summary>
        private NumericAxisView bottomAxis;
        /// <summary>
        /// Kept only so GetYTic can pass the left axis control's pixel size to the tick
        /// computation.
        /// </summary>
        private readonly BasicControl leftAxisControl;
        private BasicControl bottomAxisControl;
        /// <summary>
        /// Set through Init; UpdatePeptidePanel reads it, so Init must be called before that method
        /// runs.
        /// </summary>
        internal ShotgunMs2SpectrumViewer shotgunMs2SpectrumViewer;
        /// <summary>
        /// The flag is only stored here; the Logarithmic setter is what reacts to changes.
        /// </summary>
        private bool logarithmic;

        protected TableLayoutPanel tableLayoutPanel1;
        protected Panel drawPanel;
        private TableLayoutPanel tableLayoutPanel2;
        /// <summary>
        /// ProvideMs2Spectrum draws its session and selection from this panel and returns null
        /// while it is unset.
        /// </summary>
        public ViewerControl ViewerMainPanel { private get; set; }
        public Ms2SpectrumPanel SpectrumPanel { get; internal set; }
        public SpectrumHeader SpectrumHeader { get; private set; }
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The order matters: InitializeComponent creates the grids that the axis controls are
        /// added to, and InitializeComponent1 creates SpectrumPanel and SpectrumHeader, which the
        /// event wiring below dereferences.
        /// </summary>
        public Ms2SpectrumPlot()
        {
            InitializeComponent();
            LeftAxis = GetDefaultAxis(AxisPositioning.Left);
            RightAxis = GetDefaultAxis(AxisPositioning.Right);
            bottomAxis = GetDefaultAxis(AxisPositioning.Bottom);
            leftAxisControl = BasicControl.CreateControl(LeftAxis);
            var rightAxisControl = BasicControl.CreateControl(RightAxis);
            bottomAxisControl = BasicControl.CreateControl(bottomAxis);
            tableLayoutPanel1.Controls.Add(leftAxisControl, 0, 1);
            tableLayoutPanel1.Controls.Add(rightAxisControl, 2, 1);
            tableLayoutPanel1.Controls.Add(bottomAxisControl, 1, 2);
            InitializeComponent1();
            SpectrumPanel.SpectrumPlot = this;
            ResizeRedraw = true;
            bottomAxis.OnZoomChange += UpdateZoomTop;
            SpectrumHeader.Changed += UpdateData;
            bottomAxisControl.DoubleClick += BottomAxisOnDoubleClick;
            // The guard keeps the spectrum panel from being added to the draw panel a second time.
            if (drawPanel.Controls.Count == 0) drawPanel.Controls.Add(SpectrumPanel);
        }

        public bool Logarithmic
        {
            get => logarithmic;
            // Changing the flag drops the panel's cached data and repaints this control together
            // with all its children.
            set
            {
                logarithmic = value;
                InvalidateData();
                Invalidate(true);
            }
        }

        /// <summary>
        /// Handler for the bottom axis zoom: the new min and max go to the graph as its mass range.
        /// Layout is invalidated before the repaint so the panel lays itself out again for the new
        /// range. SpectrumPanel.Graph must be assigned by then, since InitializeComponent1 leaves
        /// it null.
        /// </summary>
        private void UpdateZoomTop(object source, double min, double max)
        {
            SpectrumPanel.Graph.SetMassRange(min, max);
            SpectrumPanel.InvalidateLayout();
            SpectrumPanel.Invalidate(true);
        }

        public BasicControl BottomAxisControl => bottomAxisControl;

        public NumericAxisView BottomAxis
        {
            get => bottomAxis;
            // Swapping axes takes the old control out of the grid and unsubscribes the old axis,
            // so it stops driving the graph. The double-click handler then moves to a new control
            // built for the new axis. With null, the row is collapsed to zero height, and
            // bottomAxisControl still refers to the detached old control.
            set { 
                tableLayoutPanel1.Controls.Remove(bottomAxisControl);
                if (bottomAxis != null) bottomAxis.OnZoomChange -= UpdateZoomTop;
                bottomAxis = value;
                if (value != null)
                {
                    bottomAxis.OnZoomChange += UpdateZoomTop;
                    bottomAxisControl.DoubleClick -= BottomAxisOnDoubleClick;
                    bottomAxisControl = BasicControl.CreateControl(value);
                    bottomAxisControl.DoubleClick += BottomAxisOnDoubleClick;
                }
                if (value == null) tableLayoutPanel1.RowStyles[2].Height = 0;
                else tableLayoutPanel1.Controls.Add(bottomAxisControl, 1, 2);
            }
        }

        public NumericAxisView LeftAxis { get; }

        public NumericAxisView RightAxis { get; }

        /// <summary>
        /// Bottom axes follow the zoom as slaves, top axes are masters, and left and right axes
        /// zoom freely and are reversed. Any other position yields null.
        /// </summary>
        private static NumericAxisView GetDefaultAxis(AxisPositioning position)
        {
            NumericAxisView axis = null;
            switch (position)
            {
                case AxisPositioning.Bottom: {var a = new NumericAxisView {Font = defaultFont, Positioning = position, IsLogarithmic = false, ZoomType = Slave}; axis = a; }
                    break;
                case AxisPositioning.Top: {var a = new NumericAxisView {Font = defaultFont, Positioning = position, IsLogarithmic = false, ZoomType = Master}; axis = a; }
                    break;
                case AxisPositioning.Left: {var a = new NumericAxisView {Font = defaultFont, Positioning = position, Reverse = true, IsLogarithmic = false, ZoomType = Free}; axis = a; }
                    break;
                case AxisPositioning.Right: {var a = new NumericAxisView {Font = defaultFont, Positioning = position, Reverse = true, IsLogarithmic = false, ZoomType = Free}; axis = a; }
                    break;
            }

            return axis;
        }

        /// <summary>
        /// Builds the header and spectrum panel in code and puts the header in the outer grid's
        /// 31-pixel top row. The spectrum panel is added to the draw panel by the constructor, not
        /// here. Graph starts out null.
        /// </summary>
        private void InitializeComponent1()
        {
            components = new System.ComponentModel.Container();
            SpectrumHeader = new SpectrumHeader();
            SpectrumPanel = new Ms2SpectrumPanel();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            tableLayoutPanel2.Controls.Add(SpectrumHeader, 0, 0);
            SpectrumHeader.AutoSize = true;
            SpectrumHeader.BackColor = Color.Transparent;
            SpectrumHeader.Dock = DockStyle.Fill;
            SpectrumHeader.ForeColor = Color.Black;
            SpectrumHeader.Location = new Point(0, 0);
            SpectrumHeader.Margin = new Padding(0);
            SpectrumHeader.Name = "spectrumHeader";
            SpectrumHeader.Size = new Size(679, 65);
            SpectrumHeader.TabIndex = 0;
            SpectrumPanel.AnnotationStyle = Symbol;
            SpectrumPanel.BackColor = Color.White;
            SpectrumPanel.Dock = DockStyle.Fill;
            SpectrumPanel.Graph = null;
            SpectrumPanel.HorizontalGrid = BaseLibS.Graph.Base.GridType.None;
            SpectrumPanel.HorizontalGridColor = BaseLibS.Graph.Color2.Empty;
            SpectrumPanel.HorizontalGridWidth = 0;
            SpectrumPanel.HorizontalZeroColor = BaseLibS.Graph.Color2.Empty;
            SpectrumPanel.HorizontalZeroVisible = false;
            SpectrumPanel.HorizontalZeroWidth = 0;
            SpectrumPanel.Location = new Point(0, 0);
            SpectrumPanel.Name = "spectrumPanel";
            SpectrumPanel.ShowSecondPeptide = false;
            SpectrumPanel.Size = new Size(579, 363);
            SpectrumPanel.TabIndex = 3;
            SpectrumPanel.VerticalGrid = BaseLibS.Graph.Base.GridType.None;
            SpectrumPanel.VerticalGridColor = BaseLibS.Graph.Color2.Empty;
            SpectrumPanel.VerticalGridWidth = 0;
            SpectrumPanel.VerticalZeroColor = BaseLibS.Graph.Color2.Empty;
            SpectrumPanel.VerticalZeroVisible = false;
            SpectrumPanel.VerticalZeroWidth = 0;
            tableLayoutPanel2.ResumeLayout(false);
            ResumeLayout(false);
        }

        private void BottomAxisOnDoubleClick(object sender, EventArgs eventArgs)
        {
            BottomAxisDoubleClick();
        }

        /// <summary>
        /// Passes NaN for both bounds to SetMassRange, reads the graph's MinMz and MaxMz back, and
        /// sends them through UpdateRange, which refreshes the bottom axis from the panel's
        /// resulting XMin and XMax.
        /// </summary>
        public void BottomAxisDoubleClick()
        {
            SpectrumPanel.Graph.SetMassRange(double.NaN, double.NaN);
            UpdateRange(SpectrumPanel.Graph.MinMz, SpectrumPanel.Graph.MaxMz);
        }

        /// <summary>
        /// Colours the plotting area and the header only; the axes follow BackColor instead.
        /// </summary>
        public Color FillColor
        {
            get => SpectrumPanel.BackColor;
            set
            {
                SpectrumPanel.BackColor = value;
                SpectrumHeader.FillColor = GraphUtils.ToColor2(value);
            }
        }

        /// <summary>
        /// The null checks are needed because InitializeComponent assigns BackColor while the axes
        /// do not exist yet.
        /// </summary>
        public override Color BackColor
        {
            get => base.BackColor;
            set
            {
                if (bottomAxis != null) bottomAxis.BackColor = GraphUtils.ToColor2(value);
                if (LeftAxis != null) LeftAxis.BackColor = GraphUtils.ToColor2(value);
                if (RightAxis != null) RightAxis.BackColor = GraphUtils.ToColor2(value);
                base.BackColor = value;
            }
        }

        /// <summary>
        /// Like the other properties that copy one value to several axes, the getter reports the
        /// bottom axis's value alone.
        /// </summary>
        public BaseLibS.Graph.Color2 LineColor
        {
            get => bottomAxis.ForeColor;
            set
            {
                if (bottomAxis != null) bottomAxis.ForeColor = value;
                if (LeftAxis != null) LeftAxis.ForeColor = value;
                if (RightAxis != null) RightAxis.ForeColor = value;
                if (SpectrumHeader != null) SpectrumHeader.ForeColor = GraphUtils.ToColor(value);
            }
        }

        /// <summary>
        /// Unlike LineColor, this setter checks nothing for null, so all three axes and the header
        /// must exist; it also sets the header's border width.
        /// </summary>
        public float LineWidth
        {
            get => bottomAxis.LineWidth;
            set
            {
                bottomAxis.LineWidth = value;
                LeftAxis.LineWidth = value;
                RightAxis.LineWidth = value;
                SpectrumHeader.BorderWidth = value;
            }
        }

        public int MajorTickLength
        {
            get => bottomAxis.MajorTickLength;
            set
            {
                bottomAxis.MajorTickLength = value;
                LeftAxis.MajorTickLength = value;
                RightAxis.MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get => bottomAxis.MinorTickLength;
            set
            {
                bottomAxis.MinorTickLength = value;
                LeftAxis.MinorTickLength = value;
                RightAxis.MinorTickLength = value;
            }
        }

        public float MajorTickLineWidth
        {
            get => bottomAxis.MajorTickLineWidth;
            set
            {
                bottomAxis.MajorTickLineWidth = value;
                LeftAxis.MajorTickLineWidth = value;
                RightAxis.MajorTickLineWidth = value;
            }
        }

        public float MinorTickLineWidth
        {
            get => bottomAxis.MinorTickLineWidth;
            set
            {
                bottomAxis.MinorTickLineWidth = value;
                LeftAxis.MinorTickLineWidth = value;
                RightAxis.MinorTickLineWidth = value;
            }
        }

        /// <summary>
        /// Writes the axes' font fields directly rather than going through properties.
        /// </summary>
        public BaseLibS.Graph.Font2 NumbersFont
        {
            get => bottomAxis.numbersFont;
            set
            {
                bottomAxis.numbersFont = value;
                LeftAxis.numbersFont = value;
                RightAxis.numbersFont = value;
            }
        }

        public BaseLibS.Graph.Font2 LabelFont
        {
            get => bottomAxis.labelFont;
            set
            {
                bottomAxis.labelFont = value;
                LeftAxis.labelFont = value;
                RightAxis.labelFont = value;
            }
        }

        /// <summary>
        /// Hides the inherited parameterless Dispose for internal callers; base.Dispose() reaches
        /// the Dispose(bool) override below with disposing set to true.
        /// </summary>
        internal new void Dispose()
        {
            base.Dispose();
        }

        internal void InvalidateData()
        {
            SpectrumPanel.InvalidateData();
        }

        /// <summary>
        /// Returns null when no viewer panel is set, when its server session is not initialized, or
        /// when no MS2 scan is selected. Otherwise it asks the session for the selected MS2 index
        /// within the viewer's selected file and its Positive flag.
        /// </summary>
        internal MaxQuantLibS.Graph.SpectrumInfo ProvideMs2Spectrum()
        {
            if (ViewerMainPanel == null) return null;
            if (!ViewerMainPanel.ServerSession.IsInitialized()) return null;
            if (ViewerMainPanel.ServerSession.HasMs2Selected())
                return ViewerMainPanel.ServerSession.ProvideMs2Data(ViewerMainPanel.SelectedFileIndex, ViewerMainPanel.Positive,
                    ViewerMainPanel.ServerSession.GetSelectedMs2Index());
            return null;
        }

        /// <summary>
        /// Despite the name, this only looks the spectrum up by scan number and applies no
        /// filtering.
        /// </summary>
        internal static MsmsSpectrum GetFilteredMs2Spectrum(int scanNumber, MsmsData msmsData)
        {
            return msmsData.GetSpectrumFromScanNumber(scanNumber);
        }

        /// <summary>
        /// Ticks are computed for the bottom axis control's current pixel size; the result is null
        /// when there is no bottom axis.
        /// </summary>
        internal double[][] GetXTic()
        {
            return BottomAxis?.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
        }

        internal double[][] GetYTic()
        {
            return LeftAxis?.GetTics(leftAxisControl.Width, leftAxisControl.Height);
        }

        /// <summary>
        /// Handler for the header's Changed event: clears the header's cached data, gives it the
        /// panel's current spectrum info and repaints it. It does nothing until the panel has
        /// spectrum info.
        /// </summary>
        internal void UpdateData(object source, EventArgs e)
        {
            if (SpectrumPanel?.SpectrumInfo != null)
            {
                var sh = SpectrumHeader;
                sh.InvalidateData();
                sh.SpectrumInfo = SpectrumPanel.SpectrumInfo;
                sh.Invalidate(true);
            }
        }

        /// <summary>
        /// Only Bottom, Left and Right map to an axis; any other position leaves everything
        /// unchanged.
        /// </summary>
        private void UpdateTotalAxis(BaseLibS.Graph.Axis.AxisPositioning orientation, double totalMin, double totalMax)
        {
            NumericAxisView axis = null;
            switch (orientation)
            {
                case BaseLibS.Graph.Axis.AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case BaseLibS.Graph.Axis.AxisPositioning.Left:
                    axis = LeftAxis;
                    break;
                case BaseLibS.Graph.Axis.AxisPositioning.Right:
                    axis = RightAxis;
                    break;
            }

            if (axis != null)
            {
                axis.TotalMin = totalMin;
                axis.TotalMax = totalMax;
            }
        }

        /// <summary>
        /// Same mapping as UpdateTotalAxis, so a Top request, as sent by AdjustXAxis, has no
        /// effect.
        /// </summary>
        private void UpdateZoomAxis(BaseLibS.Graph.Axis.AxisPositioning orientation, double zoommin, double zoommax)
        {
            NumericAxisView axis = null;
            switch (orientation)
            {
                case BaseLibS.Graph.Axis.AxisPositioning.Bottom:
                    axis = bottomAxis;
                    break;
                case BaseLibS.Graph.Axis.AxisPositioning.Left:
                    axis = LeftAxis;
                    break;
                case BaseLibS.Graph.Axis.AxisPositioning.Right:
                    axis = RightAxis;
                    break;
            }

            if (axis != null)
            {
                axis.ZoomMin = zoommin;
                axis.ZoomMax = zoommax;
            }
        }

        /// <summary>
        /// The graph gets the requested range first, so the bottom axis is then updated from the
        /// panel's XMin and XMax as recomputed from it.
        /// </summary>
        internal void UpdateRange(double min, double max)
        {
            SpectrumPanel.Graph.SetMassRange(min, max);
            bottomAxis?.UpdateRange(SpectrumPanel.XMin, SpectrumPanel.XMax, true);
        }

        private void UpdateYSize(double ymin, double ymax, double leftMin, double leftMax)
        {
            SpectrumPanel.YMin = ymin;
            SpectrumPanel.YMax = ymax;
            SpectrumPanel.LeftMin = leftMin;
            SpectrumPanel.LeftMax = leftMax;
        }

        /// <summary>
        /// A zero maximum clears both vertical axes to NaN and leaves ymin as passed. Otherwise the
        /// right axis gets 0 up to 1.2 times the maximum, so 500 gives 0 to 600. The left axis gets
        /// a fixed 0 to 120, the same 20% headroom on a scale of 100.
        /// </summary>
        internal void AdjustIntensityAxis(double ymin, double ymax)
        {
            if (ymax.Equals(0))
            {
                UpdateTotalAxis(AxisPositioning.Right, double.NaN, double.NaN);
                UpdateZoomAxis(AxisPositioning.Right, double.NaN, double.NaN);
                UpdateTotalAxis(AxisPositioning.Left, double.NaN, double.NaN);
                UpdateZoomAxis(AxisPositioning.Left, double.NaN, double.NaN);
            }
            else
            {
                ymax *= 1.2;
                // The lower bound is forced to zero whatever the caller passed.
                ymin = 0;
                UpdateTotalAxis(AxisPositioning.Right, ymin, ymax);
                UpdateZoomAxis(AxisPositioning.Right, ymin, ymax);
                UpdateTotalAxis(AxisPositioning.Left, ymin, 120);
                UpdateZoomAxis(AxisPositioning.Left, ymin, 120);
            }

            // The left axis's zoom range is read back after being set, so the panel receives
            // whatever the axis holds, including NaN.
            UpdateYSize(ymin, ymax, LeftAxis.ZoomMin, LeftAxis.ZoomMax);
            LeftAxis.Invalidate();
            RightAxis.Invalidate();
        }

        /// <summary>
        /// Copies the panel's current x range into the bottom axis as both its total and zoom
        /// range.
        /// </summary>
        internal void AdjustXAxis()
        {
            var xMin = SpectrumPanel.XMin;
            var xMax = SpectrumPanel.XMax;
            UpdateTotalAxis(AxisPositioning.Bottom, xMin, xMax);
            UpdateZoomAxis(AxisPositioning.Bottom, xMin, xMax);
            UpdateZoomAxis(AxisPositioning.Top, xMin, xMax);
            bottomAxis?.Invalidate();
        }

        /// <summary>
        /// A null spectrum is ignored; otherwise the peptide control receives the spectrum and the
        /// graph's peak annotations.
        /// </summary>
        internal void UpdatePeptidePanel(MaxQuantLibS.Graph.SpectrumInfo spectrumInfo)
        {
            if (spectrumInfo == null) return;
            shotgunMs2SpectrumViewer.peptideControl1.SetData(spectrumInfo, GetAnnotations(SpectrumPanel.Graph));
        }

        /// <summary>
        /// Takes each peak's highest-priority annotation and skips peaks that have none. A null
        /// graph or null peak list yields an empty list.
        /// </summary>
        private static List<Annotation> GetAnnotations(Graph graph)
        {
            var result = new List<Annotation>();
            if (graph?.Peaks == null) return result;
            result.AddRange(graph.Peaks.Select(peak => peak.AnnotationWithHighestPriority()).Where(annotation => annotation != null));
            return result;
        }

        /// <summary>
        /// Export painting: when visible, renders the outer grid and all its children into the
        /// given graphics.
        /// </summary>
        public override void DoPaint(BaseLibS.Graph.IGraphics g)
        {
            if (!Visible) return;
            base.DoPaint(g);
            BaseLib.Graphic.ExportGraphics.DoPaint(g, tableLayoutPanel2);
        }

        /// <summary>
        /// Fills the whole control with BackColor, so exported images get a solid background behind
        /// the children.
        /// </summary>
        public override void DoPaintBackground(BaseLibS.Graph.IGraphics g)
        {
            if (!Visible) return;
            base.DoPaintBackground(g);
            var brush2 = new BaseLibS.Graph.Brush2(GraphUtils.ToColor2(BackColor));
            g.FillRectangle(brush2, 0, 0, Width, Height);
        }

        /// <summary>
        /// Must be called before UpdatePeptidePanel, which dereferences the viewer stored here.
        /// </summary>
        public void Init(ShotgunMs2SpectrumViewer shotgunMs2SpectrumViewer2)
        {
            shotgunMs2SpectrumViewer = shotgunMs2SpectrumViewer2;
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent1 only on an explicit dispose, then
        /// lets the base class release the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the outer grid as a 31-pixel header row above a filling row. The inner grid
        /// gets 35-pixel side columns, a 1-pixel top row and a 35-pixel bottom row around the draw
        /// panel, leaving the axis cells empty for the constructor to fill.
        /// </summary>
        private void InitializeComponent()
        {
            tableLayoutPanel1 = new TableLayoutPanel();
            drawPanel = new Panel();
            tableLayoutPanel2 = new TableLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            SuspendLayout();
            tableLayoutPanel1.ColumnCount = 3;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.Controls.Add(drawPanel, 1, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 60);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 3;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
            tableLayoutPanel1.Size = new Size(500, 440);
            tableLayoutPanel1.TabIndex = 2;
            drawPanel.BackColor = Color.White;
            drawPanel.Dock = DockStyle.Fill;
            drawPanel.ForeColor = Color.Black;
            drawPanel.Location = new Point(35, 1);
            drawPanel.Margin = new Padding(0);
            drawPanel.Name = "drawPanel";
            drawPanel.Size = new Size(430, 404);
            drawPanel.TabIndex = 4;
            tableLayoutPanel2.ColumnCount = 1;
            tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Controls.Add(tableLayoutPanel1, 0, 1);
            tableLayoutPanel2.Dock = DockStyle.Fill;
            tableLayoutPanel2.Location = new Point(0, 0);
            tableLayoutPanel2.Name = "tableLayoutPanel2";
            tableLayoutPanel2.RowCount = 2;
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel2.Size = new Size(500, 500);
            tableLayoutPanel2.TabIndex = 2;
            BackColor = Color.White;
            Controls.Add(tableLayoutPanel2);
            Margin = new Padding(0);
            Name = "Ms2SpectrumPlot2";
            Size = new Size(500, 500);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
