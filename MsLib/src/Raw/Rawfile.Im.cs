/*
 * Two layers present one frame range of an ion mobility raw file as a series of spectra indexed by
 * mobility scan, one for MS2 data and one for MS1 data. Each spectrum is fetched from the
 * underlying RawFileLayer with the layer's frame range, resolution and m/z window, and with the
 * scan range narrowed to the single requested index. With Buffered set, spectra are read in
 * forward blocks into a dictionary. Scan indices double as times.
 */
using MsLib.Search;
using System;
using System.Collections.Generic;

namespace MsLib.Raw
{
	public class RawFileLayerMs2Im : IRawFileLayer
	{
        public bool Buffered { get; set; }
		const int capacity = 200;
        readonly RawFileLayer rawFile;
        readonly int frameIndMin;
        readonly int frameIndMax;
        readonly float resolution;
        readonly double minMz, maxMz;

        public RawFileLayerMs2Im(RawFileLayer layer, int frameIndMin, int frameIndMax, float resolution, double minMz, double maxMz)
		{
            rawFile = layer;
            this.frameIndMin = frameIndMin;
            this.frameIndMax = frameIndMax;
            this.resolution = resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
		}

		readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();
		bool mapCentroids;

		public int Count { get { return rawFile.Ms1MaxNumIms; } }
		public int MassRangeCount { get { return 1; } }

        /// <summary>
        /// The argument is ignored; the range is read from the first frame of the layer.
        /// </summary>
        public double[] GetMassRange(int i)
		{
			var res = new double[2];
			rawFile.GetMs2MassRange(frameIndMin, out res[0], out res[1]);
			return res;
		}

		/// <summary>
		/// Unbuffered calls read straight from the raw file on every request.
		/// </summary>
		public virtual Spectrum GetSpectrum(int j, bool readCentroids)
		{
			if (!Buffered)
			{
				return rawFile.GetMs2Spectrum(frameIndMin, frameIndMax, j, j, readCentroids, resolution, minMz, maxMz);
			}
			else
			{

				// The cache holds one centroid mode at a time; a request in another mode
				// reloads the block.
				if (!map.ContainsKey(j) || mapCentroids != readCentroids)
				{
					map.Clear();
					mapCentroids = readCentroids;
					// The block runs from j forward, cut off at Count; with Count 500 and j 450 it
					// loads scans 450 to 499. Stepping back to j-1 reloads a new block starting
					// there.
					var end = Math.Min(j + capacity, Count);
					for (int jj = j; jj < end; jj++)
					{
						map.Add(jj, rawFile.GetMs2Spectrum(frameIndMin, frameIndMax, jj, jj, readCentroids, resolution, minMz, maxMz));
					}
				}
				// An index at or above Count loads nothing, so this lookup throws
				// KeyNotFoundException.
				return map[j];
			}
		}
        /// <summary>
        /// The answer depends only on the first frame, not on the scan index.
        /// </summary>
        public bool HasProfile(int j)
        {
            return rawFile.HasMs2Profile(frameIndMin);
        }

        public byte GetMassRangeIndex(int i) { return 0; }
		public float[] GetTimeSpan(int i)
		{
			// Each scan index owns a unit-wide span centred on it, so index 3 covers 2.5 to 3.5.
			return new[] { i - 0.5f, i + 0.5f };
		}
		public float GetTime(int ind)
		{
			return (float)ind;
		}
		public int GetIndexFromRt(float time)
		{
			// Math.Round uses banker's rounding here, so a time of 2.5 maps to index 2 and 3.5
			// maps to 4.
			return (int)Math.Round(time);
		}
    }
	public class RawFileLayerMs1Im : IRawFileLayer
	{
        public bool Buffered { get; set; }
        const int capacity = 200;
        readonly RawFileLayer rawFile;
        readonly int frameIndMin;
        readonly int frameIndMax;
        readonly float resolution;
        readonly double minMz, maxMz;

        public RawFileLayerMs1Im(RawFileLayer layer,int frameIndMin,int frameIndMax, float resolution, double minMz, double maxMz)
		{
            rawFile = layer;
            this.frameIndMin = frameIndMin;
            this.frameIndMax = frameIndMax;
            this.resolution = resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
		}

		readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();
		bool mapCentroids;

		public int Count { get { return rawFile.Ms1MaxNumIms; } }
		public int MassRangeCount { get { return rawFile.Ms1MassRangeCount; } }

        public double[] GetMassRange(int i)
		{
			var res = new double[2];
			rawFile.GetMs1MassRange(frameIndMin, out res[0], out res[1]);
			return res;
		}

		public virtual Spectrum GetSpectrum(int j, bool readCentroids)
		{
            if (!Buffered)
            {
                return rawFile.GetMs1Spectrum(frameIndMin, frameIndMax, j, j, readCentroids, resolution, minMz, maxMz);
            }
            else
            {

                // Same block caching as the MS2 layer: a miss or a change of centroid mode clears
                // the map and reloads.
                if (!map.ContainsKey(j) || mapCentroids != readCentroids)
                {
                    map.Clear();
                    mapCentroids = readCentroids;
                    var end = Math.Min(j + capacity, Count);
                    for (int jj = j; jj < end; jj++)
                    {
                        map.Add(jj, rawFile.GetMs1Spectrum(frameIndMin, frameIndMax, jj, jj, readCentroids, resolution, minMz, maxMz));
                    }
                }
                return map[j];
            }
		}
		public bool HasProfile(int j)
		{
			return rawFile.HasMs1Profile(frameIndMin);
		}

		/// <summary>
		/// The mass range index is taken from the first frame, whatever i is.
		/// </summary>
		public byte GetMassRangeIndex(int i) { return rawFile.GetMs1MassRangeIndex(frameIndMin); }
		public float[] GetTimeSpan(int i)
		{
			return new[] { i - 0.5f, i + 0.5f };
		}
		public float GetTime(int ind)
		{
			return (float)ind;
		}
		public int GetIndexFromRt(float time)
		{
			return (int)Math.Round(time);
		}
	}
}
