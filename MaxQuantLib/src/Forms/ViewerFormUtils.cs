/*
 * Renders one viewer map into a new white Bitmap2 in layers: grid lines first, then the heat map
 * resampled from the values grid to the pixel size, then zero lines, overlay points and what the
 * session draws for the selected run. Model-to-pixel conversion comes entirely from the caller's
 * modelToViewX and modelToViewY, which take a model value and the pixel extent of that axis.
 * Overview mode skips the grid, the zero lines and the session drawing, and draws points one pixel
 * wide.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// Paints the intensity maps of the viewer (MS map, MS/MS map, multi map, 3D texture) into bitmaps.
    /// </summary>
    public static class ViewerFormUtils {
        /// <summary>
        /// Colour of the overlay points (loaded mass/time lists).
        /// </summary>
        public static Color2 pointColor = Color2.FromArgb(255, 0, 0);
        /// <summary>
        /// Size in pixels of the square drawn for each overlay point.
        /// </summary>
        public static int pointSymbol = 3;

        /// <summary>
        /// Paints the grid of values (values[row, column]: rows along time from the bottom up, columns along m/z) with the
        /// colours of getColor, the grid and zero lines at the given tics, the overlay points (masses and
        /// times) and, on the main (non-overview) MS map, what the session paints for the selected run (its
        /// features and MS/MS precursors).
        /// </summary>
        public static Bitmap2 PaintOnBackBuffer(int width, int height, double[,] values, double[][] xTics,
            double[][] yTics, GridType horizontalGrid, GridType verticalGrid, Color2 horizontalGridColor,
            Color2 verticalGridColor, int horizontalGridWidth, int verticalGridWidth, bool horizontalZeroVisible,
            bool verticalZeroVisible, Color2 horizontalZeroColor, Color2 verticalZeroColor, int horizontalZeroWidth,
            int verticalZeroWidth, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            bool recalTimes, bool recalMasses, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY,
            int selectedFileIndex, int peakLineWidth, bool positive, int iresolution, VisibleData visibleData,
            double zIndMin, double zIndMax, double resolution, Color2 pointColor1, int pointSymbol1,
            IList<double> masses, IList<double> times, Func<double, Color2> getColor,
            IServerSessionProxy serverSession, bool overview, int diaInd) {
            // Clamping to at least one pixel keeps the Bitmap2 constructor and the later divisions
            // by width and height valid for a collapsed control.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            Bitmap2 bm = new Bitmap2(width, height);
            bm.FillRectangle(Color2.White, 0, 0, width, height);
            // An empty or inverted zoom range leaves ranges false, so only the heat map is drawn
            // and the method returns before any model-to-view conversion.
            bool ranges = zoomXMax > zoomXMin && zoomYMax > zoomYMin;
            if (ranges && !overview) {
                // The grid is drawn before the heat map, so coloured cells cover grid lines and
                // the grid shows only where a cell is NaN or not positive.
                PaintGrid(bm, width, height, xTics, verticalGrid, verticalGridColor, verticalGridWidth, true, modelToViewX);
                PaintGrid(bm, width, height, yTics, horizontalGrid, horizontalGridColor, horizontalGridWidth, false,
                    modelToViewY);
            }
            if (values != null && values.GetLength(0) > 0 && values.GetLength(1) > 0) {
                int nx = values.GetLength(1);
                int ny = values.GetLength(0);
                for (int x = 0; x < width; x++) {
                    // Nearest-cell sampling, computed in long to avoid overflow: with nx = 4 and
                    // width = 10, x = 3 gives 12 / 10 = 1, and x = 9 gives 3; the Min guards the
                    // last column.
                    int i = Math.Min(nx - 1, (int) ((long) x * nx / width));
                    for (int y = 0; y < height; y++) {
                        // Rows are flipped so that row 0 is at the bottom: with ny = 5 and height
                        // = 10, y = 0 (the top pixel) gives 9 * 5 / 10 = 4, and y = 9 gives row 0.
                        int j = Math.Min(ny - 1, (int) ((long) (height - 1 - y) * ny / height));
                        double v = values[j, i];
                        // NaN and non-positive values leave the pixel as it is (white or grid), so
                        // empty data is never coloured.
                        if (double.IsNaN(v) || v <= 0) {
                            continue;
                        }
                        bm.SetPixel(x, y, getColor(v));
                    }
                }
            }
            if (!ranges) {
                return bm;
            }
            if (!overview) {
                // A zero line is drawn only when 0 lies inside the zoomed range; the width is
                // raised to at least 1.
                if (verticalZeroVisible && zoomXMin <= 0 && zoomXMax >= 0) {
                    int x0 = modelToViewX(0, width);
                    bm.DrawLine(verticalZeroColor, x0, 0, x0, height - 1, false, Math.Max(1, verticalZeroWidth));
                }
                if (horizontalZeroVisible && zoomYMin <= 0 && zoomYMax >= 0) {
                    int y0 = modelToViewY(0, height);
                    bm.DrawLine(horizontalZeroColor, 0, y0, width - 1, y0, false, Math.Max(1, horizontalZeroWidth));
                }
            }
            int size = Math.Max(1, overview ? 1 : pointSymbol1);
            if (masses != null && times != null) {
                // Masses and times are paired by index, so the shorter list sets how many points
                // are drawn.
                for (int k = 0; k < Math.Min(masses.Count, times.Count); k++) {
                    PaintPoint(bm, modelToViewX(masses[k], width), modelToViewY(times[k], height), size, pointColor1);
                }
            }
            // The session is asked last, and only for the main map of a selected run with one of
            // the four MS1 kinds of data; IsInitialized is checked after the cheaper tests.
            if (!overview && serverSession != null && selectedFileIndex >= 0 &&
                (visibleData == VisibleData.MS1 || visibleData == VisibleData.Ms || visibleData == VisibleData.MsHeatMap ||
                 visibleData == VisibleData.ms) &&
                serverSession.IsInitialized()) {
                serverSession.PaintSpecifics(bm, width, height, zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes,
                    recalMasses, selectedFileIndex, peakLineWidth, positive, iresolution, visibleData, zIndMin, zIndMax,
                    resolution, diaInd);
            }
            return bm;
        }

        /// <summary>
        /// tics[0] holds the major tic values and tics[1] the minor ones. Major draws only the
        /// first set, and any other type except None draws both, with the DrawLine flag set only
        /// for the minor set. Tics that map outside the bitmap are skipped.
        /// </summary>
        private static void PaintGrid(Bitmap2 bm, int width, int height, double[][] tics, GridType type, Color2 color,
            int lineWidth, bool vertical, Func<double, int, int> modelToView) {
            if (tics == null || type == GridType.None) {
                return;
            }
            for (int t = 0; t < tics.Length && t < (type == GridType.Major ? 1 : 2); t++) {
                if (tics[t] == null) {
                    continue;
                }
                foreach (double v in tics[t]) {
                    if (vertical) {
                        int x = modelToView(v, width);
                        if (x >= 0 && x < width) {
                            bm.DrawLine(color, x, 0, x, height - 1, t > 0, Math.Max(1, lineWidth));
                        }
                    } else {
                        int y = modelToView(v, height);
                        if (y >= 0 && y < height) {
                            bm.DrawLine(color, 0, y, width - 1, y, t > 0, Math.Max(1, lineWidth));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a size-by-size square centred on (x, y) and clipped to the bitmap: size 3 at (10,
        /// 10) fills 9..11. At x = 0 it gives x0 = -1, xs = 0 and a width of 2.
        /// </summary>
        private static void PaintPoint(Bitmap2 bm, int x, int y, int size, Color2 color) {
            int x0 = x - size / 2;
            int y0 = y - size / 2;
            // A square lying wholly left of, above, right of or below the bitmap is dropped before
            // clipping.
            if (x0 + size < 0 || y0 + size < 0 || x0 >= bm.Width || y0 >= bm.Height) {
                return;
            }
            int xs = Math.Max(0, x0);
            int ys = Math.Max(0, y0);
            bm.FillRectangle(color, xs, ys, Math.Min(bm.Width, x0 + size) - xs, Math.Min(bm.Height, y0 + size) - ys);
        }
    }
}
