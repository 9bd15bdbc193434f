/*
 * Holds one colour for filling shapes; the colour can be changed after construction.
 */
using System;

namespace BaseLibS.Graph {
    [Serializable]
    public class Brush2 {
        public Color2 Color { get; set; }

        public Brush2(Color2 color) {
            Color = color;
        }
    }
}
