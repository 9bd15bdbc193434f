using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// Shared drawing helpers for the zoomable views: the default font, a palette of predefined
    /// colours, the round zoom and move buttons and the overview window.
    /// Layout of the buttons (bsize 14, centres given): zoom minus and plus in the bottom right
    /// corner at (width - 27, height - 11) and (width - 11, height - 11); the move cross above them
    /// centred at (width - 27, height - 45), with its buttons 16 pixels up, down, left and right of
    /// that centre.
    /// </summary>
    public static class GraphUtil {
        public static readonly Font2 defaultFont = new Font2("Lucida Sans Unicode", 8.25f);
        public static readonly Brush2 buttonBrush = new Brush2(Color2.FromArgb(160, 100, 120, 150));
        public static readonly Brush2 buttonBrushHighlight = new Brush2(Color2.FromArgb(200, 70, 130, 200));
        public static readonly Brush2 buttonBrushPress = new Brush2(Color2.FromArgb(230, 30, 70, 140));
        private const int buttonSize = 14;
        private const int buttonRadius = buttonSize / 2;
        private const int overviewSize = 100;

        private static readonly Color2[] predefinedColors = {
            Color2.FromArgb(31, 119, 180), Color2.FromArgb(255, 127, 14), Color2.FromArgb(44, 160, 44),
            Color2.FromArgb(214, 39, 40), Color2.FromArgb(148, 103, 189), Color2.FromArgb(140, 86, 75),
            Color2.FromArgb(227, 119, 194), Color2.FromArgb(127, 127, 127), Color2.FromArgb(188, 189, 34),
            Color2.FromArgb(23, 190, 207), Color2.FromArgb(0, 0, 128), Color2.FromArgb(128, 0, 0)
        };

        /// <summary>
        /// Colour number index of a fixed palette of 12 well distinguishable colours, repeating
        /// after 12. Negative indices count like their absolute value.
        /// </summary>
        public static Color2 GetPredefinedColor(int index) {
            return predefinedColors[Math.Abs(index % predefinedColors.Length)];
        }

        /// <summary>
        /// A filled circle of diameter bsize at (x, y); a selected button also gets a ring drawn
        /// with p inside its edge.
        /// </summary>
        public static void PaintRoundButton(IGraphics g, Brush2 b, Pen2 p, int x, int y, int bsize, bool selected) {
            g.FillEllipse(b, x, y, bsize, bsize);
            if (selected) {
                g.DrawEllipse(p, x + 2, y + 2, bsize - 4, bsize - 4);
            }
        }

        /// <summary>
        /// True if (x, y) lies on the round button centred at (xc, yc).
        /// </summary>
        public static bool HitsButton(int x, int y, int xc, int yc) {
            int dx = x - xc;
            int dy = y - yc;
            return dx * dx + dy * dy <= buttonRadius * buttonRadius;
        }

        public static bool HitsMinusButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 27, height - 11);
        }

        public static bool HitsPlusButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 11, height - 11);
        }

        private static bool HitsUpButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 27, height - 61);
        }

        private static bool HitsDownButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 27, height - 29);
        }

        private static bool HitsLeftButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 43, height - 45);
        }

        private static bool HitsRightButton(int x, int y, int width, int height) {
            return HitsButton(x, y, width - 11, height - 45);
        }

        public static bool HitsAZoomButton(int x, int y, int width, int height) {
            return HitsMinusButton(x, y, width, height) || HitsPlusButton(x, y, width, height);
        }

        public static bool HitsAMoveButton(int x, int y, int width, int height) {
            return HitsUpButton(x, y, width, height) || HitsDownButton(x, y, width, height) ||
                   HitsLeftButton(x, y, width, height) || HitsRightButton(x, y, width, height);
        }

        public static ZoomButtonState GetNewZoomButtonState(int x, int y, int width, int height, bool press) {
            if (HitsMinusButton(x, y, width, height)) {
                return press ? ZoomButtonState.PressMinus : ZoomButtonState.HighlightMinus;
            }
            if (HitsPlusButton(x, y, width, height)) {
                return press ? ZoomButtonState.PressPlus : ZoomButtonState.HighlightPlus;
            }
            return ZoomButtonState.Neutral;
        }

        public static MoveButtonState GetNewMoveButtonState(int x, int y, int width, int height, bool press) {
            if (HitsUpButton(x, y, width, height)) {
                return press ? MoveButtonState.PressUp : MoveButtonState.HighlightUp;
            }
            if (HitsDownButton(x, y, width, height)) {
                return press ? MoveButtonState.PressDown : MoveButtonState.HighlightDown;
            }
            if (HitsLeftButton(x, y, width, height)) {
                return press ? MoveButtonState.PressLeft : MoveButtonState.HighlightLeft;
            }
            if (HitsRightButton(x, y, width, height)) {
                return press ? MoveButtonState.PressRight : MoveButtonState.HighlightRight;
            }
            return MoveButtonState.Neutral;
        }

        private static Brush2 GetButtonBrush(bool highlight, bool press) {
            return press ? buttonBrushPress : (highlight ? buttonBrushHighlight : buttonBrush);
        }

        public static void PaintZoomButtons(IGraphics g, int width, int height, ZoomButtonState state) {
            SmoothingMode2 mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            Pen2 pen = new Pen2(Color2.White, 2);
            int xm = width - 27 - buttonRadius;
            int xp = width - 11 - buttonRadius;
            int y = height - 11 - buttonRadius;
            PaintRoundButton(g, GetButtonBrush(state == ZoomButtonState.HighlightMinus, state == ZoomButtonState.PressMinus),
                pen, xm, y, buttonSize, false);
            g.DrawLine(pen, xm + 4, y + buttonRadius, xm + buttonSize - 4, y + buttonRadius);
            PaintRoundButton(g, GetButtonBrush(state == ZoomButtonState.HighlightPlus, state == ZoomButtonState.PressPlus),
                pen, xp, y, buttonSize, false);
            g.DrawLine(pen, xp + 4, y + buttonRadius, xp + buttonSize - 4, y + buttonRadius);
            g.DrawLine(pen, xp + buttonRadius, y + 4, xp + buttonRadius, y + buttonSize - 4);
            g.SmoothingMode = mode;
        }

        public static void PaintMoveButtons(IGraphics g, int width, int height, MoveButtonState state) {
            SmoothingMode2 mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode2.AntiAlias;
            PaintMoveButton(g, width - 27, height - 61, 0, -1,
                GetButtonBrush(state == MoveButtonState.HighlightUp, state == MoveButtonState.PressUp));
            PaintMoveButton(g, width - 27, height - 29, 0, 1,
                GetButtonBrush(state == MoveButtonState.HighlightDown, state == MoveButtonState.PressDown));
            PaintMoveButton(g, width - 43, height - 45, -1, 0,
                GetButtonBrush(state == MoveButtonState.HighlightLeft, state == MoveButtonState.PressLeft));
            PaintMoveButton(g, width - 11, height - 45, 1, 0,
                GetButtonBrush(state == MoveButtonState.HighlightRight, state == MoveButtonState.PressRight));
            g.SmoothingMode = mode;
        }

        /// <summary>
        /// Round button centred at (xc, yc) with a white triangle pointing in direction (dx, dy).
        /// </summary>
        private static void PaintMoveButton(IGraphics g, int xc, int yc, int dx, int dy, Brush2 brush) {
            PaintRoundButton(g, brush, null, xc - buttonRadius, yc - buttonRadius, buttonSize, false);
            const float a = 4;
            Point2 tip = new Point2(xc + dx * a, yc + dy * a);
            Point2 b1 = new Point2(xc - dx * a + dy * a, yc - dy * a + dx * a);
            Point2 b2 = new Point2(xc - dx * a - dy * a, yc - dy * a - dx * a);
            g.FillPolygon(Brushes2.White, new[] {tip, b1, b2});
        }

        /// <summary>
        /// The part of the overview that shows the visible window. The whole data range is
        /// totalSize.Width pixels wide and totalSize.Height * scale pixels high at the current zoom;
        /// it is fitted into overviewSize * sfx keeping its aspect. visibleWin gives the visible
        /// window's offset (x in total pixels, y as a fraction of totalSize.Height) and its size in
        /// screen pixels. The result is relative to the overview's upper left corner.
        /// </summary>
        public static Rectangle2 CalcWin(Size2 overviewSize, SizeI2 totalSize, RectangleI2 visibleWin, float sfx, float scale) {
            if (!GetOverviewExtent(overviewSize, totalSize, sfx, scale, out float f, out float oh)) {
                return Rectangle2.Empty;
            }
            return new Rectangle2(visibleWin.X * f, visibleWin.Y / (float) totalSize.Height * oh, visibleWin.Width * f,
                visibleWin.Height * f);
        }

        /// <summary>
        /// f: overview pixels per total pixel; oh: height of the fitted overview image.
        /// </summary>
        private static bool GetOverviewExtent(Size2 overviewSize, SizeI2 totalSize, float sfx, float scale, out float f,
            out float oh) {
            float tw = totalSize.Width;
            float th = totalSize.Height * scale;
            f = 0;
            oh = 0;
            if (tw <= 0 || th <= 0 || float.IsNaN(th) || float.IsInfinity(th)) {
                return false;
            }
            f = Math.Min(overviewSize.Width * sfx / tw, overviewSize.Height * sfx / th);
            oh = th * f;
            return true;
        }

        /// <summary>
        /// Draws the overview of the whole data range in the top right (or bottom left) corner of the
        /// view, with the visible window marked, but only while the view shows less than the whole
        /// range. getOverviewBitmap is asked for an image of the given width and height and may
        /// return null.
        /// </summary>
        public static void PaintOverview(IGraphics g, SizeI2 totalSize, RectangleI2 visibleWin,
            Func<int, int, Bitmap2> getOverviewBitmap, float sfx, float scale, bool topRight) {
            if (totalSize.Width <= visibleWin.Width && totalSize.Height * scale <= visibleWin.Height + 1) {
                return;
            }
            Size2 box = new Size2(overviewSize, overviewSize);
            if (!GetOverviewExtent(box, totalSize, sfx, scale, out float f, out float oh)) {
                return;
            }
            float ow = totalSize.Width * f;
            if (ow < 1 || oh < 1) {
                return;
            }
            float ox = topRight ? visibleWin.Width - ow - 1 : 0;
            float oy = topRight ? 0 : visibleWin.Height - oh - 1;
            g.FillRectangle(Brushes2.White, ox, oy, ow, oh);
            Bitmap2 bm = getOverviewBitmap?.Invoke((int) Math.Round(ow), (int) Math.Round(oh));
            if (bm != null) {
                g.DrawImage(bm, ox, oy, ow, oh);
            }
            Rectangle2 win = CalcWin(box, totalSize, visibleWin, sfx, scale);
            g.FillRectangle(new Brush2(Color2.FromArgb(60, 0, 0, 255)), ox + win.X, oy + win.Y, win.Width, win.Height);
            g.DrawRectangle(new Pen2(Color2.Blue), ox + win.X, oy + win.Y, win.Width, win.Height);
            g.DrawRectangle(Pens2.Black, ox, oy, ow, oh);
        }
    }
}
