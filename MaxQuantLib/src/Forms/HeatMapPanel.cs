/*
 * Hosts a heat map inside a five-by-five table layout and keeps the zoom ranges of its parts in
 * step. Around the map sit four numeric axes, two info strips and two projection strips. The
 * constructor first builds the table and axes through InitializeComponent2, then creates the map
 * and strips and fills the middle rows and columns, which start at zero size. It wires each axis's
 * OnZoomChange to copy its range onto the opposite axis and onto the heat map. Zoom gestures on
 * the map come back through UpdateZoomFromMap as axis zooms. The left and bottom axes give the
 * current zoom window (MinX..MaxY) and the tics drawn on the map, and the top and right axes give
 * the total ranges after WidenRange.
 */
using System;
using System.Windows.Forms;
using MaxQuantLib.Data;
using MaxQuantLibS.Data;
using BaseLibS.Graph.Axis;
using BaseLibS.Graph.Base;
using BaseLibS.Graph;
using BaseLib.Forms.Base;
using BaseLib.Forms;
using BaseLib.Graphic;
using Utils;
using System.Drawing;


namespace MaxQuantLib.Forms
{
    public class HeatMapPanel : UserControl
    {
        /// <summary>
        /// Created in the constructor after InitializeComponent2 has run, so it is still null
        /// during that setup; OnResize and OnSizeChanged check for that.
        /// </summary>
        internal HeatMap heatMap;
       
        /// <summary>
        /// Host control that wraps the heat map; its pixel size (MainWidth, MainHeight) is the
        /// length that keyboard and menu zoom and move steps are measured against.
        /// </summary>
        private readonly BasicControl baseControl;

        /// <summary>
        /// The time strip sits in column 2 beside the map and runs vertically; the mass strip sits
        /// in row 2 under the map and runs horizontally.
        /// </summary>
        internal TimeInfoStrip timeInfoStrip;
        internal MassInfoStrip massInfoStrip;
        /// <summary>
        /// projectionStripX sits in row 3 below the mass strip and gets the second array of
        /// SetProjections; projectionStripY sits in column 1 and gets the first.
        /// </summary>
        internal ProjectionStrip projectionStripX;
        internal ProjectionStrip projectionStripY;
        /// <summary>
        /// Columns run left axis, Y projection, time strip, map, right axis, and rows run top axis,
        /// map, mass strip, X projection, bottom axis. Only the map's row and column are
        /// percent-sized, so they take all the space that is left.
        /// </summary>
        private TableLayoutPanel tableLayoutPanel1;
        /// <summary>
        /// The left and bottom axes are configurable and zoomable. Their ZoomMin and ZoomMax are
        /// what MinX, MaxX, MinY and MaxY report, and their tics are what the heat map draws.
        /// </summary>
        internal NumericAxisView leftAxis;
        private NumericAxisView rightAxis;
        /// <summary>
        /// The top and right axes are not configurable and use the Indicate zoom type. WidenRange
        /// takes the map's total ranges from them, and XLabel and YLabel give them titles with "
        /// (full)" appended.
        /// </summary>
        private NumericAxisView topAxis;
        private NumericAxisView bottomAxis;
        /// <summary>
        /// Wrapper controls whose pixel sizes are passed to GetTics and GetLength, so tic spacing
        /// follows the space each axis actually gets in the grid.
        /// </summary>
        private BasicControl bottomAxisControl;
        private BasicControl leftAxisControl;
        private BasicControl topAxisControl;
        private BasicControl rightAxisControl;
        /// <summary>
        /// Raised from UpdateZoomHorizontal whenever the top or bottom axis reports a zoom change;
        /// SetHorizontalRange does not raise it.
        /// </summary>
        public event ZoomChangeHandler OnHorizontalZoomChange;
        /// <summary>
        /// Raised from UpdateZoomVertical for either vertical axis, and from SetVerticalRange with
        /// a null source.
        /// </summary>
        public event ZoomChangeHandler OnVerticalZoomChange;

        /// <summary>
        /// Owns the color scale shared with the heat map; the constructor hands its ColorScale to
        /// the map and repaints the map whenever the scale changes.
        /// </summary>
        internal readonly ColorsForm colorsForm = new ColorsForm();
        /// <summary>
        /// These sizes are read only in the constructor, so a change affects panels created
        /// afterwards. With the defaults, the info strip column and row are 8 pixels and the
        /// projection column and row are 25 pixels.
        /// </summary>
        public static double infoStripWidth = 8;
        public static double projectionWidth = 25;
        public static double axisWidth = 37;

