using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// One series of scans of a run (for example the MS1 scans, or the scans of one resolution)
    /// as feature detection reads it: spectrum by spectrum.
    /// </summary>
    public interface IRawLayer {
        int Count { get; }
        Spectrum GetSpectrum(int index, bool readCentroids);
        bool HasProfile(int index);
        /// <summary>Start and end retention time covered by the scan.</summary>
        double[] GetTimeSpan(int index);
        /// <summary>Retention time of the scan.</summary>
        double GetTime(int index);
    }
}
