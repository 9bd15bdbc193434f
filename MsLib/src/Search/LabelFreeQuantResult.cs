using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;

namespace MsLib.Search
{
	/// <summary>
	/// Label-free (LFQ) intensities: for every protein group and every peptide, per label state
	/// one intensity per experiment; for modification sites the occupancies with their errors.
	/// </summary>
	public class LabelFreeQuantResult
	{
		public string[] Experiments { get; }
		public IList<double> Normalization { get; }
		public int Multiplicity { get; }
		/// <summary>
		/// [protein group, label state] → intensity per experiment.
		/// </summary>
		public double[,][] ProteinGroupIntensities { get; }
		/// <summary>
		/// [peptide, label state] → intensity per experiment.
		/// </summary>
		public double[,][] PeptideIntensities { get; }
		private readonly Dictionary<int, double[][]> occupancies = new Dictionary<int, double[][]>();
		private readonly Dictionary<int, double[][]> occupancyErrors = new Dictionary<int, double[][]>();

		public LabelFreeQuantResult(IEnumerable<string> experiments, int nproteinGroups, int npeptides, int multiplicity, IList<double> normalization)
		{
			Experiments = experiments.ToArray();
			Multiplicity = multiplicity;
			Normalization = normalization;
			ProteinGroupIntensities = Create(nproteinGroups, multiplicity);
			PeptideIntensities = Create(npeptides, multiplicity);
		}

		public LabelFreeQuantResult(BinaryReader reader)
		{
			Experiments = FileUtils.ReadStringArray(reader);
			Multiplicity = reader.ReadInt32();
			Normalization = FileUtils.ReadDoubleArray(reader);
			ProteinGroupIntensities = Read(reader, Multiplicity);
			PeptideIntensities = Read(reader, Multiplicity);
		}

		public void Write(BinaryWriter writer)
		{
			FileUtils.Write(Experiments, writer);
			writer.Write(Multiplicity);
			FileUtils.Write(Normalization?.ToArray() ?? new double[0], writer);
			Write(writer, ProteinGroupIntensities);
			Write(writer, PeptideIntensities);
		}

