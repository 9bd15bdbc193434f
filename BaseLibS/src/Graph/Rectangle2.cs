/*
 * Float rectangle value type with containment, intersection and value equality. Right and Bottom
 * are computed from X, Y, Width and Height rather than stored, so setting Width moves Right. Empty
 * is all zeros, which Intersect returns when there is no overlap.
 */
using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// Rectangle with float coordinates; X and Y are the upper left corner.
    /// </summary>
    [Serializable]
    public struct Rectangle2 : IEquatable<Rectangle2> {
        public static readonly Rectangle2 Empty = new Rectangle2();
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public Rectangle2(float x, float y, float width, float height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Point2 Location {
            get => new Point2(X, Y);
            set {
                X = value.X;
                Y = value.Y;
            }
        }

        public float Right => X + Width;
        public float Bottom => Y + Height;

        /// <summary>
        /// Half-open test: the left and top edges are inside, the right and bottom edges are not;
        /// for (2, 3, 4, 5), x = 2 is inside and x = 6 is outside.
        /// </summary>
        public bool Contains(float x, float y) {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }

        /// <summary>
        /// The overlap of a and b, or Empty when they do not overlap. Rectangles that only touch
        /// give a rectangle of zero width or height, as in System.Drawing.
        /// </summary>
        public static Rectangle2 Intersect(Rectangle2 a, Rectangle2 b) {
            // The overlap runs from the larger left edge to the smaller right edge; for (0, 0, 10,
            // 10) and (5, 5, 10, 10) this gives x1 = 5, x2 = 10, y1 = 5, y2 = 10, so the result is
            // (5, 5, 5, 5).
            float x1 = Math.Max(a.X, b.X);
            float x2 = Math.Min(a.X + a.Width, b.X + b.Width);
            float y1 = Math.Max(a.Y, b.Y);
            float y2 = Math.Min(a.Y + a.Height, b.Y + b.Height);
            if (x2 >= x1 && y2 >= y1) {
                return new Rectangle2(x1, y1, x2 - x1, y2 - y1);
            }
            return Empty;
        }

        public bool Equals(Rectangle2 other) {
            return X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override bool Equals(object obj) {
            return obj is Rectangle2 other && Equals(other);
        }

        public override int GetHashCode() {
            return ((X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Width.GetHashCode()) * 397 ^ Height.GetHashCode();
        }

        public static bool operator ==(Rectangle2 a, Rectangle2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(Rectangle2 a, Rectangle2 b) {
            return !a.Equals(b);
        }

        public override string ToString() {
            return $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
        }
    }
}