        /// <summary>
        /// Each width sets the absolute size of the outer grid row or column that holds that axis;
        /// for example, axisWidthLeft sizes column 0 and axisWidthBottom sizes row 4.
        /// </summary>
        public HeatMapPanel(double axisWidthTop, double axisWidthBottom, double axisWidthLeft, double axisWidthRight)
        {
            // Must run first, because it creates the four axes and the table that the rest of the
            // constructor configures and fills.
            InitializeComponent2(axisWidthTop, axisWidthBottom, axisWidthLeft, axisWidthRight);

            // Heat Map
            heatMap = new HeatMap()
            {
                Debug = BuildType.debug,
                heatMapViewer = this,
                BackColor = Color2.White,
                ForeColor = Color2.FromArgb(0, 102, 204),
                IndicatorColor = Color2.Transparent,
                MouseMode = ZoomablePlaneMouseMode.Zoom
            };
            // Zoom gestures on the map come back through UpdateZoomFromMap, and requests to redraw
            // the strips come through InvalidateDependants.
            heatMap.OnZoomChange += UpdateZoomFromMap;
            heatMap.OnInvalidateDependants += InvalidateDependants;

            // The map keeps a back-reference to its host control; the same control is placed in
            // cell (3, 1) below.
            baseControl = BasicControl.CreateControl(heatMap);
            heatMap.control = baseControl;

            timeInfoStrip = new TimeInfoStrip
            {
                BackColor = BaseLibS.Graph.Color2.WhiteSmoke
            };
            massInfoStrip = new MassInfoStrip
            {
                BackColor = BaseLibS.Graph.Color2.WhiteSmoke
            };
            // The time strip runs vertically beside the map and the mass strip horizontally under
            // it; the projection strips below follow the same scheme.
            timeInfoStrip.Horizontal = false;
            massInfoStrip.Horizontal = true;
            projectionStripY = new ProjectionStrip
            {
                BackColor = BaseLibS.Graph.Color2.WhiteSmoke
            };
            projectionStripX = new ProjectionStrip
            {
                BackColor = BaseLibS.Graph.Color2.WhiteSmoke
            };
            projectionStripY.Horizontal = false;
            projectionStripX.Horizontal = true;

            // The bottom and left axes are the interactive pair: they are configurable and use the
            // Zoom type. The left axis is reversed. The top and right axes below get the Indicate
            // type and no configuration.
            bottomAxis.Configurable = true;
            bottomAxis.Positioning = AxisPositioning.Bottom;
            bottomAxis.Reverse = false;
            bottomAxis.ZoomType = AxisZoomType.Zoom;

            leftAxis.Configurable = true;
            leftAxis.Positioning = AxisPositioning.Left;
            leftAxis.Reverse = true;
            leftAxis.ZoomType = AxisZoomType.Zoom;

            topAxis.Configurable = false;
            topAxis.Positioning = AxisPositioning.Top;
            topAxis.Reverse = false;
            topAxis.ZoomType = AxisZoomType.Indicate;

            rightAxis.Configurable = false;
            rightAxis.Positioning = AxisPositioning.Right;
            rightAxis.Reverse = true;
            rightAxis.ZoomType = AxisZoomType.Indicate;

            // Each pair wires an axis to its partner on the opposite side and then to the heat
            // map. A change on top goes into the bottom axis (UpdateZoomBottom), a change on
            // bottom into top (UpdateZoomTop), right into left (UpdateZoomRight) and left into
            // right (UpdateZoomLeft). The second handler of each pair pushes the range to the map
            // and raises the public event.
            topAxis.OnZoomChange += UpdateZoomBottom;
            topAxis.OnZoomChange += UpdateZoomHorizontal;
            bottomAxis.OnZoomChange += UpdateZoomTop;
            bottomAxis.OnZoomChange += UpdateZoomHorizontal;
            rightAxis.OnZoomChange += UpdateZoomRight;
            rightAxis.OnZoomChange += UpdateZoomVertical;
            leftAxis.OnZoomChange += UpdateZoomLeft;
            leftAxis.OnZoomChange += UpdateZoomVertical;

            // All four strips are bound to the same heat map instance.
            timeInfoStrip.HeatMap = heatMap;
            massInfoStrip.HeatMap = heatMap;
            projectionStripX.HeatMap = heatMap;
            projectionStripY.HeatMap = heatMap;

            // The map and the panel share colorsForm's scale object, so edits to the scale reach
            // the map without any copying.
            heatMap.ColorScale = colorsForm.ColorScale;
            // Cells are given as (column, row). The zero-size styles that InitializeComponent2
            // made for columns 1-2 and rows 2-3 are replaced here. For example, column 2 becomes
            // infoStripWidth (8) pixels wide for the time strip, and row 3 becomes projectionWidth
            // (25) pixels high for the X projection.
            tableLayoutPanel1.Controls.Add(baseControl, 3, 1);
            tableLayoutPanel1.ColumnStyles[2] = new ColumnStyle(SizeType.Absolute, (float)infoStripWidth);
            tableLayoutPanel1.Controls.Add(BasicControl.CreateControl(timeInfoStrip), 2, 1);
            tableLayoutPanel1.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, (float)projectionWidth);
            tableLayoutPanel1.Controls.Add(BasicControl.CreateControl(projectionStripY), 1, 1);
            tableLayoutPanel1.RowStyles[2] = new RowStyle(SizeType.Absolute, (float)infoStripWidth);
            tableLayoutPanel1.Controls.Add(BasicControl.CreateControl(massInfoStrip), 3, 2);
            tableLayoutPanel1.RowStyles[3] = new RowStyle(SizeType.Absolute, (float)projectionWidth);
            tableLayoutPanel1.Controls.Add(BasicControl.CreateControl(projectionStripX), 3, 3);

            // Any change on the shared scale repaints the map through UpdateColor.
            colorsForm.ColorScale.OnColorChange += UpdateColor;
        }

