using System.Linq;
using BaseLibS.Data;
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

		// The first-commit scorer on a centroid spectrum given by its masses (equal intensities),
		// with the variable modifications and their counts to place, if any, the fragmentation
		// (HCD if none) and the cache of theoretical mass lists, if any.
		private static double Score(string sequence, double[] masses, Modification2[] variableMods = null, int[] modCount = null,
			FragmentationType fragType = null, ICache<MassListKey, MassListValue> cache = null)
		{
			float[] intensities = Enumerable.Repeat(100f, masses.Length).ToArray();
			int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(masses, intensities, 100);
			bool[] bins = AndromedaScorePositioning.CalcBins(out double f, masses, tolerance, isPpm);
			double mass = AminoAcids.CalcMonoisotopicMass(sequence);
			return AndromedaScore.CalcAndromedaScore(tolerance, isPpm, 12, 100, sequence, 0, new Modification2[0],
				variableMods ?? new Modification2[0], modCount ?? new int[0], masses, specTopx, null, null, null, null, null, 2,
				out PeptideModificationState _, fragType ?? FragmentationType.hcd, false, false, null, false, false, false, 100,
				cache, mass, 0, false, false, null, new double[0], new char[0], null, null, bins, f, false, 0, 0, 0,
				false, false);
		}

		// The y and b ions of the unmodified peptide, sorted.
		private static double[] Matching(string sequence)
		{
			double[] theoretical = FragmentationType.hcd.GetQueryMasses(sequence, null, null, null, null,
				new PeptideModificationInfo(sequence.Length), new PeptideModificationState(sequence.Length), 2,
				out _, out short[] _, false, out short[] _, out short[] _, false, false, false, false, false, false,
				new double[0], new char[0], null, null, null);
			return theoretical.Distinct().OrderBy(m => m).ToArray();
		}

		[Fact]
		public void SpectrumOfThePeptideScoresHigherThanAnUnrelatedSpectrum()
		{
			const string sequence = "ELVISLIVESK";
			// The matching spectrum holds the y and b ions of the peptide, the other one the same
			// number of peaks shifted by 0.5 Da.
			double[] matching = Matching(sequence);
			double[] unrelated = matching.Select(m => m + 0.5).ToArray();
			double good = Score(sequence, matching);
			double bad = Score(sequence, unrelated);
			Assert.True(good > 50, "score of the matching spectrum: " + good);
			Assert.Equal(0, bad);
		}

		[Fact]
		public void VariableModificationWithCountZeroLeavesThePeptideUnmodified()
		{
			// Oxidation is searched but placed zero times, as for every peptide without it.
			const string sequence = "ELVISLIVESK";
			double[] matching = Matching(sequence);
			double score = Score(sequence, matching, Modification2.FromStrings(new[] {"Oxidation (M)"}), new[] {0});
			Assert.Equal(Score(sequence, matching), score);
		}

		[Fact]
		public void EtdScoreWithAMassListCacheEqualsTheScoreWithout()
		{
			// The b and y ions: the series types with y ions match, the c/z-only type does not.
			const string sequence = "ELVISLIVESK";
			double[] matching = Matching(sequence);
			double cached = Score(sequence, matching, fragType: FragmentationType.etd, cache: new Cache<MassListKey, MassListValue>());
			Assert.Equal(Score(sequence, matching, fragType: FragmentationType.etd), cached);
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
