using System.Collections.Generic;
using BaseLibS.Ms;

namespace PluginRawBrukerTdf {
    /// <summary>
    /// The metadata of a timsTOF analysis as stored in its analysis.tdf database: one entry per
    /// frame (arrays indexed by frame position, frameIds holding the database ids), the PASEF
    /// MS/MS windows and the PASEF precursors.
    /// </summary>
    public class TdfRawFileData {
        public int[] frameIds;
        /// <summary>Frame times in seconds.</summary>
        public double[] frameTimes;
        public bool[] framePositive;
        /// <summary>0 for MS1 frames, 8 for PASEF MS/MS frames, 9 for DIA frames.</summary>
        public int[] frameMsMsTypes;
        public int[] frameNumScans;
        public double[] frameMaxIntensities;
        public double[] frameSummedIntensities;
        public double mzAcqRangeLower = double.NaN;
        public double mzAcqRangeUpper = double.NaN;
        public PasefFrameMsMsInfo[] pasefFrameMsMsInfos = new PasefFrameMsMsInfo[0];
        public PasefPrecursorInfo[] pasefPrecursorInfos = new PasefPrecursorInfo[0];

        private Dictionary<int, int> frameIdToIndex;
        private Dictionary<int, List<int>> frameIdToPasef;
        private Dictionary<int, PasefPrecursorInfo> precursorById;

        public int FrameCount => frameIds.Length;

        public int GetFrameIndex(int frameId) {
            if (frameIdToIndex == null) {
                Dictionary<int, int> map = new Dictionary<int, int>();
                for (int i = 0; i < frameIds.Length; i++) {
                    map[frameIds[i]] = i;
                }
                frameIdToIndex = map;
            }
            return frameIdToIndex.TryGetValue(frameId, out int ind) ? ind : -1;
        }

        /// <summary>
        /// Indices into pasefFrameMsMsInfos of the windows measured in the given frame.
        /// </summary>
        public int[] GetPasefIndices(int frameId) {
            if (frameIdToPasef == null) {
                Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
                for (int i = 0; i < pasefFrameMsMsInfos.Length; i++) {
                    int f = pasefFrameMsMsInfos[i].Frame;
                    if (!map.TryGetValue(f, out List<int> list)) {
                        list = new List<int>();
                        map.Add(f, list);
                    }
                    list.Add(i);
                }
                frameIdToPasef = map;
            }
            return frameIdToPasef.TryGetValue(frameId, out List<int> l) ? l.ToArray() : new int[0];
        }

        public PasefPrecursorInfo GetPrecursor(int precursorId) {
            if (precursorById == null) {
                Dictionary<int, PasefPrecursorInfo> map = new Dictionary<int, PasefPrecursorInfo>();
                foreach (PasefPrecursorInfo p in pasefPrecursorInfos) {
                    map[p.Id] = p;
                }
                precursorById = map;
            }
            return precursorById.TryGetValue(precursorId, out PasefPrecursorInfo info) ? info : null;
        }
    }
}
