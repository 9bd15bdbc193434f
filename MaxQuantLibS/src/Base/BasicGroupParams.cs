/*
 * Read-only abstract settings for one parameter group, so a subclass decides where each value
 * comes from and callers cannot change them. Match tolerance and centroid half-width each come
 * with an InPpm flag that gives their unit. MinTime and MaxTime bound the time range, and the
 * threshold, gap, length and charge settings are plain numbers.
 */
using MsLib.Instrument;
using BaseLibS.Ms;

namespace MaxQuantLibS.Base {
    /// <summary>
    /// The per-group settings that feature detection reads: instrument, centroiding, peak
    /// splitting, the time window and the intensity threshold.
    /// </summary>
    public abstract class BasicGroupParams {
        public abstract MsInstrument MsInstrument1 { get; }
        public abstract double CentroidMatchTol { get; }
        public abstract bool CentroidMatchTolInPpm { get; }
        public abstract double CentroidHalfWidth { get; }
        public abstract bool CentroidHalfWidthInPpm { get; }
        public abstract double ValleyFactor { get; }
        public abstract bool AdvancedPeakSplitting { get; }
        public abstract bool CutPeaks { get; }
        public abstract double MinTime { get; }
        public abstract double MaxTime { get; }
        public abstract bool UseMs1Centroids { get; }
        public abstract double IntensityThreshold { get; }
        public abstract IntensityDetermination IntensityDetermination1 { get; }
        public abstract int GapScans { get; }
        public abstract int MinPeakLen { get; }
        public abstract int MaxCharge { get; }
    }
}
