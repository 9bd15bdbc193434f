using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Search
{
	/// <summary>
	/// The MS/MS spectra of a run in a binary file, with an index file of scan numbers and file
	/// positions. A spectrum is stored as mass analyzer, fragmentation, peak count, then the
	/// masses, intensities and charges.
	/// </summary>
	public class MsmsData : IDisposable
	{
		private readonly string binPath;
		private readonly string indPath;
		private int[] scanNumbers;
		private long[] addresses;
		private Dictionary<int, int> indexOfScan;

		public MsmsData(string binPath, string indPath)
		{
			this.binPath = binPath;
			this.indPath = indPath;
		}

		/// <summary>
		/// Writes the index file for spectra already written to the binary file.
		/// </summary>
		public MsmsData(string binPath, string indPath, long[] addresses, int[] scanNumbers) : this(binPath, indPath)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(indPath)))
			{
				writer.Write(scanNumbers.Length);
				for (int i = 0; i < scanNumbers.Length; i++)
				{
					writer.Write(scanNumbers[i]);
					writer.Write(addresses[i]);
				}
			}
			SetIndex(scanNumbers, addresses);
		}

		public int[] ScanNumbers
		{
			get
			{
				ReadIndex();
				return scanNumbers;
			}
		}

		public int Count => ScanNumbers.Length;

		/// <summary>
		/// Reads the index file (once).
		/// </summary>
		public void ReadIndex()
		{
			if (scanNumbers != null)
			{
				return;
			}
			using (BinaryReader reader = new BinaryReader(File.OpenRead(indPath)))
			{
				int n = reader.ReadInt32();
				int[] s = new int[n];
				long[] a = new long[n];
				for (int i = 0; i < n; i++)
				{
					s[i] = reader.ReadInt32();
					a[i] = reader.ReadInt64();
				}
				SetIndex(s, a);
			}
		}

		private void SetIndex(int[] s, long[] a)
		{
			scanNumbers = s;
			addresses = a;
			indexOfScan = new Dictionary<int, int>();
			for (int i = 0; i < s.Length; i++)
			{
				indexOfScan[s[i]] = i;
			}
		}

		/// <summary>
		/// The spectrum of the scan, or null when the scan has none.
		/// </summary>
		public MsmsSpectrum GetSpectrumFromScanNumber(int scanNumber)
		{
			ReadIndex();
			if (!indexOfScan.TryGetValue(scanNumber, out int i))
			{
				return null;
			}
			using (BinaryReader reader = new BinaryReader(File.OpenRead(binPath)))
			{
				reader.BaseStream.Seek(addresses[i], SeekOrigin.Begin);
				return ReadSpectrum(reader);
			}
		}

		public int GetSpectrumPeakCountFromScanNumber(int scanNumber)
		{
			return GetSpectrumFromScanNumber(scanNumber)?.Count ?? 0;
		}

		public static void WriteSpectrum(BinaryWriter writer, MsmsSpectrum s)
		{
			writer.Write(s.massAnalyzer ?? "");
			writer.Write(s.fragType ?? "");
			writer.Write(s.masses.Length);
			foreach (double m in s.masses)
			{
				writer.Write(m);
			}
			foreach (double x in s.intensities)
			{
				writer.Write(x);
			}
			for (int i = 0; i < s.masses.Length; i++)
			{
				writer.Write(s.charges != null && i < s.charges.Length ? s.charges[i] : -1);
			}
		}

		public static MsmsSpectrum ReadSpectrum(BinaryReader reader)
		{
			string massAnalyzer = reader.ReadString();
			string fragType = reader.ReadString();
			int n = reader.ReadInt32();
			double[] masses = new double[n];
			double[] intensities = new double[n];
			int[] charges = new int[n];
			for (int i = 0; i < n; i++)
			{
				masses[i] = reader.ReadDouble();
			}
			for (int i = 0; i < n; i++)
			{
				intensities[i] = reader.ReadDouble();
			}
			for (int i = 0; i < n; i++)
			{
				charges[i] = reader.ReadInt32();
			}
			return new MsmsSpectrum(masses, intensities, charges, massAnalyzer, fragType);
		}

		public void Dispose()
		{
			scanNumbers = null;
			addresses = null;
			indexOfScan = null;
		}
	}
}
