/*
 * Integer rectangle value type with the same layout as Rectangle2, a half-open Contains and value
 * equality. Right and Bottom are computed as X plus Width and Y plus Height.
 */
using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// Rectangle with integer coordinates; X and Y are the upper left corner.
    /// </summary>
    [Serializable]
    public struct RectangleI2 : IEquatable<RectangleI2> {
        public static readonly RectangleI2 Empty = new RectangleI2();
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public RectangleI2(int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Right => X + Width;
        public int Bottom => Y + Height;

        /// <summary>
        /// Right and bottom edges are excluded: (0, 0, 3, 2) contains x from 0 to 2 and y from 0 to
        /// 1, six integer points in all.
        /// </summary>
        public bool Contains(int x, int y) {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }

        public bool Equals(RectangleI2 other) {
            return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj) {
            return obj is RectangleI2 other && Equals(other);
        }

        public override int GetHashCode() {
            // The multiplications wrap silently in the default unchecked context, so large
            // coordinates still give a hash without throwing.
            return ((X * 397 ^ Y) * 397 ^ Width) * 397 ^ Height;
        }

        public static bool operator ==(RectangleI2 a, RectangleI2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(RectangleI2 a, RectangleI2 b) {
            return !a.Equals(b);
        }
    }
}
