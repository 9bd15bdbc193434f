using System;
using System.Collections.Concurrent;

namespace MsLib.Search
{
	/// <summary>
	/// Andromeda score with a fixed maximal peak depth. Values for n below maxN are cached.
	/// </summary>
	public class CachedAndromedaScore : ICachedAndromedaScore
	{
		private readonly int maxN;
		private readonly ConcurrentDictionary<long, double> cache = new ConcurrentDictionary<long, double>();
		public int Topx { get; }
		public double TopxWindow { get; }
		/// <summary>
		/// Whether only depths up to Topx count (otherwise all depths given in k).
		/// </summary>
		public bool RestrictToTopx { get; }

		public CachedAndromedaScore(int topx, double topxWindow, int maxN, bool restrictToTopx)
		{
			Topx = topx;
			TopxWindow = topxWindow;
			this.maxN = maxN;
			RestrictToTopx = restrictToTopx;
		}

		/// <summary>
		/// The best score over the peak depths; k[t] are the matches among the top t+1 peaks per
		/// window. Never below 0.
		/// </summary>
		public double ScoreFunc(int n, int[] k, double mass)
		{
			int depths = RestrictToTopx ? Math.Min(Topx, k.Length) : k.Length;
			double max = 0;
			for (int t = 0; t < depths; t++)
			{
				double s = Score(n, k[t], t + 1);
				if (s > max)
				{
					max = s;
				}
			}
			return max;
		}

		/// <summary>
		/// -10·log10 of P(X ≥ k) for X binomial with n trials and chance p = topx / TopxWindow
		/// (at most 0.5).
		/// </summary>
		public double Score(int n, int k, int topx)
		{
			if (n >= maxN || k >= maxN)
			{
				return Binomial(n, k, topx, TopxWindow);
			}
			long key = ((long)n * maxN + k) * 1024 + topx;
			return cache.GetOrAdd(key, _ => Binomial(n, k, topx, TopxWindow));
		}

		internal static double Binomial(int n, int k, int topx, double topxWindow)
		{
			if (k <= 0)
			{
				return 0;
			}
			if (k > n)
			{
				return double.PositiveInfinity;
			}
			double p = Math.Min(topx / topxWindow, 0.5);
			double lnp = Math.Log(p);
			double lnq = Math.Log(1 - p);
			double sum = 0;
			for (int i = k; i <= n; i++)
			{
				sum += Math.Exp(LnChoose(n, i) + i * lnp + (n - i) * lnq);
			}
			return -10 * Math.Log10(sum);
		}

		private static double LnChoose(int n, int k)
		{
			double r = 0;
			for (int i = 1; i <= k; i++)
			{
				r += Math.Log(n - k + i) - Math.Log(i);
			}
			return r;
		}
	}
}
