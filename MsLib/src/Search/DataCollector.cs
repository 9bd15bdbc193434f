using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace MsLib.Search
{
	/// <summary>
	/// The identifications of one MS/MS kind (analyzer, fragmentation, signal type): per
	/// identification whether it is a target (true) or a decoy (false), its score and a second
	/// dimension (e.g. log sequence length). GetResult turns them into a posterior error
	/// probability over (score, second dimension).
	/// </summary>
	public class DataCollector
	{
		private readonly List<bool> correct = new List<bool>();
		private readonly List<double> scores = new List<double>();
		private readonly List<double> second = new List<double>();

		public int Count => scores.Count;

		public void Add(bool isCorrect, double score, double secondDimension)
		{
			correct.Add(isCorrect);
			scores.Add(score);
			second.Add(secondDimension);
		}

		public void Add(DataCollector other)
		{
			correct.AddRange(other.correct);
			scores.AddRange(other.scores);
			second.AddRange(other.second);
		}

		/// <summary>
		/// falseCount: number of decoy identifications; count: number of all identifications.
		/// </summary>
		public void GetCounts(out int falseCount, out int count)
		{
			falseCount = 0;
			foreach (bool c in correct)
			{
				if (!c)
				{
					falseCount++;
				}
			}
			count = correct.Count;
		}

		/// <summary>
		/// The posterior error probability over (score, second dimension). The kernel has the shape
		/// of the covariance cov (null: the covariance of these data) and the width that ndata points
		/// give, so that all collectors fitted with the same ndata and cov share one kernel; ndata
		/// &lt;= 0 uses the number of points collected here.
		/// </summary>
		public BayesianInversion2D GetResult(int nthreads, int ndata, double[,] cov, bool debug)
		{
			int n = scores.Count;
			if (cov != null && ndata > 0 && n > 1)
			{
				// BayesianInversion2D scales cov by n^(-1/3); rescale so that the factor is ndata^(-1/3).
				double f = Math.Pow((double)ndata / n, -1.0 / 3.0);
				cov = new[,] { { cov[0, 0] * f, cov[0, 1] * f }, { cov[1, 0] * f, cov[1, 1] * f } };
			}
			if (debug)
			{
				GetCounts(out int nfalse, out int ntotal);
				Console.WriteLine("DataCollector: " + ntotal + " identifications, " + nfalse + " decoys, ndata " + ndata);
			}
			return new BayesianInversion2D(scores, second, correct, nthreads, cov);
		}
	}
}
