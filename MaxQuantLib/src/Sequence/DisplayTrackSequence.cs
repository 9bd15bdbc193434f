/*
 * Draws a grey background over the whole protein, then colours the cells covered by each
 * identified peptide, then writes the residue letters when the cells are large enough.
 */
using BaseLibS.Graph;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// The protein sequence with its identified peptides: razor peptides dark blue, peptides unique to
    /// the protein group blue, others light blue; the amino acid letters are written when the cells
    /// are wide enough.
    /// </summary>
    public class DisplayTrackSequence : DisplayTrack {
        private static readonly Brush2 razorBrush = new Brush2(Color2.FromArgb(40, 70, 160));
        private static readonly Brush2 uniqueBrush = new Brush2(Color2.FromArgb(90, 140, 220));
        private static readonly Brush2 sharedBrush = new Brush2(Color2.FromArgb(170, 200, 240));
        private static readonly Brush2 backgroundBrush = new Brush2(Color2.FromArgb(225, 225, 225));
        private static readonly Font2 letterFont = new Font2("Courier New", 7f);

        public override string Title => "Sequence";

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y) {
            SequenceTrackInfo info = control.GetSequenceInfo(control.ProteinIds[protGroupInd][protInd],
                control.PeptideIds[protGroupInd], control.Razor[protGroupInd]);
            // When no sequence is available, the stored protein length still gives the background
            // its full extent. In that case the letter loop below draws nothing.
            int len = info.Sequence.Length;
            if (len == 0) {
                len = control.ProteinLengths[protGroupInd][protInd];
            }
            // The background is drawn first so that peptide bars cover it. Overlapping peptides
            // are painted in list order, so the last one drawn wins.
            FillCells(g, control, backgroundBrush, 0, len - 1, min, max, x, y);
            for (int i = 0; i < info.PeptideCount; i++) {
                // Razor takes precedence over unique-to-group, and every other peptide is drawn in
                // the shared colour.
                Brush2 brush = info.Razor[i] ? razorBrush : info.UniqueGroup[i] ? uniqueBrush : sharedBrush;
                FillCells(g, control, brush, info.Positions[i], info.Positions[i] + info.Lengths[i] - 1, min, max, x, y);
            }
            // Below 7 pixels of width or 8 of height the letters would not fit, so only the bars
            // are drawn.
            if (control.CellWidth < 7 || control.CellHeight < 8) {
                return;
            }
            for (int pos = System.Math.Max(0, min); pos <= max && pos < info.Sequence.Length; pos++) {
                g.DrawString("" + info.Sequence[pos], letterFont, Brushes2.Black, pos * control.CellWidth - x, y - 1);
            }
        }
    }
}
