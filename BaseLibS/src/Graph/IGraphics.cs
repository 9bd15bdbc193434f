/*
 * Declares the drawing calls that plot code makes without naming a graphics library. Outlines take
 * a Pen2, fills take a Brush2, text takes a Font2 and images take a Bitmap2. TranslateTransform
 * and RotateTransform change the frame in which later coordinates are given.
 */
namespace BaseLibS.Graph {
    /// <summary>
    /// Platform-neutral drawing surface. Coordinates are in pixels, x to the right and y downward,
    /// relative to the current transform.
    /// </summary>
    public interface IGraphics {
        SmoothingMode2 SmoothingMode { get; set; }
        void DrawLine(Pen2 pen, float x1, float y1, float x2, float y2);
        void DrawLines(Pen2 pen, Point2[] points);
        void DrawCurve(Pen2 pen, Point2[] points);
        void DrawRectangle(Pen2 pen, float x, float y, float width, float height);
        void FillRectangle(Brush2 brush, float x, float y, float width, float height);
        void DrawEllipse(Pen2 pen, float x, float y, float width, float height);
        void FillEllipse(Brush2 brush, float x, float y, float width, float height);
        void FillPolygon(Brush2 brush, Point2[] points);
        void FillClosedCurve(Brush2 brush, Point2[] points);
        void DrawString(string s, Font2 font, Brush2 brush, float x, float y);
        /// <summary>
        /// Gives the drawn size of text as a float Size2, so a caller can place or center a label
        /// before calling DrawString with the same font.
        /// </summary>
        Size2 MeasureString(string text, Font2 font);
        void DrawImageUnscaled(Bitmap2 image, int x, int y);
        void DrawImage(Bitmap2 image, float x, float y, float width, float height);
        void TranslateTransform(float dx, float dy);
        void RotateTransform(float angle);
        void ResetTransform();
    }
}
