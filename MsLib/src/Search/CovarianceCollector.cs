using System.Collections.Generic;
using BaseLibS.Num;

namespace MsLib.Search
{
	/// <summary>
	/// Collects (score, second dimension) pairs, e.g. score and log sequence length, and gives
	/// their 2 x 2 covariance. At most 10,000,000 pairs are kept.
	/// </summary>
	public class CovarianceCollector
	{
		private const int maxCount = 10000000;
		private readonly List<double> scores = new List<double>();
		private readonly List<double> second = new List<double>();

		public int Count => scores.Count;

		public void Add(double score, double secondDimension)
		{
			if (scores.Count < maxCount)
			{
				scores.Add(score);
				second.Add(secondDimension);
			}
		}

		public void Add(CovarianceCollector c)
		{
			for (int i = 0; i < c.scores.Count; i++)
			{
				Add(c.scores[i], c.second[i]);
			}
		}

		public double[,] GetCovariance()
		{
			double[,] data = new double[scores.Count, 2];
			for (int i = 0; i < scores.Count; i++)
			{
				data[i, 0] = scores[i];
				data[i, 1] = second[i];
			}
			return NumUtils.CalcCovariance(data);
		}
	}
}
