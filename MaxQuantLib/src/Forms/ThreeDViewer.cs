using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The 3D tab: the intensities of the MS map's window (m/z across, retention time in depth) as a
    /// landscape of coloured profile lines drawn back to front, viewed from an angle. Dragging with the
    /// mouse turns (horizontally) and tilts (vertically) the view; the wheel stretches the heights.
    /// </summary>
    public class ThreeDViewer : UserControl, IThreeDRenderer {
        /// <summary>
        /// Each refresh requests an 80 by 80 grid of values over the window.
        /// </summary>
        private const int gridSize = 80;
        /// <summary>
        /// The constructor points this at the viewer itself. Callers use it through
        /// IThreeDRenderer.
        /// </summary>
        public IThreeDRenderer threeDControl;
        private double[,] values;
        private double maxValue;
        /// <summary>
        /// Angles are in radians. Elevation starts inside the 0.05 to 1.5 range that dragging
        /// enforces.
        /// </summary>
        private double azimuth = -0.6;
        private double elevation = 0.6;
        /// <summary>
        /// Multiplies the drawn heights. The mouse wheel keeps it within 0.1 to 10.
        /// </summary>
        private double heightScale = 1;
        private Point lastMouse;
        private bool dragging;

        public MapModel MapModel { get; set; }

        public ThreeDViewer() {
            threeDControl = this;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// Fetches the values of the window anew and repaints.
        /// </summary>
        public void RefreshMe() {
            // Dropping the values makes the next paint call CalcValues, which fetches the window
            // again.
            values = null;
            Invalidate();
        }

        public void SaveImage() {
            ExportGraphics.ExportGraphic(this, "3D");
        }

        /// <summary>
        /// Leaves values null when there is no initialized session, no selected file, or no usable
        /// window. OnPaint then shows the hint text.
        /// </summary>
        private void CalcValues() {
            MapModel m = MapModel;
            if (m?.ServerSession == null || !m.ServerSession.IsInitialized() || m.SelectedFileIndex < 0) {
                return;
            }
            // With no window defined, the current view of the map becomes the window.
            if (!m.HasWindow) {
                m.SetWindowFromView();
            }
            // A window of zero or negative width or height is rejected, because the grid would
            // have no extent.
            if (!m.HasWindow || m.WindowXMax <= m.WindowXMin || m.WindowYMax <= m.WindowYMin) {
                return;
            }
            // The grid covers the window on the map's MS or MS/MS data, depending on
            // ThreeDVisibleData, and uses the same index range and resolution as the map.
            values = m.ServerSession.GetValues(gridSize, gridSize, m.WindowXMin, m.WindowXMax, m.WindowYMin,
                m.WindowYMax, m.Blur, m.RecalMasses, m.RecalTimes, m.ReadCentroids(m.ThreeDVisibleData), 1,
                m.SelectedFileIndex, m.Positive, m.Iresolution, m.ThreeDVisibleData, m.ZIndMin, m.ZIndMax, m.Resolution,
                m.UseDotNetCore, m.ThreeDdiaInd);
            if (values == null) {
                return;
            }
            // Adjust runs before the maximum is taken, so heights are scaled to the adjusted
            // values.
            m.Adjust(values);
            // NaN cells are skipped. If every cell is NaN or at most 0, maxValue stays 0 and every
            // height is drawn as 0.
            maxValue = 0;
            foreach (double v in values) {
                if (!double.IsNaN(v) && v > maxValue) {
                    maxValue = v;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Values are fetched lazily on the first paint after RefreshMe. A failed fetch is
            // retried on every later paint.
            if (values == null) {
                CalcValues();
            }
            if (values == null) {
                g.DrawString("No data. Define a window on the MS map and press refresh.", Font, Brushes.Gray, 10, 10);
                return;
            }
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Dimension 1 runs along m/z (u) and dimension 0 along time (v).
            int nx = values.GetLength(1);
            int ny = values.GetLength(0);
            double ca = Math.Cos(azimuth);
            double sa = Math.Sin(azimuth);
            double ce = Math.Cos(elevation);
            double se = Math.Sin(elevation);
            // Scale is 32 % of the shorter side. The origin sits at 55 % of the height, leaving
            // room above for peaks. For example, 500 by 400 gives scale 128 and origin (250, 220).
            double scale = Math.Min(Width, Height) * 0.32;
            float cx = Width / 2f;
            float cy = Height * 0.55f;
            // Rotates (u, v) about the vertical axis by azimuth, then tilts by elevation. Depth
            // moves a point down the screen and height moves it up, and vertical distances are
            // squashed by 0.8. For example, at azimuth 0 in a 500 by 400 view, (1, 0, 0) maps to
            // (378, 220).
            PointF Project(double u, double v, double h) {
                // u, v in [-1, 1] (m/z, time), h in [0, 1] (intensity)
                double x = u * ca - v * sa;
                double depth = u * sa + v * ca;
                // The height term shrinks as elevation grows, so a steeper view flattens the
                // peaks. At elevation 0.6, h = 1 lifts a point about 0.83 · scale · 0.8 pixels.
                double y = depth * se - h * ce * heightScale;
                return new PointF((float) (cx + x * scale), (float) (cy + y * scale * 0.8));
            }
            // Rows of constant time from the back (largest depth first) to the front.
            int[] order = new int[ny];
            // The key uses only the v term of depth, because all points of a row share v.
            double[] depths = new double[ny];
            for (int j = 0; j < ny; j++) {
                order[j] = j;
                // Maps row j onto -1 to 1. For example, with 80 rows, j 0 gives -1 and j 79 gives
                // 1. Math.Max(1, …) avoids a division by zero when there is a single row, which
                // then sits at -1.
                double v = 2.0 * j / Math.Max(1, ny - 1) - 1;
                depths[j] = -(v * ca);
            }
            // Array.Sort with keys reorders order together with depths, ascending by key. The
            // negated key puts the largest v · cos(azimuth) first.
            Array.Sort(depths, order);
            using (Pen axisPen = new Pen(Color.Gray)) {
                // The three axes start at the corner (-1, -1, 0): m/z along u, RT along v, and
                // intensity upward.
                g.DrawLine(axisPen, Project(-1, -1, 0), Project(1, -1, 0));
                g.DrawLine(axisPen, Project(-1, -1, 0), Project(-1, 1, 0));
                g.DrawLine(axisPen, Project(-1, -1, 0), Project(-1, -1, 1));
                g.DrawString("m/z", Font, Brushes.Gray, Project(1, -1, 0));
                g.DrawString("RT", Font, Brushes.Gray, Project(-1, 1, 0));
            }
            foreach (int j in order) {
                double v = 2.0 * j / Math.Max(1, ny - 1) - 1;
                // nx profile points plus one floor point at each end. The filled polygon then
                // closes down to the floor line.
                PointF[] poly = new PointF[nx + 2];
                for (int i = 0; i < nx; i++) {
                    double u = 2.0 * i / Math.Max(1, nx - 1) - 1;
                    double val = values[j, i];
                    // Heights are normalized to the largest value, so the tallest cell reaches h =
                    // 1. NaN cells, and every cell when maxValue is 0, are drawn at 0.
                    double h = maxValue > 0 && !double.IsNaN(val) ? val / maxValue : 0;
                    poly[i + 1] = Project(u, v, h);
                }
                poly[0] = Project(-1, v, 0);
                poly[nx + 1] = Project(1, v, 0);
                // Filling with the background hides whatever earlier rows drew behind this
                // profile. This is why the rows are drawn in sorted order.
                using (Brush white = new SolidBrush(BackColor)) {
                    g.FillPolygon(white, poly);
                }
                // Segment i joins poly[i] and poly[i + 1], the points of values i - 1 and i, and
                // takes its colour from the larger of the two.
                for (int i = 1; i < nx; i++) {
                    // Math.Max returns NaN when either value is NaN, so such a segment is drawn
                    // light gray.
                    double val = Math.Max(values[j, i - 1], values[j, i]);
                    Color2 c = double.IsNaN(val) || val <= 0 ? Color2.LightGray : MapModel.GetColor(val);
                    using (Pen pen = new Pen(c.ToColor())) {
                        g.DrawLine(pen, poly[i], poly[i + 1]);
                    }
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Any mouse button starts a drag.
            dragging = true;
            lastMouse = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!dragging) {
                return;
            }
            // 0.01 rad per pixel. Azimuth is not limited and can turn any number of times.
            azimuth += (e.X - lastMouse.X) * 0.01;
            // Elevation stays between 0.05 and 1.5 rad, just below a right angle, so the view
            // never turns edge-on or upside down.
            elevation = Math.Max(0.05, Math.Min(1.5, elevation + (e.Y - lastMouse.Y) * 0.01));
            lastMouse = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            dragging = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // Each wheel notch multiplies or divides by 1.2, so 1 becomes 1.2 and then 1.44. The
            // result is clamped to 0.1 to 10.
            heightScale = Math.Max(0.1, Math.Min(10, heightScale * (e.Delta > 0 ? 1.2 : 1 / 1.2)));
            Invalidate();
        }
    }
}
