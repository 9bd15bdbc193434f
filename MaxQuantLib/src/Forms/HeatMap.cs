/*
 * Renders a heat map of intensity over m/z (x) and retention time (y) for the raw file selected in
 * the owning ViewerControl. It adds a 100×100 overview inset, zoom, move and mode buttons, and
 * optional mass traces, a window rectangle and real-time markers. Painting drives the data flow:
 * OnPaint sees a missing grid and calls RecalcValues, whose worker thread fetches grids from the
 * server session, caches them by file path and requests another paint; that paint turns the grids
 * into back-buffer bitmaps and PaintOnGraphics composes them. Mouse handlers record a drag in the
 * four indicator fields and, on release, fire OnZoomChange, select MS2 scans or define a window.
 * Every zoom setter and every size change drops the cached grids so they are rebuilt for the new
 * view.
 */
using MaxQuantLib.Properties;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;
using MaxQuantLibS.Graph;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Realtime;

namespace MaxQuantLib.Forms
{
    public class HeatMap : BasicView
    {
        /// <summary>
        /// Smoothing amount passed to GetValues for both grids. Set it through Blur, which also
        /// drops the cached grids built with the old value.
        /// </summary>
        internal int blur;

        /// <summary>
        /// Hover and press states of the three button groups. Each mouse event computes a new state
        /// and compares it with these, so a tooltip change and a repaint happen only when a state
        /// actually changes.
        /// </summary>
        private ZoomButtonState zoomState = ZoomButtonState.Neutral;
        private MoveButtonState moveState = MoveButtonState.Neutral;
        private ModeButtonState modeState = ModeButtonState.Neutral;

        /// <summary>
        /// Tracks a drag that started inside the overview inset. While it reports moving,
        /// OnMouseDragged only repaints and leaves the indicator fields alone.
        /// </summary>
        private readonly NavigatorData navigatorData = new NavigatorData();

        /// <summary>
        /// Intensity grids for the main view and the overview, filled by the worker thread. A null
        /// main grid is what ValuesNeedRecalc reports and what makes OnPaint start a recomputation.
        /// </summary>
        private double[,] values;
        private double[,] overviewValues;

        /// <summary>
        /// Grids keyed by the raw file path of the selected file. InvalidateData(true) replaces
        /// both dictionaries, and every zoom setter, Blur and each size change call it. A cached
        /// grid is therefore reused only while zoom range, blur and pixel size stay the same.
        /// </summary>
        private Dictionary<string, double[,]> valuesBuffer = new Dictionary<string, double[,]>();
        private Dictionary<string, double[,]> overviewValuesBuffer = new Dictionary<string, double[,]>();
        /// <summary>
        /// Candidate m/z and time values, kept index-aligned with candidates by
        /// SetRealTimeCandidates. OnMouseMoved uses them for the tooltip hit test and reads the
        /// matching candidates entry by the same index.
        /// </summary>
        private readonly List<double> mzSeq = new List<double>();
        private readonly List<double> rtSeq = new List<double>();
        /// <summary>
        /// Either list may be null. PaintRealTimeSequencing draws candidates as blue plus markers
        /// and sequenced entries as red square outlines.
        /// </summary>
        private List<Candidate> candidates;
        private List<Candidate> sequenced;

        private double zoomXMin;
        /// <summary>
        /// Bounds of the user-defined window in model units. NaN in WindowXMin means no window is
        /// set, which HasWindow and OnPaint both test.
        /// </summary>
        public double WindowXMin { get; set; } = double.NaN;
        private double zoomXMax;
        public double WindowXMax { get; set; } = double.NaN;
        private double zoomYMin;
        public double WindowYMin { get; set; } = double.NaN;
        private double zoomYMax;
        public double WindowYMax { get; set; } = double.NaN;
        /// <summary>
        /// Drag rectangle in view pixels: point 1 is where the mouse went down and point 2 follows
        /// the drag. The value -1 marks no active gesture; IsDragging checks only the X pair, and
        /// OnPaint draws the indicator only when all four are set.
        /// </summary>
        private int indicatorX1 = -1;
        private int indicatorX2 = -1;
        private int indicatorY1 = -1;
        private int indicatorY2 = -1;

        private ToolStripStatusLabel statusLabel;

        /// <summary>
        /// Size of the last paint. The initial -1 makes the first paint count as a size change,
        /// which drops any grids.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;

        /// <summary>
        /// Bitmaps rendered from values and overviewValues; null means OnPaint must rebuild them.
        /// backBuffer is cleared by InvalidateImage, while overviewBackBuffer is cleared only by
        /// InvalidateOverview.
        /// </summary>
        private Bitmap2 backBuffer;
        private Bitmap2 overviewBackBuffer;
        /// <summary>
        /// Shown on control in OnMouseMoved at 20 pixels right of the pointer and hidden when no
        /// button is highlighted or the mouse leaves.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();

        /// <summary>
        /// When false, OnPaint skips the Loading text.
        /// </summary>
        private bool paintBackground = true;

        public VisibleData VisibleData { get; set; }

        public int DiaInd { get; set; }

        internal bool ShowTraces { get; set; }

        internal bool isLog = true;

        /// <summary>
        /// Worker that computes grids. Each RecalcValues call aborts the previous worker before
        /// starting a new one, and Dispose aborts it too.
        /// </summary>
        Thread recalcValuesThread;

        /// <summary>
        /// Both trace lists come from the server session for the current VisibleData and are null
        /// without a ViewerControl. PaintOnGraphics pairs them by index, one colour per trace.
        /// </summary>
        internal List<Color2> MassTraceColors => ViewerControl != null ? ServerSession.GetMassTraceColors(VisibleData) : null;

        internal List<double> MassTraces => ViewerControl != null ? ServerSession.GetMassTraces(VisibleData) : null;

        /// <summary>
        /// Both fall back to -1 when no viewer or session is attached. PaintOnGraphics treats a
        /// negative index as no selected scan and draws no line.
        /// </summary>
        private int SelectedMs1Index => ViewerControl?.SelectedMs1Index ?? -1;

        private int SelectedMs2Index => ViewerControl?.ServerSession.GetSelectedMs2Index() ?? -1;

        internal ViewerControl ViewerControl { get; set; }

        MaxQuantLibS.Base.IServerSessionProxy ServerSession => ViewerControl?.ServerSession;

        /// <summary>
        /// Write-only. Stores the value, drops grids and per-file caches, since those were computed
        /// with the old blur, and requests a repaint.
        /// </summary>
        public int Blur
        {
            set
            {
                blur = value;
                InvalidateData(true);
                Invalidate();
            }
        }

        /// <summary>
        /// Drops grids, caches and the main image so the next paint recomputes everything. The
        /// overview image is kept until InvalidateOverview is called.
        /// </summary>
        internal void FullInvalidate()
        {
            InvalidateData(true);
            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// Raised with a pixel rectangle (x min, x max, y min, y max) and a flag. FireZoom sends
        /// the normalised drag rectangle; FireMove sends a view-sized rectangle shifted by the
        /// drag.
        /// </summary>
        public event ViewZoom2DChangeHandler OnZoomChange;

        /// <summary>
        /// Raised at the start of every recomputation so that views depending on this one can
        /// refresh.
        /// </summary>
        public event Action OnInvalidateDependants;

        /// <summary>
        /// These three flags fall back to false without a viewer and are read on each GetValues and
        /// PaintOnBackBuffer call. A change therefore shows only after grids and images are
        /// rebuilt.
        /// </summary>
        private bool RecalTimes => ViewerControl != null && ViewerControl.RecalTimes;

        private bool ReadCentroids => ViewerControl != null && ViewerControl.ReadCentroids(VisibleData);

        private bool RecalMasses => ViewerControl != null && ViewerControl.RecalMasses;

        public ZoomablePlaneMouseMode MouseMode { get; set; }

        /// <summary>
        /// Fill colour of the rubber band drawn in OnPaint for zoom, select and define-window
        /// drags.
        /// </summary>
        public Color2 IndicatorColor { private get; set; }        
        
        public ColorScale ColorScale { get; set; }

        /// <summary>
        /// Full data range in model units, readable only inside this class. The zoom setters widen
        /// it so it always contains the bounds they set. MoveIntoRanges and the overview geometry
        /// read it.
        /// </summary>
        public double TotalXMin { private get; set; }
        public double TotalXMax { private get; set; }
        public double TotalYMin { private get; set; }
        public double TotalYMax { private get; set; }

        public Color2 HorizontalGridColor { get; set; }
        public Color2 VerticalGridColor { get; set; }
        public int HorizontalGridWidth { get; set; }
        public int VerticalGridWidth { get; set; }

        public Color2 HorizontalZeroColor { get; set; }
        public Color2 VerticalZeroColor { get; set; }
        public int HorizontalZeroWidth { get; set; }
        public int VerticalZeroWidth { get; set; }

        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }

        public double[][] XTics { get; set; }
        public double[][] YTics { get; set; }
        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }

        /// <summary>
        /// Panel that performs the button zoom and move actions and shows the projections.
        /// InvalidateData dereferences it, so it must be assigned before any zoom setter, Blur or
        /// FullInvalidate is used.
        /// </summary>
        internal HeatMapPanel heatMapViewer;

        bool overviewCollapsed = false;
        bool overviewTopRight = true;
        /// <summary>
        /// Control that the tooltips are shown on and hidden from.
        /// </summary>
        public BasicControl control;

        public virtual string SuggestedExportName => null;

        /// <summary>
        /// Marker shapes as offset paths: row 0 holds x offsets and row 1 the matching y offsets.
        /// DrawPath applies them around the marker's pixel position.
        /// </summary>
        static readonly int[][] unidentifiedMsmsSymbol;

        static readonly int[][] identifiedMsmsSymbol;        

        /// <summary>
        /// unidentifiedMsmsSymbol walks a vertical line from y -3 to +3, then a horizontal one from
        /// x -3 to +3, which gives a plus 7 pixels across. identifiedMsmsSymbol walks the 24 border
        /// points of the square from -3 to +3, which gives its outline.
        /// </summary>
        static HeatMap()
        {
            unidentifiedMsmsSymbol = new[] { new[] { 0, 0, 0, 0, 0, 0, 0, -3, -2, -1, +1, +2, +3 }, new[] { -3, -2, -1, 0, +1, +2, +3, 0, 0, 0, 0, 0, 0 } };
            identifiedMsmsSymbol = new[] { new[] { -3, -3, -3, -3, -3, -3, -3, -2, -1, 0, +1, +2, +3, +3, +3, +3, +3, +3, +3, +2, +1, 0, -1, -2 }, new[] { -3, -2, -1, 0, +1, +2, +3, +3, +3, +3, +3, +3, +3, +2, +1, 0, -1, -2, -3, -3, -3, -3, -3, -3 } };
        }

        /// <summary>
        /// Write-only hooks for the size of the last paint. Setting a value other than the next
        /// paint size makes OnPaint drop the grids and recompute them.
        /// </summary>
        public int PrevWidth
        {
            set => prevWidth = value;
        }

        public int PrevHeight
        {
            set => prevHeight = value;
        }

        /// <summary>
        /// Sets no grid lines, 1-pixel black zero lines, zoom as the starting mouse mode, empty
        /// point lists and RealTime NaN. heatMapViewer is not assigned here.
        /// </summary>
        public HeatMap()
        {
            VerticalGrid = GridType.None;
            HorizontalGrid = GridType.None;
            VerticalGridWidth = 1;
            HorizontalGridWidth = 1;
            VerticalGridColor = Color2.LightGray;
            HorizontalGridColor = Color2.LightGray;
            MouseMode = ZoomablePlaneMouseMode.Zoom;

            VerticalZeroWidth = 1;
            HorizontalZeroWidth = 1;
            VerticalZeroColor = Color2.Black;
            HorizontalZeroColor = Color2.Black;

            Times = new List<double>();
            Masses = new List<double>();

            RealTime = double.NaN;
        }
        /// <summary>
        /// True once a window is defined, either by dragging in define-window mode or by calling
        /// DefineWindow. A click in that mode resets it to NaN.
        /// </summary>
        public bool HasWindow => !double.IsNaN(WindowXMin);

        public bool PaintBackground
        {
            set => paintBackground = value;
        }

        public void SetStatusLabel(ToolStripStatusLabel statusLabel1)
        {
            statusLabel = statusLabel1;
        }

        /// <summary>
        /// Parallel lists of extra points that are passed to PaintOnBackBuffer. AddPoints appends
        /// to both so that equal indexes describe the same point.
        /// </summary>
        public List<double> Masses { get; }

        public List<double> Times { get; }

        public double RealTime { get; set; }

        /// <summary>
        /// Each zoom setter widens the matching total bound to include the new value (Min for lower
        /// bounds, Max for upper) and drops the cached grids; the repaint is left to the caller.
        /// Example: TotalXMin 100 and ZoomXMin set to 80 gives TotalXMin 80.
        /// </summary>
        public double ZoomXMin
        {
            get => zoomXMin;
            set
            {
                zoomXMin = value;
                TotalXMin = Math.Min(zoomXMin, TotalXMin);
                InvalidateData(true);
            }
        }

        public double ZoomXMax
        {
            get => zoomXMax;
            set
            {
                zoomXMax = value;
                TotalXMax = Math.Max(zoomXMax, TotalXMax);
                InvalidateData(true);
            }
        }

        public double ZoomYMin
        {
            get => zoomYMin;
            set
            {
                zoomYMin = value;
                TotalYMin = Math.Min(zoomYMin, TotalYMin);
                InvalidateData(true);
            }
        }

        public double ZoomYMax
        {
            get => zoomYMax;
            set
            {
                zoomYMax = value;
                TotalYMax = Math.Max(zoomYMax, TotalYMax);
                InvalidateData(true);
            }
        }

        public MaxQuantLibS.Realtime.RealTimePeak[] RealTimePeaks { private get; set; }

        public int RealTimeColoring { private get; set; }

        /// <summary>
        /// True between mouse down and the reset of the indicators. Only the X pair is checked,
        /// because OnMouseIsDown always sets X and Y together.
        /// </summary>
        private bool IsDragging()
        {
            return indicatorX1 != -1 || indicatorX2 != -1;
        }

        /// <summary>
        /// False whenever both points coincide, including when all four indicators are -1.
        /// </summary>
        private bool HasMoved()
        {
            return indicatorX1 != indicatorX2 || indicatorY1 != indicatorY2;
        }

        /// <summary>
        /// Nulls both grids and clears the panel's projections. With deleteBuffer the per-file
        /// caches are replaced as well; without it, the next recomputation may take the grid
        /// straight from the cache. Back-buffer images are left alone and no repaint is requested.
        /// </summary>
        public void InvalidateData(bool deleteBuffer)
        {
            values = null;
            overviewValues = null;
            heatMapViewer.SetProjections(null, null);
            if (deleteBuffer)
            {
                valuesBuffer = new Dictionary<string, double[,]>();
                overviewValuesBuffer = new Dictionary<string, double[,]>();
            }
        }

        public bool ValuesNeedRecalc()
        {
            return values == null;
        }