		private static double[,][] Create(int n, int multiplicity)
		{
			double[,][] result = new double[n, multiplicity][];
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < multiplicity; j++)
				{
					result[i, j] = new double[0];
				}
			}
			return result;
		}

		private static double[,][] Read(BinaryReader reader, int multiplicity)
		{
			int n = reader.ReadInt32();
			double[,][] result = new double[n, multiplicity][];
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < multiplicity; j++)
				{
					result[i, j] = FileUtils.ReadDoubleArray(reader);
				}
			}
			return result;
		}

		private static void Write(BinaryWriter writer, double[,][] x)
		{
			writer.Write(x.GetLength(0));
			for (int i = 0; i < x.GetLength(0); i++)
			{
				for (int j = 0; j < x.GetLength(1); j++)
				{
					FileUtils.Write(x[i, j] ?? new double[0], writer);
				}
			}
		}

		/// <summary>
		/// Sets all protein group intensities to NaN (not quantified).
		/// </summary>
		public void InitNaN()
		{
			for (int i = 0; i < ProteinGroupIntensities.GetLength(0); i++)
			{
				for (int j = 0; j < Multiplicity; j++)
				{
					ProteinGroupIntensities[i, j] = Enumerable.Repeat(double.NaN, Experiments.Length).ToArray();
				}
			}
		}

		public void SetProteinGroupRow(double[] intensities, int proteinGroupIndex, int labelState)
		{
			ProteinGroupIntensities[proteinGroupIndex, labelState] = intensities;
		}

		/// <summary>
		/// The intensities per experiment of a protein group in a label state; NaN for each
		/// experiment where the group was not quantified.
		/// </summary>
		public double[] GetRow(int proteinGroupIndex, int labelState)
		{
			double[] row = ProteinGroupIntensities[proteinGroupIndex, labelState];
			return row != null && row.Length > 0 ? row : Enumerable.Repeat(double.NaN, Experiments.Length).ToArray();
		}

		/// <summary>
		/// Stores the occupancies (and errors) per experiment of site siteIndex of modification
		/// modInd, which has siteCount sites.
		/// </summary>
		public void SetOccupancies(double[] occupancies1, double[] errors, int modInd, int siteIndex, int siteCount)
		{
			if (!occupancies.TryGetValue(modInd, out double[][] occ) || occ.Length != siteCount)
			{
				occupancies[modInd] = occ = new double[siteCount][];
				occupancyErrors[modInd] = new double[siteCount][];
			}
			occ[siteIndex] = occupancies1;
			occupancyErrors[modInd][siteIndex] = errors;
		}

		public string[] GetExperiments() => Experiments;

		/// <summary>
		/// The intensities per experiment of a peptide in a label state; NaN where not quantified.
		/// </summary>
		public double[] GetPeptideRow(int peptideIndex, int labelState)
		{
			double[] row = PeptideIntensities[peptideIndex, labelState];
			return row != null && row.Length > 0 ? row : Enumerable.Repeat(double.NaN, Experiments.Length).ToArray();
		}

		public double[] GetOcc(int modInd, int siteIndex) => GetOccupancies(modInd, siteIndex);

		public double[] GetOccErr(int modInd, int siteIndex) =>
			occupancyErrors.TryGetValue(modInd, out double[][] err) && siteIndex < err.Length ? err[siteIndex] : null;

		/// <summary>
		/// For doublets: where a protein group has an intensity in one label state of an
		/// experiment but none (NaN or 0) in the other, the missing one is filled in from the
		/// present one and the group's normalized ratio (state 1 / state 0) in that experiment,
		/// calculated from the raw files of the experiment with the given ratio settings.
		/// </summary>
		public void FillInDoubletRatios(IProteinQuantData data, IList<string> exps, IFileIndexProvider fileIndices,
			QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount,
			bool advancedRatios, double pvalThres)
		{
			if (Multiplicity != 2)
			{
				return;
			}
			IdentifiedPeptideList peptides = data.GetPeptides();
			HashSet<int>[] files = exps.Select(fileIndices.GetFileIndices).ToArray();
			int n = ProteinGroupIntensities.GetLength(0);
			for (int i = 0; i < n && i < data.ProteinGroupCount; i++)
			{
				double[] light = ProteinGroupIntensities[i, 0];
				double[] heavy = ProteinGroupIntensities[i, 1];
				if (light == null || heavy == null || light.Length == 0 || heavy.Length == 0)
				{
					continue;
				}
				ProteinGroup group = null;
				Dictionary<int, IdentifiedPeptide> peptideMap = null;
				for (int e = 0; e < exps.Count; e++)
				{
					int k = System.Array.IndexOf(Experiments, exps[e]);
					if (k < 0 || k >= light.Length || k >= heavy.Length)
					{
						continue;
					}
					bool hasLight = light[k] > 0, hasHeavy = heavy[k] > 0;
					if (hasLight == hasHeavy)
					{
						continue;
					}
					if (group == null)
					{
						group = data.GetProteinGroupAt(i);
						peptideMap = group.GetPeptideMap(peptides);
					}
					group.GetRatio(1, 0, files[e], data, out double ratio, out double normalizedRatio, out int _,
						out int _, out double _, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount,
						advancedRatios, pvalThres, peptideMap);
					double r = normalizedRatio > 0 && !double.IsInfinity(normalizedRatio) ? normalizedRatio : ratio;
					if (!(r > 0) || double.IsInfinity(r))
					{
						continue;
					}
					if (hasLight)
					{
						heavy[k] = light[k] * r;
					}
					else
					{
						light[k] = heavy[k] / r;
					}
				}
			}
		}

		public double[] GetOccupancies(int modInd, int siteIndex) =>
			occupancies.TryGetValue(modInd, out double[][] occ) && siteIndex < occ.Length ? occ[siteIndex] : null;

		/// <summary>
		/// Scales the intensities of each label state (in each experiment) so that the median over
		/// the protein groups equals that of the first label state.
		/// </summary>
		public void AdjustMedians()
		{
			int n = ProteinGroupIntensities.GetLength(0);
			for (int e = 0; e < Experiments.Length; e++)
			{
				double reference = Median(n, 0, e);
				for (int s = 1; s < Multiplicity; s++)
				{
					double m = Median(n, s, e);
					if (double.IsNaN(reference) || double.IsNaN(m) || m == 0)
					{
						continue;
					}
					double f = reference / m;
					for (int i = 0; i < n; i++)
					{
						double[] row = ProteinGroupIntensities[i, s];
						if (row != null && e < row.Length)
						{
							row[e] *= f;
						}
					}
				}
			}
		}

		private double Median(int n, int labelState, int experiment)
		{
			List<double> values = new List<double>();
			for (int i = 0; i < n; i++)
			{
				double[] row = ProteinGroupIntensities[i, labelState];
				if (row != null && experiment < row.Length && row[experiment] > 0)
				{
					values.Add(row[experiment]);
				}
			}
			if (values.Count == 0)
			{
				return double.NaN;
			}
			values.Sort();
			int c = values.Count;
			return c % 2 == 1 ? values[c / 2] : (values[c / 2 - 1] + values[c / 2]) / 2;
		}
	}
}
