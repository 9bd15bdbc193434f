/*
 * Draws each Pfam domain as a bar coloured from its name over its residues, and writes the name at
 * the domain start when the row is tall enough.
 */
using BaseLibS.Graph;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// The Pfam domains of the protein (1-based first and last residue) as coloured bars with their names.
    /// </summary>
    public class DisplayTrackPfamDomains : DisplayTrack {
        private static readonly Font2 labelFont = new Font2("Arial", 6f);

        public override string Title => "Pfam domains";

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y) {
            PfamDomainsTrackInfo info = control.GetPfamDomainsInfo(protGroupInd, protInd);
            if (info.Starts == null || info.Ends == null) {
                return;
            }
            for (int i = 0; i < info.Starts.Length && i < info.Ends.Length; i++) {
                // The label falls back from the Pfam name to the Pfam id and then to an empty
                // string, so a domain without either still gets a bar, in the colour of the empty
                // name.
                string name = info.PfamNames != null && i < info.PfamNames.Length ? info.PfamNames[i] :
                    info.PfamIds != null && i < info.PfamIds.Length ? info.PfamIds[i] : "";
                // Converts the 1-based residues to the 0-based positions that FillCells expects.
                int start = info.Starts[i] - 1;
                int end = info.Ends[i] - 1;
                FillCells(g, control, new Brush2(ColorOf(name)), start, end, min, max, x, y);
                // The label is written only when the first cell of the domain is in view and cells
                // are at least 8 pixels high. It starts 1 pixel inside that cell.
                if (start >= min && start <= max && control.CellHeight >= 8) {
                    g.DrawString(name, labelFont, Brushes2.White, start * control.CellWidth - x + 1, y);
                }
            }
        }
    }
}
