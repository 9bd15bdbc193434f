/*
 * Draws an MS1-only retention-time strip, mapping the heat map's zoom range onto the strip's
 * length and letting clicks or drags select the MS1 scan under the pointer. Handlers return early
 * when HeatMap is null or the server session is not initialized; ViewerMainPanel itself is not
 * null-checked. Scan indices for the background stripes are computed here pixel by pixel through
 * ViewToModel and GetMs1IndexFromRt, so painting the background makes one session call per pixel.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace MaxQuantLib.Forms 
{
    public sealed class TimeInfoStripChromatogramView : BasicView
    {
        /// <summary>
        /// True lays time along the width; false lays it along the height with pixel 0 at the
        /// bottom row.
        /// </summary>
        public bool Horizontal { get; set; }

        public HeatMap HeatMap { internal get; set; }

        public ViewerControl ViewerMainPanel { internal get; set; }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (HeatMap == null) {
                return;
            }

            if (!ViewerMainPanel.serverSession.IsInitialized()) {
                return;
            }

            g.SmoothingMode = SmoothingMode2.AntiAlias;

            //// Selection
            Pen2 pen = new Pen2(Color2.Red);
            // Gets one selection flag per pixel from the zoom start, the time span of one pixel
            // and the pixel count, always for MS1 and the panel's selected MS1 index.
            bool[] selectedMs = ViewerMainPanel.serverSession.GetMs1SelectionOnGrid(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive,
                HeatMap.ZoomYMin, (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height), GetLength(width, height),
                ViewerMainPanel.selectedMs1Index);
            for (var i = 0; i < selectedMs.Length; i++) {
                if (selectedMs[i]) {
                    if (Horizontal) {
                        g.DrawLine(pen, i, 0, i, height);
                    }
                    else {
                        // Vertical mode flips the pixel index so that 0 is the bottom row.
                        g.DrawLine(pen, 0, height - i - 1, width, height - i - 1);
                    }
                }
            }

            //// Time marker
            if (HeatMap.RealTime >= HeatMap.ZoomYMin && HeatMap.RealTime <= HeatMap.ZoomYMax) {
                pen = new Pen2(Color2.Green);
                Brush2 brush = new Brush2(Color2.Green);

                // Pixel position of the current time; a length of 100, a zoom of 0 to 50 and
                // RealTime 25 give i = round(100 * 25 / 50) = 50.
                int i = (int)System.Math.Round(GetLength(width, height) * (HeatMap.RealTime - HeatMap.ZoomYMin) / (HeatMap.ZoomYMax - HeatMap.ZoomYMin));
                if (Horizontal) {
                    g.DrawLine(pen, i, 0, i, height);
                }
                else {
                    int y = height - i - 1;
                    var dy = (int)System.Math.Round(width * 0.666);
                    // The triangle's tip sits on the right edge at the time row, and its base on
                    // the left edge spans dy rows each way, dy being about two thirds of the
                    // width.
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
            Pen2 pen = new Pen2(Color2.LightGray);
            int countEqualNeighbors = 0;
            for (var i = 0; i < indices.Length; i++) {
                if (EqualNeighbor(i, indices)) {
                    countEqualNeighbors++;
                }
            }
            // Light gray stripes for even scan indices appear only when more than 90% of pixels
            // share their index with a neighbor, that is when scans span several pixels; no
            // background fill is drawn first.
            if (countEqualNeighbors > 0.9 * indices.Length) {
                for (var i = 0; i < indices.Length; i++) {
                    if (indices[i] % 2 == 0) {
                        if (Horizontal) {
                            g.DrawLine(pen, i, 0, i, height);
                        }
                        else {
                            g.DrawLine(pen, 0, i, width, i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a pixel back to a time; in vertical mode the pixel is flipped first so the bottom
        /// row maps to ZoomYMin.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!Horizontal) {
                m = GetLength(width, height) - 1 - m;
            }
            return HeatMap.ZoomYMin + m * (HeatMap.ZoomYMax - HeatMap.ZoomYMin) / GetLength(width, height);
        }

        /// <summary>
        /// Lists shorter than two give false; end pixels compare with their single neighbor, inner
        /// pixels with either side.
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

        /// <summary>
        /// Get MS scan indices for each position on the 1D view.
        /// </summary>
        private int[] GetScanIndices(int width, int height)
        {
            if (HeatMap == null) {
                return null;
            }
            if (!ViewerMainPanel.serverSession.IsInitialized()) {
                return null;
            }

            //// Generate ms scan indices
            int[] indices = new int[GetLength(width, height)];
            // Each pixel's start time is looked up in the session, so the array length equals the
            // strip length along the time axis.
            for (var i = 0; i < indices.Length; i++) {
                float rt = (float)ViewToModel(i, width, height);
                indices[i] = ViewerMainPanel.serverSession.GetMs1IndexFromRt(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive, rt);
            }
            return indices;
        }

        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            OnMouseIsDown(e);
        }

        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            //// Select scan indices

            if (HeatMap == null) {
                return;
            }

            if (!ViewerMainPanel.serverSession.IsInitialized()) {
                return;
            }

            // Only the coordinate along the time axis matters.
            float rt = (float)ViewToModel(Horizontal ? e.X : e.Y, e.Width, e.Height);

            int index = ViewerMainPanel.serverSession.GetMs1IndexFromRt(ViewerMainPanel.selectedFileIndex, ViewerMainPanel.Positive, rt);
            // A negative index means no MS1 scan was found for that time, so the selection stays
            // unchanged.
            if (index < 0) {
                return;
            }
            ViewerMainPanel.SelectMs1(index);
        }
    }
}
