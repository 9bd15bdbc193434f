/*
 * Provides a Windows Forms control that shows a chromatogram pane framed by top and bottom time
 * axes, a reversed left intensity axis and a thin time info strip, all placed in a four-row,
 * two-column table. Zooming either horizontal axis copies the range to the other axis, moves the
 * pane's X window, clears the cached data and raises OnZoomChange. ProvideChromatogramData asks
 * the owning ViewerControl's server session for one of two kinds of data, chosen by
 * ShowMassTraces: a matrix of per-bin values (Values) or a binned curve built from the RT
 * calibration function (Data). Setting either one rescales the left axis and copies its total
 * range into the pane, and the bin count always equals the pane's pixel width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MaxQuantLibS;

namespace MaxQuantLib.Forms {
    public class RtAlignmentViewer : UserControl {
        private TableLayoutPanel tableLayoutPanel1;
        private BaseLib.Forms.NumericAxisView bottomAxis;
        private BaseLib.Forms.NumericAxisView leftAxis;
        private BaseLib.Forms.NumericAxisView topAxis;
        private BaseLib.Forms.Base.BasicControl bottomAxisControl;
        private BaseLib.Forms.Base.BasicControl leftAxisControl;
        private BaseLib.Forms.Base.BasicControl topAxisControl;
        private RtAlignmentPaneView chromatogramPane1;
        private TimeInfoStripChromatogramView timeInfoStrip;
        private BaseLib.Forms.Base.BasicControl chromatogramPaneControl;
        /// <summary>
        /// Jagged array whose second element (data[1]) holds the intensities used for axis scaling,
        /// so when it is set it must contain at least two arrays.
        /// </summary>
        private double[][] data;
        private double[,] values;
        protected bool fullZoom = true;
        public bool Logarithmic { get; set; }
        public double MaxIntensity { get; set; }
        /// <summary>
        /// When true, rescaling from Values keeps the current left-axis range and only sets one
        /// while the axis has no range yet (TotalMin is NaN).
        /// </summary>
        public bool fixedScale;
        public ViewerControl ViewerControl { get; set; }
        public bool ShowMassTraces { get; set; }

        public event BaseLib.Forms.ZoomChangeHandler OnZoomChange;

        public RtAlignmentViewer() {
            // InitializeComponent is empty, and InitializeComponent2 creates every child control,
            // so it must run before any of the axis settings below.
            InitializeComponent();
            InitializeComponent2();
            // Replaces the Lucida Sans fonts assigned in InitializeComponent2 with the shared
            // default font.
            bottomAxis.Font = BaseLibS.Graph.GraphUtil.defaultFont;
            topAxis.Font = BaseLibS.Graph.GraphUtil.defaultFont;
            leftAxis.Font = BaseLibS.Graph.GraphUtil.defaultFont;
            InvalidateData();
            MaxIntensity = double.NaN;
            ResizeRedraw = true;
            // Gives the pane a back-reference to this viewer.
            chromatogramPane1.MsSpectrumPlot = this;
            leftAxis.Positioning = BaseLibS.Graph.Axis.AxisPositioning.Left;
            // Reversed so that intensity grows upward from the bottom of the pane.
            leftAxis.Reverse = true;
            bottomAxis.Positioning = BaseLibS.Graph.Axis.AxisPositioning.Bottom;
            // Only the top axis uses a zoom type that includes the view, while the bottom axis
            // zooms its labels only.
            bottomAxis.ZoomType = BaseLibS.Graph.Axis.AxisZoomType.ZoomLabels;
            topAxis.ZoomType = BaseLibS.Graph.Axis.AxisZoomType.ZoomViewAndLabels;
            // Cross-wiring: a zoom on either horizontal axis is copied to the other one, and both
            // also drive UpdateZoomHorizontal, which moves the pane and clears the cached data.
            topAxis.OnZoomChange += UpdateZoomBottom;
            bottomAxis.OnZoomChange += UpdateZoomTop;
            topAxis.OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.OnZoomChange += UpdateZoomHorizontal;
        }

        private void InitializeComponent2() {
            tableLayoutPanel1 = new TableLayoutPanel();
            bottomAxis = new BaseLib.Forms.NumericAxisView();
            leftAxis = new BaseLib.Forms.NumericAxisView();
            topAxis = new BaseLib.Forms.NumericAxisView();
            chromatogramPane1 = new RtAlignmentPaneView();
            timeInfoStrip = new TimeInfoStripChromatogramView();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            // The fixed 43 px first column holds the left axis, and the second column takes the
            // remaining width.
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 43F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottomAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(bottomAxis);
            leftAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(leftAxis);
            topAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(topAxis);
            // Grid cells are (column, row): top axis at (1,0), left axis and pane in row 1, time
            // strip at (1,2) and bottom axis at (1,3), matching the 32, 100%, 8 and 40 row styles
            // below.
            tableLayoutPanel1.Controls.Add(bottomAxisControl, 1, 3);
            tableLayoutPanel1.Controls.Add(leftAxisControl, 0, 1);
            tableLayoutPanel1.Controls.Add(topAxisControl, 1, 0);
            chromatogramPaneControl = BaseLib.Forms.Base.BasicControl.CreateControl(chromatogramPane1);
            tableLayoutPanel1.Controls.Add(chromatogramPaneControl, 1, 1);
            tableLayoutPanel1.Controls.Add(BaseLib.Forms.Base.BasicControl.CreateControl(timeInfoStrip), 1, 2);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tableLayoutPanel1.Size = new Size(617, 290);
            tableLayoutPanel1.TabIndex = 1;
            // 
            // bottomAxis
            // 
            bottomAxis.BackColor = BaseLibS.Graph.Color2.White;
            bottomAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F);
            bottomAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            bottomAxis.Text = "numericAxis1";
            // 
            // leftAxis
            // 
            leftAxis.BackColor = BaseLibS.Graph.Color2.White;
            leftAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F);
            leftAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            leftAxis.Text = "numericAxis2";
            // 
            // topAxis
            // 
            topAxis.BackColor = BaseLibS.Graph.Color2.White;
            topAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F);
            topAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            topAxis.Text = "numericAxis3";
            // 
            // RtAlignmentViewer
            // 
            Controls.Add(tableLayoutPanel1);
            Name = "RtAlignmentViewer";
            Size = new Size(617, 290);
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        public string XLabel {
            get {
                string label = topAxis.Text;
                // The getter removes the last seven characters without checking them, undoing the
                // " (full)" suffix the setter appends; for example "Time" is stored as "Time
                // (full)" (11 chars) and read back as Substring(0, 4) = "Time". Text shorter than
                // seven characters yields an empty string.
                var end = label.Length - 7; // remove " (full)"
                if (end < 0) {
                    end = 0;
                }
                return label.Substring(0, end);
            }
            set {
                topAxis.Text = value + " (full)";
                // The same base label gets a different suffix on each horizontal axis, since the
                // top axis shows the full range and the bottom axis the zoom.
                bottomAxis.Text = value + " (zoom)";
            }
        }

        public string YLabel {
            get { return leftAxis.Text; }
            set { leftAxis.Text = value; }
        }

        /// <summary>
        /// Applies one range to both horizontal axes and to the pane without raising OnZoomChange,
        /// which is the difference from a user zoom that goes through UpdateZoomHorizontal.
        /// </summary>
        public void SetZoom(double min, double max) {
            bottomAxis.ZoomMin = min;
            bottomAxis.ZoomMax = max;
            bottomAxis.Invalidate();
            topAxis.ZoomMin = min;
            topAxis.ZoomMax = max;
            topAxis.Invalidate();
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            InvalidateData();
            // Only the control repaint is marshalled onto the UI thread when SetZoom is called
            // from another thread.
            if (InvokeRequired) {
                Invoke(new Action(() => Invalidate(true)));
            } else {
                Invalidate(true);
            }
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// set view to tic display
        /// </summary>
        internal void DisplayTic() {
            // ProvideChromatogramData reads this flag to choose its branch, and clearing the data
            // drops whichever form was cached before.
            this.ShowMassTraces = false;
            InvalidateData();
            Invalidate(true);
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// set view to mass trace display
        /// </summary>
        internal void DisplayMassTraces() {
            this.ShowMassTraces = true;
            InvalidateData();
            Invalidate(true);
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// Clears both cached arrays and repaints the control and the pane, with no change to the
        /// zoom or the display mode.
        /// </summary>
        internal void RefreshPlot() {
            InvalidateData();
            Invalidate(true);
            SpectrumPanel.Invalidate();
        }

        /// <summary>
        /// A TIC
        /// </summary>
        public double[][] Data {
            get => data;
            set {
                // A null value is stored but leaves the axes and the pane unchanged.
                data = value;
                if (data != null) {
                    AdjustIntensityAxisTic();
                    // The pane's vertical range follows the left axis total range that
                    // AdjustIntensityAxisTic has just computed.
                    SpectrumPanel.YMin = leftAxis.TotalMin;
                    SpectrumPanel.YMax = leftAxis.TotalMax;
                    leftAxis.Invalidate();
                    Invalidate(true);
                    SpectrumPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// A matrix. First index is running over instruments, second index over the bins.
        /// </summary>
        public double[,] Values {
            get => values;
            set {
                // Expected shape is [instrument, bin], and a null value is stored without touching
                // the axes.
                values = value;
                if (values != null) {
                    AdjustIntensityAxisTraces();
                    SpectrumPanel.YMin = leftAxis.TotalMin;
                    SpectrumPanel.YMax = leftAxis.TotalMax;
                    leftAxis.Invalidate();
                    Invalidate(true);
                    SpectrumPanel.Invalidate();
                }
            }
        }

        public void FireDataNeeded() {
            // Does nothing when no ViewerControl is attached.
            ViewerControl?.ProvideRtAlignData();
        }

        public double[][] GetXTics() {
            // Prefers the bottom axis and computes its tics for the current pixel size of the
            // control that hosts it.
            if (bottomAxis != null) return bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            if (topAxis != null) return topAxis.GetTics(topAxisControl.Width, topAxisControl.Height);
            return null;
        }

        public double[][] GetYTics() {
            return leftAxis?.GetTics(leftAxisControl.Width, leftAxisControl.Height);
        }

        public void InvalidateData() {
            // Assigns the fields directly and not through the setters, so the axes keep their
            // current ranges.
            data = null;
            values = null;
        }

        private void AdjustIntensityAxisTraces() {
            // Starting at 0 means negative values never raise the maximum. In log mode,
            // non-positive values become NaN, and a NaN comparison is false, so those values are
            // skipped.
            double max = 0;
            if (values == null) return;
            double[,] values2 = values;
            // assume that all instruments have the same no of bins
            int maxi = values2.GetUpperBound(0);
            int maxj = values2.GetUpperBound(1);
            // The loops run from GetLowerBound to GetUpperBound, so arrays whose indices do not
            // start at zero are scanned correctly.
            for (int i = values2.GetLowerBound(0); i <= maxi; i++) {
                for (int j = values2.GetLowerBound(1); j <= maxj; j++) {
                    double val = values2[i, j];
                    double valL = Logarithmic ? (val > 0 ? Math.Log(val) : double.NaN) : val;
                    if (valL > max) {
                        max = valL;
                    }
                }
            }
            if (!fixedScale) {
                if (leftAxis != null) {
                    // A maximum of 0 (no values at all, or none above zero, or in log mode none
                    // above 1) sets all four axis limits to NaN.
                    if (max == 0) {
                        leftAxis.TotalMin = double.NaN;
                        leftAxis.TotalMax = double.NaN;
                        leftAxis.ZoomMin = double.NaN;
                        leftAxis.ZoomMax = double.NaN;
                    } else {
                        leftAxis.TotalMin = 0;
                        // Adds 3% headroom: a maximum of 200 gives a range of 0 to 206.
                        leftAxis.TotalMax = max * 1.03;
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = max * 1.03;
                    }
                }
            } else {
                if (leftAxis != null && max > 0) {
                    if (double.IsNaN(leftAxis.TotalMin)) {
                        leftAxis.TotalMin = 0;
                        leftAxis.TotalMax = max * 1.03;
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = max * 1.03;
                    }
                }
            }
        }

        private void AdjustIntensityAxisTic() {
            double min = double.MaxValue;
            double max = double.MinValue;
            if (data == null) return;
            // Only data[1] is scanned, and its extremes are padded by an absolute 0.1: values from
            // 2.5 to 7.0 give an axis from 2.4 to 7.1.
            for (int i = 0; i < data[1].Length; i++) {
                double val = data[1][i];
                if (val > max) {
                    max = val;
                }
                if (val < min) {
                    min = val;
                }
            }
            min = min - 0.1;
            max = max + 0.1;
            leftAxis.TotalMin = min;
            leftAxis.TotalMax = max;
            leftAxis.ZoomMin = min;
            leftAxis.ZoomMax = max;
        }

        public int GetBinCount() {
            // One bin per pixel column of the pane control, so a pane 574 px wide requests 574
            // bins.
            return chromatogramPaneControl.Width;
        }

        /// <summary>
        /// Current zoom window of the time axis, read from the bottom axis if present and otherwise
        /// from the top axis, or NaN when neither exists.
        /// </summary>
        public double GetMinX() {
            if (bottomAxis != null) {
                return bottomAxis.ZoomMin;
            }
            return topAxis != null ? topAxis.ZoomMin : double.NaN;
        }

        public double GetMaxX() {
            if (bottomAxis != null) {
                return bottomAxis.ZoomMax;
            }
            return topAxis != null ? topAxis.ZoomMax : double.NaN;
        }

        /// <summary>
        /// Full extent of the time axis, as opposed to the zoom window returned by GetMinX and
        /// GetMaxX.
        /// </summary>
        public double GetTotalMinX() {
            if (bottomAxis != null) {
                return bottomAxis.TotalMin;
            }
            return topAxis?.TotalMin ?? double.NaN;
        }

        public double GetTotalMaxX() {
            if (bottomAxis != null) {
                return bottomAxis.TotalMax;
            }
            return topAxis != null ? topAxis.TotalMax : double.NaN;
        }

        internal void ProvideChromatogramData(double minTime, double maxTime) {
            // ViewerControl is dereferenced without a null check, and nothing is fetched until its
            // server session is initialized.
            if (ViewerControl.ServerSession.IsInitialized()) {
                int binCount = GetBinCount();
                if (ShowMassTraces) {
                    double[,] data2 = ViewerControl.ServerSession.GetChromatogramValues(ViewerControl.HeatMapMs.blur,
                                                                                        ViewerControl.RecalTimes, ViewerControl.ReadCentroids(ViewerControl.ChromatogramVisibleData),
                                                                                        minTime, maxTime, binCount,
                                                                                        ViewerControl.SelectedFileIndex, ViewerControl.Positive, ViewerControl.ChromatogramVisibleData,
                                                                                        ViewerControl.ZIndMin, ViewerControl.ZIndMax, ViewerControl.Resolution, ViewerControl.Wmodel.BasicParams.UseDotNetCore);
                    // The Values setter already rescales the axis and copies its range into the
                    // pane, and the next call then applies the traces scaling once more.
                    Values = data2;
                    AdjustIntensityAxisTraces();
                } else {
                    // Item1 and Item2 of the calibration function are passed as the x and y arrays
                    // that are binned over [minTime, maxTime].
                    Tuple<double[], double[]> xyRelation = ViewerControl.ServerSession.GetRtCalibrationFunction(ViewerControl.SelectedFileIndex, ViewerControl.Positive);
                    Data = MsLib.Raw.RawFileLayer.CalcBinMinMaxInSpectrum(minTime, maxTime, binCount, xyRelation.Item1, xyRelation.Item2);
                    AdjustIntensityAxisTic();
                }
            }
        }

        /// <summary>
        /// The pane is exposed under this name, and every method here reaches the pane's X and Y
        /// ranges through it.
        /// </summary>
        public RtAlignmentPaneView SpectrumPanel => chromatogramPane1;

        public Color FillColor {
            // Colours only the pane's host control, whereas BackColor colours the axes and the
            // table.
            get { return chromatogramPaneControl.BackColor; }
            set { chromatogramPaneControl.BackColor = value; }
        }

        public override Color BackColor {
            get { return base.BackColor; }
            set {
                if (topAxis != null) {
                    // The axes take the platform-neutral Color2, so the System.Drawing colour is
                    // converted for each of them.
                    topAxis.BackColor = BaseLib.Graphic.GraphUtils.ToColor2(value);
                }
                if (bottomAxis != null) {
                    bottomAxis.BackColor = BaseLib.Graphic.GraphUtils.ToColor2(value);
                }
                if (leftAxis != null) {
                    leftAxis.BackColor = BaseLib.Graphic.GraphUtils.ToColor2(value);
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        public BaseLibS.Graph.Color2 LineColor {
            // The getter reads the bottom axis only, while the setter writes all three axes.
            get { return bottomAxis.ForeColor; }
            set {
                if (topAxis != null) {
                    topAxis.ForeColor = value;
                }
                if (bottomAxis != null) {
                    bottomAxis.ForeColor = value;
                }
                if (leftAxis != null) {
                    leftAxis.ForeColor = value;
                }
            }
        }

        public double LineWidth {
            get { return bottomAxis.LineWidth; }
            set {
                // The axes store widths as float, so double precision beyond float is lost.
                topAxis.LineWidth = (float)value;
                bottomAxis.LineWidth = (float)value;
                leftAxis.LineWidth = (float)value;
            }
        }

        public int MajorTickLength {
            get { return bottomAxis.MajorTickLength; }
            set {
                topAxis.MajorTickLength = value;
                bottomAxis.MajorTickLength = value;
                leftAxis.MajorTickLength = value;
            }
        }

        public int MinorTickLength {
            get { return bottomAxis.MinorTickLength; }
            set {
                topAxis.MinorTickLength = value;
                bottomAxis.MinorTickLength = value;
                leftAxis.MinorTickLength = value;
            }
        }

        public double MajorTickLineWidth {
            get { return bottomAxis.MajorTickLineWidth; }
            set {
                topAxis.MajorTickLineWidth = (float)value;
                bottomAxis.MajorTickLineWidth = (float)value;
                leftAxis.MajorTickLineWidth = (float)value;
            }
        }

        public double MinorTickLineWidth {
            get { return bottomAxis.MinorTickLineWidth; }
            set {
                topAxis.MinorTickLineWidth = (float)value;
                bottomAxis.MinorTickLineWidth = (float)value;
                leftAxis.MinorTickLineWidth = (float)value;
            }
        }

        public BaseLibS.Graph.Font2 NumbersFont {
            // Exposes the axes' public fields directly, reading from the bottom axis and writing
            // to all three.
            get { return bottomAxis.numbersFont; }
            set {
                topAxis.numbersFont = value;
                bottomAxis.numbersFont = value;
                leftAxis.numbersFont = value;
            }
        }

        public BaseLibS.Graph.Font2 LabelFont {
            get { return bottomAxis.labelFont; }
            set {
                topAxis.labelFont = value;
                bottomAxis.labelFont = value;
                leftAxis.labelFont = value;
            }
        }

        public void InvalidateImage() {
            // Repaints the pane only, without clearing cached data or touching the axes.
            chromatogramPane1.Invalidate();
        }

        /// <summary>
        /// Subscribed to the top axis, this copies the top axis zoom onto the bottom axis.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max) {
            if (bottomAxis != null) {
                bottomAxis.ZoomMin = min;
                bottomAxis.ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }

        /// <summary>
        /// Subscribed to the bottom axis, this mirrors UpdateZoomBottom in the other direction.
        /// </summary>
        protected void UpdateZoomTop(object source, double min, double max) {
            if (topAxis != null) {
                topAxis.ZoomMin = min;
                topAxis.ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// Runs for a zoom on either horizontal axis: it moves the pane's X window, drops the
        /// cached data that belonged to the old window and notifies listeners with the new range.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max) {
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            chromatogramPane1.Invalidate();
        }

        /// <summary>
        /// Forwards the range to both horizontal axes only; the left axis and the pane's X window
        /// are left as they are.
        /// </summary>
        public void UpdateRange(double min, double max, bool full) {
            if (topAxis != null) {
                topAxis.UpdateRange(min, max, full);
            }
            if (bottomAxis != null) {
                bottomAxis.UpdateRange(min, max, full);
            }
        }

        public void WidenRange(double min, double max, bool full) {
            if (topAxis != null) {
                topAxis.WidenRange(min, max, full);
            }
            if (bottomAxis != null) {
                bottomAxis.WidenRange(min, max, full);
            }
        }

        public void FireZoomChanged() {
            // Reports the pane's X window and not the axis values, so listeners see the range set
            // by the most recent SetZoom or UpdateZoomHorizontal.
            OnZoomChange?.Invoke(this, SpectrumPanel.XMin, SpectrumPanel.XMax);
        }

        protected override void Dispose(bool disposing) {
            // Follows the designer pattern of disposing the component container only when
            // disposing managed resources and the container exists.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent() {
        }
    }
}
