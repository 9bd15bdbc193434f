using System;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace Tests.MsLib
{
	public class AndromedaScoreTests
	{
		private static int[] CountMatches(double[] theoretical, double[] spectrum, int depths)
		{
			int k = theoretical.Count(m => spectrum.Any(p => Math.Abs(p - m) < 0.01));
			return Enumerable.Repeat(k, depths).ToArray();
		}

		[Fact]
		public void SpectrumOfThePeptideScoresHigherThanAnUnrelatedSpectrum()
		{
			const string sequence = "ELVISLIVESK";
			double[] theoretical = FragmentationType.hcd.GetQueryMasses(sequence, null, null, null, null,
				new PeptideModificationInfo(sequence.Length), new PeptideModificationState(sequence.Length), 2,
				out _, out short[] _, false, out short[] _, out short[] _, false, false, false, false, false, false,
				new double[0], new char[0], null, null, null);
			// The matching spectrum holds the y and b ions of the peptide, the other one the same
			// number of peaks shifted by 0.5 Da.
			double[] matching = theoretical.OrderBy(m => m).ToArray();
			double[] unrelated = matching.Select(m => m + 0.5).ToArray();
			CachedAndromedaScoreDynamic score = new CachedAndromedaScoreDynamic(100, 500);
			double mass = AminoAcids.CalcMonoisotopicMass(sequence);
			double good = score.ScoreFunc(theoretical.Length, CountMatches(theoretical, matching, 10), mass);
			double bad = score.ScoreFunc(theoretical.Length, CountMatches(theoretical, unrelated, 10), mass);
			Assert.True(good > 50, "score of the matching spectrum: " + good);
			Assert.Equal(0, bad);
		}
	}
}
