/*
 * Carries out IGraphics drawing calls on a System.Drawing Graphics, which is how BaseDrawControl
 * paints on screen and ExportGraphics paints into bitmaps. Each call converts its Pen2, Brush2 or
 * Bitmap2 through GraphUtils into a GDI+ object, uses it once and disposes it. Fonts are the
 * exception: they are converted once and cached for the life of the instance. Translations and
 * rotations build up on gc, and ResetTransform restores the transform gc had at construction, so
 * an instance should be created after any outer offset is applied.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    /// <summary>
    /// IGraphics drawing on a System.Drawing.Graphics (screen, bitmap or printer).
    /// </summary>
    public class CGraphics : IGraphics {
        private readonly Graphics gc;
        /// <summary>
        /// Font cache keyed by Font2, so a hit depends on Font2's own equality; entries live as
        /// long as this instance.
        /// </summary>
        private readonly Dictionary<Font2, Font> fonts = new Dictionary<Font2, Font>();

        /// <summary>
        /// ExportGraphics.DoPaint wraps the same Graphics in a new CGraphics after translating to
        /// each child, so a child's ResetTransform returns to the child's origin rather than the
        /// parent's.
        /// </summary>
        private readonly Matrix baseTransform;

        /// <summary>
        /// ResetTransform returns to the transform that gc has now.
        /// </summary>
        public CGraphics(Graphics gc) {
            this.gc = gc;
            // The GDI+ Transform getter returns a copy, so later translations on gc leave this
            // saved matrix unchanged.
            baseTransform = gc.Transform;
        }

        public Graphics Graphics => gc;

        public SmoothingMode2 SmoothingMode {
            // Any mode not listed, such as Default or Invalid, reads back as Default.
            get {
                switch (gc.SmoothingMode) {
                    case System.Drawing.Drawing2D.SmoothingMode.HighSpeed: return SmoothingMode2.HighSpeed;
                    case System.Drawing.Drawing2D.SmoothingMode.HighQuality: return SmoothingMode2.HighQuality;
                    case System.Drawing.Drawing2D.SmoothingMode.None: return SmoothingMode2.None;
                    case System.Drawing.Drawing2D.SmoothingMode.AntiAlias: return SmoothingMode2.AntiAlias;
                    default: return SmoothingMode2.Default;
                }
            }
            set {
                // An unlisted SmoothingMode2 value falls back to GDI+ Default.
                switch (value) {
                    case SmoothingMode2.HighSpeed:
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                        break;
                    case SmoothingMode2.HighQuality:
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        break;
                    case SmoothingMode2.None:
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        break;
                    case SmoothingMode2.AntiAlias:
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        break;
                    default:
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
                        break;
                }
            }
        }

        private Font GetFont(Font2 f) {
            // First use converts via ToFont and stores the result; later calls with an equal Font2
            // reuse that Font. A null font throws here because Dictionary keys cannot be null.
            if (!fonts.TryGetValue(f, out Font result)) {
                result = f.ToFont();
                fonts[f] = result;
            }
            return result;
        }

        public void DrawLine(Pen2 pen, float x1, float y1, float x2, float y2) {
            // Pens and brushes, unlike fonts, are built and disposed on every call.
            using (Pen p = pen.ToPen()) {
                gc.DrawLine(p, x1, y1, x2, y2);
            }
        }

        public void DrawLines(Pen2 pen, Point2[] points) {
            // One point makes no segment, so the call returns before any pen is built; a null
            // array throws on Length.
            if (points.Length < 2) {
                return;
            }
            using (Pen p = pen.ToPen()) {
                gc.DrawLines(p, GraphUtils.ToPointF(points));
            }
        }

        public void DrawCurve(Pen2 pen, Point2[] points) {
            if (points.Length < 2) {
                return;
            }
            using (Pen p = pen.ToPen()) {
                gc.DrawCurve(p, GraphUtils.ToPointF(points));
            }
        }

        public void DrawRectangle(Pen2 pen, float x, float y, float width, float height) {
            using (Pen p = pen.ToPen()) {
                gc.DrawRectangle(p, x, y, width, height);
            }
        }

        public void FillRectangle(Brush2 brush, float x, float y, float width, float height) {
            using (Brush b = brush.ToBrush()) {
                gc.FillRectangle(b, x, y, width, height);
            }
        }

        public void DrawEllipse(Pen2 pen, float x, float y, float width, float height) {
            using (Pen p = pen.ToPen()) {
                gc.DrawEllipse(p, x, y, width, height);
            }
        }

        public void FillEllipse(Brush2 brush, float x, float y, float width, float height) {
            using (Brush b = brush.ToBrush()) {
                gc.FillEllipse(b, x, y, width, height);
            }
        }

        public void FillPolygon(Brush2 brush, Point2[] points) {
            // Fewer than three points enclose no area.
            if (points.Length < 3) {
                return;
            }
            using (Brush b = brush.ToBrush()) {
                gc.FillPolygon(b, GraphUtils.ToPointF(points));
            }
        }

        public void FillClosedCurve(Brush2 brush, Point2[] points) {
            if (points.Length < 3) {
                return;
            }
            using (Brush b = brush.ToBrush()) {
                gc.FillClosedCurve(b, GraphUtils.ToPointF(points));
            }
        }

        public void DrawString(string s, Font2 font, Brush2 brush, float x, float y) {
            using (Brush b = brush.ToBrush()) {
                gc.DrawString(s, GetFont(font), b, x, y);
            }
        }

        public Size2 MeasureString(string text, Font2 font) {
            SizeF s = gc.MeasureString(text, GetFont(font));
            return new Size2(s.Width, s.Height);
        }

        public void DrawImageUnscaled(Bitmap2 image, int x, int y) {
            // Every call copies all pixels of the Bitmap2 into a new GDI+ bitmap, which is
            // disposed right after drawing.
            using (Bitmap b = image.ToBitmap()) {
                gc.DrawImageUnscaled(b, x, y);
            }
        }

        public void DrawImage(Bitmap2 image, float x, float y, float width, float height) {
            using (Bitmap b = image.ToBitmap()) {
                gc.DrawImage(b, x, y, width, height);
            }
        }

        public void DrawImage(Image image, float x, float y, float width, float height) {
            // The caller keeps ownership of image; it is not disposed here.
            gc.DrawImage(image, x, y, width, height);
        }

        public void TranslateTransform(float dx, float dy) {
            gc.TranslateTransform(dx, dy);
        }

        public void RotateTransform(float angle) {
            gc.RotateTransform(angle);
        }

        public void ResetTransform() {
            // Discards every translation and rotation made since construction; the clone keeps
            // baseTransform unchanged for the next reset.
            gc.Transform = baseTransform.Clone();
        }
    }
}
