/*
 * Collects paired score and sequence-length samples, up to ten million pairs. GetCovariance builds
 * an n-by-2 matrix, with scores in column 0 and lengths in column 1, and hands it to
 * NumUtils.CalcCovariance.
 */
using BaseLibS.Num;
using System.Collections.Generic;

namespace MaxQuantPLibS.Search{
	public class CovarianceCollector{
		private readonly List<double> scores = new List<double>();
		private readonly List<double> seqLen = new List<double>();

		public int Count{
			get { return scores.Count; }
		}

		public void Add(double s, double l){
			// Pairs past the cap are dropped silently, which keeps both lists the same length.
			if(scores.Count < 10000000){
				scores.Add(s);
				seqLen.Add(l);
			}
		}

		public double[,] GetCovariance(){
			double[,] result = new double[scores.Count,2];
			for(int i = 0; i < scores.Count; i++){
				result[i, 0] = scores[i];
				result[i, 1] = seqLen[i];
			}
			return NumUtils.CalcCovariance(result);
		}

		/// <summary>
		/// Merging goes through the capped Add, so it stops taking pairs once ten million are held.
		/// </summary>
		public void Add(CovarianceCollector c){
			for(int i = 0; i < c.scores.Count; i++){
				Add(c.scores[i], c.seqLen[i]);
			}
		}
	}
}
