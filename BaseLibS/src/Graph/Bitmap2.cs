using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// In-memory ARGB image. Pixels holds one ARGB value per pixel, row by row from the top left
    /// (index y * Width + x). A new bitmap is fully transparent. Drawing outside the image is
    /// clipped silently.
    /// </summary>
    [Serializable]
    public class Bitmap2 {
        public int Width { get; }
        public int Height { get; }
        public int[] Pixels { get; }

        public Bitmap2(int width, int height) {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
            Pixels = new int[Width * Height];
        }

        public Color2 GetPixel(int x, int y) {
            return Color2.FromArgb(Pixels[y * Width + x]);
        }

        /// <summary>
        /// Replaces the pixel, without blending.
        /// </summary>
        public void SetPixel(int x, int y, Color2 c) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) {
                return;
            }
            Pixels[y * Width + x] = c.ToArgb();
        }

        /// <summary>
        /// Paints the pixel with c over the existing one ("source over" alpha compositing).
        /// </summary>
        private void BlendPixel(int x, int y, Color2 c) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) {
                return;
            }
            int a = c.A;
            if (a == 255) {
                Pixels[y * Width + x] = c.ToArgb();
                return;
            }
            if (a == 0) {
                return;
            }
            Color2 d = Color2.FromArgb(Pixels[y * Width + x]);
            int da = d.A * (255 - a) / 255;
            int oa = a + da;
            int r = (c.R * a + d.R * da) / oa;
            int g = (c.G * a + d.G * da) / oa;
            int b = (c.B * a + d.B * da) / oa;
            Pixels[y * Width + x] = Color2.FromArgb(oa, r, g, b).ToArgb();
        }

        public void FillRectangle(Color2 c, int x, int y, int width, int height) {
            int x0 = Math.Max(0, x);
            int y0 = Math.Max(0, y);
            int x1 = Math.Min(Width, x + width);
            int y1 = Math.Min(Height, y + height);
            for (int j = y0; j < y1; j++) {
                for (int i = x0; i < x1; i++) {
                    BlendPixel(i, j, c);
                }
            }
        }

        /// <summary>
        /// Straight line from (x1, y1) to (x2, y2), both ends included. A dashed line draws 3 pixels
        /// and skips 3. Lines wider than 1 are thickened across their main direction, centred on
        /// the line.
        /// </summary>
        public void DrawLine(Color2 c, int x1, int y1, int x2, int y2, bool dashed, int lineWidth) {
            int dx = Math.Abs(x2 - x1);
            int dy = Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1;
            int sy = y1 < y2 ? 1 : -1;
            bool steep = dy > dx;
            int w = Math.Max(1, lineWidth);
            int offMin = -(w - 1) / 2;
            int err = dx - dy;
            int x = x1;
            int y = y1;
            for (int step = 0;; step++) {
                if (!dashed || step / 3 % 2 == 0) {
                    for (int o = offMin; o < offMin + w; o++) {
                        if (steep) {
                            BlendPixel(x + o, y, c);
                        } else {
                            BlendPixel(x, y + o, c);
                        }
                    }
                }
                if (x == x2 && y == y2) {
                    break;
                }
                int e2 = 2 * err;
                if (e2 > -dy) {
                    err -= dy;
                    x += sx;
                }
                if (e2 < dx) {
                    err += dx;
                    y += sy;
                }
            }
        }

        /// <summary>
        /// Sets the pixels (x + dx[i], y + dy[i]), e.g. to stamp a small symbol centred at (x, y).
        /// </summary>
        public void DrawPath(Color2 c, int x, int y, int[] dx, int[] dy) {
            int n = Math.Min(dx.Length, dy.Length);
            for (int i = 0; i < n; i++) {
                BlendPixel(x + dx[i], y + dy[i], c);
            }
        }

        /// <summary>
        /// New bitmap with rows and columns swapped: pixel (x, y) moves to (y, x).
        /// </summary>
        public Bitmap2 Transpose() {
            Bitmap2 result = new Bitmap2(Height, Width);
            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < Width; x++) {
                    result.Pixels[x * Height + y] = Pixels[y * Width + x];
                }
            }
            return result;
        }

        /// <summary>
        /// Reverses the order of the columns in place.
        /// </summary>
        public void MirrorX() {
            for (int y = 0; y < Height; y++) {
                Array.Reverse(Pixels, y * Width, Width);
            }
        }

        /// <summary>
        /// Reverses the order of the rows in place.
        /// </summary>
        public void MirrorY() {
            int[] row = new int[Width];
            for (int y = 0; y < Height / 2; y++) {
                int y2 = Height - 1 - y;
                Array.Copy(Pixels, y * Width, row, 0, Width);
                Array.Copy(Pixels, y2 * Width, Pixels, y * Width, Width);
                Array.Copy(row, 0, Pixels, y2 * Width, Width);
            }
        }
    }
}
