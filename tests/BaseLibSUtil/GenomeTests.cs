/*
 * Writes a DNA sequence to a temporary file and reads ranges back from it, and translates codons
 * from both strands with the genetic code tables.
 */
using System.IO;
using BaseLibS.Genome;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class GenomeTests {
		[Fact]
		public void PackedSequenceFileGivesBackAnyRange() {
			string path = Path.GetTempFileName();
			try {
				DnaSequence seq = new DnaSequence("ACGTNacgtA");
				seq.Write(path);
				using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
					// Start and end are both inclusive: positions 2 to 7 give GTNacg, and the
					// lower-case bases come back upper case.
					Assert.Equal("GTNACG", new string(DnaSequence.ReadSubsequence(reader, 2, 7, seq.Length)));
					// An end past the sequence length is cut at the last base, so 8 to 20 gives
					// the final two bases.
					Assert.Equal("TA", new string(DnaSequence.ReadSubsequence(reader, 8, 20, seq.Length)));
				}
			} finally {
				File.Delete(path);
			}
		}

		[Fact]
		public void ReverseStrandCodonsTranslate() {
			// ATG on the reverse strand reads CAT on the forward strand
			DnaSequence seq = new DnaSequence("CATTGA");
			GeneticCode standard = GeneticCode.Codes[0];
			Assert.Equal('H', standard.GetAa(seq.GetCodonAt(0)));
			// The complement codon is read from position 2 back to position 0, so CAT gives ATG,
			// which is methionine.
			Assert.Equal('M', standard.GetAa(seq.GetComplementCodonAt(2)));
			Assert.Equal('*', standard.GetAa(seq.GetCodonAt(3)));
			// The second code reads TGA as tryptophan, where the standard code at the line above
			// reads it as a stop.
			Assert.Equal('W', GeneticCode.Codes[1].GetAa("TGA"));
			// CATTGA reversed is AGTTAC, and its complement is TCAATG.
			Assert.Equal("TCAATG", GeneticCode.InvertSequence("CATTGA"));
		}
	}
}
