using System.IO;
using BaseLibS.Util;

namespace MsLib.Search
{
	/// <summary>
	/// The all-ion fragmentation spectra of a run in a binary file: at the position of each
	/// precursor (multiplet) index the peak count, then per peak the mass (double), intensity
	/// (float), correlation group / multiplet state (int), weight (int), the amino acid counts
	/// of its label state (string) and its correlation with the precursor (float). The
	/// positions are kept in the index file.
	/// </summary>
	public class MsmsDataAif
	{
		private readonly string binPath;
		private readonly long[] filePointers;

		/// <summary>
		/// For spectra already written to binPath at the given positions; writes the index file.
		/// </summary>
		public MsmsDataAif(string binPath, string indPath, long[] filePointers)
		{
			this.binPath = binPath;
			this.filePointers = filePointers;
			using (BinaryWriter writer = new BinaryWriter(File.Create(indPath)))
			{
				FileUtils.Write(filePointers, writer);
			}
		}

		public int Count => filePointers.Length;

		public void GetSpectrumAt(int index, out double[] masses, out float[] intensities, out int[] weights,
			out int[] corrGroups, out string[] silPerIso, out float[] correlations)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(binPath)))
			{
				reader.BaseStream.Seek(filePointers[index], SeekOrigin.Begin);
				int n = reader.ReadInt32();
				masses = new double[n];
				intensities = new float[n];
				weights = new int[n];
				corrGroups = new int[n];
				silPerIso = new string[n];
				correlations = new float[n];
				for (int i = 0; i < n; i++)
				{
					masses[i] = reader.ReadDouble();
					intensities[i] = reader.ReadSingle();
					corrGroups[i] = reader.ReadInt32();
					weights[i] = reader.ReadInt32();
					silPerIso[i] = reader.ReadString();
					correlations[i] = reader.ReadSingle();
				}
			}
		}
	}
}
