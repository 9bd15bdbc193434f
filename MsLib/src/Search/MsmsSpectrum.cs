using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace MsLib.Search
{
	/// <summary>
	/// The peaks of an MS/MS spectrum with the charge of each peak (-1 if unknown, e.g. before
	/// de-isotoping) and the names of its mass analyzer and fragmentation type.
	/// </summary>
	public class MsmsSpectrum : IDisposable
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

		/// <summary>
		/// After de-isotoping: the original peaks with the charge of their isotope cluster (-1 if
		/// none), and for each original peak the index of the peak it went into (-1 if none).
		/// </summary>
		public double[] addedMasses;
		public double[] addedIntensities;
		public int[] addedCharges;
		public int[] backMap;

		public MsmsSpectrum(double[] masses, double[] intensities, int[] charges, double[] addedMasses,
			double[] addedIntensities, int[] addedCharges, int[] backMap, string massAnalyzer, string fragType)
			: this(masses, intensities, charges, massAnalyzer, fragType)
		{
			this.addedMasses = addedMasses;
			this.addedIntensities = addedIntensities;
			this.addedCharges = addedCharges;
			this.backMap = backMap;
		}

		public int Count => masses.Length;
		public double GetMass(int i) => masses[i];
		public double GetIntensity(int i) => intensities[i];

		/// <summary>
		/// The spectrum with only the topx most intense peaks in each m/z window of the given
		/// width (windows start at 0), sorted by m/z.
		/// </summary>
		public MsmsSpectrum TopX(int topx, double interval)
		{
			List<int> keep = new List<int>();
			foreach (IGrouping<long, int> window in Enumerable.Range(0, masses.Length)
				.GroupBy(i => (long)Math.Floor(masses[i] / interval)))
			{
				keep.AddRange(window.OrderByDescending(i => intensities[i]).Take(topx));
			}
			MsmsSpectrum result = Clone();
			result.Keep(keep.OrderBy(i => masses[i]).ToArray());
			return result;
		}

		public void Dispose()
		{
			masses = null;
			intensities = null;
			charges = null;
			addedMasses = null;
			addedIntensities = null;
			addedCharges = null;
			backMap = null;
		}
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

		/// <summary>
		/// Removes the peaks at the given indices; returns this spectrum.
		/// </summary>
		public MsmsSpectrum RemoveAt(IEnumerable<int> indices)
		{
			HashSet<int> remove = new HashSet<int>(indices);
			Keep(Enumerable.Range(0, masses.Length).Where(i => !remove.Contains(i)).ToArray());
			return this;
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
			return new MsmsSpectrum((double[])masses.Clone(), (double[])intensities.Clone(), (int[])charges?.Clone(),
				(double[])addedMasses?.Clone(), (double[])addedIntensities?.Clone(), (int[])addedCharges?.Clone(),
				(int[])backMap?.Clone(), massAnalyzer, fragType);
		}

		private void Keep(int[] inds)
		{
			masses = inds.Select(i => masses[i]).ToArray();
			intensities = inds.Select(i => intensities[i]).ToArray();
			charges = charges == null ? null : inds.Select(i => charges[i]).ToArray();
			if (backMap != null)
			{
				Dictionary<int, int> newInd = inds.InverseMap();
				backMap = backMap.Select(b => b >= 0 && newInd.TryGetValue(b, out int k) ? k : -1).ToArray();
			}
		}
	}
}
