using System;
using System.Collections.Generic;

namespace BaseLibS.Graph {
    /// <summary>
    /// Line from a point (e.g. the top of a peak) to a label rectangle. It ends at the nearest point
    /// of the rectangle's bottom edge, as labels are placed above what they annotate.
    /// </summary>
    public class Connector {
        /// <summary>
        /// Length in pixels of the pieces the line is cut into for List.
        /// </summary>
        private const float pieceLength = 5;
        public Point2 Start { get; }
        public Point2 End { get; }
        public Pen2 Pen { get; }

        public Connector(Point2 start, Rectangle2 target, Pen2 pen) {
            Start = start;
            Pen = pen;
            float x = Math.Min(Math.Max(start.X, target.X), target.X + target.Width);
            End = new Point2(x, target.Y + target.Height);
        }

        /// <summary>
        /// Rectangles that together cover the line: the bounding boxes (at least 1 pixel wide and
        /// high) of consecutive pieces of at most 5 pixels. Empty when the line has no length.
        /// </summary>
        public List<Rectangle2> List {
            get {
                List<Rectangle2> result = new List<Rectangle2>();
                float dx = End.X - Start.X;
                float dy = End.Y - Start.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1) {
                    return result;
                }
                int n = (int) Math.Ceiling(len / pieceLength);
                for (int i = 0; i < n; i++) {
                    float x1 = Start.X + dx * i / n;
                    float y1 = Start.Y + dy * i / n;
                    float x2 = Start.X + dx * (i + 1) / n;
                    float y2 = Start.Y + dy * (i + 1) / n;
                    float w = Math.Max(1, Math.Abs(x2 - x1));
                    float h = Math.Max(1, Math.Abs(y2 - y1));
                    result.Add(new Rectangle2(Math.Min(x1, x2), Math.Min(y1, y2), w, h));
                }
                return result;
            }
        }

        public void Draw(IGraphics g) {
            if (Start != End) {
                g.DrawLine(Pen, Start.X, Start.Y, End.X, End.Y);
            }
        }
    }
}
