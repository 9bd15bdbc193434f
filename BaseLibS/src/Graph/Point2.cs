/*
 * Mutable float point with value equality, used for the polylines, curves and polygons passed to
 * IGraphics; Empty is the default (0, 0).
 */
using System;

namespace BaseLibS.Graph {
    [Serializable]
    public struct Point2 : IEquatable<Point2> {
        public static readonly Point2 Empty = new Point2();
        public float X { get; set; }
        public float Y { get; set; }

        public Point2(float x, float y) {
            X = x;
            Y = y;
        }

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so two points with NaN coordinates compare
        /// equal here and through ==, unlike with float ==.
        /// </summary>
        public bool Equals(Point2 other) {
            return X.Equals(other.X) && Y.Equals(other.Y);
        }

        public override bool Equals(object obj) {
            return obj is Point2 other && Equals(other);
        }

        public override int GetHashCode() {
            return X.GetHashCode() * 397 ^ Y.GetHashCode();
        }

        public static bool operator ==(Point2 a, Point2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(Point2 a, Point2 b) {
            return !a.Equals(b);
        }

        public override string ToString() {
            return $"{{X={X}, Y={Y}}}";
        }
    }
}