        /// <summary>
        /// Setup that runs before the heat map exists. It creates the table and four axes, places
        /// the axes in the outer cells, and leaves columns 1-2 and rows 2-3 at zero size until the
        /// constructor fills them.
        /// </summary>
        private void InitializeComponent2(double axisWidthTop, double axisWidthBottom, double axisWidthLeft, double axisWidthRight)
        {
            tableLayoutPanel1 = new TableLayoutPanel();
            bottomAxis = new NumericAxisView();
            leftAxis = new NumericAxisView();
            topAxis = new NumericAxisView();
            rightAxis = new NumericAxisView();
            // Layout is suspended on both the table and the panel while children and styles are
            // added, and resumed at the end without forcing a layout pass.
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.BackColor = System.Drawing.Color.Transparent;
            // The five column styles must be added in this order, because the constructor later
            // replaces ColumnStyles[1] and [2] by index.
            tableLayoutPanel1.ColumnCount = 5;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)axisWidthLeft));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)axisWidthRight));
            bottomAxisControl = BasicControl.CreateControl(bottomAxis);
            leftAxisControl = BasicControl.CreateControl(leftAxis);
            topAxisControl = BasicControl.CreateControl(topAxis);
            rightAxisControl = BasicControl.CreateControl(rightAxis);
            tableLayoutPanel1.Controls.Add(bottomAxisControl, 3, 4);
            tableLayoutPanel1.Controls.Add(leftAxisControl, 0, 1);
            tableLayoutPanel1.Controls.Add(topAxisControl, 3, 0);
            tableLayoutPanel1.Controls.Add(rightAxisControl, 4, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 5;
            // Likewise, the constructor replaces RowStyles[2] and [3] by index, so this order of
            // five row styles must be kept.
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, (float)axisWidthTop));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, (float)axisWidthBottom));
            tableLayoutPanel1.Size = new System.Drawing.Size(714, 695);
            tableLayoutPanel1.TabIndex = 2;
            // 
            // bottomAxis
            // 
            bottomAxis.BackColor = BaseLibS.Graph.Color2.White;
            // Sets the control font; the numbersFont and labelFont fields, exposed by NumbersFont
            // and LabelFont, are set separately.
            bottomAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8F, BaseLibS.Graph.FontStyle2.Regular);
            bottomAxis.ForeColor = Color2.Black;
            // 
            // leftAxis
            //
            leftAxis.BackColor = BaseLibS.Graph.Color2.White;
            leftAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8F, BaseLibS.Graph.FontStyle2.Regular);
            leftAxis.ForeColor = Color2.Black;
            // 
            // topAxis
            //
            topAxis.BackColor = BaseLibS.Graph.Color2.White;
            topAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8F, BaseLibS.Graph.FontStyle2.Regular);
            topAxis.ForeColor = Color2.Black;
            // 
            // rightAxis
            //
            rightAxis.BackColor = BaseLibS.Graph.Color2.White;
            rightAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8F, BaseLibS.Graph.FontStyle2.Regular);
            rightAxis.ForeColor = Color2.Black;
            // 
            // HeatMapPanel
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            // Goes through the BackColor override below, which also colors the four axes and the
            // table. It must therefore come after their creation above, or it would throw a
            // NullReferenceException.
            BackColor = System.Drawing.Color.White;
            Controls.Add(tableLayoutPanel1);
            Name = "PlaneViewer";
            // Setting Size can raise Resize and SizeChanged before the constructor has created the
            // heat map, which is why both handlers return early when heatMap is null.
            Size = new System.Drawing.Size(714, 695);
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// The same scale object that the heat map was given in the constructor.
        /// </summary>
        internal ColorScale ColorScale
        {
            get { return colorsForm.ColorScale; }
        }

        /// <summary>
        /// Handler for color scale changes. It marks the map's image stale first, so the repaint
        /// that follows rebuilds it with the new colors.
        /// </summary>
        private void UpdateColor()
        {
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }


        /// <summary>
        /// Binds caller actions to the public zoom events and hands the viewer control to the map
        /// and all four strips. Each call adds another pair of handlers. The sender is dropped, so
        /// the actions receive only min and max. This panel's own ViewerControl property is not set
        /// here.
        /// </summary>
        internal void Init(Action<double, double> updateZoomHorizontal, Action<double, double> updateZoomVertical, 
            ViewerControl viewerControl)
        {
            this.OnHorizontalZoomChange += new ZoomChangeHandler(delegate (object x, double y, double z)
              { updateZoomHorizontal(y, z); });
            this.OnVerticalZoomChange += new ZoomChangeHandler(delegate (object x, double y, double z)
              { updateZoomVertical(y, z); });

            heatMap.ViewerControl = viewerControl;
            timeInfoStrip.ViewerControl = viewerControl;
            massInfoStrip.ViewerControl = viewerControl;
            projectionStripX.ViewerControl = viewerControl;
            projectionStripY.ViewerControl = viewerControl;
        }

        /// <summary>
        /// Copies the current zoom of the left and bottom axes into the map's window; unlike
        /// SetWindowToZoom, it does not repaint the map.
        /// </summary>
        public void SetWindowFromView()
        {
            heatMap.WindowXMin = MinX;
            heatMap.WindowXMax = MaxX;
            heatMap.WindowYMin = MinY;
            heatMap.WindowYMax = MaxY;
        }
        #region View Params
        #region Font

        /// <summary>
        /// The getter reports the bottom axis only, and the setter writes the same font object to
        /// all four axes; the same pattern holds for the other axis properties below.
        /// </summary>
        public BaseLibS.Graph.Font2 NumbersFont
        {
            get
            {
                return bottomAxis.numbersFont;
            }
            set
            {
                topAxis.numbersFont = value;
                bottomAxis.numbersFont = value;
                leftAxis.numbersFont = value;
                rightAxis.numbersFont = value;
            }
        }

        public BaseLibS.Graph.Font2 LabelFont
        {
            get
            {
                return bottomAxis.labelFont;
            }
            set
            {
                topAxis.labelFont = value;
                bottomAxis.labelFont = value;
                leftAxis.labelFont = value;
                rightAxis.labelFont = value;
            }
        }
        #endregion

        #region AxesProps

        public BaseLibS.Graph.Color2 LineColor
        {
            get { return bottomAxis.ForeColor; }
            set
            {
                topAxis.ForeColor = value;
                bottomAxis.ForeColor = value;
                leftAxis.ForeColor = value;
                rightAxis.ForeColor = value;
            }
        }

        /// <summary>
        /// The value passes through float on the way to the axes, so the value read back is the
        /// float-rounded form of what was set.
        /// </summary>
        public double LineWidth
        {
            get { return bottomAxis.LineWidth; }
            set
            {
                topAxis.LineWidth = (float)value;
                bottomAxis.LineWidth = (float)value;
                leftAxis.LineWidth = (float)value;
                rightAxis.LineWidth = (float)value;
            }
        }
        public int MajorTickLength
        {
            get { return bottomAxis.MajorTickLength; }
            set
            {
                topAxis.MajorTickLength = value;
                bottomAxis.MajorTickLength = value;
                leftAxis.MajorTickLength = value;
                rightAxis.MajorTickLength = value;
            }
        }
        public int MinorTickLength
        {
            get { return bottomAxis.MinorTickLength; }
            set
            {
                topAxis.MinorTickLength = value;
                bottomAxis.MinorTickLength = value;
                leftAxis.MinorTickLength = value;
                rightAxis.MinorTickLength = value;
            }
        }
        public double MajorTickLineWidth
        {
            get { return bottomAxis.MajorTickLineWidth; }
            set
            {
                topAxis.MajorTickLineWidth = (float)value;
                bottomAxis.MajorTickLineWidth = (float)value;
                leftAxis.MajorTickLineWidth = (float)value;
                rightAxis.MajorTickLineWidth = (float)value;
            }
        }
        public double MinorTickLineWidth
        {
            get { return bottomAxis.MinorTickLineWidth; }
            set
            {
                topAxis.MinorTickLineWidth = (float)value;
                bottomAxis.MinorTickLineWidth = (float)value;
                leftAxis.MinorTickLineWidth = (float)value;
                rightAxis.MinorTickLineWidth = (float)value;
            }
        }

        /// <summary>
        /// Applies the color to the panel, its table and all four axes (converted to Color2). The
        /// heat map background is not touched here; Configure sets it separately.
        /// </summary>
        public override System.Drawing.Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                topAxis.BackColor = value.ToColor2();
                bottomAxis.BackColor = value.ToColor2();
                leftAxis.BackColor = value.ToColor2();
                rightAxis.BackColor = value.ToColor2();
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// Stored value; Configure passes it to the properties form and stores the color the form
        /// returns.
        /// </summary>
        public BaseLibS.Graph.Color2 FillColor { get; set; }
        #endregion

        #region Titles
        /// <summary>
        /// The bottom axis gets the title as given and the top axis gets it with " (full)"
        /// appended. The getter reads the bottom title, so there is no suffix to strip.
        /// </summary>
        public string XLabel
        {
            get { return bottomAxis.Text; }
            set
            {
                topAxis.Text = value + " (full)";
                bottomAxis.Text = value;
            }
        }
        /// <summary>
        /// Same scheme for the vertical axes: the left axis gets the title and the right axis gets
        /// the title plus " (full)".
        /// </summary>
        public string YLabel
        {
            get { return leftAxis.Text; }
            set
            {
                rightAxis.Text = value + " (full)";
                leftAxis.Text = value;
            }
        }
        
        /// <summary>
        /// Reads the right axis title, where YLabel stored the title with its suffix. The setter
        /// writes the right title without a suffix, so it replaces what YLabel put there.
        /// </summary>
        public string ZLabel
        {
            get {
                string n = rightAxis.Text;
                if (n.Contains("full"))
                {
                    // Drops the last seven characters, the length of " (full)"; for example,
                    // "Intensity (full)" yields "Intensity".
                    return n.Substring(0, n.Length - " (full)".Length);
                }
                else
                {
                    return n;
                }
            }
            set { rightAxis.Text = value; }
        }
        #endregion
    
        #region Extreme values
        /// <summary>
        /// The current zoom window is read from the left (vertical) and bottom (horizontal) axes,
        /// not from the heat map's own zoom fields.
        /// </summary>
        public double MinY
        {
            get { return leftAxis.ZoomMin; }
        }
        public double MaxY
        {
            get { return leftAxis.ZoomMax; }
        }
        
        public double MinX
        {
            get { return bottomAxis.ZoomMin; }
        }
        public double MaxX
        {
            get { return bottomAxis.ZoomMax; }
        }
        #endregion
        #endregion

        #region MouseModes
        /// <summary>
        /// The axis mode goes to all four axes at once and the plane mode only to the map. The menu
        /// handlers near the end combine the two modes.
        /// </summary>
        public void SetMouseModes(AxisMouseMode axisMouseMode, ZoomablePlaneMouseMode zoomablePlaneMouseMode)
        {
            topAxis.MouseMode = axisMouseMode;
            rightAxis.MouseMode = axisMouseMode;
            bottomAxis.MouseMode = axisMouseMode;
            leftAxis.MouseMode = axisMouseMode;
            heatMap.MouseMode = zoomablePlaneMouseMode;
        }
        #endregion
        #region Zoom
        /// <summary>
        /// Does nothing when the bottom axis is not zoomable; SetVerticalZoom checks the left axis
        /// the same way.
        /// </summary>
        public void SetHorizontalZoom(double min, double max)
        {
            if (!bottomAxis.Zoomable)
            {
                return;
            }
            bottomAxis.SetZoom(min, max);
        }
        public void SetVerticalZoom(double min, double max)
        {
            if (!leftAxis.Zoomable)
            {
                return;
            }
            leftAxis.SetZoom(min, max);
        }
        #endregion

        /// <summary>
        /// Pixel size of the heat map control only, without axes or strips; zoom and move steps use
        /// it as the view length.
        /// </summary>
        public int MainWidth
        {
            get
            {
                return baseControl.Width;
            }
        }
        public int MainHeight
        {
            get
            {
                return baseControl.Height;
            }
        }

        /// <summary>
        /// Separate from the viewer control passed to Init. Only OnSizeChanged reads it, and it is
        /// assigned only from outside.
        /// </summary>
        public ViewerControl ViewerControl
        {
            get; set;
        }

        #region PlaneViewer

        /// <summary>
        /// Wo do not notify OnHorizontalZoomChange event,
        /// because ranges are fixed before full zoom.
        /// </summary>
        public void WidenRange(double xMin, double xMax, double yMin, double yMax, bool fullZoom)
        {
            // Only zoomable axes are widened, each called with false as its last argument. The
            // map's total Y and X ranges are then copied from the right and top axes, so the map
            // follows those axes even when an axis was skipped.
            if (rightAxis.Zoomable)
            {
                rightAxis.WidenRange(yMin, yMax, false);
            }
            if (leftAxis.Zoomable)
            {
                leftAxis.WidenRange(yMin, yMax, false);
            }
            heatMap.TotalYMin = rightAxis.TotalMin;
            heatMap.TotalYMax = rightAxis.TotalMax;

            if (topAxis.Zoomable)
            {
                topAxis.WidenRange(xMin, xMax, false);
            }
            if (bottomAxis.Zoomable)
            {
                bottomAxis.WidenRange(xMin, xMax, false);
            }
            heatMap.TotalXMin = topAxis.TotalMin;
            heatMap.TotalXMax = topAxis.TotalMax;
        }

        /// <summary>
        /// Recomputes the map's tics from the axis control sizes after a resize, because tic
        /// spacing depends on the pixels available.
        /// </summary>
        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            if (heatMap == null)
            {
                return;
            }
            if (bottomAxis != null)
            {
                heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            }
            if (leftAxis != null)
            {
                heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            }
            // The image is marked stale before the repaint, so the map is redrawn at the new size.
            heatMap.InvalidateImage();
            heatMap.Invalidate();
        }

        /// <summary>
        /// Paints the whole table, axes and strips included, onto the given graphics target.
        /// </summary>
        public void DoPaint(IGraphics g)
        {
            ExportGraphics.DoPaint(g, tableLayoutPanel1);
        }


        /// <summary>
        /// Registered on the top axis before UpdateZoomHorizontal, so the bottom axis already holds
        /// the new range when the map's zoom and tics are updated. Tics are always read from the
        /// bottom and left axes, whichever side changed.
        /// </summary>
        private void UpdateZoomBottom(object source, double min, double max)
        {
            bottomAxis.ZoomMin = min;
            bottomAxis.ZoomMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            bottomAxis.Invalidate();
        }
        /// <summary>
        /// Registered on the bottom axis; it copies the range into the top axis, the mirror of
        /// UpdateZoomBottom.
        /// </summary>
        private void UpdateZoomTop(object source, double min, double max)
        {
            topAxis.ZoomMin = min;
            topAxis.ZoomMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            topAxis.Invalidate();
        }
        /// <summary>
        /// Registered on the left axis; it writes the range into the right axis, and
        /// UpdateZoomRight below does the reverse.
        /// </summary>
        private void UpdateZoomLeft(object source, double min, double max)
        {
            rightAxis.ZoomMin = min;
            rightAxis.ZoomMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            rightAxis.Invalidate();
        }
        private void UpdateZoomRight(object source, double min, double max)
        {
            leftAxis.ZoomMin = min;
            leftAxis.ZoomMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            leftAxis.Invalidate();
        }
        /// <summary>
        /// Receives pixel ranges from the map: imin..imax for the horizontal direction and
        /// jmin..jmax for the vertical. In the relative case, each interactive axis turns its range
        /// into a zoom through SetZoomFromView, measured against the axis's own pixel length.
        /// </summary>
        private void UpdateZoomFromMap(int imin, int imax, int jmin, int jmax, bool relative)
        {
            if (relative)
            {
                if (leftAxis.Zoomable)
                {
                    leftAxis.SetZoomFromView(jmin, jmax, leftAxis.GetLength(leftAxisControl.Width, leftAxisControl.Height));
                }
                if (bottomAxis.Zoomable)
                {
                    bottomAxis.SetZoomFromView(imin, imax, bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height));
                }
                heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
                heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            }
            else
            {
                // In the non-relative case, the top and right axes are reset to full zoom instead;
                // their zoom handlers are the ones that carry changes over to the bottom and left
                // axes.
                if (rightAxis.Zoomable)
                {
                    rightAxis.FullZoom();
                }
                if (topAxis.Zoomable)
                {
                    topAxis.FullZoom();
                }
                heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
                heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            }
        }

        /// <summary>
        /// The second handler on both horizontal axes, so it runs for a change from either side. It
        /// sets the map's X zoom, refreshes the tics, repaints, and then forwards source, min and
        /// max to OnHorizontalZoomChange subscribers, such as those added by Init.
        /// </summary>
        private void UpdateZoomHorizontal(object source, double min, double max)
        {
            heatMap.ZoomXMin = min;
            heatMap.ZoomXMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            heatMap.Invalidate();
            if (OnHorizontalZoomChange != null)
            {
                OnHorizontalZoomChange(source, min, max);
            }
        }

        /// <summary>
        /// Vertical counterpart, bound to both the left and right axes.
        /// </summary>
        private void UpdateZoomVertical(object source, double min, double max)
        {
            heatMap.ZoomYMin = min;
            heatMap.ZoomYMax = max;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            heatMap.Invalidate();
            if (OnVerticalZoomChange != null)
            {
                OnVerticalZoomChange(source, min, max);
            }
        }

        /// <summary>
        /// Runs when the map asks its dependants to redraw. The time strip only repaints, while the
        /// mass strip also drops its data. The null checks matter because this handler is
        /// subscribed before the strips are created.
        /// </summary>
        private void InvalidateDependants()
        {
            if (timeInfoStrip != null)
            {
                timeInfoStrip.Invalidate();
            }
            if (massInfoStrip != null)
            {
                massInfoStrip.InvalidateData();
                massInfoStrip.Invalidate();
            }
        }

        /// <summary>
        /// Zooms both interactive axes by one step, measured against the map's pixel height and
        /// width; a non-zoomable axis is skipped while the other still zooms.
        /// </summary>
        internal void ZoomIn()
        {
            if (leftAxis.Zoomable)
            {
                leftAxis.ZoomIn(MainHeight);
            }
            if (bottomAxis.Zoomable)
            {
                bottomAxis.ZoomIn(MainWidth);
            }
        }
        internal void ZoomOut()
        {
            if (leftAxis.Zoomable)
            {
                leftAxis.ZoomOut(MainHeight);
            }
            if (bottomAxis.Zoomable)
            {
                bottomAxis.ZoomOut(MainWidth);
            }
        }
        /// <summary>
        /// Resets the right and top axes through SetZoomFromView, with a view running from -1 to
        /// the panel's Height or Width. The handlers on those axes carry any resulting zoom change
        /// to the left and bottom axes.
        /// </summary>
        internal void FullRanges()
        {
            if (rightAxis.Zoomable)
            {
                rightAxis.SetZoomFromView(-1, Height, rightAxis.GetLength(rightAxisControl.Width, rightAxisControl.Height));
            }
            if (topAxis.Zoomable)
            {
                topAxis.SetZoomFromView(-1, Width, topAxis.GetLength(topAxisControl.Width, topAxisControl.Height));
            }
        }

        /// <summary>
        /// The vertical directions are crossed: MoveUp calls the left axis's MoveDown and MoveDown
        /// calls its MoveUp. MoveLeft and MoveRight call the bottom axis's MoveDown and MoveUp
        /// directly. Each step is measured against the map's pixel size, and nothing moves when the
        /// axis is not zoomable.
        /// </summary>
        public void MoveUp()
        {
            if (!leftAxis.Zoomable)
            {
                return;
            }
            leftAxis.MoveDown(MainHeight);
        }
        public void MoveDown()
        {
            if (!leftAxis.Zoomable)
            {
                return;
            }
            leftAxis.MoveUp(MainHeight);
        }
        public void MoveLeft()
        {
            if (!bottomAxis.Zoomable)
            {
                return;
            }
            bottomAxis.MoveDown(MainWidth);
        }
        public void MoveRight()
        {
            if (!bottomAxis.Zoomable)
            {
                return;
            }
            bottomAxis.MoveUp(MainWidth);
        }
        internal void ZoomOutHorizontal()
        {
            if (!bottomAxis.Zoomable)
            {
                return;
            }
            bottomAxis.ZoomOut(MainWidth);
        }
        internal void ZoomOutVertical()
        {
            if (!leftAxis.Zoomable)
            {
                return;
            }
            leftAxis.ZoomOut(MainHeight);
        }

        /// <summary>
        /// Opens the plane properties dialog, seeded with the map's grid and zero-line settings,
        /// colors, tick settings, top and right axis visibility, and font sizes cast to int. Values
        /// are written back only when the dialog reports Ok. The map image is then rebuilt and the
        /// panel repainted with its children. The form is disposed in either case.
        /// </summary>
        internal void Configure()
        {
            PlanePropertiesForm planePropertiesForm = new PlanePropertiesForm(
                heatMap.HorizontalGridColor,
                heatMap.VerticalGridColor,
                heatMap.HorizontalGrid,
                heatMap.VerticalGrid,
                heatMap.HorizontalGridWidth,
                heatMap.VerticalGridWidth,
                FillColor,
                heatMap.BackColor,
                LineColor,
                MajorTickLength,
                (float)MajorTickLineWidth,
                MinorTickLength,
                (float)MinorTickLineWidth,
                topAxis.Visible,
                rightAxis.Visible,
                (float)LineWidth,
                (int)NumbersFont.Size,
                NumbersFont.Bold,
                (int)LabelFont.Size,
                LabelFont.Bold,
                heatMap.HorizontalZeroColor,
                heatMap.VerticalZeroColor,
                heatMap.HorizontalZeroWidth,
                heatMap.VerticalZeroWidth,
                heatMap.HorizontalZeroVisible,
                heatMap.VerticalZeroVisible);

            planePropertiesForm.ShowDialog(ParentForm);
            if (planePropertiesForm.Ok)
            {
                heatMap.HorizontalGrid = planePropertiesForm.HorizontalGrid;
                heatMap.VerticalGrid = planePropertiesForm.VerticalGrid;
                heatMap.HorizontalGridColor = planePropertiesForm.HorizontalGridColor;
                heatMap.VerticalGridColor = planePropertiesForm.VerticalGridColor;
                heatMap.HorizontalGridWidth = planePropertiesForm.HorizontalGridWidth;
                heatMap.VerticalGridWidth = planePropertiesForm.VerticalGridWidth;

                heatMap.HorizontalZeroColor = planePropertiesForm.HorizontalZeroColor;
                heatMap.VerticalZeroColor = planePropertiesForm.VerticalZeroColor;
                heatMap.HorizontalZeroWidth = planePropertiesForm.HorizontalZeroWidth;
                heatMap.VerticalZeroWidth = planePropertiesForm.VerticalZeroWidth;
                heatMap.HorizontalZeroVisible = planePropertiesForm.HorizontalZeroVisible;
                heatMap.VerticalZeroVisible = planePropertiesForm.VerticalZeroVisible;

                FillColor = planePropertiesForm.FillColor.ToColor2();
                LineColor = planePropertiesForm.LineColor;

                heatMap.BackColor = planePropertiesForm.BackgroundColor;
                // Visibility is set on the axis views themselves; their grid rows and columns keep
                // the absolute sizes set at construction.
                topAxis.Visible = planePropertiesForm.TopAxesVisible;
                rightAxis.Visible = planePropertiesForm.RightAxesVisible;
                MajorTickLength = planePropertiesForm.MajorTickLength;
                MajorTickLineWidth = planePropertiesForm.MajorTickLineWidth;
                MinorTickLength = planePropertiesForm.MinorTickLength;
                MinorTickLineWidth = planePropertiesForm.MinorTickLineWidth;
                LineWidth = planePropertiesForm.LineWidth;
                // Fonts are rebuilt from size and boldness only, so the family becomes Arial for
                // numbers and Arial Unicode MS for labels, whatever it was before.
                NumbersFont = new BaseLibS.Graph.Font2("Arial", planePropertiesForm.NumbersFontSize,
                    planePropertiesForm.NumbersFontBold ? BaseLibS.Graph.FontStyle2.Bold : BaseLibS.Graph.FontStyle2.Regular);
                LabelFont = new BaseLibS.Graph.Font2("Arial Unicode MS", planePropertiesForm.TitleFontSize,
                    planePropertiesForm.TitleFontBold ? BaseLibS.Graph.FontStyle2.Bold : BaseLibS.Graph.FontStyle2.Regular);
                heatMap.InvalidateImage();
                Invalidate(true);
            }
            planePropertiesForm.Dispose();
        }
        /// <summary>
        /// Arrow keys pan the view before the key is passed on. The base result is returned
        /// unchanged, so the key is not marked as handled here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Down:
                    MoveDown();
                    break;
                case Keys.Up:
                    MoveUp();
                    break;
                case Keys.Left:
                    MoveLeft();
                    break;
                case Keys.Right:
                    MoveRight();
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Each menu handler pairs an axis mouse mode with a map mouse mode. Only Move switches the
        /// axes away from Zoom; Select and DefineWindow change the map alone.
        /// </summary>
        internal void ZoomToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.Zoom);
        }

        internal void MoveToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Move, ZoomablePlaneMouseMode.Move);
        }

        internal void SelectToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.Select);
        }
        internal void DefineWindowToolStripMenu()
        {
            SetMouseModes(AxisMouseMode.Zoom, ZoomablePlaneMouseMode.DefineWindow);
        }

        /// <summary>
        /// Exports the whole table, so axes and strips appear in the output, with the file name
        /// suggested by the map.
        /// </summary>
        internal void SaveAs()
        {
            ExportGraphics.ExportGraphic(tableLayoutPanel1, heatMap.SuggestedExportName);
        }

        /// <summary>
        /// Zooms to the stored window. It returns when the map reports no window, and each axis
        /// skips the step on its own if it is not zoomable.
        /// </summary>
        internal void ZoomToWindow()
        {
            if (!heatMap.HasWindow)
            {
                return;
            }
            SetHorizontalZoom(heatMap.WindowXMin, heatMap.WindowXMax);
            SetVerticalZoom(heatMap.WindowYMin, heatMap.WindowYMax);
        }


        /// <summary>
        /// Edits the window through a modal dialog seeded with the current limits. The new limits
        /// are applied only when the dialog returns OK and none of the four is NaN, so a single NaN
        /// leaves all four limits unchanged.
        /// </summary>
        internal void DefineWindow()
        {
            DefineWindowForm defineWindowForm = new DefineWindowForm(heatMap.WindowXMin, heatMap.WindowXMax, heatMap.WindowYMin, heatMap.WindowYMax);

            if (defineWindowForm.ShowDialog() == DialogResult.OK)
            {
                double minX = defineWindowForm.MinX;
                double maxX = defineWindowForm.MaxX;
                double minY = defineWindowForm.MinY;
                double maxY = defineWindowForm.MaxY;
                if (!double.IsNaN(minX) && !double.IsNaN(maxX) && !double.IsNaN(minY) && !double.IsNaN(maxY))
                {
                    heatMap.WindowXMin = minX;
                    heatMap.WindowXMax = maxX;
                    heatMap.WindowYMin = minY;
                    heatMap.WindowYMax = maxY;
                    heatMap.Invalidate();
                }
            }
        }

        /// <summary>
        /// Same copy as SetWindowFromView, followed by a repaint of the map.
        /// </summary>
        internal void SetWindowToZoom()
        {
            heatMap.WindowXMin = MinX;
            heatMap.WindowXMax = MaxX;
            heatMap.WindowYMin = MinY;
            heatMap.WindowYMax = MaxY;
            heatMap.Invalidate();
        }

        /// <summary>
        /// Puts NaN in all four limits, which clears the window. DefineWindow never stores NaN, so
        /// clearing goes through this method.
        /// </summary>
        internal void DeleteWindow()
        {
            heatMap.WindowXMin = heatMap.WindowXMax = heatMap.WindowYMin = heatMap.WindowYMax = double.NaN;
            heatMap.Invalidate();
        }

        #endregion
        #region Form
        /// <summary>
        /// Forwards the panel's full size to the viewer control: SetSizeMs when the map shows Ms
        /// data, and SetSizeMsms for any other VisibleData value. Nothing is sent before the map
        /// exists or while ViewerControl is unset.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (heatMap == null) { return; }

            if (heatMap.VisibleData == VisibleData.Ms)
            {
                if ((ViewerControl != null) && (heatMap != null)) { ViewerControl.SetSizeMs(Width, Height); }
            }
            else
            {
                if ((ViewerControl != null) && (heatMap != null)) { ViewerControl.SetSizeMsms(Width, Height); }
            }
        }
        #endregion



        /// <summary>
        /// Resets both vertical axes and the map to the full range minVal..maxVal with no zoom.
        /// Both axes get the title name, without the " (full)" suffix. It then recomputes the tics,
        /// fully invalidates the map and raises OnVerticalZoomChange with a null source.
        /// </summary>
        public void SetVerticalRange(double minVal, double maxVal, string name)
        {
            rightAxis.TotalMin = minVal;
            rightAxis.ZoomMin = minVal;
            leftAxis.TotalMin = minVal;
            leftAxis.ZoomMin = minVal;
            rightAxis.TotalMax = maxVal;
            rightAxis.ZoomMax = maxVal;
            leftAxis.TotalMax = maxVal;
            leftAxis.ZoomMax = maxVal;
            leftAxis.Text = name;
            rightAxis.Text = name;
            heatMap.TotalYMin = minVal;
            heatMap.TotalYMax = maxVal;
            heatMap.ZoomYMin = minVal;
            heatMap.ZoomYMax = maxVal;
            heatMap.XTics = bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            heatMap.YTics = leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
            heatMap.FullInvalidate();
            if (OnVerticalZoomChange != null)
            {
                OnVerticalZoomChange(null, minVal, maxVal);
            }
        }
        /// <summary>
        /// Horizontal counterpart that sets the same totals, zooms and titles. Unlike
        /// SetVerticalRange, it does not refresh tics, invalidate the map or raise
        /// OnHorizontalZoomChange.
        /// </summary>
        public void SetHorizontalRange(double minVal, double maxVal, string name)
        {
            bottomAxis.TotalMin = minVal;
            bottomAxis.ZoomMin = minVal;
            topAxis.TotalMin = minVal;
            topAxis.ZoomMin = minVal;
            bottomAxis.TotalMax = maxVal;
            bottomAxis.ZoomMax = maxVal;
            topAxis.TotalMax = maxVal;
            topAxis.ZoomMax = maxVal;
            heatMap.TotalXMin = minVal;
            heatMap.TotalXMax = maxVal;
            heatMap.ZoomXMin = minVal;
            heatMap.ZoomXMax = maxVal;
            topAxis.Text = name;
            bottomAxis.Text = name;
        }

        /// <summary>
        /// The first array goes to the vertical strip beside the map and the second to the
        /// horizontal strip below it.
        /// </summary>
        public void SetProjections(double [] proj0, double [] proj1)
        {
            projectionStripX.SetValues(proj1);
            projectionStripY.SetValues(proj0);
        }
    }
}
