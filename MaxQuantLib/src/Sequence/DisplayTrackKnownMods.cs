using BaseLibS.Graph;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// Known modification sites of the protein from the site database (1-based positions), one colour per
    /// modification type.
    /// </summary>
    public class DisplayTrackKnownMods : DisplayTrack {
        public override string Title => "Known mods";

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y) {
            KnownModsTrackInfo info = control.GetKnownModsInfo(protGroupInd, protInd);
            if (info.ModTypes == null || info.ModPositions == null) {
                return;
            }
            for (int i = 0; i < info.ModPositions.Length && i < info.ModTypes.Length; i++) {
                MarkPosition(g, control, new Brush2(ColorOf(info.ModTypes[i])), info.ModPositions[i] - 1, min, max, x, y);
            }
        }
    }
}
