using System;
using System.IO;
using System.Text;
using BaseLibS.Util;

namespace BaseLibS.Genome {
	/// <summary>
	/// Reads a FASTA file (plain or .gz) entry by entry. The handler gets the header (without '>')
	/// and the sequence (line breaks and blanks removed); returning true stops the parsing.
	/// </summary>
	public class FastaParser {
		private readonly string file;
		private readonly Func<string, string, bool> handle;

		public FastaParser(string file, Func<string, string, bool> handle) {
			this.file = file;
			this.handle = handle;
		}

		public void Parse() {
			using (StreamReader reader = FileUtils.GetReader(file)) {
				Parse(reader, handle);
			}
		}

		public static void Parse(TextReader reader, Func<string, string, bool> handle) {
			string header = null;
			StringBuilder seq = new StringBuilder();
			string line;
			while ((line = reader.ReadLine()) != null) {
				if (line.StartsWith(">")) {
					if (header != null && handle(header, seq.ToString())) {
						return;
					}
					header = line.Substring(1).Trim();
					seq.Clear();
				} else if (header != null) {
					foreach (char c in line) {
						if (!char.IsWhiteSpace(c)) {
							seq.Append(c);
						}
					}
				}
			}
			if (header != null) {
				handle(header, seq.ToString());
			}
		}
	}
}
