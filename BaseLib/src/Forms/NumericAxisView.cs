/*
 * Converts between model values and pixel offsets along the axis length (the width for top and
 * bottom axes, the height for left and right ones), mapping the shown range linearly and flipping
 * it when Reverse is set. Zoom changes from the mouse and from the zoom commands go through
 * SetZoom, which orders the bounds, repaints and raises OnZoomChange, posting it to the creating
 * thread when called from another one. Mouse handling keeps the press in dragStart and
 * dragCurrent: in Zoom mode the selection is painted and applied on release, in Move mode the
 * window follows the drag. With IsLogarithmic, numbers print as 10 to the power of the value.
 */
using System;
using System.Threading;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms {
    /// <summary>
    /// A numeric axis beside a plot: the axis line, major and minor ticks with numbers, and the
    /// title. The visible range is [ZoomMin, ZoomMax] inside [TotalMin, TotalMax]. Dragging zooms
    /// (or moves, in AxisMouseMode.Move), a double click shows the full range. An axis of zoom type
    /// Indicate shows the full range and marks the zoomed part.
    /// </summary>
    public class NumericAxisView : BasicView {
        public Font2 numbersFont = GraphUtil.defaultFont;
        public Font2 labelFont = GraphUtil.defaultFont;
        public string Text { get; set; } = "";
        public AxisPositioning Positioning { get; set; } = AxisPositioning.Bottom;
        public AxisZoomType ZoomType { get; set; } = AxisZoomType.Zoom;
        public AxisMouseMode MouseMode { get; set; } = AxisMouseMode.Zoom;
        public bool Reverse { get; set; }
        public bool IsLogarithmic { get; set; }
        public bool Configurable { get; set; }
        public double TotalMin { get; set; } = double.NaN;
        public double TotalMax { get; set; } = double.NaN;
        public double ZoomMin { get; set; } = double.NaN;
        public double ZoomMax { get; set; } = double.NaN;
        public int MajorTickLength { get; set; } = 6;
        public int MinorTickLength { get; set; } = 3;
        public float MajorTickLineWidth { get; set; } = 1;
        public float MinorTickLineWidth { get; set; } = 1;
        public float LineWidth { get; set; } = 1;
        /// <summary>
        /// Translucent fill (alpha 80) for the zoomed part on an Indicate axis.
        /// </summary>
        public Color2 IndicatorColor { get; set; } = Color2.FromArgb(80, 70, 130, 200);
        public event ZoomChangeHandler OnZoomChange;
        // The axis is created on the UI thread; zoom changes made from other threads (e.g. ranges set
        // while files load) raise OnZoomChange there, since its listeners update controls.
        private readonly Thread uiThread = Thread.CurrentThread;
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;
        /// <summary>
        /// -1 while no drag is in progress; otherwise the pixel position along the axis where the
        /// main button went down.
        /// </summary>
        private int dragStart = -1;
        private int dragCurrent = -1;
        /// <summary>
        /// Zoom window at the press; Move mode shifts from this fixed start, so the drag steps do
        /// not accumulate.
        /// </summary>
        private double dragZoomMin;
        private double dragZoomMax;

        /// <summary>
        /// Axes of type No or Fixed ignore drag zooming and double clicks.
        /// </summary>
        public bool Zoomable => ZoomType != AxisZoomType.No && ZoomType != AxisZoomType.Fixed;
        public bool IsHorizontal => Positioning == AxisPositioning.Top || Positioning == AxisPositioning.Bottom;
        private bool ShowsTotal => ZoomType == AxisZoomType.Indicate;
        /// <summary>
        /// On an Indicate axis the mapping and the ticks use the total range, so the zoom shows as
        /// a band instead of changing the scale.
        /// </summary>
        private double ViewMin => ShowsTotal ? TotalMin : ZoomMin;
        private double ViewMax => ShowsTotal ? TotalMax : ZoomMax;

        public int GetLength(int width, int height) {
            return IsHorizontal ? width : height;
        }

        /// <summary>
        /// Major (index 0) and minor (index 1) tick positions of the shown range.
        /// </summary>
        public double[][] GetTics(int width, int height) {
            return AxisUtils.GetTics(ViewMin, ViewMax, GetLength(width, height));
        }

        /// <summary>
        /// Linear map of the shown range onto [0, length]; an unset or empty range maps everything
        /// to 0. Example: range 0 to 100 and length 400 put 25 at 100, or at 300 with Reverse.
        /// </summary>
        public float ModelToView(double x, int length) {
            double min = ViewMin;
            double max = ViewMax;
            if (double.IsNaN(min) || double.IsNaN(max) || max <= min) {
                return 0;
            }
            double f = (x - min) / (max - min);
            if (Reverse) {
                f = 1 - f;
            }
            return (float) (f * length);
        }

        /// <summary>
        /// Inverse of ModelToView: range 0 to 100, length 400 and pos 100 give 25. NaN bounds give
        /// NaN, which OnMouseMoved uses to skip the tooltip, and a length of 0 or less returns min.
        /// </summary>
        public double ViewToModel(double pos, int length) {
            double min = ViewMin;
            double max = ViewMax;
            if (length <= 0) {
                return min;
            }
            double f = pos / length;
            if (Reverse) {
                f = 1 - f;
            }
            return min + f * (max - min);
        }

        /// <summary>
        /// Sets the total range; with full also the zoom.
        /// </summary>
        public void UpdateRange(double min, double max, bool full) {
            TotalMin = min;
            TotalMax = max;
            // Unlike SetZoom this raises no OnZoomChange. A kept zoom is clipped to the new total,
            // and if nothing of it remains the whole total is shown. Example: zoom 20 to 40 with a
            // new total of 30 to 100 becomes 30 to 40; with a total of 50 to 100 it resets to 50
            // to 100.
            if (full || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax)) {
                ZoomMin = min;
                ZoomMax = max;
            } else {
                ZoomMin = Math.Max(ZoomMin, min);
                ZoomMax = Math.Min(ZoomMax, max);
                if (ZoomMax <= ZoomMin) {
                    ZoomMin = min;
                    ZoomMax = max;
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Extends the total range to include [min, max]; with full, or while no zoom is set yet, the zoom
        /// shows all of it and listeners hear of it.
        /// </summary>
        public void WidenRange(double min, double max, bool full) {
            // A NaN bound takes the new value; otherwise the range only grows. Example: total 0 to
            // 10 widened by 5 to 20 becomes 0 to 20.
            TotalMin = double.IsNaN(TotalMin) ? min : Math.Min(TotalMin, min);
            TotalMax = double.IsNaN(TotalMax) ? max : Math.Max(TotalMax, max);
            if (full || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax)) {
                // Goes through SetZoom, so the listeners are told.
                SetZoom(TotalMin, TotalMax);
            }
            Invalidate();
        }

        public void SetZoom(double min, double max) {
            // NaN bounds are ignored, so FullZoom does nothing before a total range is set.
            // Reversed bounds are swapped, and equal bounds are accepted.
            if (double.IsNaN(min) || double.IsNaN(max)) {
                return;
            }
            if (max < min) {
                (min, max) = (max, min);
            }
            ZoomMin = min;
            ZoomMax = max;
            Invalidate();
            // Invoked directly on the UI thread or when no synchronization context was captured;
            // from any other thread the handlers run later on the captured context, with this
            // call's min and max.
            if (uiContext != null && Thread.CurrentThread != uiThread) {
                uiContext.Post(_ => OnZoomChange?.Invoke(this, min, max), null);
            } else {
                OnZoomChange?.Invoke(this, min, max);
            }
        }

        /// <summary>
        /// Zooms to the values at the two pixel positions (along an axis of the given length).
        /// </summary>
        public void SetZoomFromView(int pos1, int pos2, int length) {
            double a = ViewToModel(pos1, length);
            double b = ViewToModel(pos2, length);
            // Positions are converted first and then ordered, so a drag in either direction, or on
            // a reversed axis, gives a proper range.
            SetZoom(Math.Min(a, b), Math.Max(a, b));
        }

        public void FullZoom() {
            SetZoom(TotalMin, TotalMax);
        }

        public void ZoomIn(int length) {
            // Removes a quarter of the width from each side, halving it around the center: 0 to
            // 100 becomes 25 to 75.
            double d = (ZoomMax - ZoomMin) / 4;
            SetZoom(ZoomMin + d, ZoomMax - d);
        }

        public void ZoomOut(int length) {
            // Adds half the width on each side, doubling it around the center, then clips to the
            // total range where it is set: 25 to 75 becomes 0 to 100.
            double d = (ZoomMax - ZoomMin) / 2;
            double min = ZoomMin - d;
            double max = ZoomMax + d;
            if (!double.IsNaN(TotalMin)) {
                min = Math.Max(min, TotalMin);
            }
            if (!double.IsNaN(TotalMax)) {
                max = Math.Min(max, TotalMax);
            }
            SetZoom(min, max);
        }

        /// <summary>
        /// Shifts the zoom window by a tenth of its width to larger values.
        /// </summary>
        public void MoveUp(int length) {
            Shift((ZoomMax - ZoomMin) / 10);
        }

        public void MoveDown(int length) {
            Shift(-(ZoomMax - ZoomMin) / 10);
        }

        /// <summary>
        /// Keeps the window width and pushes the window back inside the total range; the upper
        /// check runs last, so a window wider than the total ends aligned to TotalMax. Example:
        /// zoom 80 to 100 in a total of 0 to 100 shifted by 2 stays at 80 to 100.
        /// </summary>
        private void Shift(double d) {
            double w = ZoomMax - ZoomMin;
            double min = ZoomMin + d;
            if (!double.IsNaN(TotalMin) && min < TotalMin) {
                min = TotalMin;
            }
            if (!double.IsNaN(TotalMax) && min + w > TotalMax) {
                min = TotalMax - w;
            }
            SetZoom(min, min + w);
        }

        private string Format(double v) {
            if (IsLogarithmic) {
                v = Math.Pow(10, v);
            }
            // Scientific notation for magnitudes of 100000 and above and for nonzero ones below
            // 0.001, else up to six decimals. Example: 123456 prints as 1.23E5 and 0.5 as 0.5; on
            // a logarithmic axis the value 2 prints as 100.
            return Math.Abs(v) >= 1e5 || (Math.Abs(v) < 1e-3 && v != 0) ? v.ToString("0.##E0") : v.ToString("0.######");
        }

        public override void OnPaint(IGraphics g, int width, int height) {
            int length = GetLength(width, height);
            Pen2 linePen = new Pen2(ForeColor, LineWidth);
            Pen2 majorPen = new Pen2(ForeColor, MajorTickLineWidth);
            Pen2 minorPen = new Pen2(ForeColor, MinorTickLineWidth);
            Brush2 brush = new Brush2(ForeColor);
            // The band marks the zoom inside the total range and spans the whole thickness of the
            // axis.
            if (ShowsTotal && !double.IsNaN(ZoomMin) && !double.IsNaN(ZoomMax)) {
                float a = ModelToView(ZoomMin, length);
                float b = ModelToView(ZoomMax, length);
                Brush2 ib = new Brush2(IndicatorColor);
                if (IsHorizontal) {
                    g.FillRectangle(ib, Math.Min(a, b), 0, Math.Abs(b - a), height);
                } else {
                    g.FillRectangle(ib, 0, Math.Min(a, b), width, Math.Abs(b - a));
                }
            }
            // Live selection of a Zoom-mode drag, in translucent blue, between the press and the
            // current pixel.
            if (dragStart >= 0 && dragCurrent >= 0 && MouseMode == AxisMouseMode.Zoom) {
                Brush2 sb = new Brush2(Color2.FromArgb(60, 0, 0, 255));
                int a = Math.Min(dragStart, dragCurrent);
                int w = Math.Abs(dragCurrent - dragStart);
                if (IsHorizontal) {
                    g.FillRectangle(sb, a, 0, w, height);
                } else {
                    g.FillRectangle(sb, 0, a, width, w);
                }
            }
            double[][] tics = GetTics(width, height);
            float numbersExtent = 0;
            // Each case draws the line on the inner edge (top for Bottom, bottom for Top, right
            // for Left, left for Right), ticks pointing away from it, then the numbers and the
            // title further out; numbersExtent holds the thickest number so the title clears them
            // all.
            switch (Positioning) {
                case AxisPositioning.Bottom:
                    g.DrawLine(linePen, 0, 0, width, 0);
                    // Minor ticks are drawn first, so major ticks cover them where both coincide.
                    foreach (double t in tics[1]) {
                        float x = ModelToView(t, length);
                        g.DrawLine(minorPen, x, 0, x, MinorTickLength);
                    }
                    foreach (double t in tics[0]) {
                        float x = ModelToView(t, length);
                        g.DrawLine(majorPen, x, 0, x, MajorTickLength);
                        string s = Format(t);
                        Size2 size = g.MeasureString(s, numbersFont);
                        // Numbers are centered on their tick but clamped so the first and last
                        // ones are not cut off at the ends.
                        g.DrawString(s, numbersFont, brush, ClampPos(x - size.Width / 2, size.Width, width), MajorTickLength + 1);
                        numbersExtent = Math.Max(numbersExtent, size.Height);
                    }
                    if (!string.IsNullOrEmpty(Text)) {
                        Size2 ts = g.MeasureString(Text, labelFont);
                        g.DrawString(Text, labelFont, brush, (width - ts.Width) / 2, MajorTickLength + numbersExtent + 1);
                    }
                    break;
                case AxisPositioning.Top:
                    g.DrawLine(linePen, 0, height - 1, width, height - 1);
                    foreach (double t in tics[1]) {
                        float x = ModelToView(t, length);
                        g.DrawLine(minorPen, x, height - 1, x, height - 1 - MinorTickLength);
                    }
                    foreach (double t in tics[0]) {
                        float x = ModelToView(t, length);
                        g.DrawLine(majorPen, x, height - 1, x, height - 1 - MajorTickLength);
                        string s = Format(t);
                        Size2 size = g.MeasureString(s, numbersFont);
                        g.DrawString(s, numbersFont, brush, ClampPos(x - size.Width / 2, size.Width, width), height - 1 - MajorTickLength - size.Height);
                        numbersExtent = Math.Max(numbersExtent, size.Height);
                    }
                    if (!string.IsNullOrEmpty(Text)) {
                        Size2 ts = g.MeasureString(Text, labelFont);
                        g.DrawString(Text, labelFont, brush, (width - ts.Width) / 2,
                            height - 1 - MajorTickLength - numbersExtent - ts.Height);
                    }
                    break;
                case AxisPositioning.Left:
                    g.DrawLine(linePen, width - 1, 0, width - 1, height);
                    foreach (double t in tics[1]) {
                        float y = ModelToView(t, length);
                        g.DrawLine(minorPen, width - 1, y, width - 1 - MinorTickLength, y);
                    }
                    foreach (double t in tics[0]) {
                        float y = ModelToView(t, length);
                        g.DrawLine(majorPen, width - 1, y, width - 1 - MajorTickLength, y);
                        string s = Format(t);
                        Size2 size = g.MeasureString(s, numbersFont);
                        g.DrawString(s, numbersFont, brush, width - 1 - MajorTickLength - size.Width, ClampPos(y - size.Height / 2, size.Height, height));
                        numbersExtent = Math.Max(numbersExtent, size.Width);
                    }
                    if (!string.IsNullOrEmpty(Text)) {
                        Size2 ts = g.MeasureString(Text, labelFont);
                        // The title is rotated to read upward and placed left of the numbers, but
                        // not below 0; starting at the lower end of the centered text centers the
                        // rotated string along the height. The transforms are undone in reverse
                        // order.
                        float x = Math.Max(0, width - 1 - MajorTickLength - numbersExtent - ts.Height);
                        float y = (height + ts.Width) / 2;
                        g.TranslateTransform(x, y);
                        g.RotateTransform(-90);
                        g.DrawString(Text, labelFont, brush, 0, 0);
                        g.RotateTransform(90);
                        g.TranslateTransform(-x, -y);
                    }
                    break;
                case AxisPositioning.Right:
                    g.DrawLine(linePen, 0, 0, 0, height);
                    foreach (double t in tics[1]) {
                        float y = ModelToView(t, length);
                        g.DrawLine(minorPen, 0, y, MinorTickLength, y);
                    }
                    foreach (double t in tics[0]) {
                        float y = ModelToView(t, length);
                        g.DrawLine(majorPen, 0, y, MajorTickLength, y);
                        string s = Format(t);
                        Size2 size = g.MeasureString(s, numbersFont);
                        g.DrawString(s, numbersFont, brush, MajorTickLength + 1, ClampPos(y - size.Height / 2, size.Height, height));
                        numbersExtent = Math.Max(numbersExtent, size.Width);
                    }
                    if (!string.IsNullOrEmpty(Text)) {
                        Size2 ts = g.MeasureString(Text, labelFont);
                        // Rotated the other way to read downward, it starts at the upper end of
                        // the centered text; x is the outer side of the text, because a 90-degree
                        // turn lays its height to the left of the origin, and it is capped at the
                        // width.
                        float x = Math.Min(width, MajorTickLength + numbersExtent + 2 + ts.Height);
                        float y = (height - ts.Width) / 2;
                        g.TranslateTransform(x, y);
                        g.RotateTransform(90);
                        g.DrawString(Text, labelFont, brush, 0, 0);
                        g.RotateTransform(-90);
                        g.TranslateTransform(-x, -y);
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps a label of the given extent inside [0, length].
        /// </summary>
        private static float ClampPos(float pos, float extent, int length) {
            // If the label is longer than the length, the lower bound wins and it starts at 0.
            // Example: length 400, extent 40 and pos 380 give 360.
            return Math.Max(0, Math.Min(length - extent, pos));
        }

        private int Pos(BasicMouseEventArgs e) {
            return IsHorizontal ? e.X : e.Y;
        }

        public override void OnMouseIsDown(BasicMouseEventArgs e) {
            // Only the main (left) button starts a drag, and only on a zoomable axis; the zoom at
            // that moment is kept for Move mode.
            if (!Zoomable || !e.IsMainButton) {
                return;
            }
            dragStart = Pos(e);
            dragCurrent = dragStart;
            dragZoomMin = ZoomMin;
            dragZoomMax = ZoomMax;
        }

        public override void OnMouseDragged(BasicMouseEventArgs e) {
            if (dragStart < 0) {
                return;
            }
            dragCurrent = Pos(e);
            if (MouseMode == AxisMouseMode.Move) {
                int length = GetLength(e.Width, e.Height);
                // Value distance between the press and the current pixel; the window moves against
                // the drag, so the content follows the mouse. On an Indicate axis the sign flips,
                // so the marked band itself follows the mouse instead.
                double d = ViewToModel(dragStart, length) - ViewToModel(dragCurrent, length);
                if (ShowsTotal) {
                    d = -d;
                }
                double w = dragZoomMax - dragZoomMin;
                double min = dragZoomMin + d;
                // Same clamping as Shift, but against the width taken at the press.
                if (!double.IsNaN(TotalMin) && min < TotalMin) {
                    min = TotalMin;
                }
                if (!double.IsNaN(TotalMax) && min + w > TotalMax) {
                    min = TotalMax - w;
                }
                SetZoom(min, min + w);
            } else {
                Invalidate();
            }
        }

        public override void OnMouseIsUp(BasicMouseEventArgs e) {
            if (dragStart < 0) {
                return;
            }
            int start = dragStart;
            int end = Pos(e);
            dragStart = -1;
            dragCurrent = -1;
            // Drags of 2 pixels or less count as clicks and do not zoom. The drag state is cleared
            // first, so the repaint that SetZoom triggers no longer shows the selection.
            if (MouseMode == AxisMouseMode.Zoom && Math.Abs(end - start) > 2) {
                SetZoomFromView(start, end, GetLength(e.Width, e.Height));
            } else {
                Invalidate();
            }
        }

        public override void OnMouseDoubleClick(BasicMouseEventArgs e) {
            if (Zoomable) {
                FullZoom();
            }
        }

        public override void OnMouseMoved(BasicMouseEventArgs e) {
            // Shows the value under the cursor through e.ViewToolTip; BasicControl skips repeats
            // of the same text.
            double v = ViewToModel(Pos(e), GetLength(e.Width, e.Height));
            if (!double.IsNaN(v)) {
                e.ViewToolTip(Format(v));
            }
        }
    }
}
