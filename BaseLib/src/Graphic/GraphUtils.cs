/*
 * Extension methods that convert colors, fonts, pens, brushes, points, bitmaps and key codes
 * between the BaseLibS.Graph types and System.Drawing or WinForms. Enum values are cast through
 * int, so each pair of enums must share numbers. Empty colors and null fonts map to empty and null
 * in both directions.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    /// <summary>
    /// Conversions between the platform-neutral drawing types and System.Drawing.
    /// </summary>
    public static class GraphUtils {
        public static Color ToColor(this Color2 c) {
            // An empty Color2 becomes Color.Empty rather than transparent black, so IsEmpty
            // survives a round trip.
            return c.IsEmpty ? Color.Empty : Color.FromArgb(c.ToArgb());
        }

        public static Color2 ToColor2(this Color c) {
            return c.IsEmpty ? new Color2() : Color2.FromArgb(c.ToArgb());
        }

        public static Font ToFont(this Font2 f) {
            return f == null ? null : new Font(f.Name, f.Size, (FontStyle) (int) f.Style);
        }

        public static Font2 ToFont2(this Font f) {
            return f == null ? null : new Font2(f.Name, f.Size, (FontStyle2) (int) f.Style);
        }

        public static Pen ToPen(this Pen2 p) {
            Pen result = new Pen(p.Color.ToColor(), p.Width) {DashStyle = (DashStyle) (int) p.DashStyle};
            // The pattern is copied only for Custom with a non-empty array; other styles keep
            // GDI+'s built-in dashes.
            if (p.DashStyle == DashStyle2.Custom && p.DashPattern != null && p.DashPattern.Length > 0) {
                result.DashPattern = p.DashPattern;
            }
            return result;
        }

        public static Brush ToBrush(this Brush2 b) {
            return new SolidBrush(b.Color.ToColor());
        }

        public static PointF ToPointF(this Point2 p) {
            return new PointF(p.X, p.Y);
        }

        public static PointF[] ToPointF(Point2[] p) {
            PointF[] result = new PointF[p.Length];
            for (int i = 0; i < p.Length; i++) {
                result[i] = new PointF(p[i].X, p[i].Y);
            }
            return result;
        }

        public static Bitmap ToBitmap(this Bitmap2 b) {
            // Pixels is row-major ARGB, one int per pixel. Rows are copied one by one because
            // Stride can exceed Width times four: with width 3, row 2 starts at Pixels[6] and at
            // Scan0 plus 2 times Stride.
            Bitmap result = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData data = result.LockBits(new Rectangle(0, 0, b.Width, b.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < b.Height; y++) {
                System.Runtime.InteropServices.Marshal.Copy(b.Pixels, y * b.Width, data.Scan0 + y * data.Stride, b.Width);
            }
            result.UnlockBits(data);
            return result;
        }

        public static Bitmap2 ToBitmap2(this Bitmap b) {
            Bitmap2 result = new Bitmap2(b.Width, b.Height);
            for (int y = 0; y < b.Height; y++) {
                for (int x = 0; x < b.Width; x++) {
                    // Uses the same layout that ToBitmap reads: with width 4, pixel (1, 2) goes to
                    // index 9.
                    result.Pixels[y * b.Width + x] = b.GetPixel(x, y).ToArgb();
                }
            }
            return result;
        }

        public static Keys2 ToKeys2(this System.Windows.Forms.Keys k) {
            return (Keys2) (int) k;
        }
    }
}
