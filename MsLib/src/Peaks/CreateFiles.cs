using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using BaseLibS.Api;
using BaseLibS.Util;

namespace MsLib.Peaks
{
	/// <summary>
	/// Helpers that derive tables from the element prediction files.
	/// </summary>
	public static class CreateFiles
	{
		/// <summary>
		/// Reads a prediction file (tab-separated; a header line naming the columns "mass center
		/// pm", "Prediction" and the reference count column, "#" plus the element letter of the
		/// prediction feature, e.g. "#S" for "#S/mass center pm") and returns for each predicted
		/// atom count the 95 % prediction interval of the true counts: lower bound, upper bound and
		/// number of data points. Predicted counts with fewer than minimalDataPoints rows are left
		/// out.
		/// </summary>
		public static Dictionary<int, Tuple<int, int, int>> PredictionIntervalCalculation(string inputFilename, string predictionFeature,
			int minimalDataPoints, Dictionary<string, Tuple<double, double>> minMaxDict)
		{
			string reference = predictionFeature.Length > 1 && predictionFeature[0] == '#' ? predictionFeature.Substring(0, 2) : predictionFeature;
			int indexCenterMass = -1, indexPrediction = -1, indexReference = -1;
			Dictionary<int, List<int>> trueCounts = new Dictionary<int, List<int>>();
			foreach (string line in File.ReadLines(inputFilename))
			{
				if (line.StartsWith("#") || line.Length == 0)
				{
					continue;
				}
				string[] fields = line.Split('\t');
				if (char.IsLetter(line[0]))
				{
					indexCenterMass = Array.FindIndex(fields, f => f.StartsWith("mass center pm"));
					indexPrediction = Array.FindIndex(fields, f => f.StartsWith("Prediction"));
					indexReference = Array.IndexOf(fields, reference);
					continue;
				}
				if (indexCenterMass < 0 || indexPrediction < 0 || indexReference < 0)
				{
					continue;
				}
				double centerMass = Math.Round(Normalization.UnnormalizeOneFeature("mass center pm", Convert.ToDouble(fields[indexCenterMass]), minMaxDict), 2);
				double predicted = Math.Round(Normalization.UnnormalizeOneFeature(predictionFeature, Convert.ToDouble(fields[indexPrediction]), minMaxDict), 7);
				int predCount = Math.Max(0, PredictionInterpretation.PredictionToAtomCount(centerMass, predicted));
				if (!trueCounts.TryGetValue(predCount, out List<int> l))
				{
					trueCounts.Add(predCount, l = new List<int>());
				}
				l.Add((int)Math.Round(Convert.ToDouble(fields[indexReference])));
			}
			Dictionary<int, Tuple<int, int, int>> result = new Dictionary<int, Tuple<int, int, int>>();
			foreach (KeyValuePair<int, List<int>> kv in trueCounts)
			{
				if (kv.Value.Count < minimalDataPoints)
				{
					continue;
				}
				int[] sorted = kv.Value.OrderBy(x => x).ToArray();
				int lower = sorted[(int)Math.Floor(0.025 * (sorted.Length - 1))];
				int upper = sorted[(int)Math.Ceiling(0.975 * (sorted.Length - 1))];
				result.Add(kv.Key, Tuple.Create(lower, upper, sorted.Length));
			}
			return result;
		}

		/// <summary>
		/// The trained regression model that predicts the atom count of the element (normalized
		/// output, see RegressionFeatures.DenormalizeOutputS/O/H) for precursors of this charge at
		/// this resolution. The models lie beside the feature min-max files
		/// (Normalization.GetFeaturesMinMaxDict) in the "isotopicFineStructure" config folder, one
		/// binary-serialized RegressionModel per file
		/// "charge{charge}_{element}_{resolution}_RegressionModel.bin".
		/// </summary>
		public static RegressionModel GetRegressionModel(int charge, string element, int resolution)
		{
			string fileName = Path.Combine(FileUtils.GetConfigPath(), "isotopicFineStructure",
				"charge" + charge + "_" + element + "_" + resolution + "_RegressionModel.bin");
			using (FileStream stream = File.OpenRead(fileName))
			{
#pragma warning disable SYSLIB0011
				return (RegressionModel)new BinaryFormatter().Deserialize(stream);
#pragma warning restore SYSLIB0011
			}
		}
	}
}
