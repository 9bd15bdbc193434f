using System;
using System.IO;
using BaseLibS.Util;

namespace BaseLibS.Genome {
	/// <summary>
	/// Reads a FASTA file of DNA sequences (plain or .gz); the handler gets the header (without '>')
	/// and the sequence, packed.
	/// </summary>
	public class DnaFastaParser {
		private readonly string file;
		private readonly Action<string, DnaSequence> handle;

		public DnaFastaParser(string file, Action<string, DnaSequence> handle) {
			this.file = file;
			this.handle = handle;
		}

		public void Parse() {
			using (StreamReader reader = FileUtils.GetReader(file)) {
				FastaParser.Parse(reader, (header, sequence) => {
					handle(header, new DnaSequence(sequence));
					return false;
				});
			}
		}
	}
}
