/*
 * Mutable float width and height with value equality; MeasureString returns it, and Empty is zero
 * by zero.
 */
using System;

namespace BaseLibS.Graph {
    [Serializable]
    public struct Size2 : IEquatable<Size2> {
        public static readonly Size2 Empty = new Size2();
        public float Width { get; set; }
        public float Height { get; set; }

        public Size2(float width, float height) {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// float.Equals treats NaN as equal to NaN, so sizes with NaN components compare equal
        /// through == and != as well.
        /// </summary>
        public bool Equals(Size2 other) {
            return Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override bool Equals(object obj) {
            return obj is Size2 other && Equals(other);
        }

        public override int GetHashCode() {
            return Width.GetHashCode() * 397 ^ Height.GetHashCode();
        }

        public static bool operator ==(Size2 a, Size2 b) {
            return a.Equals(b);
        }

        public static bool operator !=(Size2 a, Size2 b) {
            return !a.Equals(b);
        }
    }
}
