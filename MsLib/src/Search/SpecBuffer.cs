using System.Collections.Generic;
using System.IO;

namespace MsLib.Search
{
	/// <summary>
	/// Collects MS/MS spectra and writes them in one go to the binary spectrum file read by
	/// <see cref="MsmsData"/>, recording the file position of each.
	/// </summary>
	public class SpecBuffer
	{
		private readonly List<MsmsSpectrum> spectra = new List<MsmsSpectrum>();

		public void Add(MsmsSpectrum spectrum, string massAnalyzer, string fragType)
		{
			spectra.Add(new MsmsSpectrum(spectrum.masses, spectrum.intensities, spectrum.charges, massAnalyzer, fragType));
		}

		/// <summary>
		/// Writes the buffered spectra, appending the position of each to addresses, and empties
		/// the buffer.
		/// </summary>
		public void Flush(BinaryWriter writer, List<long> addresses)
		{
			writer.Flush();
			foreach (MsmsSpectrum s in spectra)
			{
				addresses.Add(writer.BaseStream.Position);
				MsmsData.WriteSpectrum(writer, s);
			}
			writer.Flush();
			spectra.Clear();
		}
	}
}
