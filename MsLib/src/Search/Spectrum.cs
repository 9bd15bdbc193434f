using System;
using System.Linq;
using BaseLibS.Num;

namespace MsLib.Search
{
	/// <summary>
	/// A mass spectrum as two parallel arrays of m/z values and intensities.
	/// </summary>
	public class Spectrum : IDisposable
	{
		public double[] masses;
		public float[] intensities;

		public Spectrum(double[] masses, float[] intensities)
		{
			this.masses = masses ?? new double[0];
			this.intensities = intensities ?? new float[0];
		}

		public Spectrum(double[] masses, double[] intensities) : this(masses, ToFloat(intensities))
		{
		}

		public int Count => masses.Length;
		public double[] Masses => masses;
		public double[] Intensities => Array.ConvertAll(intensities, x => (double)x);
		public double GetMass(int i) => masses[i];
		public float GetIntensity(int i) => intensities[i];
		/// <summary>
		/// The index of the peak with the m/z closest to the given one (masses ascending), -1 if
		/// the spectrum has no peaks.
		/// </summary>
		public int GetClosestIndex(double mz) => masses.Length == 0 ? -1 : masses.ClosestIndex(mz);

		public double[] CopyMasses() => (double[])masses.Clone();
		public float[] CopyIntensities() => (float[])intensities.Clone();

		public double TotalIntensity
		{
			get
			{
				double sum = 0;
				foreach (double x in intensities)
				{
					sum += x;
				}
				return sum;
			}
		}

		public double MinMass => masses.Length == 0 ? double.NaN : masses.Min();
		public double MaxMass => masses.Length == 0 ? double.NaN : masses.Max();

		/// <summary>
		/// Removes the peaks with intensity below the threshold.
		/// </summary>
		public void IntensityThreshold(double threshold)
		{
			int[] keep = Enumerable.Range(0, masses.Length).Where(i => intensities[i] >= threshold).ToArray();
			masses = keep.Select(i => masses[i]).ToArray();
			intensities = keep.Select(i => intensities[i]).ToArray();
		}

		/// <summary>
		/// The intensity at m/z, linearly interpolated between the neighbouring peaks (peaks
		/// sorted by m/z); 0 outside the peak range.
		/// </summary>
		public double InterpolateIntensity(double mz)
		{
			int n = masses.Length;
			if (n == 0 || mz < masses[0] || mz > masses[n - 1])
			{
				return 0;
			}
			int ind = Array.BinarySearch(masses, mz);
			if (ind >= 0)
			{
				return intensities[ind];
			}
			ind = ~ind;
			double w = (mz - masses[ind - 1]) / (masses[ind] - masses[ind - 1]);
			return (1 - w) * intensities[ind - 1] + w * intensities[ind];
		}

		/// <summary>
		/// Sorts the peaks by ascending m/z, keeping each intensity with its mass.
		/// </summary>
		public void SortMasses()
		{
			double[] m = CopyMasses();
			float[] i = CopyIntensities();
			Array.Sort(m, i);
			masses = m;
			intensities = i;
		}

		/// <summary>
		/// Releases the peak arrays.
		/// </summary>
		public void Dispose()
		{
			masses = new double[0];
			intensities = new float[0];
		}

		private static float[] ToFloat(double[] x)
		{
			if (x == null)
			{
				return null;
			}
			float[] result = new float[x.Length];
			for (int i = 0; i < x.Length; i++)
			{
				result[i] = (float)x[i];
			}
			return result;
		}
	}
}
