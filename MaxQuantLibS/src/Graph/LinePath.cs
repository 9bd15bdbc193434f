using System.Collections.Generic;
using BaseLibS.Graph;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The straight line pieces that draw an object, e.g. the stick of a peak.
    /// </summary>
    public class LinePath {
        private readonly List<Point2[]> lines = new List<Point2[]>();

        public void Reset() {
            lines.Clear();
        }

        public void AddLine(Point2 p1, Point2 p2) {
            lines.Add(new[] {p1, p2});
        }

        public void Draw(IGraphics g, Pen2 pen) {
            foreach (Point2[] line in lines) {
                g.DrawLine(pen, line[0].X, line[0].Y, line[1].X, line[1].Y);
            }
        }
    }
}
