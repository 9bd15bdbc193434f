using BaseLibS.Graph;
using MsLib.Sequence;

namespace MaxQuantLib.Sequence {
    /// <summary>
    /// Modification sites found in the data (0-based protein positions), one colour per modification type.
    /// </summary>
    public class DisplayTrackMeasuredMods : DisplayTrack {
        public override string Title => "Measured mods";

        public override void RenderTrack(int protGroupInd, int protInd, IGraphics g, SequenceControl control, int min,
            int max, int x, int y) {
            MeasuredModsTrackInfo info = control.GetMeasuredModsInfo(protGroupInd, protInd);
            for (int i = 0; i < info.ModPositions.Length; i++) {
                MarkPosition(g, control, new Brush2(ColorOf(info.ModTypes[i])), info.ModPositions[i], min, max, x, y);
            }
        }
    }
}
