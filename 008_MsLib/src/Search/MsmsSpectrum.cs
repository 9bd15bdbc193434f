using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Search
{
	/// <summary>
	/// The peaks of an MS/MS spectrum with the charge of each peak (-1 if unknown, e.g. before
	/// de-isotoping) and the names of its mass analyzer and fragmentation type.
	/// </summary>
	public class MsmsSpectrum
	{
		public double[] masses;
		public double[] intensities;
		public int[] charges;
		public string massAnalyzer;
		public string fragType;

		public MsmsSpectrum(double[] masses, double[] intensities, int[] charges, string massAnalyzer, string fragType)
		{
			this.masses = masses;
			this.intensities = intensities;
			this.charges = charges;
			this.massAnalyzer = massAnalyzer;
			this.fragType = fragType;
		}

		public int Count => masses.Length;
		public double[] Masses => masses;
		public double[] Intensities => intensities;

		/// <summary>
		/// Sorts the peaks by ascending m/z, keeping intensities and charges with their masses.
		/// </summary>
		public void SortMasses()
		{
			int[] order = Enumerable.Range(0, masses.Length).OrderBy(i => masses[i]).ToArray();
			Keep(order);
		}

		/// <summary>
		/// Removes the peaks with m/z below the given value.
		/// </summary>
		public void RemoveBelow(double minMass)
		{
			Keep(Enumerable.Range(0, masses.Length).Where(i => masses[i] >= minMass).ToArray());
		}

		/// <summary>
		/// Removes the peaks with intensity below the threshold.
		/// </summary>
		public void IntensityThreshold(double threshold)
		{
			Keep(Enumerable.Range(0, masses.Length).Where(i => intensities[i] >= threshold).ToArray());
		}

		public void RemoveAt(IEnumerable<int> indices)
		{
			HashSet<int> remove = new HashSet<int>(indices);
			Keep(Enumerable.Range(0, masses.Length).Where(i => !remove.Contains(i)).ToArray());
		}

		/// <summary>
		/// The index of the most intense peak within the tolerance (Da) of the mass, or -1.
		/// </summary>
		public int GetMatchInd(double mass, double tolerance)
		{
			int best = -1;
			for (int i = 0; i < masses.Length; i++)
			{
				if (Math.Abs(masses[i] - mass) <= tolerance && (best < 0 || intensities[i] > intensities[best]))
				{
					best = i;
				}
			}
			return best;
		}

		public MsmsSpectrum Clone()
		{
			return new MsmsSpectrum((double[])masses.Clone(), (double[])intensities.Clone(), (int[])charges.Clone(),
				massAnalyzer, fragType);
		}

		private void Keep(int[] inds)
		{
			masses = inds.Select(i => masses[i]).ToArray();
			intensities = inds.Select(i => intensities[i]).ToArray();
			charges = charges == null ? null : inds.Select(i => charges[i]).ToArray();
		}
	}
}
