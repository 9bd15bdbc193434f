/*
 * Shows a molecule's isotope spectrum in a 3x3 table layout: four numeric axes surround a draw
 * panel that hosts an IsotopePanel (SpectrumPanel). SetData computes the molecule's isotope
 * spectrum, fits a cubic spline to it and sets the horizontal axis range. FireDataNeeded later
 * samples that spline into one min/max pair per pixel column of the visible window and stores it
 * in Data, which rescales the intensity axis. The top and bottom axes copy each other's zoom, and
 * each horizontal zoom change sends the window to SpectrumPanel, drops the cached data and raises
 * this control's OnZoomChange. Styling properties write one value to all four axes and read it
 * back from the bottom axis.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Num;
using MaxQuantLib.Properties;
using MaxQuantLib.Table;

namespace MaxQuantLib.Forms {
    public class IsotopeViewer : BasicUserControl {
        /// <summary>
        /// Cached sampled spectrum: element 0 holds per-bin minima and element 1 per-bin maxima,
        /// not x and y coordinates; null means it must be resampled.
        /// </summary>
        private double[][] data;
        private readonly NumericAxisView bottomAxis;
        private readonly NumericAxisView leftAxis;
        private readonly NumericAxisView rightAxis;
        private readonly NumericAxisView topAxis;
        private readonly BasicControl topAxisControl;
        private readonly BasicControl leftAxisControl;
        private readonly BasicControl bottomAxisControl;
        private bool logarithmic;
        internal BaseLibS.Num.CubicSpline moleculeProfile = null;
        protected TableLayoutPanel tableLayoutPanel1;
        protected Panel drawPanel;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The call order matters: InitializeComponent2 creates tableLayoutPanel1 before the axis
        /// controls are added to it, and InitializeComponent1 creates SpectrumPanel before anything
        /// below touches it.
        /// </summary>
        public IsotopeViewer(){
            InitializeComponent();
            InitializeComponent2();
            topAxis = GetDefaultAxis(AxisPositioning.Top);
            leftAxis = GetDefaultAxis(AxisPositioning.Left);
            rightAxis = GetDefaultAxis(AxisPositioning.Right);
            bottomAxis = GetDefaultAxis(AxisPositioning.Bottom);
            topAxisControl = BasicControl.CreateControl(topAxis);
            leftAxisControl = BasicControl.CreateControl(leftAxis);
            BasicControl rightAxisControl = BasicControl.CreateControl(rightAxis);
            bottomAxisControl = BasicControl.CreateControl(bottomAxis);
            // Axes sit in the cells around drawPanel at (1,1): top in column 1 row 0, left in
            // column 0 row 1, right in column 2 row 1, bottom in column 1 row 2.
            tableLayoutPanel1.Controls.Add(topAxisControl, 1, 0);
            tableLayoutPanel1.Controls.Add(leftAxisControl, 0, 1);
            tableLayoutPanel1.Controls.Add(rightAxisControl, 2, 1);
            tableLayoutPanel1.Controls.Add(bottomAxisControl, 1, 2);
            InitializeComponent1();
            MaxIntensity = double.NaN;
            ResizeRedraw = true;
            SpectrumPanel.IsotopePlot = this;
            // Each horizontal axis copies its new zoom to the other one, and both also run
            // UpdateZoomHorizontal to move the plotted window.
            topAxis.OnZoomChange += UpdateZoomBottom;
            bottomAxis.OnZoomChange += UpdateZoomTop;
            topAxis.OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.Text = "m/z";
            InvalidateData();
        }

        /// <summary>
        /// Builds the grid with a fixed 43 px left column, 37 px right column, 32 px top row and 40
        /// px bottom row; the middle cell takes all remaining space and holds drawPanel.
        /// </summary>
        private void InitializeComponent2() {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.drawPanel = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 37F));
            this.tableLayoutPanel1.Controls.Add(this.drawPanel, 1, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(500, 408);
            this.tableLayoutPanel1.TabIndex = 2;
            // 
            // drawPanel
            // 
            this.drawPanel.BackColor = System.Drawing.Color.White;
            this.drawPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.drawPanel.ForeColor = System.Drawing.Color.Black;
            this.drawPanel.Location = new System.Drawing.Point(50, 50);
            this.drawPanel.Margin = new System.Windows.Forms.Padding(0);
            this.drawPanel.Name = "drawPanel";
            this.drawPanel.Size = new System.Drawing.Size(400, 308);
            this.drawPanel.TabIndex = 4;
            // 
            // IsotopeViewer
            // 
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new System.Windows.Forms.Padding(0);
            // InitializeComponent1 later renames the control again, so its final Name is
            // "MsSpectrumPlot".
            this.Name = "BasePlot";
            this.Size = new System.Drawing.Size(500, 500);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #region Methods

        /// <summary>
        /// The getter removes the last 7 characters, the length of the " (full)" suffix the setter
        /// adds. For example, setting "Mass" gives "Mass (full)" on the top axis, and the getter
        /// returns "Mass". Text shorter than 7 characters yields an empty string.
        /// </summary>
        public string XLabel {
            get {
                string s = topAxis.Text;
                int len = s.Length - 7;
                if(len < 0) len = 0;
                return s.Substring(0, len);
            }
            set {
                topAxis.Text = value + " (full)";
                bottomAxis.Text = value + " (zoom)";
            }
        }

        public string YLabel {
            get { return leftAxis.Text; }
            set { leftAxis.Text = value; }
        }

        /// <summary>
        /// Reads only the bottom axis, because the zoom handlers keep the top axis at the same
        /// window.
        /// </summary>
        public void GetZoom(out double min, out double max) {
            min = bottomAxis.ZoomMin;
            max = bottomAxis.ZoomMax;
        }

        /// <summary>
        /// Sets both axes and the panel window directly and drops the cached data. Unlike a zoom
        /// made on an axis, it does not itself call FireZoomChanged.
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
            // Repainting is sent to the UI thread when called from another thread; the state
            // changes above run on the caller's thread.
            if (InvokeRequired) {
                Invoke(new Action(() => {Invalidate(true); SpectrumPanel.Invalidate(true); } ));
            } else {
                Invalidate(true); 
                SpectrumPanel.Invalidate(true);
            }
        }

        /// <summary>
        /// Opens the plane properties dialog filled with the current grid, zero line, colour, tick,
        /// axis visibility and font settings. Values are written back only when the dialog reports
        /// Ok, and the form is disposed either way.
        /// </summary>
        internal void PropertiesButtonClick() {
            PlanePropertiesForm form = new PlanePropertiesForm(SpectrumPanel.HorizontalGridColor, SpectrumPanel.VerticalGridColor, 
                SpectrumPanel.HorizontalGrid, SpectrumPanel.VerticalGrid, SpectrumPanel.HorizontalGridWidth, SpectrumPanel.VerticalGridWidth,
                FillColor.ToColor2(), BackColor.ToColor2(), LineColor, MajorTickLength, MajorTickLineWidth, MinorTickLength,
                MinorTickLineWidth, topAxis != null && topAxis.Visible, rightAxis != null && rightAxis.Visible, LineWidth,
                (int)NumbersFont.Size, NumbersFont.Bold, (int)LabelFont.Size, LabelFont.Bold, 
                SpectrumPanel.HorizontalZeroColor, SpectrumPanel.VerticalZeroColor, SpectrumPanel.HorizontalZeroWidth,
                SpectrumPanel.VerticalZeroWidth, SpectrumPanel.HorizontalZeroVisible, SpectrumPanel.VerticalZeroVisible);
            form.ShowDialog();
            if(form.Ok) {
                SpectrumPanel.HorizontalGrid = form.HorizontalGrid;
                SpectrumPanel.VerticalGrid = form.VerticalGrid;
                SpectrumPanel.HorizontalGridColor = form.HorizontalGridColor;
                SpectrumPanel.VerticalGridColor = form.VerticalGridColor;
                SpectrumPanel.HorizontalGridWidth = form.HorizontalGridWidth;
                SpectrumPanel.VerticalGridWidth = form.VerticalGridWidth;
                SpectrumPanel.HorizontalZeroColor = form.HorizontalZeroColor;
                SpectrumPanel.VerticalZeroColor = form.VerticalZeroColor;
                SpectrumPanel.HorizontalZeroWidth = form.HorizontalZeroWidth;
                SpectrumPanel.VerticalZeroWidth = form.VerticalZeroWidth;
                SpectrumPanel.HorizontalZeroVisible = form.HorizontalZeroVisible;
                SpectrumPanel.VerticalZeroVisible = form.VerticalZeroVisible;
                FillColor = form.FillColor;
                LineColor = form.LineColor;
                // The BackColor setter also recolours all four axes and the layout panel.
                BackColor = form.BackgroundColor.ToColor();
                topAxis.Visible = form.TopAxesVisible;
                rightAxis.Visible = form.RightAxesVisible;
                MajorTickLength = form.MajorTickLength;
                MajorTickLineWidth = form.MajorTickLineWidth;
                MinorTickLength = form.MinorTickLength;
                MinorTickLineWidth = form.MinorTickLineWidth;
                LineWidth = form.LineWidth;
                // The font families are fixed here, so any other family set earlier is replaced by
                // "Arial" and "Arial Unicode MS".
                NumbersFont = new Font2("Arial", form.NumbersFontSize, form.NumbersFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                LabelFont = new Font2("Arial Unicode MS", form.TitleFontSize, form.TitleFontBold ? FontStyle2.Bold : FontStyle2.Regular);
                InvalidateImage();
                Invalidate(true);
            }
            form.Dispose();
        }

        /// <summary>
        /// The Left and Right arrow keys pan the bottom axis by a length computed from its
        /// control's current pixel size. The key is then still passed to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            switch(keyData) {
                case Keys.Left:
                    bottomAxis.MoveDown(bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height));
                    break;
                case Keys.Right:
                    bottomAxis.MoveUp(bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height));
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A null molecule leaves the previous profile and range untouched. The spectrum must hold
        /// at least one point, because its first and last m/z are read.
        /// </summary>
        public void SetData(BaseLibS.Mol.Molecule molecule, double resolution, int charge) {

            if(molecule == null)
                return;
            // p[0] holds the m/z positions and p[1] the intensities; they become the spline's
            // knots.
            double[][] p = molecule.GetIsotopeSpectrum(resolution, charge);
            moleculeProfile = new BaseLibS.Num.CubicSpline(p[0], p[1]);
            // Spline coefficients are computed once here, before GetIsotopePatternOnGrid samples
            // the spline.
            moleculeProfile.CalcSpline();
            // Pads the range by 0.5/|charge| on each side. For example, with charge 2 and peaks
            // from 500.0 to 502.0, the range becomes 499.75 to 502.25.
            UpdateRange(p[0][0] - 0.5 / Math.Abs(charge), p[0][p[0].Length - 1] + 0.5 / Math.Abs(charge), true);
       }

        /// <summary>
        /// Changing the scale drops the cached data. The new scale reaches the intensity axis the
        /// next time Data is set, because AdjustIntensityAxis reads this flag.
        /// </summary>
        public bool Logarithmic {
            get { return logarithmic; }
            set {
                logarithmic = value;
                InvalidateData();
                Invalidate(true);
            }
        }

        #endregion
        #region Structors


        /// <summary>
        /// The horizontal axes are linear with zoom types Left (top) and Right (bottom); the
        /// vertical axes are reversed and cannot zoom. Any other position returns null.
        /// </summary>
        public static NumericAxisView GetDefaultAxis(AxisPositioning position) {
            NumericAxisView axis = null;
            switch(position) {
                case AxisPositioning.Top:
                    axis = new NumericAxisView
                    {
                        Font = GraphUtil.defaultFont,
                        Positioning = AxisPositioning.Top,
                        IsLogarithmic = false,
                        ZoomType = AxisZoomType.Left
                    };
                    break;
                case AxisPositioning.Bottom:
                    axis = new NumericAxisView
                    {
                        Font = GraphUtil.defaultFont,
                        Positioning = AxisPositioning.Bottom,
                        IsLogarithmic = false,
                        ZoomType = AxisZoomType.Right
                    };
                    break;
                case AxisPositioning.Left:
                    axis = new NumericAxisView
                    {
                        Font = GraphUtil.defaultFont,
                        Positioning = AxisPositioning.Left,
                        Reverse = true,
                        IsLogarithmic = false,
                        ZoomType = AxisZoomType.No
                    };
                    break;
                case AxisPositioning.Right:
                    axis = new NumericAxisView
                    {
                        Font = GraphUtil.defaultFont,
                        Positioning = AxisPositioning.Right,
                        Reverse = true,
                        IsLogarithmic = false,
                        ZoomType = AxisZoomType.No
                    };
                    break;
            }
            return axis;
        }

        private void InitializeComponent1()
        {
            // The panel starts with an all-zero x and y window; the zoom handlers and the Data
            // setter fill in real bounds later.
            this.SpectrumPanel = new IsotopePanel();
            this.SuspendLayout();
            // 
            // SpectrumPanel
            // 
            this.drawPanel.Controls.Add(this.SpectrumPanel);
            this.SpectrumPanel.BackColor = System.Drawing.Color.White;
            this.SpectrumPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SpectrumPanel.Location = new System.Drawing.Point(0, 0);
            this.SpectrumPanel.Margin = new System.Windows.Forms.Padding(0);
            this.SpectrumPanel.Name = "spectrumPanel";
            this.SpectrumPanel.Size = new System.Drawing.Size(400, 341);
            this.SpectrumPanel.TabIndex = 4;
            this.SpectrumPanel.XMax = 0D;
            this.SpectrumPanel.XMin = 0D;
            this.SpectrumPanel.YMax = 0D;
            this.SpectrumPanel.YMin = 0D;
            // 
            // IsotopeViewer
            // 
            this.Name = "MsSpectrumPlot";
            this.ResumeLayout(false);

        }

        #endregion

        #region Data Control

        /// <summary>
        /// Setting non-null data rescales the intensity axis, copies that axis's total range into
        /// the panel's Y window and repaints. Setting null only clears the field, with no repaint.
        /// </summary>
        public double[][] Data {
            get { return data; }
            set {
                data = value;
                if(data != null) {
                    AdjustIntensityAxis();
                    SpectrumPanel.YMin = leftAxis.TotalMin;
                    SpectrumPanel.YMax = leftAxis.TotalMax;
                    leftAxis.Invalidate();
                    Invalidate(true);
                    SpectrumPanel.Invalidate(true);
                }
            }
        }

        /// <summary>
        /// Does nothing until ViewerControl is assigned. It samples one bin per pixel of the
        /// current zoom window; without a profile, Data becomes null.
        /// </summary>
        public void FireDataNeeded() {
            if(ViewerControl != null) {
                int bins = GetBinCount();
                double lmin = GetMinX();
                double lmax = GetMaxX();
                Data = GetIsotopePatternOnGrid(moleculeProfile, lmin, lmax, bins);
                AdjustIntensityAxis();
            }
        }

        /// <summary>
        /// Splits [minMz, maxMz] into equal slices and records the spline's lowest and highest
        /// value in each. It uses the values at both slice edges plus every knot inside the slice,
        /// so a peak narrower than a slice is still caught. For example, 500 to 502 with 4 bins
        /// gives step 0.5, and bin 1 covers 500.5 to 501.0. With zero bins, both arrays are empty.
        /// </summary>
        static private double[][] GetIsotopePatternOnGrid(BaseLibS.Num.CubicSpline p, double minMz, double maxMz, int bins) {
            if(p == null)
                return null;
            double[] xs = new double[bins];
            double[] ys = new double[bins];
            double step = (maxMz - minMz)/bins;
            for (int i = 0; i < bins; i++) {
                double lmin = minMz + i*step;
                double lmax = minMz + (i + 1) * step;
                // Start at the opposite extremes so the first Treat call replaces both.
                double minVal = double.MaxValue, maxVal = double.MinValue;
                Treat(ref minVal, ref maxVal, p.Interpolate(lmin));
                Treat(ref minVal, ref maxVal, p.Interpolate(lmax));
                // These index the knots lying within the slice; a negative index from either
                // lookup skips the knot scan, and so does j0 greater than j1.
                int j0 = ArrayUtils.CeilIndex(p.x, lmin);
                int j1 = ArrayUtils.FloorIndex(p.x, lmax);
                if(j0 >= 0 && j1 >= 0)
                    for(int j = j0; j <= j1; j++)
                        Treat(ref minVal, ref maxVal, p.y[j]);
                xs[i] = minVal;
                ys[i] = maxVal;
            }
            return new[]{xs, ys};
        }

        /// <summary>
        /// Widens the running [minVal, maxVal] pair to include val.
        /// </summary>
        private static void Treat(ref double minVal, ref double maxVal, double val) {
            if(val < minVal)
                minVal = val;
            if(val > maxVal)
                maxVal = val;
        }

        #endregion

        /// <summary>
        /// Uses the bottom axis, falling back to the top axis, and returns null when neither
        /// exists.
        /// </summary>
        public double[][] GetXTics() {
            if(bottomAxis != null)
                return bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            if(topAxis != null)
                return topAxis.GetTics(topAxisControl.Width, topAxisControl.Height);
            return null;
        }

        public double[][] GetYTics() {
            return leftAxis != null ? leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height) : null;
        }

        /// <summary>
        /// Clears only the cache; callers repaint separately, and the next FireDataNeeded
        /// resamples.
        /// </summary>
        public void InvalidateData() {
            data = null;
        }

        /// <summary>
        /// Finds the largest per-bin maximum (data[1]), in log10 when logarithmic. Non-positive
        /// values become NaN, and since NaN fails the comparison they are skipped. Because the
        /// search starts at 0, in log mode only intensities above 1 count.
        /// </summary>
        private void AdjustIntensityAxis() {
            double maxIntensity = 0;
            if(data == null) return;
            foreach(double d in data[1]) {
                double val;
                if(Logarithmic)
                    val = d > 0 ? Math.Log10(d) : double.NaN;
                else
                    val = d;
                if(val > maxIntensity)
                    maxIntensity = val;
            }
            if(leftAxis != null) {
                // If nothing exceeded 0, for example all zeros, or all values at most 1 in log
                // mode, every axis bound becomes NaN.
                if(maxIntensity == 0) {
                    leftAxis.TotalMin = double.NaN;
                    leftAxis.TotalMax = double.NaN;
                    leftAxis.ZoomMin = double.NaN;
                    leftAxis.ZoomMax = double.NaN;
                } else {
                    // The lower bound is 0, or -4 (that is, 10^-4) in log mode. The upper bound
                    // adds 3% headroom: a maximum of 200 gives 206, and in log mode a maximum of
                    // 1000 gives 3 × 1.03 = 3.09.
                    leftAxis.TotalMin = Logarithmic ? -4 : 0;
                    leftAxis.TotalMax = maxIntensity * 1.03;
                    leftAxis.ZoomMin = Logarithmic ? -4 : 0;
                    leftAxis.ZoomMax = maxIntensity * 1.03;
                }
            }
        }

        #region AxisControl

        #region Data controlling

        /// <summary>
        /// One bin per pixel column of the spectrum panel.
        /// </summary>
        public int GetBinCount() {
            return SpectrumPanel.Width;
        }
        /// <summary>
        /// This and the three getters below prefer the bottom axis, fall back to the top axis, and
        /// return NaN when neither exists.
        /// </summary>
        public double GetMinX() {
            if(bottomAxis != null)
                return bottomAxis.ZoomMin;
            if(topAxis != null)
                return topAxis.ZoomMin;
            return double.NaN;
        }
        public double GetMaxX() {
            if(bottomAxis != null)
                return bottomAxis.ZoomMax;
            if(topAxis != null)
                return topAxis.ZoomMax;
            return double.NaN;
        }
        public double GetTotalMinX() {
            if (bottomAxis != null)
                return bottomAxis.TotalMin;
            if (topAxis != null)
                return topAxis.TotalMin;
            return double.NaN;
        }
        public double GetTotalMaxX() {
            if (bottomAxis != null)
                return bottomAxis.TotalMax;
            if (topAxis != null)
                return topAxis.TotalMax;
            return double.NaN;
        }

        #endregion

        #region Properties

        public IsotopePanel SpectrumPanel { get; private set; }

        public Color FillColor {
            get { return SpectrumPanel.BackColor; }
            set { SpectrumPanel.BackColor = value; }
        }

        /// <summary>
        /// The setter also runs from InitializeComponent2 before the axes exist, hence the null
        /// checks; tableLayoutPanel1 must already be created by then.
        /// </summary>
        public override Color BackColor {
            get {
                return base.BackColor;
            }
            set {
                if(topAxis != null) topAxis.BackColor = value.ToColor2();
                if(bottomAxis != null) bottomAxis.BackColor = value.ToColor2();
                if(leftAxis != null) leftAxis.BackColor = value.ToColor2();
                if(rightAxis != null) rightAxis.BackColor = value.ToColor2();
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }
        public Color2 LineColor {
            get {
                return bottomAxis.ForeColor;
            }
            set {
                if(topAxis != null) topAxis.ForeColor = value;
                if(bottomAxis != null) bottomAxis.ForeColor = value;
                if(leftAxis != null) leftAxis.ForeColor = value;
                if(rightAxis != null) rightAxis.ForeColor = value;
            }
        }
        /// <summary>
        /// This and the tick and font properties below do no null checks, so they need all four
        /// axes from the constructor. Their getters read only the bottom axis.
        /// </summary>
        public float LineWidth {
            get { return bottomAxis.LineWidth; }
            set {
                topAxis.LineWidth = value; bottomAxis.LineWidth = value; leftAxis.LineWidth = value; rightAxis.LineWidth = value;
            }
        }
        public int MajorTickLength {
            get { return bottomAxis.MajorTickLength; }
            set {
                topAxis.MajorTickLength = value; bottomAxis.MajorTickLength = value; leftAxis.MajorTickLength = value; rightAxis.MajorTickLength = value;
            }
        }
        public int MinorTickLength {
            get { return bottomAxis.MinorTickLength; }
            set {
                topAxis.MinorTickLength = value; bottomAxis.MinorTickLength = value; leftAxis.MinorTickLength = value; rightAxis.MinorTickLength = value;
            }
        }
        public float MajorTickLineWidth {
            get { return bottomAxis.MajorTickLineWidth; }
            set {
                topAxis.MajorTickLineWidth = value; bottomAxis.MajorTickLineWidth = value; leftAxis.MajorTickLineWidth = value; rightAxis.MajorTickLineWidth = value;
            }
        }
        public float MinorTickLineWidth {
            get { return bottomAxis.MinorTickLineWidth; }
            set {
                topAxis.MinorTickLineWidth = value; bottomAxis.MinorTickLineWidth = value; leftAxis.MinorTickLineWidth = value; rightAxis.MinorTickLineWidth = value;
            }
        }

        public Font2 NumbersFont {
            get { return bottomAxis.numbersFont; }
            set {
                topAxis.numbersFont = value;
                bottomAxis.numbersFont = value;
                leftAxis.numbersFont = value;
                rightAxis.numbersFont = value;
            }
        }

        public Font2 LabelFont {
            get { return bottomAxis.labelFont; }
            set {
                topAxis.labelFont = value;
                bottomAxis.labelFont = value;
                leftAxis.labelFont = value;
                rightAxis.labelFont = value;
            }
        }

        #endregion

        /// <summary>
        /// Repaints only the spectrum panel, not the axes.
        /// </summary>
        public void InvalidateImage() {
            SpectrumPanel.Invalidate(true);
        }

        #endregion

        #region Eventhandlers

        /// <summary>
        /// Handler for the top axis: copies its zoom window to the bottom axis.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.ZoomMin = min;
                bottomAxis.ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }

        /// <summary>
        /// Handler for the bottom axis: copies its zoom window to the top axis.
        /// </summary>
        protected void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.ZoomMin = min;
                topAxis.ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// The panel window must be updated before FireZoomChanged, because that reports the
        /// panel's XMin and XMax. Dropping the data makes the next FireDataNeeded resample the new
        /// window.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            if(InvokeRequired) {
                Invoke(new Action(() => SpectrumPanel.Invalidate(true)));
            } else
                SpectrumPanel.Invalidate(true);
        }

        /// <summary>
        /// Applies the same range to both horizontal axes so they stay matched; the full flag is
        /// passed through unchanged.
        /// </summary>
        public void UpdateRange(double min, double max, bool full) {
            if (topAxis != null) topAxis.UpdateRange(min, max, full);
            if (bottomAxis != null) bottomAxis.UpdateRange(min, max, full);
        }

        public void WidenRange(double min, double max, bool full) {
            if (topAxis != null) topAxis.WidenRange(min, max, full);
            if (bottomAxis != null) bottomAxis.WidenRange(min, max, full);
        }

        /// <summary>
        /// Reports the panel's current X window to subscribers, if any.
        /// </summary>
        public void FireZoomChanged() {
            if(OnZoomChange != null)
                OnZoomChange(this, SpectrumPanel.XMin, SpectrumPanel.XMax);
        }

        #endregion

        #region DoPaint

        /// <summary>
        /// A hidden control draws nothing; otherwise, the child layout is drawn through
        /// ExportGraphics onto the given graphics.
        /// </summary>
        public override void DoPaint(BaseLibS.Graph.IGraphics g) {
            if(!Visible) return;
            base.DoPaint(g);
            ExportGraphics.DoPaint(g, tableLayoutPanel1);
        }

        /// <summary>
        /// Fills the whole control area with the current BackColor.
        /// </summary>
        public override void DoPaintBackground(BaseLibS.Graph.IGraphics g) {
            if(!Visible) return;
            base.DoPaintBackground(g);
            g.FillRectangle(new Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
        }

        #endregion

        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // IsotopeViewer
            // 
            this.Name = "IsotopeViewer";
            this.Size = new System.Drawing.Size(226, 214);
            this.ResumeLayout(false);

        }

        public event ZoomChangeHandler OnZoomChange;

        /// <summary>
        /// Set to NaN in the constructor.
        /// </summary>
        public double MaxIntensity { get; set; }

        /// <summary>
        /// FireDataNeeded stays inactive while this is null.
        /// </summary>
        public ViewerControl ViewerControl { get; set; }
    }

}
