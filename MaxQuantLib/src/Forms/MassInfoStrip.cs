/*
 * Draws a strip along one axis of a heat map's zoomed mass range and lets the user edit coloured
 * mass-trace markers on it. OnPaint fills the strip and draws grid bins cached in sel, with bin
 * selInd in red. PaintMarkers then draws each trace from the server session's paired position and
 * colour lists. The mouse handlers share mouseOverIndex, mouseDragIndex, mouseStartPos and
 * hasMoved: a move sets the hovered marker, a press starts a drag, a drag moves the marker, and a
 * release recolours, adds or removes a marker, or reports a finished drag. ModelToView and
 * ViewToModel convert between mass and pixel, flipping a vertical strip so low masses sit at the
 * bottom.
 */
using System;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using BaseLib.Graphic;
using System.Windows.Forms;
using BaseLib.Forms;

namespace MaxQuantLib.Forms
{
    public sealed class MassInfoStrip : BasicView
    {
        /// <summary>
        /// Length in pixels of the arrow head on a hovered marker, measured along the marker line
        /// from the strip edge.
        /// </summary>
        const int triangleHeight = 8;
        /// <summary>
        /// Half the arrow head's base width, so the base spans 10 pixels across the marker.
        /// </summary>
        const int triangleBase2 = 5;
        /// <summary>
        /// Index into the session's mass-trace lists of the marker under the mouse, or -1 for none;
        /// set by OnMouseMoved and read by painting and clicks.
        /// </summary>
        internal int mouseOverIndex = -1;
        /// <summary>
        /// Marker being dragged, copied from mouseOverIndex on mouse down; while it is -1, dragging
        /// moves nothing.
        /// </summary>
        internal int mouseDragIndex = -1;
        /// <summary>
        /// Mouse coordinate along the strip's axis at mouse down, compared in OnMouseDragged to
        /// tell a click from a drag.
        /// </summary>
        internal int mouseStartPos = -1;

        /// <summary>
        /// Set once a drag coordinate differs from mouseStartPos; OnMouseIsUp treats a press
        /// without it as a click.
        /// </summary>
        internal bool hasMoved;

        /// <summary>
        /// Alpha is 0, so this background fill is fully transparent.
        /// </summary>
        static readonly Brush2 backgroundBrush = new Brush2(Color2.FromArgb(0, 245, 245, 245));
        public event ColorChangeHandler OnMarkersChanged;

        public bool Horizontal { get; set; }

        /// <summary>
        /// Size from the last completed paint, used by SetSelectedMz, which gets no size of its
        /// own.
        /// </summary>
        private int prevWidth;
        private int prevHeight;

        public HeatMap HeatMap { private get; set; }

        public ViewerControl ViewerControl { internal get; set; }

        public Arrows Arrow { get; set; }
        public int StripWidth { get; set; }

        /// <summary>
        /// Tells the viewer the traces changed, then raises OnMarkersChanged if it has subscribers;
        /// used when a drag ends.
        /// </summary>
        internal void FireColorChanged()
        {
            ViewerControl.MassTracesChanged();
            OnMarkersChanged?.Invoke();
        }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            // Nothing is painted until a heat map, a session and its initialization are all
            // present, so prevWidth and prevHeight also keep their old values.
            if (HeatMap == null)
                return;

            if (ViewerControl?.ServerSession == null)
                return;

            if (!ViewerControl.ServerSession.IsInitialized())
                return;

            g.FillRectangle( Brushes2.WhiteSmoke, 0, 0, width, height);

            prevHeight = height;
            prevWidth = width;

            var gray = new Pen2(Color2.Pink);
            var red = new Pen2(Color2.Red);

            // the mass data

            if (sel == null)
            {
                // Bins start at ZoomXMin, one per pixel of strip length, each (ZoomXMax -
                // ZoomXMin) / length wide; 400 to 600 over 200 pixels gives bins 1 wide. The call
                // also overwrites selInd, and the result is kept until InvalidateData clears it,
                // so a resize alone does not rebuild it.
                sel = ViewerControl.GetMassesOnGrid(HeatMap.ZoomXMin, (HeatMap.ZoomXMax - HeatMap.ZoomXMin) / GetLength(width, height), GetLength(width, height), out selInd);
            }

