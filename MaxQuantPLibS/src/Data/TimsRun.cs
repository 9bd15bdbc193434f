/*
 * Models a run as a positive and a negative layer plus a peak list built from the run's raw file
 * folder and name; disposal releases the base run first, then both layers.
 */
using BaseLibS.Num.Vector;
using MaxQuantPLibS.Data.Plist;

namespace MaxQuantPLibS.Data {
    public class TimsRun: GenericRun
    {
        private TimsRunLayer posLayer;

        private TimsRunLayer negLayer;

        public PeakListTims PeakList { get; set; }

        public TimsRun(string path):this(path, true) {
        }

        /// <summary>
        /// The init flag is handed on to the peak list constructor; the one-argument constructor
        /// passes true.
        /// </summary>
        public TimsRun(string path, bool init) : base(path) {
            this.posLayer = new TimsRunLayer(this, true);
            this.negLayer = new TimsRunLayer(this, false);
            PeakList = new PeakListTims(RawFileFolder, RawFileName, init);
        }

        public TimsRunLayer GetPosLayer() {
            return posLayer;
        }

        public TimsRunLayer GetLayer(bool positiveMode) {
            return positiveMode ? posLayer : negLayer;
        }

        public override void Dispose()
        {
            base.Dispose();
            posLayer?.Dispose();
            negLayer?.Dispose();
            // With the fields nulled, GetLayer, GetPosLayer and GetPosLayerGeneric return null
            // after disposal.
            posLayer = null;
            negLayer = null;
        }

        public override void DeepDispose()
        {
            base.DeepDispose();
            posLayer?.DeepDispose();
            negLayer?.DeepDispose();
            posLayer = null;
            negLayer = null;
        }

        /// <summary>
        /// Returns the same positive layer as GetPosLayer, typed as the base layer class.
        /// </summary>
        public override GenericRunLayer GetPosLayerGeneric()
        {
            return posLayer;
        }
    }
}
