using System;
using BaseLibS.Mol;
using MaxQuantPLibS.Dependent;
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
			// masses runs parallel to compositions, index for index.
			Assert.Equal(aToS.Mass, DependentCompositions.masses[ind]);
			// Masses must be in ascending order.
			for (int i = 1; i < DependentCompositions.masses.Length; i++)
			{
				Assert.True(DependentCompositions.masses[i - 1] <= DependentCompositions.masses[i]);
			}
			// Isoleucine and leucine have the same composition, so no exchange between them is
			// listed.
			Assert.DoesNotContain(DependentCompositions.compositions, c => c.Name == "I->L");
		}
	}
}