            // Bin i is pixel i along the axis; a vertical strip flips it to row height - i - 1 to
            // match ModelToView.
            for (int i = 0; i < sel.Length; i++)
            {
                if (sel[i])
                {
                    Pen2 pen = (i == selInd) ? red : gray;
                    if (Horizontal)
                        g.DrawLine(pen, i, 0, i, height);
                    else
                        g.DrawLine(pen, 0, height - i - 1, width, height - i - 1);
                }
            }
            // The second pass brackets the selected bin with red lines one pixel to each side,
            // only in a horizontal strip.
            for (int i = 0; i < sel.Length; i++)
            {
                if (sel[i])
                {
                    bool annotate = i == selInd;
                    Pen2 pen = red;
                    if (Horizontal)
                    {
                        if (annotate)
                        {
                            g.DrawLine(pen, i - 1, 2, i - 1, height - 4);
                            g.DrawLine(pen, i + 1, 2, i + 1, height - 4);
                        }
                    }
                }
            }

            // Anti-aliasing is on only for the markers and arrow heads, then reset so other
            // drawing keeps the default.
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            PaintMarkers(g, 0, width, height);
            g.SmoothingMode = SmoothingMode2.Default;
        }

        private int selInd;
        bool[] sel;


        /// <summary>
        /// Drops the cached bins so the next paint fetches them again.
        /// </summary>
        public void InvalidateData()
        {
            sel = null;
        }

        /// <summary>
        /// Converts a mass to a bin index with OnPaint's binning and the last painted size;
        /// ZoomXMin 400 with bin size 1 turns mz 450.7 into index 50 by truncation. The next bin
        /// rebuild in OnPaint replaces this value.
        /// </summary>
        public void SetSelectedMz(double mz)
        {
            double xmin = HeatMap.ZoomXMin;
            double binSize = (HeatMap.ZoomXMax - HeatMap.ZoomXMin) / GetLength(prevWidth, prevHeight);
            selInd = (int)((mz - xmin) / binSize);
        }


