using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Predict
{
	/// <summary>
	/// Predictions read from tab-separated text files with the header columns "Sequence",
	/// "Charge" (precursor charge), "Fragment" (the annotation as written by
	/// PeakAnnotation.ToString, e.g. "y7" or "b3(2+)") and "Intensity". A fragment of a listed
	/// peptide that has no line is predicted not to be seen.
	/// </summary>
	public class TableIntensityPredictionModel : IntensityPredictionModel
	{
		private readonly Dictionary<string, Dictionary<string, double>> predictions =
			new Dictionary<string, Dictionary<string, double>>();
		private readonly SortedSet<int> productCharges = new SortedSet<int>();

		/// <param name="normalize">Scale each peptide's intensities so that the highest is 1.</param>
		public TableIntensityPredictionModel(IEnumerable<string> files, bool normalize)
		{
			foreach (string file in files)
			{
				Read(file);
			}
			if (normalize)
			{
				foreach (Dictionary<string, double> p in predictions.Values)
				{
					double max = p.Values.DefaultIfEmpty(0).Max();
					if (max > 0)
					{
						foreach (string key in p.Keys.ToArray())
						{
							p[key] /= max;
						}
					}
				}
			}
		}

		public int Count => predictions.Count;

		/// <summary>
		/// The charges of the predicted fragments, ascending.
		/// </summary>
		public int[] ProductCharges => productCharges.ToArray();

		private static string Key(string sequence, int charge) => sequence + "/" + charge;

		private void Read(string file)
		{
			using (StreamReader reader = new StreamReader(file))
			{
				string header = reader.ReadLine();
				if (header == null)
				{
					return;
				}
				string[] cols = header.Split('\t');
				int seqCol = Array.IndexOf(cols, "Sequence");
				int chargeCol = Array.IndexOf(cols, "Charge");
				int fragCol = Array.IndexOf(cols, "Fragment");
				int intensCol = Array.IndexOf(cols, "Intensity");
				if (seqCol < 0 || chargeCol < 0 || fragCol < 0 || intensCol < 0)
				{
					throw new FormatException(file + ": the columns Sequence, Charge, Fragment and Intensity are needed.");
				}
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					string[] w = line.Split('\t');
					if (w.Length < cols.Length)
					{
						continue;
					}
					string key = Key(w[seqCol], int.Parse(w[chargeCol], CultureInfo.InvariantCulture));
					if (!predictions.TryGetValue(key, out Dictionary<string, double> p))
					{
						predictions.Add(key, p = new Dictionary<string, double>());
					}
					p[w[fragCol]] = double.Parse(w[intensCol], CultureInfo.InvariantCulture);
					productCharges.Add(FragmentCharge(w[fragCol]));
				}
			}
		}

		private static int FragmentCharge(string fragment)
		{
			int open = fragment.IndexOf('(');
			return open >= 0 && fragment.EndsWith("+)") &&
			       int.TryParse(fragment.Substring(open + 1, fragment.Length - open - 3), out int z)
				? z
				: 1;
		}

		public override double[] Predict(string sequence, PeptideModificationState modifications, int charge,
			IList<PeakAnnotation> annotations)
		{
			if (!predictions.TryGetValue(Key(sequence, charge), out Dictionary<string, double> p))
			{
				return null;
			}
			double[] result = new double[annotations.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = p.TryGetValue(annotations[i].ToString(), out double x) ? x : 0;
			}
			return result;
		}
	}
}
