using System;
using System.IO;
using System.Text;

namespace BaseLibS.Genome {
	/// <summary>
	/// A DNA sequence stored with four bits per base (A, C, G, T; anything else is N). The file
	/// written by <see cref="Write"/> holds the same packing: base 2k in the low and base 2k+1 in the
	/// high half of byte k, with no header.
	/// </summary>
	public class DnaSequence {
		private const string letters = "ACGTN";
		private const byte codeN = 4;
		private readonly byte[] packed;

		public DnaSequence(string sequence) {
			Length = sequence.Length;
			packed = new byte[(Length + 1) / 2];
			for (int i = 0; i < Length; i++) {
				Set(i, Encode(sequence[i]));
			}
		}

		private DnaSequence(byte[] packed, int length) {
			this.packed = packed;
			Length = length;
		}

		public int Length { get; }

		public char this[int i] => letters[Get(i)];

		/// <summary>
		/// The bases at i, i+1, i+2; unknown bases are given as 'X'.
		/// </summary>
		public string GetCodonAt(int i) {
			return new string(new[] {CodonChar(Get(i)), CodonChar(Get(i + 1)), CodonChar(Get(i + 2))});
		}

		/// <summary>
		/// The codon of the reverse strand whose first base pairs with base i: the complements of the
		/// bases at i, i-1, i-2; unknown bases are given as 'X'.
		/// </summary>
		public string GetComplementCodonAt(int i) {
			return new string(new[] {
				CodonChar(ComplementCode(Get(i))), CodonChar(ComplementCode(Get(i - 1))),
				CodonChar(ComplementCode(Get(i - 2)))
			});
		}

		public string GetSubsequence(int start, int length) {
			StringBuilder sb = new StringBuilder(length);
			for (int i = start; i < start + length; i++) {
				sb.Append(letters[Get(i)]);
			}
			return sb.ToString();
		}

		public override string ToString() => GetSubsequence(0, Length);

		public void Write(string path) {
			using (FileStream f = File.Create(path)) {
				f.Write(packed, 0, packed.Length);
			}
		}

		public static DnaSequence Read(string path, int length) {
			byte[] data = File.ReadAllBytes(path);
			if (data.Length < (length + 1) / 2) {
				throw new InvalidDataException("File " + path + " holds fewer than " + length + " bases.");
			}
			return new DnaSequence(data, length);
		}

		/// <summary>
		/// Bases start..end (0-based, inclusive; end is cut at the last base) of a sequence of the given
		/// total length from a file written by <see cref="Write"/>.
		/// </summary>
		public static char[] ReadSubsequence(BinaryReader reader, long start, long end, long totalLength) {
			end = Math.Min(end, totalLength - 1);
			if (start < 0 || end < start) {
				return new char[0];
			}
			long firstByte = start / 2;
			long lastByte = end / 2;
			reader.BaseStream.Seek(firstByte, SeekOrigin.Begin);
			byte[] data = reader.ReadBytes((int) (lastByte - firstByte + 1));
			char[] result = new char[end - start + 1];
			for (long i = start; i <= end; i++) {
				byte b = data[i / 2 - firstByte];
				result[i - start] = letters[i % 2 == 0 ? b & 0xF : b >> 4];
			}
			return result;
		}

		private static char CodonChar(byte code) => code == codeN ? 'X' : letters[code];

		private static byte ComplementCode(byte code) => code == codeN ? codeN : (byte) (3 - code);

		private static byte Encode(char c) {
			switch (c) {
				case 'A':
				case 'a':
					return 0;
				case 'C':
				case 'c':
					return 1;
				case 'G':
				case 'g':
					return 2;
				case 'T':
				case 't':
				case 'U':
				case 'u':
					return 3;
				default:
					return codeN;
			}
		}

		private byte Get(int i) {
			if (i < 0 || i >= Length) {
				return codeN;
			}
			byte b = packed[i / 2];
			return (byte) (i % 2 == 0 ? b & 0xF : b >> 4);
		}

		private void Set(int i, byte code) {
			int k = i / 2;
			packed[k] = (byte) (i % 2 == 0 ? (packed[k] & 0xF0) | code : (packed[k] & 0x0F) | (code << 4));
		}
	}
}
