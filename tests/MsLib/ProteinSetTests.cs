/*
 * Builds a protein set from a one-entry FASTA file and checks that the regex parse rules pull out
 * the identifier, description and taxonomy.
 */
using System;
using System.IO;
using BaseLibS.Mol;
using MsLib.Data.Protein;
using Xunit;

namespace Tests.MsLib
{
	public class ProteinSetTests
	{
		[Fact]
		public void FastaRulesGiveIdentifierDescriptionAndTaxonomy()
		{
			string folder = Path.Combine(Path.GetTempPath(), "proteinset-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string fasta = Path.Combine(folder, "p.fasta");
			File.WriteAllText(fasta, ">sp|Q9WBT1|WBT1_TEST Workbench protein one OS=Homo sapiens OX=9606 GN=wbt1\nMADLSGEFTVPQHK\n");
			// Each rule's group captures, in turn, Q9WBT1 between the first two pipes, the text
			// between the entry name and OS=, and Homo sapiens between OS= and OX=.
			FastaFileInfo info = new FastaFileInfo(fasta) {identifierParseRule = ">.*\\|(.*)\\|",
				descriptionParseRule = ">.*\\|.*\\|\\S* (.*) OS=", taxonomyParseRule = "OS=([^=]*) OX="};
			ProteinSet set = new ProteinSet(Path.Combine(folder, "set"), new[] {info}, null, null, false);
			// The lookups below run after the folder is deleted.
			Directory.Delete(folder, true);
			Assert.Equal("Workbench protein one", set.Get("Q9WBT1").Description);
			Assert.Equal("Homo sapiens", set.Get("Q9WBT1").TaxonomyId);
		}
	}
}
