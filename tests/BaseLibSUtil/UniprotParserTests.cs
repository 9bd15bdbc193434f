/*
 * Writes a two-entry UniProt XML document to a temporary file and parses it with a callback that
 * collects each entry. It then checks the fields read from the Swiss-Prot entry and the dataset
 * flag of the TrEMBL entry. The temporary file is removed in finally.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Parse.Uniprot;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class UniprotParserTests {
		/// <summary>
		/// The first entry fills every field the test reads; the second has only an accession and
		/// an organism.
		/// </summary>
		private const string xml = @"<?xml version='1.0' encoding='UTF-8'?>
<uniprot xmlns='http://uniprot.org/uniprot'>
<entry dataset='Swiss-Prot'>
  <accession>P12345</accession><accession>Q00001</accession>
  <name>TEST_HUMAN</name>
  <protein><recommendedName><fullName>Test kinase</fullName></recommendedName></protein>
  <gene><name type='primary'>TST1</name><name type='synonym'>TK</name></gene>
  <organism><name type='scientific'>Homo sapiens</name><name type='common'>Human</name>
    <dbReference type='NCBI Taxonomy' id='9606'/></organism>
  <dbReference type='PDB' id='1ABC'/><dbReference type='PDB' id='2XYZ'/>
  <feature type='modified residue' description='Phosphoserine'><location><position position='15'/></location></feature>
  <feature type='domain' description='Kinase'><location><begin position='20'/><end position='80'/></location></feature>
  <sequence length='5'>MSTKP</sequence>
</entry>
<entry dataset='TrEMBL'><accession>A0A000</accession><organism><name type='scientific'>Mus musculus</name></organism></entry>
</uniprot>";

		[Fact]
		public void EntriesComeWithNamesReferencesAndFeatures() {
			string path = Path.GetTempFileName();
			try {
				File.WriteAllText(path, xml);
				List<UniprotEntry> entries = new List<UniprotEntry>();
				// entries.Add receives each parsed entry, and the count and indices below rely on
				// them arriving in document order.
				new UniprotParser(path, "", true, entries.Add, true);
				Assert.Equal(2, entries.Count);
				UniprotEntry e = entries[0];
				Assert.False(e.IsTrembl);
				Assert.Equal(new[] {"P12345", "Q00001"}, e.Accessions);
				// The gene name comes from the primary name, not the synonym TK.
				Assert.Equal("TST1", e.GeneName);
				Assert.Equal(new[] {"Test kinase"}, e.ProteinNames);
				// Organism names keep document order, scientific before common.
				Assert.Equal(new[] {"Homo sapiens", "Human"}, e.OrganismNames);
				// The taxonomy id comes from the NCBI Taxonomy dbReference inside the organism
				// element.
				Assert.Equal(9606, e.TaxonomyId);
				Assert.Equal(new[] {"1ABC", "2XYZ"}, e.Get(DbReferenceType.pdb));
				// A single-position feature prints as position, colon, description.
				Assert.Equal("15:Phosphoserine", e.GetFeatures(FeatureType.GetFeatureType("modified residue"))[0].ToString());
				// The domain's range comes from its begin and end positions, 20 and 80.
				UniprotFeature domain = e.GetFeatures(FeatureType.GetFeatureType("UniProt:domain"))[0];
				Assert.Equal(20, domain.Begin);
				Assert.Equal(80, domain.End);
				Assert.Equal("MSTKP", e.Sequence);
				// Only the dataset attribute separates the entries, and here it is TrEMBL.
				Assert.True(entries[1].IsTrembl);
			} finally {
				File.Delete(path);
			}
		}
	}
}
