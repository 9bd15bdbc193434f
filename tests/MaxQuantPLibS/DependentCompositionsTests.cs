/*
 * Tests the table of dependent-peptide mass shifts and a non-public routine that picks the
 * best-matching candidate for a spectrum. The first test looks up the A->S entry and checks its
 * type and its mass against the residue masses. It also checks that masses runs parallel to
 * compositions in ascending order. The second test calls GetBestPositionScore through reflection
 * with a positional argument array and reads back both the returned candidate index and a value
 * written into that array.
 */
using System;
using System.Reflection;
using BaseLibS.Mol;
using MaxQuantPLibS.Dependent;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Search;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class DependentCompositionsTests
	{
		[Fact]
		public void AminoAcidExchangeShiftsByTheResidueMassDifferenceInMassOrder()
		{
			int ind = Array.FindIndex(DependentCompositions.compositions, c => c.Name == "A->S");
			Assert.True(ind >= 0);
			DependentComposition aToS = DependentCompositions.compositions[ind];
			Assert.Equal(DepModType.AaSubstitution, aToS.Type);
			// Serine differs from alanine by one oxygen.
			Assert.Equal(AminoAcids.serine.MonoIsotopicMass - AminoAcids.alanine.MonoIsotopicMass, aToS.Mass, 6);
			// masses is indexed like compositions, so the entry's own mass must sit at the same
			// index.
			Assert.Equal(aToS.Mass, DependentCompositions.masses[ind]);
			// Starts at 1 to compare each mass with its predecessor; equal neighbours are allowed.
			for (int i = 1; i < DependentCompositions.masses.Length; i++)
			{
				Assert.True(DependentCompositions.masses[i - 1] <= DependentCompositions.masses[i]);
			}
			// Isoleucine and leucine have the same residue mass, so an exchange between them would
			// be a zero shift.
			Assert.DoesNotContain(DependentCompositions.compositions, c => c.Name == "I->L");
		}

		[Fact]
		public void IsotopeClusterTriesEveryLabelStateOfEachCandidate()
		{
			// Two identified 2+ peptides, light and heavy (8 Da) states. The first matches the spectrum
			// weakly in its light state, the second fully in its heavy state only.
			double[] peaks = {250.1, 350.2, 450.3, 550.4, 650.5};
			double[] none = {111.1, 222.2, 333.3, 444.4, 555.5};
			double[] weak = {250.1, 350.2, 777.7, 888.8, 999.9};
			var annotations = new PeakAnnotation[5];
			for (int i = 0; i < 5; i++)
			{
				annotations[i] = new PeakAnnotation("y", i + 1, 1, false);
			}
			// The sixth element, -1, is written back by Invoke. 1016.0 is the heavy mass of 1008
			// plus 8.
			object[] args = {new[] {2, 2}, new[] {new[] {1000.0, 1008.0}, new[] {1000.0, 1008.0}}, new[] {new[] {weak, none}, new[] {none, peaks}},
				new[] {annotations, annotations}, new[] {"PEPTIDEK", "TIDEPEPK"}, -1, 1016.0, 2, peaks, new double[] {1, 1, 1, 1, 1},
				null, null, null, null, new FragmentSpectrumSettings(), new CachedAndromedaScoreDynamic(100, 500)};
			MethodInfo best = typeof(DependentSearch).GetMethod("GetBestPositionScore", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(1, best.Invoke(null, args));
			// The written-back value 1 points at the heavy state, the only state in which the
			// second candidate matches all peaks.
			Assert.Equal(1, args[5]);
		}
	}
}
