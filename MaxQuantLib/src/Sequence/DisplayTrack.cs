using System;
using BaseLibS.Graph;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// One row drawn for each protein in the sequence view. RenderTrack draws the cells of the sequence
    /// positions min..max (0-based) of one protein; x is the horizontal scroll offset in pixels and y the
    /// top of the row.
    /// </summary>
    public abstract class DisplayTrack {
        public abstract string Title { get; }

        public abstract void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y);

        /// <summary>
        /// Fills the cells of the 0-based positions start..end (inclusive) that lie within min..max.
        /// </summary>
        protected static void FillCells(IGraphics g, SequenceControl control, Brush2 brush, int start, int end, int min,
            int max, int x, int y) {
            int from = Math.Max(start, min);
            int to = Math.Min(end, max);
            if (from > to) {
                return;
            }
            g.FillRectangle(brush, from * control.CellWidth - x, y + 1, (to - from + 1) * control.CellWidth,
                Math.Max(1, control.CellHeight - 2));
        }

        /// <summary>
        /// Marks the 0-based position pos with a filled square, when visible.
        /// </summary>
        protected static void MarkPosition(IGraphics g, SequenceControl control, Brush2 brush, int pos, int min, int max,
            int x, int y) {
            if (pos < min || pos > max) {
                return;
            }
            int size = Math.Max(2, Math.Min(control.CellWidth, control.CellHeight - 2));
            float cx = pos * control.CellWidth - x + (control.CellWidth - size) / 2f;
            g.FillEllipse(brush, cx, y + (control.CellHeight - size) / 2f, size, size);
        }

        protected static Color2 ColorOf(string name) {
            int h = 17;
            foreach (char c in name ?? "") {
                h = unchecked(h * 31 + c);
            }
            h &= 0x7fffffff;
            return Color2.FromArgb(60 + h % 160, 60 + h / 160 % 160, 60 + h / 25600 % 160);
        }
    }
}
