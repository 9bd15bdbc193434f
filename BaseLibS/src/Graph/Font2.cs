/*
 * Font description by name, size in points and style flags, none of which change after
 * construction; fonts compare by value.
 */
using System;

namespace BaseLibS.Graph {
    [Serializable]
    public class Font2 {
        public string Name { get; }
        /// <summary>
        /// Em size in points.
        /// </summary>
        public float Size { get; }
        public FontStyle2 Style { get; }
        public bool Bold => (Style & FontStyle2.Bold) != 0;

        public Font2(string name, float size) : this(name, size, FontStyle2.Regular) { }

        public Font2(string name, float size, FontStyle2 style) {
            Name = name;
            Size = size;
            Style = style;
        }

        /// <summary>
        /// Equal when name, size and style all match; a null name equals only another null name.
        /// </summary>
        public override bool Equals(object obj) {
            return obj is Font2 f && f.Name == Name && f.Size.Equals(Size) && f.Style == Style;
        }

        /// <summary>
        /// Combines the same three fields Equals compares, so equal fonts hash alike.
        /// </summary>
        public override int GetHashCode() {
            return ((Name?.GetHashCode() ?? 0) * 31 + Size.GetHashCode()) * 31 + (int) Style;
        }
    }
}
