using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Ms;
using MsLib.Instrument;
using MsLib.Search;

namespace MsLib.Raw
{
	/// <summary>
	/// Base of the raw-file readers. A reader tells what it reads (suffix, name, folder or file)
	/// and gives, per scan number, the scan's description and its peaks. From these the base
	/// builds one <see cref="RawFileLayer"/> per ion polarity.
	/// </summary>
	public abstract class RawFile : IDisposable
	{
		protected bool preInitialized;
		private readonly Dictionary<bool, RawFileLayer> layers = new Dictionary<bool, RawFileLayer>();

		public string Path { get; set; }

		public abstract string Suffix { get; }
		public abstract string Name { get; }
		public abstract MsInstrument DefaultInstrument { get; }
		public abstract bool IsInstalled { get; }
		public abstract bool IsFolderBased { get; }
		public abstract bool NeedsGrid { get; }
		public abstract bool HasIms { get; }
		public abstract string InstallMessage { get; }
		public abstract int FirstScanNumber { get; }
		public abstract int LastScanNumber { get; }
		protected abstract float MaximumIntensity { get; }

		/// <summary>
		/// Opens the underlying file; sets <see cref="preInitialized"/> when it succeeded.
		/// </summary>
		protected abstract void PreInit();

		protected abstract ScanInfo GetInfoForScanNumber(int scanNumber);

		protected abstract void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax,
			bool readCentroids, out double[] masses, out float[] intensities, float resolution, double mzMin,
			double mzMax);

		public float MaxIntensity => MaximumIntensity;

		/// <summary>
		/// A path is suitable when it is valid, names an existing folder or file as the reader
		/// expects, and ends with the reader's suffix.
		/// </summary>
		public virtual bool IsSuitableFile(string path)
		{
			if (!PathIsValid(path))
			{
				return false;
			}
			bool exists = IsFolderBased ? Directory.Exists(path) : File.Exists(path);
			return exists && path.TrimEnd('/', '\\').EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True for a non-empty path without characters that are invalid in paths.
		/// </summary>
		protected static bool PathIsValid(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return false;
			}
			return path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0;
		}

		public ScanInfo GetScanInfo(int scanNumber)
		{
			if (!preInitialized)
			{
				PreInit();
			}
			return GetInfoForScanNumber(scanNumber);
		}

		public Spectrum ReadSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax,
			bool readCentroids, float resolution, double mzMin, double mzMax)
		{
			if (!preInitialized)
			{
				PreInit();
			}
			GetSpectrum(scanNumberMin, scanNumberMax, imsIndexMin, imsIndexMax, readCentroids, out double[] masses,
				out float[] intensities, resolution, mzMin, mzMax);
			return new Spectrum(masses, intensities);
		}

		public Spectrum ReadSpectrum(int scanNumber, bool readCentroids)
		{
			return ReadSpectrum(scanNumber, scanNumber, 0, -1, readCentroids, float.NaN, double.NaN, double.NaN);
		}

		/// <summary>
		/// The scans of one ion polarity, built on first use from the scan descriptions of all
		/// scan numbers between <see cref="FirstScanNumber"/> and <see cref="LastScanNumber"/>.
		/// </summary>
		public RawFileLayer GetLayer(bool positive)
		{
			lock (layers)
			{
				if (!layers.TryGetValue(positive, out RawFileLayer layer))
				{
					layer = new RawFileLayer(this, positive);
					layers.Add(positive, layer);
				}
				return layer;
			}
		}

		/// <summary>
		/// Scan descriptions of all scans in order, with scans that give no description left out.
		/// </summary>
		public IEnumerable<KeyValuePair<int, ScanInfo>> GetScanInfos()
		{
			if (!preInitialized)
			{
				PreInit();
			}
			int last = LastScanNumber;
			for (int scanNumber = FirstScanNumber; scanNumber <= last; scanNumber++)
			{
				ScanInfo info = GetInfoForScanNumber(scanNumber);
				if (info != null)
				{
					yield return new KeyValuePair<int, ScanInfo>(scanNumber, info);
				}
			}
		}

		public RawFileLayer GetPosLayer() => GetLayer(true);

		internal void RemoveLayer(RawFileLayer layer)
		{
			lock (layers)
			{
				if (layers.TryGetValue(layer.Positive, out RawFileLayer l) && l == layer)
				{
					layers.Remove(layer.Positive);
				}
			}
		}

		/// <summary>
		/// Number of PASEF MS/MS events (ion-mobility windows fragmented per frame); 0 for files
		/// without PASEF acquisition. Readers of PASEF data override the three members.
		/// </summary>
		public virtual int PasefMsmsCount => 0;

		public virtual PasefFrameMsMsInfo GetPasefMsmsInfo(int index)
		{
			throw new ArgumentOutOfRangeException(nameof(index), "The file has no PASEF MS/MS events.");
		}

		/// <summary>
		/// The PASEF precursor with the given id, or null if there is none.
		/// </summary>
		public virtual PasefPrecursorInfo GetPasefPrecursorInfo(int precursorId) => null;

		public virtual void Dispose()
		{
			lock (layers)
			{
				layers.Clear();
			}
			preInitialized = false;
		}
	}
}
