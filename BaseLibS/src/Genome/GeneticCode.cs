using System;
using System.Collections.Generic;
using System.Text;

namespace BaseLibS.Genome {
	/// <summary>
	/// A translation table from codons to amino acids ('*' for stop codons).
	/// </summary>
	public class GeneticCode {
		private const string bases = "TCAG";

		/// <summary>
		/// [0] the standard code (NCBI table 1), [1] the vertebrate mitochondrial code (NCBI table 2).
		/// </summary>
		public static readonly GeneticCode[] Codes = {
			new GeneticCode("Standard", 1, "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG"),
			new GeneticCode("Vertebrate mitochondrial", 2,
				"FFLLSSSSYY**CCWWLLLLPPPPHHQQRRRRIIMMTTTTNNKKSS**VVVVAAAADDEEGGGG")
		};

		private readonly Dictionary<string, char> table = new Dictionary<string, char>();

		/// <param name="aas">The amino acids of the 64 codons, ordered by first, second, third base, each in the order T, C, A, G.</param>
		public GeneticCode(string name, int ncbiId, string aas) {
			Name = name;
			NcbiId = ncbiId;
			for (int i = 0; i < 64; i++) {
				string codon = "" + bases[i / 16] + bases[i / 4 % 4] + bases[i % 4];
				table.Add(codon, aas[i]);
			}
		}

		public string Name { get; }
		public int NcbiId { get; }

		/// <summary>
		/// The amino acid of a codon (DNA or RNA, either case); 'X' for codons with other letters than A, C, G, T/U.
		/// </summary>
		public char GetAa(string codon) {
			if (codon == null || codon.Length != 3) {
				return 'X';
			}
			string c = codon.ToUpperInvariant().Replace('U', 'T');
			return table.TryGetValue(c, out char aa) ? aa : 'X';
		}

		/// <summary>
		/// The reverse complement of a DNA sequence; letters other than A, C, G, T (in either case) become N.
		/// </summary>
		public static string InvertSequence(string s) {
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = s.Length - 1; i >= 0; i--) {
				sb.Append(Complement(s[i]));
			}
			return sb.ToString();
		}

		public static char Complement(char c) {
			switch (char.ToUpperInvariant(c)) {
				case 'A': return 'T';
				case 'T': return 'A';
				case 'U': return 'A';
				case 'C': return 'G';
				case 'G': return 'C';
				default: return 'N';
			}
		}

		public override string ToString() => Name;
	}
}
