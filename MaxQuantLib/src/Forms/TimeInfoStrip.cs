/*
 * Draws a one-dimensional retention-time strip beside a heat map, laid out horizontally or
 * vertically, and lets the user select scans by clicking or dragging on it. Each paint and mouse
 * handler first checks that HeatMap, the viewer's server session and its initialization are
 * available, and otherwise does nothing. The heat map's ZoomYMin..ZoomYMax range is mapped
 * linearly onto the strip's length. Depending on HeatMap.VisibleData, selections and scan indices
 * come from the session's MS1 or MS2 queries, and picks go back through ViewerControl.SelectMs1 or
 * SelectMs2.
 */
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms 
{
    public sealed class TimeInfoStrip : BasicView
    {
        /// <summary>
        /// True lays the time axis along the width, left to right; false lays it along the height,
        /// with pixel 0 at the bottom row.
        /// </summary>
        public bool Horizontal { get; set; }

        public HeatMap HeatMap { internal get; set; }

        public ViewerControl ViewerControl { internal get; set; }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null) {
                return;
            }

            if (ViewerControl?.ServerSession == null) {
                return;
            }

            if (!ViewerControl.ServerSession.IsInitialized()) {
                return;
            }

            g.SmoothingMode = SmoothingMode2.AntiAlias;

            //// Selection
            Pen2 pen = new Pen2(Color2.Red);
            // Gets one flag per pixel along the strip, passing the zoom start, the time span of
            // one pixel and the pixel count; the visible data picks the MS1 query with the
            // selected MS1 index or the MS2 query with the session's selected MS2 index.
            bool[] selectedMsMs = HeatMap.VisibleData == VisibleData.Ms
                ? ViewerControl.ServerSession.GetMs1SelectionOnGrid(ViewerControl.SelectedFileIndex, ViewerControl.Positive, HeatMap.ZoomYMin,
                    (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), GetLength(width, height), ViewerControl.SelectedMs1Index)
                : ViewerControl.ServerSession.GetMs2SelectionOnGrid(ViewerControl.SelectedFileIndex, ViewerControl.Positive, HeatMap.ZoomYMin,
                    (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), GetLength(width, height), ViewerControl.ServerSession.GetSelectedMs2Index());
            for (var i = 0; i < selectedMsMs.Length; i++) {
                if (selectedMsMs[i]) {
                    if (Horizontal) {
                        g.DrawLine(pen, i, 0, i, height);
                    }
                    else {
                        // In vertical mode pixel index i is flipped so that i = 0 lands on the
                        // bottom row.
                        g.DrawLine(pen, 0, height - i - 1, width, height - i - 1);
                    }
                }
            }

            //// Time marker
            if (HeatMap.RealTime >= HeatMap.ZoomYMin && HeatMap.RealTime <= HeatMap.ZoomYMax) {
                pen = new Pen2(Color2.Green);
                Brush2 brush = new Brush2(Color2.Green);

                // Pixel position of the current time; for example a length of 200, a zoom of 10 to
                // 30 and RealTime 20 give i = round(200 * 10 / 20) = 100.
                int i = (int)System.Math.Round(GetLength(width, height) * (HeatMap.RealTime - HeatMap.ZoomYMin) / (HeatMap.ZoomYMax - HeatMap.ZoomYMin));
                if (Horizontal) {
                    g.DrawLine(pen, i, 0, i, height);
                }
                else {
                    int y = height - i - 1;
                    var dy = (int)System.Math.Round(width * 0.666);
                    // The vertical marker is a triangle with its tip on the right edge at the time
                    // row and its base on the left edge, spanning dy rows above and below, where
                    // dy is about two thirds of the width.
                    g.FillPolygon(brush, new[] { new Point2(width, y), new Point2(0, y - dy), new Point2(0, y + dy) });
                }
            }

            g.SmoothingMode = SmoothingMode2.None;
        }

        private int GetLength(int width, int height)
        {
            return Horizontal ? width : height;
        }

        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            int[] indices = GetScanIndices(width, height);
            if (indices == null) {
                return;
            }
            g.FillRectangle(Brushes2.WhiteSmoke, 0, 0, width, height);
            int countEqualNeighbors = 0;
            for (var i = 0; i < indices.Length; i++) {
                if (EqualNeighbor(i, indices)) {
                    countEqualNeighbors++;
                }
            }
            // Stripes are drawn only when scans are wider than a pixel; for indices [4,4,5,5,6]
            // all five pixels have an equal neighbor, 5 > 4.25, so pixels 0, 1 and 4 with even
            // scan indices get white lines.
            if (countEqualNeighbors > 0.85 * indices.Length) {
                for (var i = 0; i < indices.Length; i++) {
                    if (indices[i] % 2 == 0) {
                        if (Horizontal) {
                            g.DrawLine(Pens2.White, i, 0, i, height);
                        }
                        else {
                            g.DrawLine(Pens2.White, 0, i, width, i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of the painting map; vertical mode flips m first, so with height 100 the top
        /// pixel m = 0 becomes 99 and gives ZoomYMin + 99 * range / 100.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal) {
                m = GetLength(width, height) - 1 - m;
            }
            return HeatMap.ZoomYMin + m * (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height);
        }

        /// <summary>
        /// True when pixel i shares its scan index with the pixel before or after it; the two ends
        /// have only one neighbor to compare, and lists shorter than two always give false.
        /// </summary>
        private static bool EqualNeighbor(int i, IList<int> indices)
        {
            if (indices.Count < 2) {
                return false;
            }
            if (i == 0) {
                return indices[0] == indices[1];
            }
            if (i == indices.Count - 1) {
                return indices[indices.Count - 1] == indices[indices.Count - 2];
            }
            return indices[i] == indices[i + 1] || indices[i] == indices[i - 1];
        }

        private int[] GetScanIndices(int width, int height)
        {
            if (HeatMap == null) {
                return null;
            }
            if (ViewerControl?.ServerSession == null) {
                return null;
            }
            if (!ViewerControl.ServerSession.IsInitialized()) {
                return null;
            }

            // The session returns one scan index per pixel for the current file, polarity, visible
            // data, z range, zoom and resolution.
            return ViewerControl.ServerSession.GetScanIndices(ViewerControl.SelectedFileIndex, ViewerControl.Positive, GetLength(width, height),
                HeatMap.VisibleData, ViewerControl.ZIndMin, ViewerControl.ZIndMax, Horizontal, HeatMap.ZoomYMin, HeatMap.ZoomYMax, ViewerControl.Resolution);
        }

        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            // Dragging reruns the click logic, so the selection follows the pointer.
            OnMouseIsDown(e);
        }

        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            //// Select scan indices

            if (HeatMap == null) {
                return;
            }

            if (ViewerControl?.ServerSession == null) {
                return;
            }

            if (!ViewerControl.ServerSession.IsInitialized()) {
                return;
            }

            // Uses the coordinate along the time axis only.
            float rt = (float)ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height);

            int index = ViewerControl.ServerSession.GetIndexFromRt(ViewerControl.SelectedFileIndex,
                ViewerControl.Positive, HeatMap.VisibleData, rt);
            // A negative index is treated as no matching scan and leaves the selection unchanged.
            if (index < 0) {
                return;
            }

            if (HeatMap.VisibleData == VisibleData.Ms) {
                ViewerControl.SelectMs1(index);
            }
            else {
                // The MS2 selection also receives the number of MS2 scans in the selected file and
                // polarity.
                ViewerControl.SelectMs2(index, ViewerControl.ServerSession.GetMs2Count(ViewerControl.SelectedFileIndex, ViewerControl.Positive));
            }
        }
    }
}
