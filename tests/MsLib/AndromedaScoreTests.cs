using System.Linq;
using BaseLibS.Mol;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace Tests.MsLib
{
	public class AndromedaScoreTests
	{
		private const double tolerance = 20;
		private const bool isPpm = true;

		// The first-commit scorer on a centroid spectrum given by its masses (equal intensities).
		private static double Score(string sequence, double[] masses)
		{
			float[] intensities = Enumerable.Repeat(100f, masses.Length).ToArray();
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(masses, intensities, 100);
			bool[] bins = AndromedaScorePositioning.CalcBins(out double f, masses, tolerance, isPpm);
			double mass = AminoAcids.CalcMonoisotopicMass(sequence);
			return AndromedaScore.CalcAndromedaScore(tolerance, isPpm, 12, 100, sequence, 0, new Modification2[0],
				new Modification2[0], new int[0], masses, specTopx, null, null, null, null, null, 2,
				out PeptideModificationState _, FragmentationType.hcd, false, false, null, false, false, false, 100,
				null, mass, 0, false, false, null, new double[0], new char[0], null, null, bins, f, false, 0, 0, 0,
				false, false);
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
			double[] matching = theoretical.Distinct().OrderBy(m => m).ToArray();
			double[] unrelated = matching.Select(m => m + 0.5).ToArray();
			double good = Score(sequence, matching);
			double bad = Score(sequence, unrelated);
			Assert.True(good > 50, "score of the matching spectrum: " + good);
			Assert.Equal(0, bad);
		}

		[Fact]
		public void ConnectedScoreRisesSteadilyWithFractionalConnectionWeight()
		{
			// Partial connection scores give fractional matched counts; 3.5 matched peaks must
			// score between 3 and 4 matched peaks out of 20.
			double s3 = AndromedaScoreConnected.ScoreFunc(20, 3f, 6, 1000, 0, 0, false, false, null, 100);
			double s35 = AndromedaScoreConnected.ScoreFunc(20, 3.5f, 6, 1000, 0, 0, false, false, null, 100);
			double s4 = AndromedaScoreConnected.ScoreFunc(20, 4f, 6, 1000, 0, 0, false, false, null, 100);
			Assert.True(s3 < s35 && s35 < s4, s3 + " " + s35 + " " + s4);
		}
	}
}
