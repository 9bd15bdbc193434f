using BaseLibS.Graph;
using MaxQuantLibS.Base;
using MaxQuantLibS.Data;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// What the 3D view shows, taken from the viewer: the window defined on the MS map (or the current zoom
    /// when no window is defined), the run, polarity and data type, and the colour scale of the MS map.
    /// </summary>
    public class MapModel {
        private readonly ViewerControl viewer;

        public MapModel(ViewerControl viewer) {
            this.viewer = viewer;
        }

        private HeatMap Map => viewer.HeatMapMs;
        public IServerSessionProxy ServerSession => viewer.ServerSession;
        public bool HasWindow => Map != null && Map.HasWindow;
        public double WindowXMin => Map.WindowXMin;
        public double WindowXMax => Map.WindowXMax;
        public double WindowYMin => Map.WindowYMin;
        public double WindowYMax => Map.WindowYMax;
        public int Blur => Map.blur;
        public bool RecalMasses => viewer.RecalMasses;
        public bool RecalTimes => viewer.RecalTimes;
        public int SelectedFileIndex => viewer.SelectedFileIndex;
        public bool Positive => viewer.Positive;
        public int Iresolution => viewer.Iresolution;
        public VisibleData ThreeDVisibleData => viewer.ThreeDVisibleData;
        public int ThreeDdiaInd => viewer.ThreeDdiaInd;
        public double ZIndMin => viewer.ZIndMin;
        public double ZIndMax => viewer.ZIndMax;
        public double Resolution => viewer.Resolution;
        public bool UseDotNetCore => viewer.Wmodel.BasicParams.UseDotNetCore;

        public bool ReadCentroids(VisibleData visibleData) => viewer.ReadCentroids(visibleData);

        /// <summary>
        /// Makes the current zoom of the MS map its window.
        /// </summary>
        public void SetWindowFromView() {
            viewer.HeatMapViewerMs?.SetWindowToZoom();
        }

        private ColorScale Scale => viewer.HeatMapViewerMs?.ColorScale;

        /// <summary>
        /// Fits the colour scale to the values.
        /// </summary>
        public void Adjust(double[,] values) {
            Scale?.Adjust(values);
        }

        public Color2 GetColor(double value) {
            ColorScale scale = Scale;
            return scale == null ? Color2.Black : scale.GetColor(value);
        }
    }
}
