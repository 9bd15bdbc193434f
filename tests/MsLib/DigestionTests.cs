using BaseLibS.Mol;
using MsLib.Data.Peptide;
using Xunit;

namespace Tests.MsLib
{
	public class DigestionTests
	{
		// iBAQ divides a protein's intensity by the number of its observable tryptic peptides:
		// the distinct fully cleaved peptides within the length limits.
		[Fact]
		public void ObservablePeptidesAreTheFullyCleavedOnesWithinTheLengthLimits()
		{
			// Trypsin cuts after K and R, not before P: PEPTIDEK | AAAAAAR | GGGGGGKPLLLLLLR | SSK
			const string protein = "PEPTIDEKAAAAAARGGGGGGKPLLLLLLRSSK";
			Enzyme[] trypsin = Tables.ToEnzymes(new[] {"Trypsin"});
			Assert.Equal(3, DigestionUtil.CountPeptides(protein, trypsin, false, 7, 30));
			Assert.Equal(1, DigestionUtil.CountPeptides(protein, trypsin, false, 8, 8));
			// Trypsin/P also cuts before P: GGGGGGK | PLLLLLLR
			Assert.Equal(4, DigestionUtil.CountPeptides(protein, Tables.ToEnzymes(new[] {"Trypsin/P"}), false, 7, 30));
		}
	}
}
