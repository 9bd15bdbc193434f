/*
 * Builds protein groups from a protein-to-peptide map in two steps: CreateProteinAndPeptideLists
 * merges proteins with identical peptide sets, then ClusterProteins folds a protein whose peptides
 * all lie in another group into that group.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Search;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class ProteinAssemblyTests
	{
		/// <summary>
		/// Only the keys matter; every byte value is 0.
		/// </summary>
		private static Dictionary<string, byte> Peptides(params string[] sequences)
		{
			var result = new Dictionary<string, byte>();
			foreach (string s in sequences)
			{
				result[s] = 0;
			}
			return result;
		}

		[Fact]
		public void ProteinsWithTheSamePeptidesAreGroupedAndSubsetProteinsFoldedIn()
		{
			var protein2Pep = new Dictionary<string, Dictionary<string, byte>>
			{
				{"P2", Peptides("LVNELTEFAK", "AEFVEVTK")},
				{"P1", Peptides("AEFVEVTK", "LVNELTEFAK")},
				{"P3", Peptides("AEFVEVTK")},
				{"P4", Peptides("YLYEIAR")},
				{"P5", Peptides("YLYEIAR", "HPYFYAPELLYYANK")},
			};
			AndromedaAnalysis.CreateProteinAndPeptideLists(protein2Pep, out string[][] proteins, out string[][] peptides,
				out byte[][] mutated, false, TaxonomyRank.Species, null);
			// identical peptide sets: P1 and P2 form one group, sorted by name
			Assert.Equal(4, proteins.Length);
			Assert.Contains(proteins, g => g.Length == 2 && g[0] == "P1" && g[1] == "P2");
			// proteins, peptides and mutated are passed by ref and replaced with the merged
			// arrays.
			AndromedaAnalysis.ClusterProteins(ref proteins, ref peptides, ref mutated, false, TaxonomyRank.Species, null);
			// a protein whose peptides all belong to another group joins that group
			Assert.Equal(2, proteins.Length);
			int g1 = System.Array.FindIndex(proteins, g => System.Array.IndexOf(g, "P1") >= 0);
			int g5 = System.Array.FindIndex(proteins, g => System.Array.IndexOf(g, "P5") >= 0);
			Assert.Equal(new[] {"P1", "P2", "P3"}, proteins[g1]);
			Assert.Equal(new[] {"AEFVEVTK", "LVNELTEFAK"}, peptides[g1]);
			// P5 comes before P4 here, unlike the name order of the P1/P2 group, while each
			// group's peptides are listed in ordinal order.
			Assert.Equal(new[] {"P5", "P4"}, proteins[g5]);
			Assert.Equal(new[] {"HPYFYAPELLYYANK", "YLYEIAR"}, peptides[g5]);
		}
	}
}
