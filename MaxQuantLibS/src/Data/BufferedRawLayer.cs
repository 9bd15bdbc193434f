using System;
using System.Collections.Generic;
using MsLib.Search;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Base of the raw layers: with Buffered, spectra are read in blocks of 200 consecutive
    /// indices and kept until an index outside the block is asked for (feature detection reads
    /// the scans in order). Time spans reach halfway to the neighbouring scans.
    /// </summary>
    public abstract class BufferedRawLayer : IRawLayer {
        private const int capacity = 200;
        private readonly Dictionary<int, Spectrum> buffer = new Dictionary<int, Spectrum>();
        private bool bufferCentroids;
        public bool Buffered { get; set; }
        public abstract int Count { get; }
        public abstract bool HasProfile(int index);
        public abstract double GetTime(int index);
        protected abstract Spectrum ReadSpectrum(int index, bool readCentroids);

        public Spectrum GetSpectrum(int index, bool readCentroids) {
            if (!Buffered) {
                return ReadSpectrum(index, readCentroids);
            }
            if (!buffer.ContainsKey(index) || bufferCentroids != readCentroids) {
                buffer.Clear();
                bufferCentroids = readCentroids;
                int end = Math.Min(index + capacity, Count);
                for (int j = index; j < end; j++) {
                    buffer.Add(j, ReadSpectrum(j, readCentroids));
                }
            }
            return buffer[index];
        }

        public virtual double[] GetTimeSpan(int index) {
            double t = GetTime(index);
            double start = index > 0 ? 0.5 * (GetTime(index - 1) + t) : t;
            double end = index < Count - 1 ? 0.5 * (t + GetTime(index + 1)) : t;
            return new[] {start, end};
        }
    }
}