        /// <summary>
        /// Positions and colours come as two lists indexed in step; the loop runs over the colour
        /// count and reads the position at the same index. Each marker is a coloured line across
        /// the strip with black lines one pixel to each side, and for the hovered marker those
        /// black lines stop triangleHeight short of each arrow end.
        /// </summary>
        private void PaintMarkers(IGraphics g, int off, int width, int height)
        {
            var black = new Pen2(ForeColor);
            var vecX = ViewerControl.ServerSession.GetMassTraces(HeatMap.VisibleData);
            var cols = ViewerControl.ServerSession.GetMassTraceColors(HeatMap.VisibleData);
            for (int i = 0; i < cols.Count; i++)
            {
                Pen2 pen = new Pen2(cols[i]);
                int mz = ModelToView(vecX[i], width, height);
                int lx = (i == mouseOverIndex && (Arrow == Arrows.Left || Arrow == Arrows.Both)) ? triangleHeight : 0;
                if (!Horizontal)
                {
                    int rx = (i == mouseOverIndex && (Arrow == Arrows.Right || Arrow == Arrows.Both)) ? (width - 1) - triangleHeight : (width - 1);
                    g.DrawLine(pen, 0, mz, width - 1, mz);
                    g.DrawLine(black, lx, mz - 1, off - 1, mz - 1);
                    g.DrawLine(black, lx, mz + 1, off - 1, mz + 1);
                    g.DrawLine(black, off + StripWidth + 1, mz - 1, rx, mz - 1);
                    g.DrawLine(black, off + StripWidth + 1, mz + 1, rx, mz + 1);
                }
                else
                {
                    int rx = (i == mouseOverIndex && (Arrow == Arrows.Right || Arrow == Arrows.Both)) ? (height - 1) - triangleHeight : (height - 1);

                    g.DrawLine(pen, mz, 0, mz, height - 1);
                    g.DrawLine(black, mz - 1, lx, mz - 1, off - 1);
                    g.DrawLine(black, mz + 1, lx, mz + 1, off - 1);
                    g.DrawLine(black, mz - 1, off + StripWidth + 1, mz - 1, rx);
                    g.DrawLine(black, mz + 1, off + StripWidth + 1, mz + 1, rx);
                }
                if (i == mouseOverIndex)
                {
                    // Arrow heads are filled in the marker's colour and outlined in black; a
                    // vertical strip draws them at the right and/or left edge as Arrow selects,
                    // while a horizontal strip draws one at the top edge whatever Arrow is.
                    var brush = new Brush2(pen.Color);
                    if (!Horizontal)
                    {
                        if (Arrow == Arrows.Right || Arrow == Arrows.Both)
                        {
                            Point2[] arrowRight = new Point2[] {
                            new Point2(width - 1 - triangleHeight, mz - 1),
                            new Point2(width - 1 - triangleHeight, mz - triangleBase2),
                            new Point2(width - 1, mz),
                            new Point2(width - 1 - triangleHeight, mz + triangleBase2),
                            new Point2(width - 1 - triangleHeight, mz + 1)
                        };

                            g.FillClosedCurve(brush, arrowRight);
                            g.DrawCurve(black, arrowRight);
                        }
                        if (Arrow == Arrows.Left || Arrow == Arrows.Both)
                        {
                            Point2[] arrowLeft = new Point2[] {
                            new Point2(triangleHeight, mz - 1),
                            new Point2(triangleHeight, mz - triangleBase2),
                            new Point2(0, mz),
                            new Point2(triangleHeight, mz + triangleBase2),
                            new Point2(triangleHeight, mz + 1)
                        };

                            g.FillClosedCurve(brush, arrowLeft);
                            g.DrawCurve(black, arrowLeft);
                        }
                    }
                    else
                    {
                        Point2[] arrowUp = new Point2[] {
                        new Point2(mz - 1, triangleHeight),
                        new Point2(mz - triangleBase2, triangleHeight),
                        new Point2(mz, 0),
                        new Point2(mz + triangleBase2, triangleHeight),
                        new Point2(mz + 1, triangleHeight)
                    };

                        g.FillClosedCurve(brush, arrowUp);
                        g.DrawCurve(black, arrowUp);
                    }
                }
            }

        }
        /// <summary>
        /// Pixel length of the mass axis: the width when horizontal, the height when vertical.
        /// </summary>
        internal int GetLength(int width, int height)
        {
            return (Horizontal) ? width : height;
        }


        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            g.FillRectangle(backgroundBrush, 0, 0, width, height);
        }

        /// <summary>
        /// Inverse of ModelToView without rounding: in a vertical strip 200 high, pixel 99 becomes
        /// 100 from the bottom, which maps to 500 for the range 400 to 600.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal)
            {
                m = (GetLength(width, height) - 1) - m;
            }
            return HeatMap.ZoomXMin + m * (HeatMap.ZoomXMax - HeatMap.ZoomXMin)
                                / GetLength(width, height);
        }

        /// <summary>
        /// Scales the mass into the strip length and rounds, then flips a vertical strip; for range
        /// 400 to 600, height 200 and mass 500 this gives 100, then 199 - 100 = 99. Masses outside
        /// the zoom range land off the strip.
        /// </summary>
        internal int ModelToView(double val, int width, int height)
        {
            var mod = (int)Math.Round((val - HeatMap.ZoomXMin) * GetLength(width, height) / (HeatMap.ZoomXMax - HeatMap.ZoomXMin));
            if (!Horizontal)
            {
                mod = (GetLength(width, height) - 1) - mod;
            }
            return mod;
        }
        /// <summary>
        /// Starts a possible drag on the hovered marker, which may be none (-1).
        /// </summary>
        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            mouseDragIndex = mouseOverIndex;
            mouseStartPos = (Horizontal) ? e.X : e.Y;
            hasMoved = false;
        }

        public override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            // A press without movement is a click: the main button opens a colour dialog, and any
            // other button deletes the hovered marker.
            if (!hasMoved)
            {
                if (e.IsMainButton)
                {
                    var colorDialog = new ColorDialog { AllowFullOpen = true };

                    if (colorDialog.ShowDialog() == DialogResult.OK)
                    {
                        var vecX = ViewerControl.ServerSession.GetMassTraces(HeatMap.VisibleData);
                        var vecY = ViewerControl.ServerSession.GetMassTraceColors(HeatMap.VisibleData);
                        // Recolours the hovered marker; with none hovered, it adds a marker at the
                        // clicked mass, appending to both lists so they stay the same length.
                        if (mouseOverIndex != -1)
                        {
                            vecY[mouseOverIndex] = GraphUtils.ToColor2(colorDialog.Color);
                        }
                        else
                        {
                            vecY.Add(GraphUtils.ToColor2(colorDialog.Color));
                            vecX.Add(ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height));
                        }
                        mouseDragIndex = -1;
                        Invalidate();
                        ViewerControl.MassTracesChanged();

                    }
                }
                else
                {
                    var vecX = ViewerControl.ServerSession.GetMassTraces(HeatMap.VisibleData);
                    var vecY = ViewerControl.ServerSession.GetMassTraceColors(HeatMap.VisibleData);
                    if (mouseOverIndex != -1 && vecY.Count > 0)
                    {
                        // Both lists lose the same index so positions and colours stay paired, and
                        // the hover is cleared because that index may no longer exist.
                        vecY.RemoveAt(mouseOverIndex);
                        vecX.RemoveAt(mouseOverIndex);
                        mouseOverIndex = -1;
                        mouseDragIndex = -1;
                        Invalidate();
                        ViewerControl.MassTracesChanged();
                    }
                }
            }
            else
            {
                // After a drag the position was already written while dragging, so only the
                // notifications remain.
                FireColorChanged();
            }
            mouseDragIndex = -1;
        }
        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (!e.IsMainButton)
                return;
            int mouse = (Horizontal) ? e.X : e.Y;
            if (mouse != mouseStartPos)
                hasMoved = true;
            if (mouseDragIndex != -1)
            {
                // Clamps to the strip so a dragged marker stays in the visible range; dragging to
                // -5 puts it at pixel 0.
                mouse = Math.Max(0, mouse);
                mouse = Math.Min(mouse, GetLength(e.Width, e.Height) - 1);
                var vecX = ViewerControl.ServerSession.GetMassTraces(HeatMap.VisibleData);
                vecX[mouseDragIndex] = ViewToModel(mouse, e.Width, e.Height);
                ViewerControl.MassTracesChanged();
                Invalidate();
            }
        }

        public override void OnMouseMoved(BasicMouseEventArgs e)
        {
            if (ViewerControl?.ServerSession == null)
                return;
            var vecX = ViewerControl.ServerSession.GetMassTraces(HeatMap.VisibleData);
            if (vecX == null)
                return;
            int mouse = (Horizontal) ? e.X : e.Y;
            // The first pass looks for an exact pixel hit, so when markers lie within a pixel of
            // each other the one exactly under the cursor wins over an earlier neighbour.
            for (int i = 0; i < vecX.Count; i++)
            {
                int val = ModelToView(vecX[i], e.Width, e.Height);
                if (val == mouse)
                {
                    int diff = mouseOverIndex - i;
                    mouseOverIndex = i;
                    // Redraws only when the hovered index actually changes.
                    if (diff != 0)
                    {
                        Invalidate();
                        ViewerControl.MassTracesChanged();
                    }

                    return;
                }
            }

            // The second pass accepts a marker one pixel away, since the difference must be under
            // 2.
            for (int i = 0; i < vecX.Count; i++)
            {
                int val = ModelToView(vecX[i], e.Width, e.Height);
                if (Math.Abs(val - mouse) < 2)
                {
                    int diff = mouseOverIndex - i;
                    mouseOverIndex = i;
                    if (diff != 0)
                    {
                        Invalidate();
                        ViewerControl.MassTracesChanged();
                    }
                    return;
                }
            }



            // c is non-zero only if a marker was hovered before, so moving over empty space does
            // not redraw again and again.
            int c = mouseOverIndex + 1;
            mouseOverIndex = -1;
            if (c != 0)
            {
                Invalidate();
                ViewerControl.MassTracesChanged();
            }
        }

    }
}
