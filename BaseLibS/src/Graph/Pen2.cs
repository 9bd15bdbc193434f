using System;

namespace BaseLibS.Graph {
    [Serializable]
    public class Pen2 {
        public Color2 Color { get; set; }
        public float Width { get; set; }
        public DashStyle2 DashStyle { get; set; } = DashStyle2.Solid;
        /// <summary>
        /// Lengths of alternating dashes and gaps in units of the pen width; used when DashStyle is
        /// Custom or, if set, for Dash.
        /// </summary>
        public float[] DashPattern { get; set; }

        public Pen2(Color2 color) : this(color, 1f) { }

        public Pen2(Color2 color, float width) {
            Color = color;
            Width = width;
        }
    }
}
