using System.IO;
using BaseLibS.Mol;
using MsLib.Data.Peptide;
using MsLib.Search;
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

		// The modified peptides of one database are kept in a folder named after the settings; a
		// set with at most one modification per peptide is not the one with at most five.
		[Fact]
		public void ModifiedPeptideSetsWithOtherMaximumModificationCountsHaveOtherFolders()
		{
			PeptideListController controller = new PeptideListController(Path.GetTempPath());
			string Folder(int maxNmods) => controller.GetModPeptidePath(new[] {"p.fasta"}, new string[0], null, false,
				new[] {"Trypsin/P"}, EnzymeMode.Specific, false, 2, new[] {"Carbamidomethyl (C)"}, new[] {"Oxidation (M)"},
				new string[0], new string[0][], false, new string[0][], new string[0][], 4600, maxNmods, 8, 25, VariationMode.None, "", true);
			Assert.NotEqual(Folder(1), Folder(5));
		}
	}
}
