using BaseLibS.Graph;
using BaseLibS.Parse.Uniprot;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// The UniProt features of one type (the title, "UniProt:" followed by the feature type) as bars over
    /// their residues (1-based begin and end).
    /// </summary>
    public class DisplayTrackUniprotFeature : DisplayTrack {
        private readonly string title;

        public DisplayTrackUniprotFeature(string title) {
            this.title = title;
        }

        public override string Title => title;

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y) {
            UniprotFeatureTrackInfo info = control.GetUniprotFeatureInfo(protGroupInd, protInd, title);
            Brush2 brush = new Brush2(ColorOf(title));
            foreach (UniprotFeature f in info.Features) {
                FillCells(g, control, brush, f.Begin - 1, f.End - 1, min, max, x, y);
            }
        }
    }
}
