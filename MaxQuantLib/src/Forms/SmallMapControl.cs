/*
 * Draws a small heat-map preview of one run, using the zoom window, color scale and blur of the
 * owning ViewerControl's main heat map. When no value grid is held, painting starts a background
 * thread that takes the grid from a per-raw-file cache or fetches it from the server session, then
 * clears the image and asks the UI thread to repaint. The next paint renders the grid once into a
 * back-buffer bitmap, which later paints draw directly, with optional trace lines on top. A size
 * change drops both the grid and the cache so everything is fetched again at the new pixel size.
 * Helper methods map between data coordinates and pixels, with the vertical axis flipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using BaseLib.Forms;
using BaseLib.Graphic;
using MaxQuantLibS.Base;
using MaxQuantLibS.Graph;
using BaseLibS.Graph;

namespace MaxQuantLib.Forms {
    public class SmallMapControl : Control {
        /// <summary>
        /// Intensity grid fetched for the control's size at fetch time; null means a fetch must be
        /// started on the next paint.
        /// </summary>
        private double[,] values;
        protected Bitmap2 backBuffer;
        /// <summary>
        /// Set while the back buffer is being rendered so that InvalidateImage does not null the
        /// buffer during rendering.
        /// </summary>
        private bool lockBackBuffer;
        private Thread recalcValuesThread;
        /// <summary>
        /// Grids cached by raw file path; a hit skips the server call to GetValuesAt.
        /// </summary>
        private Dictionary<string, double[,]> valuesBuffer = new Dictionary<string, double[,]>();
        /// <summary>
        /// Starts at -1 so the first paint at any size counts as a resize.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;
        public int RunIndex { get; set; }

        public ViewerControl ViewerControl { get; set; }

        private double ZoomXMin {
            get { return ViewerControl.HeatMapMs.WindowXMin; }
        }
        private double ZoomXMax {
            get { return ViewerControl.HeatMapMs.WindowXMax; }
        }
        private double ZoomYMin {
            get { return ViewerControl.HeatMapMs.WindowYMin; }
        }
        private double ZoomYMax {
            get {return ViewerControl.HeatMapMs.WindowYMax; }
        }
        private ColorScale ColorScale {
            get { return ViewerControl.HeatMapViewerMs.ColorScale; }
        }
        private int Blur {
            get { return ViewerControl.HeatMapMs.blur; }
        }

        protected sealed override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            DoPaint(new BaseLib.Graphic.CGraphics(e.Graphics), Width, Height);
        }

        public void DoPaint(IGraphics g, int width, int height) {
            if (!Visible) {
                return;
            }
            var brush = new Brush2(ForeColor.ToColor2());
            if (IsInitialized()) {
                g.DrawString("Loading...", Font.ToFont2(), brush, width / 2 - 20, height / 2 - 10);
            }
            if (!IsInitialized()) {
                return;
            }
            // The grid is computed for specific pixel dimensions, so a resize, say from 200x100 to
            // 300x100, discards the grid and the whole cache.
            if (width != prevWidth || height != prevHeight) {
                InvalidateData(true);
            }
            prevHeight = height;
            prevWidth = width;
            // While a recalculation runs nothing is drawn on this pass; the worker's Invalidate
            // triggers the repaint that renders the result.
            if (ValuesNeedRecalc()) {
                RecalcValues();
            } else {
                if (backBuffer == null) {
                    lockBackBuffer = true;
                    // The color scale is fitted to the current grid before rendering, so colors
                    // span this grid's values.
                    ColorScale.Adjust(values);
                    backBuffer =  ViewerFormUtils.PaintOnBackBuffer(width, height, values                         , ViewerControl.HeatMapMs.XTics, ViewerControl.HeatMapMs.YTics,
                        ViewerControl.HeatMapMs.HorizontalGrid, ViewerControl.HeatMapMs.VerticalGrid,
                        ViewerControl.HeatMapMs.HorizontalGridColor, ViewerControl.HeatMapMs.VerticalGridColor,
                        ViewerControl.HeatMapMs.HorizontalGridWidth, ViewerControl.HeatMapMs.VerticalGridWidth,
                        ViewerControl.HeatMapMs.HorizontalZeroVisible, ViewerControl.HeatMapMs.VerticalZeroVisible,
                        ViewerControl.HeatMapMs.HorizontalZeroColor, ViewerControl.HeatMapMs.VerticalZeroColor,
                        ViewerControl.HeatMapMs.HorizontalZeroWidth, ViewerControl.HeatMapMs.VerticalZeroWidth,
                        ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, ViewerControl.RecalTimes, ViewerControl.RecalMasses,
                        ModelToViewX, ModelToViewY, RunIndex, ViewerControl.PeakLineWidthMulti, ViewerControl.Positive,
                        ViewerControl.Iresolution, ViewerControl.MultiMapVisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax, ViewerControl.Resolution, ViewerFormUtils.pointColor,
                        ViewerFormUtils.pointSymbol, ViewerControl.HeatMapMs.Masses, ViewerControl.HeatMapMs.Times, ColorScale.GetColor, ViewerControl.ServerSession, false,
                        ViewerControl.HeatMapMs.DiaInd);
                    lockBackBuffer = false;
                }
                PaintOnGraphics(g, width, height);
            }
        }

        protected void PaintOnGraphics(IGraphics g, int width, int height) {
            if (backBuffer == null) {
                return;
            }
            // If drawing the bitmap throws, the method returns and the trace lines are skipped as
            // well.
            try {
                g.DrawImageUnscaled(backBuffer, 0, 0);
            } catch (Exception) {
                return;
            }
            if (ViewerControl.ShowTracesMs) {
                // Only the control showing the selected file draws a red horizontal line at the
                // retention time of the selected MS1 scan.
                if (RunIndex == ViewerControl.SelectedFileIndex) {
                    var si = ViewerControl.SelectedMs1Index;
                    if (si >= 0) {
                        var m = ViewerControl.ServerSession.GetMs1Rt(ViewerControl.SelectedFileIndex, ViewerControl.Positive, si);
                        int y = ModelToViewY(m, height);
                        // A negative y means a time at or above the upper edge of the window,
                        // which is not drawn.
                        if (y >= 0) {
                            g.DrawLine(Pens2.Red, 0, y, width, y);
                        }
                    }
                }
                // One vertical line per mass trace, with colors matched to masses by index.
                var mas = ViewerControl.ServerSession.GetMassTraces(ViewerControl.MultiMapVisibleData);
                var colors = ViewerControl.ServerSession.GetMassTraceColors(ViewerControl.MultiMapVisibleData);
                for (int i = 0; i < mas.Count; i++) {
                    double ma = mas[i];
                    var color = colors[i];
                    var p = new Pen2(color);
                    int x = ModelToViewX(ma, width);
                    g.DrawLine(p, x, 0, x, height);
                }
            }
        }

        protected void RecalcValues() {
            // Any running fetch is aborted before a new one starts, so the newest request is the
            // one that writes values.
            if (recalcValuesThread != null) {
                recalcValuesThread.Abort();
            }
            recalcValuesThread = new Thread(RecalcValuesImpl);
            recalcValuesThread.Start();
        }

        protected void RecalcValuesImpl() {
            var p = ViewerControl.ServerSession;
            // If the run is not processed, values stays null and the next paint starts another
            // attempt.
            if (!p.IsProcessed1(RunIndex, ViewerControl.Positive) || valuesBuffer == null) {
                return;
            }
            if (valuesBuffer.ContainsKey(p.GetRawFilePath(RunIndex))) {
                values = valuesBuffer[p.GetRawFilePath(RunIndex)];
            } else {
                values = p.GetValuesAt(Width, Height, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, Blur,
                    ViewerControl.RecalMasses, ViewerControl.RecalTimes, ViewerControl.ReadCentroids(ViewerControl.MultiMapVisibleData), RunIndex, ViewerControl.Positive, ViewerControl.Iresolution, ViewerControl.MultiMapVisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax, ViewerControl.Resolution, ViewerControl.Wmodel.BasicParams.UseDotNetCore, 0);
                valuesBuffer[p.GetRawFilePath(RunIndex)] = values;
            }
            // Nulling the back buffer forces a fresh render from the new grid; Invoke runs the
            // repaint on the UI thread because this method runs on the worker thread.
            InvalidateImage();
            Invoke(new Action(() => { Invalidate(true); }));
        }

        public virtual void InvalidateImage() {
            if (lockBackBuffer) {
                return;
            }
            backBuffer = null;
        }

        public void InvalidateData(bool deleteBuffer) {
            // With deleteBuffer false the cache is kept, so the next fetch can reuse a grid by raw
            // file path.
            values = null;
            if (deleteBuffer) {
                valuesBuffer = new Dictionary<string, double[,]>();
            }
        }

        private bool IsInitialized() {
            return ViewerControl.ServerSession.IsInitialized();
        }

        private bool ValuesNeedRecalc() {
            return values == null;
        }

        protected override void Dispose(bool disposing) {
            if (recalcValuesThread != null) {
                recalcValuesThread.Abort();
                recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

        private int ModelToViewX(double m, int width) {
            // Linear map of the zoom window onto pixels: with the window from 400 to 1400 and
            // width 200, m = 900 gives 0.5 * 200 = 100.
            return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
        }

        private int ModelToViewY(double t, int height) {
            // With the window from 0 to 100 and height 100, t = 0 gives y = 0, which returns row
            // 99 at the bottom, and t = 100 gives y = 100, which returns -1.
            int y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
            // Scale inverted
            return height - y - 1;
        }


        private double ViewToModelX(int x, int width) {
            // Inverse of ModelToViewX without rounding: x = 100 on width 200 with the window from
            // 400 to 1400 gives 900.
            return ZoomXMin + x * (ZoomXMax - ZoomXMin) / width;
        }

        private double ViewToModelY(int y, int height) {
            // Undoes the vertical flip before scaling, so the bottom row y = height - 1 maps to
            // ZoomYMin.
            y = height - 1 - y;
            return ZoomYMin + y * (ZoomYMax - ZoomYMin) / height;
        }
    }
}