        /// <summary>
        /// With real-time peaks the background is never cleared. While dragging over an existing
        /// grid, clearing is skipped as well, so the previous frame stays under the moving
        /// indicator. Otherwise the base background is painted.
        /// </summary>
        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            if (RealTimePeaks != null)
            { }
            else if(!IsDragging() || ValuesNeedRecalc())
            {
                base.OnPaintBackground(g, width, height); 
            }
        }

        /// <summary>
        /// Notifies dependants, aborts any running worker and starts a new one, so only the latest
        /// request keeps running. Sizes are captured now, but zoom and ViewerControl state are read
        /// inside the worker when it runs.
        /// </summary>
        private void RecalcValues(int width, int height, int overviewWidth, int overviewHeight, bool main, bool overview)
        {
            FireInvalidateDependants();
            recalcValuesThread?.Abort();
            recalcValuesThread = new Thread(() => RecalcValuesImpl(width, height, overviewWidth, overviewHeight, main, overview));
            recalcValuesThread.Start();
        }

        private void FireInvalidateDependants()
        {
            OnInvalidateDependants?.Invoke();
        }

        /// <summary>
        /// Both sequences should have the same length to keep Masses and Times aligned. Only the
        /// main image is dropped: the grids stay valid, and the points are handed to
        /// PaintOnBackBuffer on the next rebuild.
        /// </summary>
        public void AddPoints(IEnumerable<double> mass, IEnumerable<double> time)
        {
            Masses.AddRange(mass);
            Times.AddRange(time);

            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// False without a viewer or session, or while the session reports itself uninitialized.
        /// OnPaint then stops after the Loading check.
        /// </summary>
        private bool IsInitialized()
        {
            if (ViewerControl == null)
            {
                return false;
            }
            return ServerSession != null && ServerSession.IsInitialized();
        }

        

        /// <summary>
        /// Converts each entry's m/z and time to pixels under the current zoom and draws its marker
        /// into bitmap b. A null list is skipped, so either group can be shown on its own.
        /// </summary>
        private void PaintRealTimeSequencing(Bitmap2 b, int width, int height)
        {
            if(candidates != null)
            {
                var s = unidentifiedMsmsSymbol;
                foreach (var c in candidates)
                {
                    var mz = c.Mz;
                    var time = c.Time;
                    var x = ModelToViewX(mz, width);
                    var y = ModelToViewY(time, height);
                    b.DrawPath(Color2.Blue, x, y, s[0], s[1]);
                }
            }
            if (sequenced != null)
            {
                var s = identifiedMsmsSymbol;
                foreach (var c in sequenced)
                {
                    var mz = c.Mz;
                    var time = c.Time;
                    var x = ModelToViewX(mz, width);
                    var y = ModelToViewY(time, height);
                    b.DrawPath(Color2.Red, x, y, s[0], s[1]);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. For each requested grid, it either takes the cached copy
        /// stored under the selected file's raw path or asks the session for a new grid at the
        /// given pixel size over the current zoom range. It then clears the main image and requests
        /// a repaint. It returns early, without a repaint, when the session is not initialized.
        /// </summary>
        private void RecalcValuesImpl(int width, int height, int overviewWidth, int overviewHeight, bool main, bool overview)
        {
            if(!ViewerControl.ServerSession.IsInitialized() || valuesBuffer == null)
            {
                return;
            }
            if (main)
            {                   
                if (valuesBuffer.ContainsKey(ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)))
                {
                    values = valuesBuffer[ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)];
                }
                else
                {
                    // MS2 uses its own z index range and every other data type uses the MS1 range.
                    // Only HE_MS2 passes the DIA index; the other data types pass 0.
                    double zindmin = VisibleData == VisibleData.MS2 ? ViewerControl.ZIndMinMsms : ViewerControl.ZIndMin;
                    double zindmax = VisibleData == VisibleData.MS2 ? ViewerControl.ZIndMaxMsms : ViewerControl.ZIndMax;
                    bool dia = VisibleData == VisibleData.HE_MS2;
                    values = ViewerControl.ServerSession.GetValues(width, height, ZoomXMin, ZoomXMax,
                        ZoomYMin, ZoomYMax, blur, RecalMasses, RecalTimes, ReadCentroids, 0,
                        ViewerControl.SelectedFileIndex, ViewerControl.Positive,
                        ViewerControl.Iresolution, VisibleData, zindmin, zindmax, ViewerControl.Resolution, ViewerControl.Wmodel.BasicParams.UseDotNetCore, dia ? ViewerControl.DiaIndex : 0);


                    // A null grid is not cached. The thread waits 100 ms, the repaint at the end
                    // finds values still null, and OnPaint starts another attempt, so failed
                    // fetches repeat at least 100 ms apart while paints continue.
                    if (values == null)
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        valuesBuffer[ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)] = values;
                    }
                }                
                // Sums the grid along each axis: t1 gets one total per first-dimension index and
                // t2 one per second-dimension index. For the grid {{1,2},{3,4}}, t1 = {3,7} and t2
                // = {4,6}. Both go to the panel as projections.
                var grid = values;
                if (grid != null)
                {
                    var t1 = new double[grid.GetLength(0)];
                    var t2 = new double[grid.GetLength(1)];
                    for (var x = 0; x < grid.GetLength(0); x++)
                    {
                        for (var y = 0; y < grid.GetLength(1); y++)
                        {
                            t1[x] += grid[x, y];
                            t2[y] += grid[x, y];
                        }
                    }
                    heatMapViewer.SetProjections(t1, t2);
                }
            }

            // Fetched with the same zoom range as the main grid but at overview pixel size, and no
            // projections are computed for it.
            if (overview)
            {

                if (overviewValuesBuffer.ContainsKey(ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)))
                {
                    overviewValues = overviewValuesBuffer[ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)];
                }
                else
                {
                    double zindmin = VisibleData == VisibleData.MS2 ? ViewerControl.ZIndMinMsms : ViewerControl.ZIndMin;
                    double zindmax = VisibleData == VisibleData.MS2 ? ViewerControl.ZIndMaxMsms : ViewerControl.ZIndMax;
                    bool dia = VisibleData == VisibleData.HE_MS2;

                    overviewValues = ViewerControl.ServerSession.GetValues(overviewWidth, overviewHeight,
                        ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, blur, RecalMasses, RecalTimes,
                        ReadCentroids, 0, ViewerControl.SelectedFileIndex, ViewerControl.Positive,
                        ViewerControl.Iresolution, VisibleData, zindmin, zindmax, ViewerControl.Resolution, ViewerControl.Wmodel.BasicParams.UseDotNetCore, dia ? ViewerControl.DiaIndex : 0);
                    
                    overviewValuesBuffer[ViewerControl.ServerSession.GetRawFilePath(ViewerControl.SelectedFileIndex)] = overviewValues;
                }
            }

            // Only the main image is cleared here; the overview image is rebuilt only after
            // InvalidateOverview.
            InvalidateImage();
            Invalidate();
        }
        

        /// <summary>
        /// Converts the pixel rectangle to m/z and time bounds and asks the session for the MS2
        /// scans of the selected file and polarity inside it. The result is applied as the
        /// selection and passed to the tables callback. Callers pass the larger pixel y as y1,
        /// because larger screen y maps to lower time.
        /// </summary>
        private void SelectMs2(int x1, int x2, int y1, int y2, bool add, int width, int height, double ms2PrecShift)
        {
            if (ServerSession == null || !ServerSession.IsInitialized())
            {
                return;
            }
            var mzmin = ViewToModelX(x1, width);
            var mzmax = ViewToModelX(x2, width);
            var rtmin = ViewToModelY(y1, height);
            var rtmax = ViewToModelY(y2, height);

            var fileIndex = ViewerControl.SelectedFileIndex;
            bool pos = ViewerControl.Positive;
            var indic = ViewerControl.ServerSession.GetMs2InRectangle(fileIndex, pos, mzmin, mzmax, rtmin, rtmax, ms2PrecShift);
            ViewerControl.ServerSession.SelectMs2(indic, add, false, ViewerControl.ServerSession.GetMs2Count(fileIndex, pos));
            ViewerControl.SelectMs2InTables?.Invoke(ViewerControl.GetSelectedFileName(), indic.ToArray());
        }

        /// <summary>
        /// Like SelectMs2, but for a ±2-pixel box around the click, and it passes true as the third
        /// SelectMs2 argument. Since screen y grows downward, y + 2 gives the lower time bound.
        /// Example: zoom 0..100 over 400 pixels with y = 200 gives times 49.25..50.25.
        /// </summary>
        private void SelectMs2At(int x, int y, bool add, int width, int height, double ms2PrecShift)
        {
            if (ViewerControl.ServerSession == null || !ViewerControl.ServerSession.IsInitialized())
            {
                return;
            }
            var mzmin = ViewToModelX(x - 2, width);
            var mzmax = ViewToModelX(x + 2, width);
            var rtmin = ViewToModelY(y + 2, height);
            var rtmax = ViewToModelY(y - 2, height);

            var fileIndex = ViewerControl.SelectedFileIndex;
            bool pos = ViewerControl.Positive;
            var indic = ViewerControl.ServerSession.GetMs2InRectangle(fileIndex, pos, mzmin, mzmax, rtmin, rtmax, ms2PrecShift);
            ViewerControl.ServerSession.SelectMs2(indic, add, true, ViewerControl.ServerSession.GetMs2Count(fileIndex, pos));
            ViewerControl.SelectMs2InTables?.Invoke(ViewerControl.GetSelectedFileName(), indic.ToArray());
        }

        /// <summary>
        /// Reads the cell for pixel (i, j), flipping j with height - 1 - j. A missing grid or an
        /// index outside the grid yields NaN, and OnMouseMoved then leaves the status text
        /// unchanged.
        /// </summary>
        private double GetIntensity(int i, int j, int height)
        {
            if (values == null)
            {
                return double.NaN;
            }
            try
            {
                return values[height - 1 - j, i];
            }
            catch (IndexOutOfRangeException)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Only stored. The red markers appear on the next paint that has RealTimePeaks set.
        /// </summary>
        public void SetRealTimeSequencing(List<Candidate> seq)
        {
            sequenced = seq;
        }

        /// <summary>
        /// Rebuilds mzSeq and rtSeq in candidate order, and null leaves them empty. No repaint is
        /// requested.
        /// </summary>
        public void SetRealTimeCandidates(List<Candidate> can)
        {
            candidates = can;

            mzSeq.Clear();
            rtSeq.Clear();
            if (candidates != null)
            {
                foreach (var can1 in candidates)
                {
                    mzSeq.Add(can1.Mz);
                    rtSeq.Add(can1.Time);
                }
            }
        }

        /// <summary>
        /// Composes one frame in this order: the main image; real-time peaks with markers when
        /// present; the selected scan line and mass traces; the buttons; and the overview inset. If
        /// drawing the main image throws, the whole method returns early.
        /// </summary>
        private void PaintOnGraphics(IGraphics g, int width, int height)
        {
            if (backBuffer != null)
            {
                try
                {
                    g.DrawImageUnscaled(backBuffer, 0, 0);
                }
                catch (Exception)
                {
                    return;
                }
                // The session renders the peaks into a new bitmap over the current zoom. Markers
                // are added to that bitmap before it is drawn over the main image.
                if (RealTimePeaks != null)
                {
                    var real = ViewerControl.ServerSession.PaintRealTimePeaks(RealTimePeaks, RealTimeColoring, width, height,
                        ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, ViewerControl.SelectedFileIndex, ViewerControl.Positive);
                    PaintRealTimeSequencing(real, width, height);
                    g.DrawImageUnscaled(real, 0, 0);
                }

                // A red horizontal line marks the retention time of the selected MS1 scan for MS1
                // data, or of the selected MS2 scan for every other data type. Each mass trace is
                // then drawn as a full-height vertical line at its m/z in its own colour.
                if (ShowTraces)
                {
                    if(VisibleData == VisibleData.MS1)
                    {
                        var rindex = SelectedMs1Index;
                        if(rindex >= 0)
                        {
                            var rt = ViewerControl.ServerSession.GetMs1Rt(ViewerControl.SelectedFileIndex, ViewerControl.Positive, rindex);
                            var rty = ModelToViewY(rt, height);
                            g.DrawLine(Pens2.Red, 0, rty, width, rty);
                        }
                    }
                    else
                    {
                        var rindex = SelectedMs2Index;
                        if(rindex >= 0)
                        {
                            var rt = ViewerControl.ServerSession.GetMs2Rt(ViewerControl.SelectedFileIndex, ViewerControl.Positive, rindex);
                            var rty = ModelToViewY(rt, height);
                            g.DrawLine(Pens2.Red, 0, rty, width, rty);
                        }
                    }

                    for (var i = 0; i < MassTraces.Count; i++)
                    {
                        var mt = MassTraces[i];
                        var color = MassTraceColors[i];
                        var pen = new Pen2(color);
                        var mtx = ModelToViewX(mt, width);
                        g.DrawLine(pen, mtx, 0, mtx, height);
                    }
                }
            }
            GraphUtil.PaintZoomButtons(g, width, height, zoomState);
            GraphUtil.PaintMoveButtons(g, width, height, moveState);
            PaintModeButtons(g, width, height, modeState, MouseMode);

            // Geometry of the whole data range at the current zoom. Example: total x 0..1000, zoom
            // 200..400, width 500 gives currentWinWidth 2500 and xoffset 500. With total y 0..100,
            // zoom 25..75 and height 400, the y stretch is 800, so overviewScale = 800 / 2500 =
            // 0.32.
            var currentWinWidth = (int)Math.Round((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);
            var overviewSize = new SizeI2(currentWinWidth, currentWinWidth);
            var xoffset = (int)Math.Round((zoomXMin - TotalXMin) / (TotalXMax - TotalXMin) * currentWinWidth);
            var yoffset = (int)Math.Round((TotalYMax - zoomYMax) / (TotalYMax - TotalYMin) * currentWinWidth);
            var screenSize = new RectangleI2(xoffset, yoffset, width, height);
            var overviewScale = (TotalYMax - TotalYMin) / (ZoomYMax - ZoomYMin) * height / ((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);

            // The callback ignores the size it is given and always returns the existing 100×100
            // overview image.
            GraphUtil.PaintOverview(g, overviewSize, screenSize,
                    (overviewWidth, overviewHeight) => overviewBackBuffer, 1, (float)overviewScale, overviewTopRight);
        }

        /// <summary>
        /// Draws four 14-pixel buttons at x = 4, 20, 36 and 52, all at y = 4. Each starts with the
        /// normal brush and gets the highlight or press brush only when state names that button, so
        /// at most one differs. The button of the current MouseMode is drawn as selected, and
        /// anti-aliasing is reset to default afterwards.
        /// </summary>
        public static void PaintModeButtons(IGraphics g, int width, int height, ModeButtonState state, ZoomablePlaneMouseMode mouseMode)
        {
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            var brush = GraphUtil.buttonBrush;
            switch (state)
            {
                case ModeButtonState.HighlightZoom:
                    brush = GraphUtil.buttonBrushHighlight;
                    break;
                case ModeButtonState.PressZoom:
                    brush = GraphUtil.buttonBrushPress;
                    break;
            }
            PaintZoomModeButton(g, brush, 4, 4, 14, mouseMode == ZoomablePlaneMouseMode.Zoom);

            brush = GraphUtil.buttonBrush;
            switch (state)
            {
                case ModeButtonState.HighlightMove:
                    brush = GraphUtil.buttonBrushHighlight;
                    break;
                case ModeButtonState.PressMove:
                    brush = GraphUtil.buttonBrushPress;
                    break;
            }
            PaintMoveModeButton(g, brush, 20, 4, 14, mouseMode == ZoomablePlaneMouseMode.Move);

            brush = GraphUtil.buttonBrush;
            switch (state)
            {
                case ModeButtonState.HighlightSelect:
                    brush = GraphUtil.buttonBrushHighlight;
                    break;
                case ModeButtonState.PressSelect:
                    brush = GraphUtil.buttonBrushPress;
                    break;
            }
            PaintSelectModeButton(g, brush, 36, 4, 14, mouseMode == ZoomablePlaneMouseMode.Select);
            brush = GraphUtil.buttonBrush;
            switch (state)
            {
                case ModeButtonState.HighlightDefine:
                    brush = GraphUtil.buttonBrushHighlight;
                    break;
                case ModeButtonState.PressDefine:
                    brush = GraphUtil.buttonBrushPress;
                    break;
            }
            PaintDefineModeButton(g, brush, 52, 4, 14, mouseMode == ZoomablePlaneMouseMode.DefineWindow);

            g.SmoothingMode = SmoothingMode2.Default;
        }

        /// <summary>
        /// The four mode painters draw the same round button with a 2-pixel white pen; only the
        /// position passed by PaintModeButtons tells them apart.
        /// </summary>
        public static void PaintZoomModeButton(IGraphics g, Brush2 b, int x, int y, int bsize, bool selected)
        {
            var p = new Pen2(Color2.White, 2);
            GraphUtil.PaintRoundButton(g, b, p, x, y, bsize, selected);
        }

        public static void PaintMoveModeButton(IGraphics g, Brush2 b, int x, int y, int bsize, bool selected)
        {
            var p = new Pen2(Color2.White, 2);
            GraphUtil.PaintRoundButton(g, b, p, x, y, bsize, selected);
        }

        public static void PaintSelectModeButton(IGraphics g, Brush2 b, int x, int y, int bsize, bool selected)
        {
            var p = new Pen2(Color2.White, 2);
            GraphUtil.PaintRoundButton(g, b, p, x, y, bsize, selected);
        }

        public static void PaintDefineModeButton(IGraphics g, Brush2 b, int x, int y, int bsize, bool selected)
        {
            var p = new Pen2(Color2.White, 2);
            GraphUtil.PaintRoundButton(g, b, p, x, y, bsize, selected);
        }


        /// <summary>
        /// Updates the three button states, showing or hiding a tooltip and repainting only on a
        /// change. Then, if a status label is set, it shows the m/z, time and intensity under the
        /// pointer, and when candidates are present it lists those near the pointer in a tooltip.
        /// </summary>
        public override void OnMouseMoved(BasicMouseEventArgs e)
        {
            var zoomNewState = GraphUtil.GetNewZoomButtonState(e.X, e.Y, e.Width, e.Height, false);
            if (zoomNewState != zoomState)
            {
                zoomState = zoomNewState;
                switch (zoomNewState)
                {
                    case ZoomButtonState.HighlightMinus:
                        toolTip.Show("Zoom out", control, e.X + 20, e.Y);
                        break;
                    case ZoomButtonState.HighlightPlus:
                        toolTip.Show("Zoom in", control, e.X + 20, e.Y);
                        break;
                    default:
                        toolTip?.Hide(control);
                        break;
                }
                Invalidate();
            }
            var moveNewState = GraphUtil.GetNewMoveButtonState(e.X, e.Y, e.Width, e.Height, false);
            if (moveNewState != moveState)
            {
                moveState = moveNewState;
                switch (moveNewState)
                {
                    case MoveButtonState.HighlightUp:
                        toolTip.Show("Move up", control, e.X + 20, e.Y);
                        break;
                    case MoveButtonState.HighlightDown:
                        toolTip.Show("Move down", control, e.X + 20, e.Y);
                        break;
                    case MoveButtonState.HighlightLeft:
                        toolTip.Show("Move left", control, e.X + 20, e.Y);
                        break;
                    case MoveButtonState.HighlightRight:
                        toolTip.Show("Move right", control, e.X + 20, e.Y);
                        break;
                    default:
                        toolTip?.Hide(control);
                        break;
                }
                Invalidate();
            }
            var modeNewState = GetNewModeButtonState(e.X, e.Y, e.Width, e.Height, false);
            if (modeNewState != modeState)
            {
                modeState = modeNewState;
                switch (modeNewState)
                {
                    case ModeButtonState.HighlightZoom:
                        toolTip.Show("Zoom mode", control, e.X + 20, e.Y);
                        break;
                    case ModeButtonState.HighlightMove:
                        toolTip.Show("Move mode", control, e.X + 20, e.Y);
                        break;
                    case ModeButtonState.HighlightSelect:
                        toolTip.Show("Select mode", control, e.X + 20, e.Y);
                        break;
                    case ModeButtonState.HighlightDefine:
                        toolTip.Show("Define window mode", control, e.X + 20, e.Y);
                        break;
                    default:
                        toolTip?.Hide(control);
                        break;
                }
                Invalidate();
            }
            if (statusLabel == null)
            {
                return;
            }
            // m/z is rounded to 7 significant digits, time and abundance to 5. When the intensity
            // is NaN (no grid, or outside it), the label keeps its previous text.
            var mz = ViewToModelX(e.X, e.Width);
            var time = ViewToModelY(e.Y, e.Height);
            var inte = GetIntensity(e.X, e.Y, e.Height);
            mz = NumUtils.RoundSignificantDigits(mz, 7);
            time = NumUtils.RoundSignificantDigits(time, 5);
            inte = NumUtils.RoundSignificantDigits(inte, 5);
            if (!double.IsNaN(inte))
            {
                statusLabel.Text = string.Format("m/z={0}, t={1}, Abundance={2}", mz, time,
                    inte);
            }
            // The hit box spans ±5 pixels. yMax comes from e.Y - 5 because a smaller screen y
            // means a larger time. Every matching candidate gets its own line with its summed
            // intensity.
            if (candidates != null)
            {

                var xMin = ViewToModelX(e.X - 5, e.Width);
                var xMax = ViewToModelX(e.X + 5, e.Width);
                var yMax = ViewToModelY(e.Y - 5, e.Height);
                var yMin = ViewToModelY(e.Y + 5, e.Height);
                var toolTipText = "";
                for (var i = 0; i < mzSeq.Count && i < rtSeq.Count; i++)
                {
                    var x1 = mzSeq[i];
                    var y1 = rtSeq[i];

                    if (x1 >= xMin && x1 <= xMax && y1 >= yMin && y1 <= yMax)
                    {
                        if (toolTipText.Length > 0)
                        {
                            toolTipText += "\n";
                        }
                        toolTipText += "m/z=" + x1 + ", t=" + y1 + ", Abundance=" +
                                       candidates[i].SumIntensity;
                    }
                }
                e.ViewToolTip(toolTipText);
            }
        }

        /// <summary>
        /// Stores the model bounds as given, so callers pass each minimum before its maximum. The
        /// rectangle appears on the next paint.
        /// </summary>
        public void DefineWindow(double minX, double maxX, double minY, double maxY)
        {
            WindowXMax = maxX;
            WindowXMin = minX;

            WindowYMax = maxY;
            WindowYMin = minY;
        }

        /// <summary>
        /// Drag rectangle normalised so it does not depend on the drag direction. Example: down at
        /// (300, 50) and dragged to (120, 90) gives x 120..300 (width 180) and y 50..90.
        /// </summary>
        private int MinIndicatorX => Math.Min(indicatorX1, indicatorX2);

        private int MaxIndicatorX => Math.Max(indicatorX1, indicatorX2);

        private int DeltaIndicatorX => Math.Abs(indicatorX1 - indicatorX2);

        private int MinIndicatorY => Math.Min(indicatorY1, indicatorY2);

        private int MaxIndicatorY => Math.Max(indicatorY1, indicatorY2);

        private int DeltaIndicatorY => Math.Abs(indicatorY1 - indicatorY2);

        /// <summary>
        /// Limits point 2 so the move stays inside the total range on both sides. Example: total x
        /// 0..1000, zoom 200..400, width 500 gives 2.5 pixels per unit, so indicatorX2 must stay
        /// within indicatorX1 - 1500 and indicatorX1 + 500. The y limits follow the same pattern
        /// with the flipped axis.
        /// </summary>
        private void MoveIntoRanges(int width, int height)
        {
            indicatorX2 = Math.Min(indicatorX2, (int)Math.Round(indicatorX1 + (zoomXMin - TotalXMin) * width / (zoomXMax - zoomXMin)));
            indicatorX2 = Math.Max(indicatorX2, (int)Math.Round(indicatorX1 + (zoomXMax - TotalXMax) * width / (zoomXMax - zoomXMin)));

            indicatorY2 = Math.Min(indicatorY2, (int)Math.Round(indicatorY1 + (TotalYMax - zoomYMax) * height / (zoomYMax - zoomYMin)));
            indicatorY2 = Math.Max(indicatorY2, (int)Math.Round(indicatorY1 + (TotalYMin - zoomYMin) * height / (zoomYMax - zoomYMin)));
        }

        /// <summary>
        /// dx and dy are the pixel shift from the drag end back to its start. Example: dragging 40
        /// pixels right on a 500-pixel-wide view gives dx = -40 and an x range of -40..460, sent
        /// with the flag true.
        /// </summary>
        private void FireMove(int width, int height)
        {
            int dx = indicatorX1 - indicatorX2;
            int dy = indicatorY1 - indicatorY2;
            OnZoomChange?.Invoke(dx, width + dx, dy, height + dy, true);
        }

        /// <summary>
        /// Does nothing without a handler. A rectangle of at most 2 pixels in both directions is
        /// ignored while the indicators are set. When MinIndicatorX is -1, as after a double click,
        /// the guard is bypassed and all four values are sent as -1.
        /// </summary>
        private void FireZoom(bool relativeToVisibleAxis)
        {
            if (OnZoomChange == null)
            {
                return;
            }
            if (MinIndicatorX >= 0 && Math.Abs(MaxIndicatorX - MinIndicatorX) <= 2 && Math.Abs(MaxIndicatorY - MinIndicatorY) <= 2)
            {
                return;
            }
            OnZoomChange.Invoke(MinIndicatorX, MaxIndicatorX, MinIndicatorY, MaxIndicatorY, relativeToVisibleAxis);
        }

        /// <summary>
        /// A press in the bottom-left 100×100 region goes to the overview handler, with y made
        /// relative to the region's top (e.Y 350 of 400 becomes 50). Elsewhere, zoom, move and mode
        /// buttons are checked in that order, and a press on any of them acts and returns. Only a
        /// press outside every button starts a drag, by setting both indicator points to the press
        /// position.
        /// </summary>
        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            var overviewSize = new Size2(100, 100);
            if (e.X < overviewSize.Width && e.Y > e.Height - overviewSize.Height)
            {

                OnMouseIsDownOverview(e.X, (int)(e.Y - e.Height + overviewSize.Height), e.Width, e.Height);
            }
            else
            {

                var zoomNewState = GraphUtil.GetNewZoomButtonState(e.X, e.Y, e.Width, e.Height, true);
                if (zoomNewState == ZoomButtonState.PressMinus)
                {
                    heatMapViewer.ZoomOut();
                }
                else if (zoomNewState == ZoomButtonState.PressPlus)
                {
                    heatMapViewer.ZoomIn();
                }
                else if (zoomNewState != zoomState)
                {
                    invalidate();
                }
                zoomState = zoomNewState;
                switch (zoomNewState)
                {
                    case ZoomButtonState.PressMinus:
                    case ZoomButtonState.PressPlus:
                        return;
                }

                var moveNewState = GraphUtil.GetNewMoveButtonState(e.X, e.Y, e.Width, e.Height, true);
                if (moveNewState == MoveButtonState.PressUp)
                {
                    heatMapViewer.MoveUp();
                }
                else if (moveNewState == MoveButtonState.PressDown)
                {
                    heatMapViewer.MoveDown();
                }
                else if (moveNewState == MoveButtonState.PressLeft)
                {
                    heatMapViewer.MoveLeft();
                }
                else if (moveNewState == MoveButtonState.PressRight)
                {
                    heatMapViewer.MoveRight();
                }
                else if (moveNewState != moveState)
                {
                    invalidate();
                }
                moveState = moveNewState;
                switch (moveNewState)
                {
                    case MoveButtonState.PressUp:
                    case MoveButtonState.PressDown:
                    case MoveButtonState.PressLeft:
                    case MoveButtonState.PressRight:
                        return;
                }

                // A press on a mode button switches MouseMode at once; the state change triggers
                // the repaint that shows the new selected button.
                var modeNewState = GetNewModeButtonState(e.X, e.Y, e.Width, e.Height, true);
                if (modeNewState == ModeButtonState.PressZoom)
                {
                    MouseMode = ZoomablePlaneMouseMode.Zoom;
                }
                else if (modeNewState == ModeButtonState.PressMove)
                {
                    MouseMode = ZoomablePlaneMouseMode.Move;
                }
                else if (modeNewState == ModeButtonState.PressSelect)
                {
                    MouseMode = ZoomablePlaneMouseMode.Select;
                }
                else if (modeNewState == ModeButtonState.PressDefine)
                {
                    MouseMode = ZoomablePlaneMouseMode.DefineWindow;
                }
                if (modeNewState != modeState)
                {
                    invalidate();
                }
                modeState = modeNewState;
                switch (modeNewState)
                {
                    case ModeButtonState.PressZoom:
                    case ModeButtonState.PressMove:
                    case ModeButtonState.PressSelect:
                    case ModeButtonState.PressDefine:
                        return;
                }

                indicatorX1 = e.X;
                indicatorX2 = indicatorX1;
                indicatorY1 = e.Y;
                indicatorY2 = indicatorY1;
            }
        }

        /// <summary>
        /// The first hit wins, in the order zoom, move, select, define. press picks the Press state
        /// and otherwise the Highlight state; Neutral is returned when no button is hit.
        /// </summary>
        public static ModeButtonState GetNewModeButtonState(int x, int y, int width, int height, bool press)
        {
            if (HitsZoomButton(x, y, width, height))
            {
                return press ? ModeButtonState.PressZoom : ModeButtonState.HighlightZoom;
            }
            if (HitsMoveButton(x, y, width, height))
            {
                return press ? ModeButtonState.PressMove : ModeButtonState.HighlightMove;
            }
            if (HitsSelectButton(x, y, width, height))
            {
                return press ? ModeButtonState.PressSelect : ModeButtonState.HighlightSelect;
            }
            return HitsDefineButton(x, y, width, height) ? (press ? ModeButtonState.PressDefine : ModeButtonState.HighlightDefine) : ModeButtonState.Neutral;
        }

        /// <summary>
        /// The mode buttons sit at fixed offsets from the top-left corner, so width and height do
        /// not affect the result. Their centres are x = 11, 27, 43 and 59 at y = 11, each being the
        /// button's left or top edge from PaintModeButtons plus 7.
        /// </summary>
        public static bool HitsZoomButton(int x, int y, int width, int height)
        {
            return GraphUtil.HitsButton(x, y, 11, 11);
        }

        public static bool HitsMoveButton(int x, int y, int width, int height)
        {
            return GraphUtil.HitsButton(x, y, 27, 11);
        }

        public static bool HitsSelectButton(int x, int y, int width, int height)
        {
            return GraphUtil.HitsButton(x, y, 43, 11);
        }

        public static bool HitsDefineButton(int x, int y, int width, int height)
        {
            return GraphUtil.HitsButton(x, y, 59, 11);
        }

        /// <summary>
        /// Rebuilds the overview geometry used by PaintOnGraphics for this width and height and
        /// lets GraphUtil.CalcWin compute the window rectangle. A navigator drag starts when that
        /// rectangle contains the offset point (xoffset, yoffset); otherwise the method only
        /// repaints.
        /// </summary>
        private void OnMouseIsDownOverview(int x, int y, int width, int height)
        {
            var overviewSize = new Size2(100, 100);

            var currentWinWidth = (int)Math.Round((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);
            var curOverSize = new SizeI2(currentWinWidth, currentWinWidth);
            var xoffset = (int)Math.Round((zoomXMin - TotalXMin) / (TotalXMax - TotalXMin) * currentWinWidth);
            var yoffset = (int)Math.Round((TotalYMax - zoomYMax) / (TotalYMax - TotalYMin) * currentWinWidth);
            var curScreenSize = new RectangleI2(xoffset, yoffset, width, height);
            var scale = (TotalYMax - TotalYMin) / (ZoomYMax - ZoomYMin) * height / ((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);

            var screenWin = GraphUtil.CalcWin(overviewSize, curOverSize, curScreenSize, 1, (float) scale);
            if (screenWin.Contains(xoffset, yoffset))
            {
                navigatorData.Start(xoffset, yoffset, curScreenSize.X, curScreenSize.Y);
            }
            else
            {
                invalidate();
            }
        }

        /// <summary>
        /// Resets all button states. A release over any button ends there and keeps the indicators.
        /// Otherwise it ends any overview drag and, if a drag was started, applies it by mouse
        /// mode: zoom always fires, leaving FireZoom to filter tiny rectangles, while move, select
        /// and define act only when the pointer moved. Finally it clears the indicators and
        /// repaints.
        /// </summary>
        public override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            zoomState = ZoomButtonState.Neutral;
            moveState = MoveButtonState.Neutral;
            modeState = ModeButtonState.Neutral;

            if (HitsAnyButton(e.X, e.Y, e.Width, e.Height))
            {
                return;
            }
            navigatorData.Reset();
            if (indicatorX1 == -1)
                return;

            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                    FireZoom(true);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    if (HasMoved())
                    {
                        FireMove(e.Width, e.Height);
                    }
                    break;
                case ZoomablePlaneMouseMode.Select:
                    if (HasMoved())
                    {
                        bool add = e.ControlPressed;
                        // MaxIndicatorY is passed as y1 so that the lower screen edge maps to the
                        // lower time. add comes from the Control key.
                        SelectMs2(MinIndicatorX, MaxIndicatorX, MaxIndicatorY, MinIndicatorY, add, e.Width, e.Height, 0);
                        ViewerControl.Ms2SelectionChanged();
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (HasMoved())
                    {
                        // As in selection, the larger pixel y gives the window's minimum time.
                        DefineWindow(ViewToModelX(MinIndicatorX, e.Width), ViewToModelX(MaxIndicatorX, e.Width), ViewToModelY(MaxIndicatorY, e.Height), ViewToModelY(MinIndicatorY, e.Height));
                    }
                    break;
            }
            indicatorX1 = -1;
            indicatorX2 = -1;
            indicatorY1 = -1;
            indicatorY2 = -1;
            Invalidate();
        }

        /// <summary>
        /// Covers the zoom and move buttons from GraphUtil and the four mode buttons, so releases
        /// and clicks on any button are not treated as drags.
        /// </summary>
        private static bool HitsAnyButton(int x, int y, int width, int height)
        {
            if (GraphUtil.HitsAZoomButton(x, y, width, height))
            {
                return true;
            }
            if (GraphUtil.HitsAMoveButton(x, y, width, height))
            {
                return true;
            }
            return HitsAModeButton(x, y, width, height);
        }

        public static bool HitsAModeButton(int x, int y, int width, int height)
        {
            if (HitsZoomButton(x, y, width, height))
            {
                return true;
            }
            if (HitsMoveButton(x, y, width, height))
            {
                return true;
            }
            return HitsSelectButton(x, y, width, height) || HitsDefineButton(x, y, width, height);
        }

        /// <summary>
        /// Reads a tab-separated file. Its header must contain a column named mass or mass0 and one
        /// named time or time0, compared case-insensitively; when several match, the last wins.
        /// Each following row gives one point, parsed with Parser.Double. An empty file returns
        /// silently, a missing column shows a message and adds nothing, and points are added only
        /// if at least one row was read.
        /// </summary>
        internal void AddPointList(string name)
        {
            var reader = new StreamReader(name);
            var line = reader.ReadLine();
            if (string.IsNullOrEmpty(line))
            {
                reader.Close();
                return;
            }
            var entries = line.Split('\t');
            var ms1MassIndex = -1;
            var ms1MassTimeIndex = -1;
            for (var j = 0; j < entries.Length; j++)
            {
                var headerField = entries[j].ToLower();
                if (headerField.Equals("mass") || headerField.Equals("mass0"))
                {
                    ms1MassIndex = j;
                }
                if (headerField.Equals("time") || headerField.Equals("time0"))
                {
                    ms1MassTimeIndex = j;
                }
            }
            if (ms1MassIndex == -1)
            {
                MessageBox.Show(Resources.HeatMap_AddPointList_No_column_called__Mass__found_);
            }
            else if (ms1MassTimeIndex == -1)
            {
                MessageBox.Show(Resources.HeatMap_AddPointList_No_column_called__Time__found_);
            }
            else
            {
                var masses = new List<double>();
                var times = new List<double>();
                while ((line = reader.ReadLine()) != null)
                {
                    var entries1 = line.Split('\t');
                    var mass = Parser.Double(entries1[ms1MassIndex]);
                    masses.Add(mass);
                    var time = Parser.Double(entries1[ms1MassTimeIndex]);
                    times.Add(time);
                }
                if (masses.Count > 0)
                {
                    AddPoints(masses, times);
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Ignored inside the overview region or on any button, and each action below needs
        /// HasMoved to be false. Zoom and select modes select MS2 scans within ±2 pixels of the
        /// click. Define-window mode first clears the window, then selects the same way.
        /// </summary>
        public override void OnMouseClick(BasicMouseEventArgs e)
        {
            var overviewSize = new Size2(100, 100);
            if (e.X < overviewSize.Width && e.Y > e.Height - overviewSize.Height)
            {
                return;
            }
            if (HitsAnyButton(e.X, e.Y, e.Width, e.Height))
            {
                return;
            }
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Move:
                    if (!HasMoved())
                    {
                        // Builds a synthetic drag from the click to the view centre and fires it
                        // as a move. Example: width 500 and a click at x 400 give dx = 150, so the
                        // x range sent is 150..650, unless MoveIntoRanges clamps it.
                        indicatorX1 = e.X;
                        indicatorX2 = e.Width / 2;
                        indicatorY1 = e.Y;
                        indicatorY2 = e.Height / 2;
                        MoveIntoRanges(e.Width, e.Height);
                        FireMove(e.Width, e.Height);
                        indicatorX1 = -1;
                        indicatorX2 = -1;
                        indicatorY1 = -1;
                        indicatorY2 = -1;
                        Invalidate();
                    }
                    break;
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                    if (!HasMoved())
                    {
                        bool add = e.ControlPressed;
                        SelectMs2At(e.X, e.Y, add, e.Width, e.Height, 0);
                        ViewerControl.Ms2SelectionChanged();
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (!HasMoved())
                    {
                        WindowXMax = WindowXMin = WindowYMax = WindowYMin = double.NaN;

                        bool add = e.ControlPressed;
                        SelectMs2At(e.X, e.Y, add, e.Width, e.Height, 0);
                        ViewerControl.Ms2SelectionChanged();
                        Invalidate();
                    }
                    break;
            }
        }

        /// <summary>
        /// Ignored in the overview region and on the plus and minus buttons. The indicators are
        /// cleared before FireZoom, so its small-rectangle guard is bypassed and the handler
        /// receives -1 for all four values with the flag false.
        /// </summary>
        public override void OnMouseDoubleClick(BasicMouseEventArgs e)
        {
            var overviewSize = new Size2(100, 100);
            if (e.X < overviewSize.Width && e.Y > e.Height - overviewSize.Height)
            {
                return;
            }
            if (GraphUtil.HitsMinusButton(e.X, e.Y, e.Width, e.Height))
            {
                return;
            }
            if (GraphUtil.HitsPlusButton(e.X, e.Y, e.Width, e.Height))
            {
                return;
            }
            indicatorX1 = -1;
            indicatorX2 = -1;
            indicatorY1 = -1;
            indicatorY2 = -1;
            FireZoom(false);
            Invalidate();
        }

        /// <summary>
        /// Point 2 is clamped to [0, width - 1] and [0, height - 1], while point 1 stays fixed.
        /// Move mode also applies MoveIntoRanges, so the drawn move line never goes past the total
        /// range.
        /// </summary>
        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (navigatorData.IsMoving())
            {
                invalidate();
                return;
            }

            indicatorX2 = e.X;
            indicatorX2 = Math.Max(0, indicatorX2);
            indicatorX2 = Math.Min(e.Width - 1, indicatorX2);
            indicatorY2 = e.Y;
            indicatorY2 = Math.Max(0, indicatorY2);
            indicatorY2 = Math.Min(e.Height - 1, indicatorY2);
            if (MouseMode == ZoomablePlaneMouseMode.Move)
            {
                MoveIntoRanges(e.Width, e.Height);
            }
            Invalidate();
        }

        /// <summary>
        /// Clears the status text and all button highlights, and hides the tooltip, so no stale
        /// hover state remains once the pointer is outside.
        /// </summary>
        public override void OnMouseLeave(EventArgs e)
        {
            if (statusLabel != null)
            {
                statusLabel.Text = null;
            }
            zoomState = ZoomButtonState.Neutral;
            moveState = MoveButtonState.Neutral;
            modeState = ModeButtonState.Neutral;
            Invalidate();
            toolTip?.Hide(control);
        }

        /// <summary>
        /// Stops any running worker before disposal so it cannot call back into this view
        /// afterwards.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if(recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
                recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns when hidden or when the session is not initialized. A size change drops the
        /// grids. A missing grid starts a recomputation unless a drag is active. When the grid
        /// exists, missing images are rebuilt after ColorScale.Adjust: the main image at view size
        /// and the overview at 100×100, with the last-but-one flag false for the main image and
        /// true for the overview. The window rectangle and drag indicator are drawn last.
        /// </summary>
        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
            {
                return;
            }

            var b = new Brush2(ForeColor);
            // Drawn first; PaintOnGraphics later draws the main image at the origin over it.
            if (paintBackground && IsInitialized() && !IsDragging())
            {
                g.DrawString("Loading...", Font, b, width / 2 - 20, height / 2 - 10);
            }
            if (!IsInitialized())
            {
                return;
            }
            if (width != prevWidth || height != prevHeight)
            {
                InvalidateData(true);
            }
            prevHeight = height;
            prevWidth = width;
               
            // While dragging, recomputation is deferred, and the first paint after the indicators
            // are cleared starts it.
            if (ValuesNeedRecalc())
            {
                if (!IsDragging())
                {
                    RecalcValues(width, height, 100, 100, true, true);
                }
            }
            else
            {
                if (backBuffer == null)
                {
                    ColorScale.Adjust(values);
                    backBuffer = ViewerFormUtils.PaintOnBackBuffer(width, height, values, XTics, YTics, HorizontalGrid,
                        VerticalGrid, HorizontalGridColor, VerticalGridColor, HorizontalGridWidth, VerticalGridWidth,
                        HorizontalZeroVisible, VerticalZeroVisible,
                        HorizontalZeroColor, VerticalZeroColor, HorizontalZeroWidth, VerticalZeroWidth, ZoomXMin, ZoomXMax,
                        ZoomYMin, ZoomYMax, RecalTimes, RecalMasses,
                        ModelToViewX, ModelToViewY, ViewerControl.SelectedFileIndex, ViewerControl.ServerSession.GetPeakLineWidth(VisibleData),
                        ViewerControl.Positive,
                        ViewerControl.Iresolution, VisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax,
                        ViewerControl.Resolution, ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, Masses, Times,
                        ColorScale.GetColor, ViewerControl.ServerSession, false, DiaInd);
                    
                }                
                if(overviewBackBuffer == null)
                {
                    ColorScale.Adjust(overviewValues);
                    overviewBackBuffer = ViewerFormUtils.PaintOnBackBuffer(100, 100, overviewValues, XTics, YTics,
                        HorizontalGrid, VerticalGrid, HorizontalGridColor, VerticalGridColor, HorizontalGridWidth,
                        VerticalGridWidth, HorizontalZeroVisible, VerticalZeroVisible, HorizontalZeroColor,
                        VerticalZeroColor, HorizontalZeroWidth, VerticalZeroWidth, ZoomXMin, ZoomXMax, ZoomYMin,
                        ZoomYMax, RecalTimes, RecalMasses, ModelToViewX, ModelToViewY,
                        ViewerControl.SelectedFileIndex, ViewerControl.ServerSession.GetPeakLineWidth(VisibleData),
                        ViewerControl.Positive,
                        ViewerControl.Iresolution, VisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax,
                        ViewerControl.Resolution, ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, Masses, Times,
                        ColorScale.GetColor, ViewerControl.ServerSession, true, DiaInd);
                }                
            }
            PaintOnGraphics(g, width, height);

            // Both ends are mapped and normalised with Min and Abs, because the flipped y axis
            // puts the larger time at the smaller pixel y.
            if (!double.IsNaN(WindowXMin))
            {
                var pen = new Pen2(Color2.Crimson, 2f);
                var windowStartX = ModelToViewX(WindowXMin, width);
                var windowEndX = ModelToViewX(WindowXMax, width);
                var windowStartY = ModelToViewY(WindowYMin, height);
                var windowEndY = ModelToViewY(WindowYMax, height);
                g.DrawRectangle(pen, Math.Min(windowStartX, windowEndX), Math.Min(windowStartY, windowEndY), Math.Abs(windowStartX - windowEndX), Math.Abs(windowStartY - windowEndY));
            }

            // The indicator is drawn only during a gesture. Zoom, select and define-window modes
            // show a filled and outlined rectangle; move mode shows small circles at both points
            // joined by a line.
            if (indicatorX1 == -1 || indicatorX2 == -1 || indicatorY1 == -1 || indicatorY2 == -1)
            {
                return;
            }
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            var pen2 = new Pen2(ForeColor);
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                case ZoomablePlaneMouseMode.DefineWindow:
                    var brush = new Brush2(IndicatorColor);
                    g.FillRectangle(brush, MinIndicatorX, (float)MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                    g.DrawRectangle(pen2, MinIndicatorX, (float)MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    g.DrawEllipse(pen2, indicatorX1 - 2, indicatorY1 - 2, 4, 4);
                    g.DrawEllipse(pen2, indicatorX2 - 2, indicatorY2 - 2, 4, 4);
                    g.DrawLine(pen2, indicatorX1, indicatorY1, indicatorX2, indicatorY2);
                    break;
            }
            g.SmoothingMode = SmoothingMode2.Default;
        }

        /// <summary>
        /// Does not repaint; callers follow it with Invalidate.
        /// </summary>
        public void InvalidateImage()
        {

            backBuffer = null;
        }

        public void InvalidateOverview()
        {
            overviewBackBuffer = null;
        }

        /// <summary>
        /// Linear map from the zoom range to pixels. Example: zoom 200..400 and width 500 send m =
        /// 300 to pixel 250.
        /// </summary>
        private int ModelToViewX(double m, int width)
        {
            return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
        }

        /// <summary>
        /// Flips the axis so larger times sit higher. Example: zoom 0..100 and height 400 send t =
        /// 25 to y = 100, returned as 400 - 100 - 1 = 299.
        /// </summary>
        private int ModelToViewY(double t, int height)
        {
            var y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
            return height - y - 1;
        }

        /// <summary>
        /// Inverse of ModelToViewX up to rounding. Example: zoom 200..400, width 500 and x = 250
        /// give 300.
        /// </summary>
        private double ViewToModelX(int x, int width)
        {
            return ZoomXMin + x * (ZoomXMax - ZoomXMin) / width;
        }

        /// <summary>
        /// Undoes the flip before scaling. Example: zoom 0..100, height 400 and y = 299 give 400 -
        /// 1 - 299 = 100, which maps to time 25.
        /// </summary>
        private double ViewToModelY(int y, int height)
        {
            y = height - 1 - y;
            return ZoomYMin + y * (ZoomYMax - ZoomYMin) / height;
        }
    }
}
