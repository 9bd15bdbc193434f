using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Graph.Base;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The MS spectrum of the selected MS1 scan: intensity over m/z, drawn as sticks, lines, or lines and
    /// points. The m/z axis is zoomable (dragging on it, the zoom buttons, or the MS map's zoom); the data
    /// are fetched anew for each zoom range, one bin per pixel column, from the session's map values at
    /// the retention time of the scan.
    /// </summary>
    public class Ms1SpectrumViewer : UserControl {
        /// <summary>
        /// Sticks draw a vertical line from the baseline for each positive bin. Lines join
        /// consecutive bins, zeros included. LinesAndPoints also puts a 4-pixel dot on each
        /// positive bin.
        /// </summary>
        private enum Style {
            Sticks,
            Lines,
            LinesAndPoints
        }

        private readonly NumericAxisView bottomAxis;
        private readonly NumericAxisView leftAxis;
        private readonly BasicControl bottomAxisControl;
        private readonly BasicControl leftAxisControl;
        private readonly BasicControl paneControl;
        private readonly SpectrumPane pane;
        private double[][] data;
        private Style style = Style.Sticks;
        private bool logarithmic;

        public ViewerControl ViewerControl { get; set; }
        public double MaxIntensity { get; set; } = double.NaN;
        public bool FixedScale { get; set; }
        public event ZoomChangeHandler OnZoomChange;

        /// <summary>
        /// The left column of the grid (60 px) holds the intensity axis and the bottom row (45 px)
        /// holds the m/z axis. The pane takes the rest.
        /// </summary>
        public Ms1SpectrumViewer() {
            bottomAxis = new NumericAxisView {
                Positioning = AxisPositioning.Bottom, ZoomType = AxisZoomType.ZoomableNoFixed, Text = "m/z"
            };
            leftAxis = new NumericAxisView {
                Positioning = AxisPositioning.Left, ZoomType = AxisZoomType.Fixed, Text = "Intensity", Reverse = true
            };
            pane = new SpectrumPane(this);
            bottomAxisControl = BasicControl.CreateControl(bottomAxis);
            leftAxisControl = BasicControl.CreateControl(leftAxis);
            paneControl = BasicControl.CreateControl(pane);
            TableLayoutPanel grid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0)};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            foreach (Control c in new Control[] {bottomAxisControl, leftAxisControl, paneControl}) {
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0);
            }
            grid.Controls.Add(leftAxisControl, 0, 0);
            grid.Controls.Add(paneControl, 1, 0);
            grid.Controls.Add(bottomAxisControl, 1, 1);
            Controls.Add(grid);
            // Dropping the data makes the next paint fetch the spectrum again for the new m/z
            // range. Listeners hear of the zoom only after that.
            bottomAxis.OnZoomChange += (sender, min, max) => {
                InvalidateData();
                pane.Invalidate();
                OnZoomChange?.Invoke(this, min, max);
            };
            // The number of bins equals the pane width in pixels, so data fetched for the old
            // width no longer fits.
            paneControl.SizeChanged += (sender, args) => InvalidateData();
            ResizeRedraw = true;
        }

        /// <summary>
        /// data[0] holds the m/z values and data[1] the intensities. Setting it rescales the intensity axis
        /// (unless the scale is fixed) and repaints.
        /// </summary>
        public double[][] Data {
            get => data;
            set {
                // Null leaves the intensity axis and the display as they are. The next paint of
                // the pane asks for new data.
                data = value;
                if (data == null) {
                    return;
                }
                AdjustIntensityAxis();
                InvalidatePlot();
            }
        }

        public bool Logarithmic {
            get => logarithmic;
            set {
                logarithmic = value;
                // Without data there is nothing to rescale. The repaint still draws any data
                // fetched later on the new scale.
                if (data != null) {
                    AdjustIntensityAxis();
                }
                InvalidatePlot();
            }
        }

        public Color FillColor {
            get => paneControl.BackColor;
            set {
                paneControl.BackColor = value;
                // The control and the pane each keep their own background, so both are set.
                pane.BackColor = value.ToColor2();
            }
        }

        public Color2 LineColor {
            get => bottomAxis.ForeColor;
            set {
                // The getter reads only the bottom axis. The setter keeps both axes and the pane
                // in step.
                SetOnAxes(a => a.ForeColor = value);
                pane.ForeColor = value;
            }
        }

        public float LineWidth {
            get => bottomAxis.LineWidth;
            set => SetOnAxes(a => a.LineWidth = value);
        }

        public int MajorTickLength {
            get => bottomAxis.MajorTickLength;
            set => SetOnAxes(a => a.MajorTickLength = value);
        }

        public int MinorTickLength {
            get => bottomAxis.MinorTickLength;
            set => SetOnAxes(a => a.MinorTickLength = value);
        }

        public float MajorTickLineWidth {
            get => bottomAxis.MajorTickLineWidth;
            set => SetOnAxes(a => a.MajorTickLineWidth = value);
        }

        public float MinorTickLineWidth {
            get => bottomAxis.MinorTickLineWidth;
            set => SetOnAxes(a => a.MinorTickLineWidth = value);
        }

        public Font2 NumbersFont {
            get => bottomAxis.numbersFont;
            set => SetOnAxes(a => a.numbersFont = value);
        }

        public Font2 LabelFont {
            get => bottomAxis.labelFont;
            set => SetOnAxes(a => a.labelFont = value);
        }

        public string XLabel {
            get => bottomAxis.Text;
            set => bottomAxis.Text = value;
        }

        public string YLabel {
            get => leftAxis.Text;
            set => leftAxis.Text = value;
        }

        public void SelectStyleSticks() => SelectStyle(Style.Sticks);
        public void SelectStyleLines() => SelectStyle(Style.Lines);
        public void SelectStyleLinesAndPoints() => SelectStyle(Style.LinesAndPoints);

        private void SelectStyle(Style s) {
            style = s;
            InvalidatePlot();
        }

        /// <summary>Applies a setting to both axes alike.</summary>
        private void SetOnAxes(Action<NumericAxisView> set) {
            set(bottomAxis);
            set(leftAxis);
        }

        public double GetMinX() => bottomAxis.ZoomMin;
        public double GetMaxX() => bottomAxis.ZoomMax;

        public void GetZoom(out double min, out double max) {
            min = bottomAxis.ZoomMin;
            max = bottomAxis.ZoomMax;
        }

        /// <summary>
        /// Shows the m/z range [min, max] without reporting it back through OnZoomChange.
        /// </summary>
        public void SetZoom(double min, double max) {
            // A NaN bound leaves the zoom unchanged. Bounds given in reverse order are swapped.
            if (double.IsNaN(min) || double.IsNaN(max)) {
                return;
            }
            bottomAxis.ZoomMin = Math.Min(min, max);
            bottomAxis.ZoomMax = Math.Max(min, max);
            InvalidateData();
            InvalidatePlot();
        }

        public void WidenRange(double min, double max, bool full) {
            bottomAxis.WidenRange(min, max, full);
            InvalidateData();
            InvalidatePlot();
        }

        /// <summary>
        /// This only drops the spectrum and does not repaint. The pane fetches new data at its next
        /// paint.
        /// </summary>
        public void InvalidateData() {
            data = null;
        }

        public void MoveLeft() => bottomAxis.MoveDown(paneControl.Width);
        public void MoveRight() => bottomAxis.MoveUp(paneControl.Width);
        public void ZoomIn() => bottomAxis.ZoomIn(paneControl.Width);
        public void ZoomOut() => bottomAxis.ZoomOut(paneControl.Width);
        public void FullRange() => bottomAxis.FullZoom();

        /// <summary>
        /// Nothing happens at the first scan or when no scan is selected (index -1).
        /// </summary>
        public void GoToPreviousScan() {
            if (ViewerControl != null && ViewerControl.SelectedMs1Index > 0) {
                ViewerControl.SelectMs1(ViewerControl.SelectedMs1Index - 1);
            }
        }

        public void GoToNextScan() {
            // Nothing happens when no scan is selected. At the last scan the selection stays.
            if (ViewerControl == null || ViewerControl.SelectedMs1Index < 0) {
                return;
            }
            int last = LastScanIndex();
            if (ViewerControl.SelectedMs1Index < last) {
                ViewerControl.SelectMs1(ViewerControl.SelectedMs1Index + 1);
            }
        }

        public void GoToLastScan() {
            if (ViewerControl == null) {
                return;
            }
            int last = LastScanIndex();
            if (last >= 0) {
                ViewerControl.SelectMs1(last);
            }
        }

        /// <summary>
        /// Finds the scan at retention time double.MaxValue, used here as the last MS1 scan of the
        /// selected run and polarity. Returns -1 when there is no initialized session.
        /// </summary>
        private int LastScanIndex() {
            if (ViewerControl?.ServerSession == null || !ViewerControl.ServerSession.IsInitialized()) {
                return -1;
            }
            return ViewerControl.ServerSession.GetMs1IndexFromRt(ViewerControl.SelectedFileIndex, ViewerControl.Positive,
                double.MaxValue);
        }

        public void PropertiesButtonClick() {
            // The dialog opens with the current colors, tick sizes and fonts. Grid settings are
            // passed fixed and are not read back.
            PlanePropertiesForm form = new PlanePropertiesForm(Color2.LightGray, Color2.LightGray, GridType.None,
                GridType.None, 1, 1, FillColor.ToColor2(), BackColor.ToColor2(), LineColor, MajorTickLength,
                MajorTickLineWidth, MinorTickLength, MinorTickLineWidth, false, false, LineWidth,
                (int) Math.Round(NumbersFont.Size), NumbersFont.Bold, (int) Math.Round(LabelFont.Size), LabelFont.Bold,
                Color2.Black, Color2.Black, 1, 1, false, false);
            form.ShowDialog();
            // A cancelled dialog changes nothing.
            if (!form.Ok) {
                return;
            }
            FillColor = form.FillColor;
            LineColor = form.LineColor;
            MajorTickLength = form.MajorTickLength;
            MajorTickLineWidth = form.MajorTickLineWidth;
            MinorTickLength = form.MinorTickLength;
            MinorTickLineWidth = form.MinorTickLineWidth;
            LineWidth = form.LineWidth;
            // Font names are kept; only size and boldness come from the dialog.
            NumbersFont = new Font2(NumbersFont.Name, form.NumbersFontSize, form.NumbersFontBold ? FontStyle2.Bold : FontStyle2.Regular);
            LabelFont = new Font2(LabelFont.Name, form.TitleFontSize, form.TitleFontBold ? FontStyle2.Bold : FontStyle2.Regular);
            InvalidatePlot();
        }

        public void SaveAs() {
            ExportGraphics.ExportGraphic(this, "MsSpectrum");
        }

        /// <summary>
        /// Fetches the spectrum of MS1 scan ms1Index of run fileIndex between minX and maxX: the map
        /// values of the scan's retention time, one bin per pixel column of the plot.
        /// </summary>
        public void ProvideMs1Data(int ms1Index, int fileIndex, double minX, double maxX) {
            ViewerControl vc = ViewerControl;
            if (vc?.ServerSession == null || !vc.ServerSession.IsInitialized() || ms1Index < 0 || fileIndex < 0) {
                return;
            }
            // A missing or empty range falls back to the run's full range from GetRanges (its
            // first two values). If that is empty too, nothing is fetched.
            if (double.IsNaN(minX) || double.IsNaN(maxX) || maxX <= minX) {
                Tuple<double, double, double, double, double, double, double> ranges = vc.ServerSession.GetRanges(fileIndex);
                bottomAxis.WidenRange(ranges.Item1, ranges.Item2, true);
                minX = bottomAxis.ZoomMin;
                maxX = bottomAxis.ZoomMax;
                if (maxX <= minX) {
                    return;
                }
            }
            // There is one m/z bin per pixel column, and at least one bin when the pane has no
            // width yet.
            int bins = Math.Max(1, paneControl.Width);
            double rt = vc.ServerSession.GetMs1Rt(fileIndex, vc.Positive, ms1Index);
            // A window of ±1e-4 around the scan's retention time, with a single bin in that
            // direction, so the values cover only this scan's slice of the map.
            const double halfWindow = 1e-4;
            // Without an MS heat map, the MS view is used.
            VisibleData visibleData = vc.HeatMapMs?.VisibleData ?? VisibleData.Ms;
            double[,] values = vc.ServerSession.GetValues(bins, 1, minX, maxX, rt - halfWindow, rt + halfWindow,
                0, vc.RecalMasses, vc.RecalTimes, vc.ReadCentroids(VisibleData.Ms), 1, fileIndex, vc.Positive,
                vc.Iresolution, visibleData, vc.ZIndMin, vc.ZIndMax, vc.Resolution,
                vc.Wmodel.BasicParams.UseDotNetCore, 0);
            // When no values come back, data stays as it was (null after a zoom or resize), and
            // the pane shows nothing.
            if (values == null) {
                return;
            }
            // Columns are m/z bins. Rows are summed, and NaN cells count as zero. Each m/z is the
            // bin centre: for minX 400, maxX 500 and n 200, the bins are 0.5 wide, so mz[0] =
            // 400.25 and mz[199] = 499.75.
            int n = values.GetLength(1);
            int m = values.GetLength(0);
            double[] mz = new double[n];
            double[] intensity = new double[n];
            for (int i = 0; i < n; i++) {
                mz[i] = minX + (i + 0.5) * (maxX - minX) / n;
                for (int j = 0; j < m; j++) {
                    double v = values[j, i];
                    if (!double.IsNaN(v)) {
                        intensity[i] += v;
                    }
                }
            }
            // Going through the property rescales the intensity axis and repaints.
            Data = new[] {mz, intensity};
        }

        /// <summary>
        /// The axis runs from 0 to 5% above the highest transformed intensity: a maximum of 2000
        /// gives 2100, or 6.3 in log mode for 1e6. A positive MaxIntensity replaces the data
        /// maximum. All-zero data leaves the axis unchanged, and FixedScale keeps a scale once it
        /// is set.
        /// </summary>
        private void AdjustIntensityAxis() {
            double max = 0;
            foreach (double v in data[1]) {
                double w = Transform(v);
                if (w > max) {
                    max = w;
                }
            }
            if (!double.IsNaN(MaxIntensity) && MaxIntensity > 0) {
                max = Transform(MaxIntensity);
            }
            if (max <= 0) {
                return;
            }
            if (FixedScale && !double.IsNaN(leftAxis.TotalMax)) {
                return;
            }
            leftAxis.TotalMin = 0;
            leftAxis.TotalMax = max * 1.05;
            leftAxis.ZoomMin = 0;
            leftAxis.ZoomMax = max * 1.05;
            leftAxis.Invalidate();
        }

        /// <summary>
        /// Values up to 1 map to 0, so zero intensities never give a negative or infinite
        /// logarithm. For example, 1000 maps to 3.
        /// </summary>
        private double Transform(double v) {
            if (!logarithmic) {
                return v;
            }
            return v > 1 ? Math.Log10(v) : 0;
        }

        /// <summary>
        /// Control calls belong on the thread that created the control. From any other thread, the
        /// repaint is posted there with BeginInvoke.
        /// </summary>
        private void InvalidatePlot() {
            if (InvokeRequired) {
                BeginInvoke(new Action(() => Invalidate(true)));
            } else {
                Invalidate(true);
            }
        }

        private class SpectrumPane : BasicView {
            private readonly Ms1SpectrumViewer owner;

            public SpectrumPane(Ms1SpectrumViewer owner) {
                this.owner = owner;
            }

            public override void OnPaint(IGraphics g, int width, int height) {
                // Data dropped by a zoom or resize is requested again from the viewer control
                // here. If it is still null, nothing is drawn.
                if (owner.data == null) {
                    if (owner.ViewerControl != null && owner.ViewerControl.SelectedMs1Index >= 0) {
                        owner.ViewerControl.ProvideMs1Data();
                    }
                    if (owner.data == null) {
                        return;
                    }
                }
                double xmin = owner.bottomAxis.ZoomMin;
                double xmax = owner.bottomAxis.ZoomMax;
                double ymax = owner.leftAxis.ZoomMax;
                // A degenerate range on either axis would divide by zero below, so nothing is
                // drawn.
                if (double.IsNaN(xmin) || double.IsNaN(xmax) || xmax <= xmin || double.IsNaN(ymax) || ymax <= 0) {
                    return;
                }
                double[] mz = owner.data[0];
                double[] intensity = owner.data[1];
                Pen2 pen = new Pen2(ForeColor, 1);
                Brush2 brush = new Brush2(ForeColor);
                float prevX = float.NaN;
                float prevY = float.NaN;
                for (int i = 0; i < mz.Length; i++) {
                    // Points outside the zoom are skipped without resetting the previous point, so
                    // a line joins the visible points on either side.
                    if (mz[i] < xmin || mz[i] > xmax) {
                        continue;
                    }
                    // xmin maps to pixel 0 and xmax to width. Intensity 0 maps to the bottom row
                    // (height - 1) and ymax to row 0. With height 201 and ymax 100, a transformed
                    // value of 50 lands at y = 100.
                    float x = (float) ((mz[i] - xmin) / (xmax - xmin) * width);
                    float y = (float) (height - 1 - owner.Transform(intensity[i]) / ymax * (height - 1));
                    switch (owner.style) {
                        case Style.Sticks:
                            // Zero bins get no stick, while the line styles still pass through
                            // them.
                            if (intensity[i] > 0) {
                                g.DrawLine(pen, x, height - 1, x, y);
                            }
                            break;
                        default:
                            if (!float.IsNaN(prevX)) {
                                g.DrawLine(pen, prevX, prevY, x, y);
                            }
                            if (owner.style == Style.LinesAndPoints && intensity[i] > 0) {
                                g.FillEllipse(brush, x - 2, y - 2, 4, 4);
                            }
                            break;
                    }
                    prevX = x;
                    prevY = y;
                }
            }
        }
    }
}
