/*
 * Integer width and height with value equality, the integer counterpart of Size2; Empty is zero by
 * zero.
 */
using System;

namespace BaseLibS.Graph {
    [Serializable]
    public struct SizeI2 : IEquatable<SizeI2> {
        public static readonly SizeI2 Empty = new SizeI2();
        public int Width { get; set; }
        public int Height { get; set; }

        public SizeI2(int width, int height) {
            Width = width;
            Height = height;
        }

        public bool Equals(SizeI2 other) {
            return Width == other.Width && Height == other.Height;
        }

        public override bool Equals(object obj) {
            return obj is SizeI2 other && Equals(other);
        }

        public override int GetHashCode() {
            // Width is multiplied and XORed with Height, wrapping without an exception in the
            // default unchecked context; (1, 0) gives 397 and (0, 1) gives 1.
            return Width * 397 ^ Height;
        }

        public static bool operator ==(SizeI2 a, SizeI2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(SizeI2 a, SizeI2 b) {
            return !a.Equals(b);
        }
    }
}
