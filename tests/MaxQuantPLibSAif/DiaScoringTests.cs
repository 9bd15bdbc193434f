/*
 * Scores a one-peak spectrum against a fragment and its water loss, and checks that a dependent
 * loss peak counts as matched only if its parent fragment does.
 */
using MsLib.Search;
using Xunit;

namespace Tests.MaxQuantPLibSAif
{
	public class DiaScoringTests
	{
		// One fragment at 500 and its water loss at 482 (dependent on fragment 0); the spectrum
		// holds only the loss peak.
		private static int Matched(short[] dependent)
		{
			double[] spec = { 482.0 };
			double[] theo = { 500.0, 482.0 };
			const double tol = 20;
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(spec, new[] { 100.0 }, 100);
			var (bins, f) = AndromedaScorePositioning.CalcBins(spec, tol, true);
			int[] binInds = MassListValue.CalcBinInds(theo, theo.Length, true, f);
			var cached = new CachedAndromedaScore(10, 100, 500, true);
			AndromedaScore.ScoreQSearchEngineM(theo.Length, theo, null, dependent, spec.Length, spec, specTopx,
				new bool[spec.Length], tol, true, 10, new int[1], new double[1, 10], 1000, bins, bins.Length, binInds,
				cached, null, out int nmatched, false, false, 0);
			return nmatched;
		}

		[Fact]
		public void LossPeakCountsOnlyWhenItsParentMatched()
		{
			// -1 marks an independent ion; 0 ties the loss at index 1 to fragment 0, which finds
			// no peak at 500.
			Assert.Equal(0, Matched(new short[] { -1, 0 }));
			Assert.Equal(1, Matched(new short[] { -1, -1 }));
		}
	}
}
