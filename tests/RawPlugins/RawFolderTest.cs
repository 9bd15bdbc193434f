using System;
using System.IO;
using System.Linq;
using MsLib.Search;
using Xunit;

namespace Tests.RawPlugins
{
	/// <summary>
	/// A temporary folder for the raw files that a test writes, removed afterwards. The tests open
	/// the files the way the program opens raw files: RawFileUtil picks the reader whose
	/// IsSuitableFile accepts the path.
	/// </summary>
	public abstract class RawFolderTest : IDisposable
	{
		protected readonly string folder = Path.Combine(Path.GetTempPath(), "rawplugins-" + Guid.NewGuid().ToString("N"));

		protected RawFolderTest()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		protected static void AssertPeaks(Spectrum s, double[] masses, float[] intensities)
		{
			Assert.Equal(masses, s.Masses);
			Assert.Equal(intensities.Select(x => (double) x), s.Intensities.Select(x => (double) x));
		}
	}
}
