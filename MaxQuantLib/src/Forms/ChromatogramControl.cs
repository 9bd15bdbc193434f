/*
 * Hosts a chromatogram plot: a table layout places a top axis for the full time range, a zoomable
 * bottom axis, a reversed left intensity axis, the ChromatogramPaneView drawing surface and a time
 * info strip. Each refresh follows one path: the pane paints, finds Data or Values cleared, and
 * calls FireDataNeeded, which hands the request to ViewerControl. Results come back through
 * ProvideChromatogramData or the Data and Values setters, which rescale the left axis and copy its
 * range into the pane's YMin/YMax. A zoom on either horizontal axis is mirrored onto the other,
 * sets the pane's XMin/XMax, clears the cached data and raises OnZoomChange. The bin count equals
 * the pane's pixel width, so every cache is tied to the current width and zoom.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using Font = BaseLibS.Graph.Font2;
using FontStyle = BaseLibS.Graph.FontStyle2;
using Pens = System.Drawing.Pens;
using BaseLib.Forms.Base;
using BaseLibS.Graph.Axis;
using MaxQuantLib.Forms;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms
{
    public class ChromatogramControl : UserControl
    {

        /// <summary>
        /// When true, the intensity axis is scaled from natural logs of positive values, and the
        /// pane maps intensities through Math.Log(Math.Max(1, t)), so values at or below 1 sit at
        /// the axis origin.
        /// </summary>
        public bool Logarithmic { get; set; }
        public double MaxIntensity { get; set; }
        public ViewerControl ViewerControl { get; set; }
        /// <summary>
        /// Selects which cache is painted and fetched: true uses Values (one column per mass
        /// trace), false uses Data from GetTicOnGrid.
        /// </summary>
        public bool ShowMassTraces { get; set; }

        /// <summary>
        /// Read through ViewerControl on each access, so it is only usable once ViewerControl has
        /// been assigned.
        /// </summary>
        public VisibleData VisibleData { get { return ViewerControl.ChromatogramVisibleData; } }

        /// <summary>
        /// Per-bin arrays: the pane joins row 0 into a line and draws row 1 as each bin's upper
        /// value, and row 1 alone sets the intensity axis; column index equals pane pixel x. Null
        /// means stale and makes the next paint request data.
        /// </summary>
        private double[][] data;
        /// <summary>
        /// Mass-trace grid indexed [bin, trace]; GetLength(0) should match the bin count and
        /// GetLength(1) the number of trace colours. Null means stale.
        /// </summary>
        private double[,] values;
        /// <summary>
        /// When set, the intensity axis keeps its range across refreshes and is initialised only
        /// while its TotalMin is still NaN.
        /// </summary>
        public bool fixedScale;

        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private NumericAxisView bottomAxis;
        private NumericAxisView leftAxis;
        private NumericAxisView topAxis;
        private BasicControl bottomAxisControl;
        private BasicControl leftAxisControl;
        private BasicControl topAxisControl;
        private TimeInfoStripChromatogramView timeInfoStrip;
        private BasicControl chromatogramPaneControl;

        public ChromatogramPaneView ChromatogramPanel { get; private set; }

        public event ZoomChangeHandler OnZoomChange;
        protected bool fullZoom = true;

        /// <summary>
        /// InitializeComponent2 must run first because it creates the axes and pane configured
        /// below. The fonts it sets are replaced here by GraphUtil.defaultFont. The caches start
        /// cleared so the first paint requests data, and the pane gets its back-reference to this
        /// control, without which its OnPaint returns at once.
        /// </summary>
        public ChromatogramControl()
        {
            InitializeComponent2();
            bottomAxis.Font = GraphUtil.defaultFont;
            topAxis.Font = GraphUtil.defaultFont;
            leftAxis.Font = GraphUtil.defaultFont;
            InvalidateData();
            MaxIntensity = double.NaN;
            ResizeRedraw = true;
            ChromatogramPanel.MsSpectrumPlot = this;
            leftAxis.Positioning = AxisPositioning.LeftOrTop;
            leftAxis.Reverse = true;
            bottomAxis.Positioning = AxisPositioning.RightOrBottom;
            bottomAxis.ZoomType = AxisZoomType.ZoomableNoFixed;
            topAxis.ZoomType = AxisZoomType.Fixed;
            // Each horizontal axis copies its zoom onto the other and also routes it to
            // UpdateZoomHorizontal, so a zoom from either side updates the pane, clears the caches
            // and raises OnZoomChange.
            topAxis.OnZoomChange += UpdateZoomBottom;
            bottomAxis.OnZoomChange += UpdateZoomTop;
            topAxis.OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.OnZoomChange += UpdateZoomHorizontal;
        }

        /// <summary>
        /// Builds a 2x4 grid: column 0 (43 px) holds only the left axis beside the pane row, and
        /// column 1 stacks the top axis (32 px), the pane (remaining height), the time strip (8 px)
        /// and the bottom axis (40 px). Layout is suspended while controls are added and resumed
        /// without forcing an immediate layout pass.
        /// </summary>
        private void InitializeComponent2()
        {
            tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();

            this.bottomAxis = new NumericAxisView();
            this.leftAxis = new NumericAxisView();
            this.topAxis = new NumericAxisView();
            this.ChromatogramPanel = new MaxQuantLib.Forms.ChromatogramPaneView();
            timeInfoStrip = new MaxQuantLib.Forms.TimeInfoStripChromatogramView();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();

            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));

            // Each view is placed through a BasicControl wrapper; the axis and pane wrappers are
            // kept in fields because GetXTics, GetYTics and GetBinCount read their current pixel
            // sizes.
            bottomAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(bottomAxis);
            leftAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(leftAxis);
            topAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(topAxis);
            tableLayoutPanel1.Controls.Add(this.bottomAxisControl, 1, 3);
            tableLayoutPanel1.Controls.Add(this.leftAxisControl, 0, 1);
            tableLayoutPanel1.Controls.Add(this.topAxisControl, 1, 0);
            chromatogramPaneControl = BaseLib.Forms.Base.BasicControl.CreateControl(ChromatogramPanel);
            tableLayoutPanel1.Controls.Add(this.chromatogramPaneControl, 1, 1);
            tableLayoutPanel1.Controls.Add(BaseLib.Forms.Base.BasicControl.CreateControl(timeInfoStrip), 1, 2);

            tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 4;
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
            tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tableLayoutPanel1.Size = new System.Drawing.Size(568, 259);
            tableLayoutPanel1.TabIndex = 0;

            //
            // bottomAxis
            //
            this.bottomAxis.BackColor = BaseLibS.Graph.Color2.White;
            this.bottomAxis.Font = new Font("Lucida Sans Unicode", 8.25F, FontStyle.Regular);
            this.bottomAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            this.bottomAxis.Text = "numericAxis1";
            //
            // leftAxis
            //
            this.leftAxis.BackColor = BaseLibS.Graph.Color2.White;
            this.leftAxis.Font = new Font("Lucida Sans Unicode", 8.25F, FontStyle.Regular);
            this.leftAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            this.leftAxis.Text = "numericAxis2";
            //
            // topAxis
            //
            this.topAxis.BackColor = BaseLibS.Graph.Color2.White;
            this.topAxis.Font = new Font("Lucida Sans Unicode", 8.25F, FontStyle.Regular);
            this.topAxis.ForeColor = BaseLibS.Graph.Color2.Black;
            this.topAxis.Text = "numericAxis3";

            //
            // ms spectrum plot
            //
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ChromatogramSpectrumPlot";
            this.Size = new System.Drawing.Size(568, 259);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        internal void SaveAs()
        {
            BaseLib.Graphic.ExportGraphics.ExportGraphic(this, null);
        }

        /// <summary>
        /// The getter drops the last 7 characters, the length of the " (full)" suffix the setter
        /// adds: setting "Time" gives "Time (full)" on top and "Time (zoom)" below, and reading
        /// returns "Time". A label shorter than 7 characters reads back as an empty string.
        /// </summary>
        public string XLabel
        {
            get
            {
                string label = topAxis.Text;
                int endInd = label.Length - 7;
                if (endInd < 0) endInd = 0;
                return label.Substring(0, endInd);
            }
            set
            {
                topAxis.Text = value + " (full)";
                bottomAxis.Text = value + " (zoom)";
            }
        }

        public string YLabel
        {
            get
            {
                return leftAxis.Text;
            }
            set
            {
                leftAxis.Text = value;
            }
        }

        /// <summary>
        /// Writes the range directly into both axes and the pane, then clears the caches so the
        /// next pane paint fetches bins for the new range. Invalidate(true) goes through Invoke
        /// when called off the UI thread.
        /// </summary>
        public void SetZoom(double min, double max)
        {
            bottomAxis.ZoomMin = min;
            bottomAxis.ZoomMax = max;
            bottomAxis.Invalidate();
            topAxis.ZoomMin = min;
            topAxis.ZoomMax = max;
            topAxis.Invalidate();
            ChromatogramPanel.XMin = min;
            ChromatogramPanel.XMax = max;
            InvalidateData();
            if (InvokeRequired) Invoke(new Action(() => Invalidate(true)));
            else Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Switching mode clears both caches so the pane fetches the newly selected kind of data on
        /// its next paint; DisplayMassTraces does the same for the trace grid.
        /// </summary>
        internal void DisplayTic()
        {
            ShowMassTraces = false;
            InvalidateData();
            Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        internal void DisplayMassTraces()
        {
            ShowMassTraces = true;
            InvalidateData();
            Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Forces a refetch for the current mode and range without changing either.
        /// </summary>
        internal void RefreshPlot()
        {
            InvalidateData();
            Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Non-null data rescales the left axis from row 1 and copies the axis's total range into
        /// the pane's YMin/YMax, which ModelToViewY uses. Assigning null only clears the cache and
        /// triggers no repaint.
        /// </summary>
        public double[][] Data
        {
            get { return data; }
            set
            {
                data = value;
                if (data != null)
                {
                    AdjustIntensityAxisTic();
                    this.ChromatogramPanel.YMin = this.leftAxis.TotalMin;
                    this.ChromatogramPanel.YMax = this.leftAxis.TotalMax;
                    this.leftAxis.Invalidate();
                    Invalidate(true);
                    ChromatogramPanel.Invalidate();
                }
            }
        }
        /// <summary>
        /// Same flow as Data, but the axis maximum is taken over every cell of the grid.
        /// </summary>
        public double[,] Values
        {
            get { return values; }
            set
            {
                values = value;
                if (values != null)
                {
                    AdjustIntensityAxisTraces();
                    this.ChromatogramPanel.YMin = this.leftAxis.TotalMin;
                    this.ChromatogramPanel.YMax = this.leftAxis.TotalMax;
                    this.leftAxis.Invalidate();
                    Invalidate(true);
                    ChromatogramPanel.Invalidate();
                }
            }
        }

        /// <summary>
        /// Called by the pane whenever a cache is null; without a ViewerControl it does nothing and
        /// the pane stays blank.
        /// </summary>
        public void FireDataNeeded()
        {
            if (ViewerControl != null)
                ViewerControl.ProvideChromatogramData();
        }

        /// <summary>
        /// Tics come from the bottom (zoomed) axis at its wrapper's current size; the pane draws
        /// grid lines from element 0, and from element 1 only for GridType.Both. The top axis is
        /// used only when bottomAxis is null.
        /// </summary>
        public double[][] GetXTics()
        {
            if (bottomAxis != null)
                return bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            if (topAxis != null)
                return topAxis.GetTics(topAxisControl.Width, topAxisControl.Height);
            return null;
        }

        public double[][] GetYTics()
        {
            return leftAxis != null ? leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height) : null;
        }

        /// <summary>
        /// Only clears; the next pane paint sees null and requests fresh bins. Called on zoom, on
        /// pane width change, on mode switch and on refresh.
        /// </summary>
        public void InvalidateData()
        {
            data = null;
            values = null;
        }
        /// <summary>
        /// The maximum starts at 0, so negatives never raise it; in log mode non-positive cells
        /// become NaN and are skipped because NaN &gt; maxVal is false. Without fixedScale the axis
        /// is reset to [0, 1.03 × max] each time (max 2000 gives 2060), and an all-zero or empty
        /// grid sets every bound to NaN, which makes ModelToViewY return 0. With fixedScale the
        /// range is set only while TotalMin is NaN and the maximum is positive.
        /// </summary>
        private void AdjustIntensityAxisTraces()
        {
            double maxVal = 0;
            if (values == null) return;
            foreach (double i in values)
            {
                double val;
                if (Logarithmic)
                {
                    val = i > 0 ? Math.Log(i) : Double.NaN;
                }
                else
                {
                    val = i;
                }
                if (val > maxVal) maxVal = val;
            }
            if (!fixedScale)
            {
                if (leftAxis != null) {
                    if (maxVal == 0)
                    {
                        leftAxis.TotalMin = Double.NaN;
                        leftAxis.TotalMax = Double.NaN;
                        leftAxis.ZoomMin = Double.NaN;
                        leftAxis.ZoomMax = Double.NaN;
                    }
                    else
                    {
                        leftAxis.TotalMin = 0;
                        leftAxis.TotalMax = maxVal * 1.03;
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = maxVal * 1.03;
                    }

                }
            }
            else
            {
                if (leftAxis != null && maxVal > 0 && Double.IsNaN(leftAxis.TotalMin))
                {
                    leftAxis.TotalMin = 0;
                    leftAxis.TotalMax = maxVal * 1.03;
                    leftAxis.ZoomMin = 0;
                    leftAxis.ZoomMax = maxVal * 1.03;
                }
            }
        }
        /// <summary>
        /// Same rules as AdjustIntensityAxisTraces, scanning only row 1 of data, so data needs at
        /// least two rows. In log mode a peak of 1000 gives ln 1000 ≈ 6.91 and an axis top of about
        /// 7.11.
        /// </summary>
        private void AdjustIntensityAxisTic()
        {
            double maxVal = 0;
            if (data == null) return;
            foreach (double i in data[1])
            {
                double val;
                if (Logarithmic)
                {
                    val = i > 0 ? Math.Log(i) : Double.NaN;
                }
                else
                {
                    val = i;
                }
                if (val > maxVal) maxVal = val;
            }
            if (!fixedScale)
            {
                if (leftAxis != null) {
                    if (maxVal == 0)
                    {
                        leftAxis.TotalMin = Double.NaN;
                        leftAxis.TotalMax = Double.NaN;
                        leftAxis.ZoomMin = Double.NaN;
                        leftAxis.ZoomMax = Double.NaN;
                    }
                    else
                    {
                        leftAxis.TotalMin = 0;
                        leftAxis.TotalMax = maxVal * 1.03;
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = maxVal * 1.03;
                    }

                }
            }
            else
            {
                if (leftAxis != null && maxVal > 0 && Double.IsNaN(leftAxis.TotalMin))
                {
                    leftAxis.TotalMin = 0;
                    leftAxis.TotalMax = maxVal * 1.03;
                    leftAxis.ZoomMin = 0;
                    leftAxis.ZoomMax = maxVal * 1.03;
                }                
            }
        }

        /// <summary>
        /// One bin per pixel column of the pane wrapper, which is why the pane can use a bin index
        /// directly as an x coordinate and why a width change clears the caches.
        /// </summary>
        public int GetBinCount()
        {
            return chromatogramPaneControl.Width;
        }

        /// <summary>
        /// Reads the zoomed range from the bottom axis, falls back to the top axis, and gives NaN
        /// when neither exists; the total-range getters below follow the same order.
        /// </summary>
        public double GetMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.ZoomMin;
            return topAxis != null ? topAxis.ZoomMin : Double.NaN;
        }
        public double GetMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.ZoomMax;
            return topAxis != null ? topAxis.ZoomMax : Double.NaN;
        }
        public double GetTotalMinX()
        {
            if (bottomAxis != null)
                return bottomAxis.TotalMin;
            return topAxis != null ? topAxis.TotalMin : Double.NaN;
        }
        public double GetTotalMaxX()
        {
            if (bottomAxis != null)
                return bottomAxis.TotalMax;
            return topAxis != null ? topAxis.TotalMax : Double.NaN;
        }



        // Fetch chromatogram data
        internal void ProvideChromatogramData(double minTime, double maxTime)
        {
            // Returns without filling a cache while the server session is not initialized, so the
            // pane keeps requesting data on later paints. The bin count is read at fetch time, so
            // results match the pane width of that moment.
            if (!ViewerControl.ServerSession.IsInitialized()) return;
            int binCount = GetBinCount();
            if (ShowMassTraces)
            {
                // The trace values depend on many viewer settings read only here; as the result is
                // cached, a change to any of them shows only after the cache is cleared, e.g. by
                // RefreshPlot.
                Values = ViewerControl.ServerSession.GetChromatogramValues(ViewerControl.HeatMapMs.blur, ViewerControl.RecalTimes, ViewerControl.ReadCentroids(VisibleData), minTime, maxTime, binCount, ViewerControl.SelectedFileIndex, ViewerControl.Positive, VisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax, ViewerControl.Resolution, ViewerControl.Wmodel.BasicParams.UseDotNetCore);
                AdjustIntensityAxisTraces();
            }
            else
            {
                Data = ViewerControl.ServerSession.GetTicOnGrid(ViewerControl.SelectedFileIndex, ViewerControl.Positive, minTime, maxTime, binCount);
                AdjustIntensityAxisTic();
            }
        }

        /// <summary>
        /// Background of the pane wrapper only; the axes and margins follow BackColor instead.
        /// </summary>
        public System.Drawing.Color FillColor
        {
            get { return chromatogramPaneControl.BackColor; }
            set { chromatogramPaneControl.BackColor = value; }
        }

        /// <summary>
        /// Propagates to the three axes (converted to Color2) and to the layout panel so the
        /// margins around the pane match.
        /// </summary>
        public override System.Drawing.Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                if (topAxis != null)
                    topAxis.BackColor = value.ToColor2();
                if (bottomAxis != null)
                    bottomAxis.BackColor = value.ToColor2();
                if (leftAxis != null)
                    leftAxis.BackColor = value.ToColor2();
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }
        /// <summary>
        /// This and the axis styling properties below read from the bottom axis and write the same
        /// value to all three axes; widths are narrowed to float.
        /// </summary>
        public Color2 LineColor
        {
            get
            {
                return bottomAxis.ForeColor;
            }
            set
            {
                if (topAxis != null)
                    topAxis.ForeColor = value;
                if (bottomAxis != null)
                    bottomAxis.ForeColor = value;
                if (leftAxis != null)
                    leftAxis.ForeColor = value;
            }
        }


        public double LineWidth
        {
            get
            {
                return bottomAxis.LineWidth;
            }
            set
            {
                topAxis.LineWidth = (float)value;
                bottomAxis.LineWidth = (float)value;
                leftAxis.LineWidth = (float)value;
            }
        }

        public int MajorTickLength
        {
            get
            {
                return bottomAxis.MajorTickLength;
            }
            set
            {
                topAxis.MajorTickLength = value;
                bottomAxis.MajorTickLength = value;
                leftAxis.MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get
            {
                return bottomAxis.MinorTickLength;
            }
            set
            {
                topAxis.MinorTickLength = value;
                bottomAxis.MinorTickLength = value;
                leftAxis.MinorTickLength = value;
            }
        }

        public double MajorTickLineWidth
        {
            get
            {
                return bottomAxis.MajorTickLineWidth;
            }
            set
            {
                topAxis.MajorTickLineWidth = (float)value;
                bottomAxis.MajorTickLineWidth = (float)value;
                leftAxis.MajorTickLineWidth = (float)value;
            }
        }

        public double MinorTickLineWidth
        {
            get
            {
                return bottomAxis.MinorTickLineWidth;
            }
            set
            {
                topAxis.MinorTickLineWidth = (float)value;
                bottomAxis.MinorTickLineWidth = (float)value;
                leftAxis.MinorTickLineWidth = (float)value;
            }
        }

        public Font NumbersFont
        {
            get { return bottomAxis.numbersFont; }
            set
            {
                topAxis.numbersFont = value;
                bottomAxis.numbersFont = value;
                leftAxis.numbersFont = value;
            }
        }

        public Font LabelFont
        {
            get { return bottomAxis.labelFont; }
            set
            {
                topAxis.labelFont = value;
                bottomAxis.labelFont = value;
                leftAxis.labelFont = value;
            }
        }

        /// <summary>
        /// Repaints the pane from the existing caches without clearing them, unlike RefreshPlot.
        /// </summary>
        public void InvalidateImage()
        {
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Mirrors a top-axis zoom onto the bottom axis; only the axis is redrawn here, while
        /// UpdateZoomHorizontal handles the pane.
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
        /// Runs for zooms from either axis. XMin/XMax are set before FireZoomChanged so listeners
        /// receive the new range, and the caches are cleared so the repaint requests bins for it.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            ChromatogramPanel.XMin = min;
            ChromatogramPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Affects only the two horizontal axes; the intensity axis is set from the data in the
        /// Adjust methods.
        /// </summary>
        public void UpdateRange(double min, double max, bool full)
        {
            if (topAxis != null)
                topAxis.UpdateRange(min, max, full);
            if (bottomAxis != null)
                bottomAxis.UpdateRange(min, max, full);
        }
        public void WidenRange(double min, double max, bool full)
        {
            if (topAxis != null)
                topAxis.WidenRange(min, max, full);
            if (bottomAxis != null)
                bottomAxis.WidenRange(min, max, full);
        }

        public void FireZoomChanged()
        {
            if (OnZoomChange != null) OnZoomChange(this, ChromatogramPanel.XMin, ChromatogramPanel.XMax);
        }
    }
}
