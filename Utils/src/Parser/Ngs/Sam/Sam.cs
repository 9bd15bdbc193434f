/*
 * Parses SAM text lines and BAM binary records into a chain of record classes: Record4 holds
 * reference id and position, and each subclass down to Record0 adds fields (mate data and a name
 * hash, flag and CIGAR bytes, packed sequence and qualities, then name and raw optional-field
 * bytes). Each level has three constructors: from values, from a binary record buffer, and from
 * tab-split SAM tokens. Each constructor chains to its base first, so a derived binary constructor
 * can compute offsets from the CigarB, Seq and Qual its bases have already filled. OptionalField
 * decodes one tagged optional value from text or bytes and formats it back as TAG:TYPE:VALUE text,
 * and Alignment pairs a left item with an optional right one.
 */
using Utils.Ngs.Alignment;
using Utils.Parser.Dna;
using static Utils.Parser.Dna.Set;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils.Parser.Ngs.Sam
{
	public partial class OptionalField
	{
		/// <summary>
		/// Two-character tag of an optional field, kept as separate chars so it can be read
		/// straight from two bytes.
		/// </summary>
		public struct TagStruct
		{
			public char Tag1;
			public char Tag2;

			public TagStruct(char c1, char c2)
			{
				Tag1 = c1;
				Tag2 = c2;
			}

			public string ToString()
			{
				return string.Format("{0}{1}", Tag1, Tag2);
			}
		}

		public TagStruct Tag { get; }
		public char Type { get; }
		public object Value { get; }

		/// <summary>
		/// OptionalField のインスタンスを生成する。
		/// </summary>
		/// <param name="value">optional field</param>
		/// <param name="index">参照するインデックス. メソッド終了時には optional field の最後のタグタイプを参照するインデックスになる。</param>
		public OptionalField(ref byte[] value, ref int index)
		{
			// Layout at index is two tag bytes, one type byte, then the value, whose width depends
			// on the type.
			Tag = new TagStruct((char)value[index], (char)value[index + 1]);
			index += 2;
			Type = (char)value[index];
			index++;
			Value = GetOptionalValue(Type, value, ref index);
		}

		public OptionalField(string tagTypeValue)
		{
			// Expects text of the form "NM:i:3": tag at positions 0-1, type at 3, and the value
			// from 5 onward, giving tag NM, type 'i' and the int 3.
			Tag = new TagStruct(tagTypeValue[0], tagTypeValue[1]);
			Type = tagTypeValue[3];
			Value = GetOptionalValue(Type, tagTypeValue.Substring(5));
		}

		private static string WriteTag(TagStruct tag)
		{
			return string.Format("{0}{1}", tag.Tag1, tag.Tag2);
		}

		public string Write()
		{
			// Value is boxed, so each cast must match the exact type GetOptionalValue stored for
			// that type letter; 'B' has no case here and reaches the exception.
			switch (Type)
			{
				case 'A':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (char)Value);
				case 'c':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (sbyte)Value);
				case 'C':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (byte)Value);
				case 's':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (short)Value);
				case 'S':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (ushort)Value);
				case 'i':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (int)Value);
				case 'I':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (uint)Value);
				case 'f':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (float)Value);
				case 'Z':
					return string.Format("{0}:{1}:{2}", WriteTag(Tag), Type, (string)Value);
				default:
					throw new Exception("SAM: Invalid OptValType");
			}
		}

		/// <summary>
		/// For 'c' and 'C' this takes the code of the first character rather than parsing digits,
		/// while 's' to 'f' parse the whole text.
		/// </summary>
		private static object GetOptionalValue(char type, string valueString)
		{
			object value;
			switch (type)
			{
				case 'A':
					value = valueString[0];
					break;
				case 'c':
					value = (sbyte)valueString[0];
					break;
				case 'C':
					value = (byte)valueString[0];
					break;
				case 's':
					value = short.Parse(valueString);
					break;
				case 'S':
					value = ushort.Parse(valueString);
					break;
				case 'i':
					value = int.Parse(valueString);
					break;
				case 'I':
					value = uint.Parse(valueString);
					break;
				case 'f':
					value = float.Parse(valueString);
					break;
				case 'Z':
					value = valueString;
					break;
				default:
					throw new Exception("SAM: Invalid OptValType");
			}
			return value;
		}

		/// <summary>
		/// Reads one value at index and advances index by its width; numeric values are read with
		/// BitConverter, so in the machine's byte order.
		/// </summary>
		private static object GetOptionalValue(char type, byte[] array, ref int index)
		{
			int length;
			object value;
			switch (type)
			{
				case 'A':
					value = (char)array[index];
					index++;
					break;
				case 'c':
					value = (sbyte)array[index];
					index++;
					break;
				case 'C':
					value = array[index];
					index++;
					break;
				case 's':
					value = BitConverter.ToInt16(array, index);
					index += 2;
					break;
				case 'S':
					value = BitConverter.ToUInt16(array, index);
					index += 2;
					break;
				case 'i':
					value = BitConverter.ToInt32(array, index);
					index += 4;
					break;
				case 'I':
					value = BitConverter.ToUInt32(array, index);
					index += 4;
					break;
				case 'f':
					value = BitConverter.ToSingle(array, index);
					index += 4;
					break;
				case 'Z':
					// Length includes the terminating zero byte, so length - 1 bytes are decoded;
					// if no zero is found, the length still counts one byte past the end.
					length = GetStringLength(array, index);
					value = Encoding.UTF8.GetString(array, index, length - 1);
					index += length; // Must add 1, because string terminates with '\0'
					break;
				// Array value: a subtype byte, an int32 element count, then the elements, rendered
				// as "subtype,v1,v2,..."; subtype 'C' with bytes 1, 2, 3 gives "C,1,2,3".
				case 'B':
					var valType = (char)array[index];
					index++;
					var length1 = BitConverter.ToInt32(array, index);
					index += 4;
					// Each element takes at least one byte, so a count larger than the bytes left
					// is rejected before looping.
					if (length1 < 0 || length1 > array.Length - index)
						throw new Exception("BAM: Invalid array length");
					var sb = new StringBuilder();
					sb.Append(valType); // type
					for (var i = 0; i < length1; ++i)
					{
						sb.Append(',');
						var str = GetOptionalValue(valType, array, ref index).ToString();
						sb.Append(str);
					}
					value = sb.ToString();
					break;
				default:
					throw new Exception("BAM: Invalid OptValType");
			}
			return value;
		}

		/// <summary>
		/// Scans for the first zero byte from index and returns the distance to it plus one; for
		/// bytes 'a','b',0 at index 0 it returns 3.
		/// </summary>
		private static int GetStringLength(IList<byte> array, int index)
		{
			var eos = index;
			while (eos < array.Count && array[eos] != 0)
				eos++;
			return eos + 1 - index;
		}
	}

	public class Alignment<T>
	{
		public readonly T SeqL;
		/// <summary>
		/// True only when SeqR is non-null; the one-argument constructor leaves SeqR at its
		/// default.
		/// </summary>
		public bool IsPairedEnd => SeqR != null;
		public T SeqR { get; set; }

		public Alignment(T s1, T s2)
		{
			SeqL = s1;
			SeqR = s2;
		}

		public Alignment(T s1)
		{
			SeqL = s1;
		}
	}

	public class Record0 : Record1
	{
		public string Qname { get; }
		public byte[] OptionalField { get; }

		public Record0(string qname, byte[] optionalField, byte[] seq, byte[] qual, int refNameId, int pos, int rnext, int pnext, int tlen, byte mapq, int hashQname, ushort flag, byte[] cigarB) : base(seq, qual, refNameId, pos, rnext, pnext, tlen, mapq, hashQname, flag, cigarB)
		{
			Qname = qname;
			OptionalField = optionalField;
		}

		public Record0(byte[] b) : base(b)
		{ //qname + OptionalField = block - 32 - CigarByte.Length*4 - seq.Length - qual.Length
			// The name starts at offset 36; the byte at offset 12 counts the name with its
			// terminating zero, so one is subtracted.
			Qname = Encoding.UTF8.GetString(b, 36, (int)(BitConverter.ToUInt32(b, 12) & 0xff) - 1);
			// Offset where optional fields begin: the 36-byte header, the name plus its zero byte,
			// CIGAR bytes, packed sequence and qualities.
			var l = 36 + 1 + CigarB.Length + Qname.Length + Seq.Length + Qual.Length;
			// The int at offset 0 excludes its own four bytes, so 4 is added; with 100 there and l
			// = 90, 14 optional bytes remain. Long arithmetic keeps the check from overflowing.
			var lOpt = (long)BitConverter.ToInt32(b, 0) + 4 - l;
			if (lOpt < 0 || l + lOpt > b.Length)
				throw new Exception("BAM: Invalid block size");
			OptionalField = new byte[(int)lOpt];
			Array.Copy(b, l, OptionalField, 0, OptionalField.Length);
		}

		public Record0(string[] tokens, Dictionary<string, int> refName2Id) : base(tokens, refName2Id)
		{
			Qname = tokens[0];
			// Optional fields are present only when the tokens have a twelfth entry, which is
			// split on spaces into individual fields; otherwise the array is empty.
			if (tokens.Length == 12)
			{
				var opt = tokens[11].Split(' ');
				var res = new List<byte>();
				foreach (var o in opt)
				{
					var op = new OptionalField(o);
					op.Write(ref res);
				}
				OptionalField = res.ToArray();
			}
			else
				OptionalField = new byte[0];
		}

		public byte[] Write(bool printOptional)
		{
			var b = new byte[2];
			return b;
		}
	}

	public class Record1 : Record2
	{
		public byte[] Seq { get; }
		public byte[] Qual { get; }

		public int ReadLen => Qual.Length;

		public Record1(byte[] seq, byte[] qual, int refNameId, int pos, int rnext, int pnext, int tlen, byte mapq, int hashQname, ushort flag, byte[] cigarB) : base(refNameId, pos, rnext, pnext, tlen, mapq, hashQname, flag, cigarB)
		{
			Seq = seq;
			Qual = qual;
		}

		public Record1(byte[] b) : base(b)
		{
			// Offset 20 holds the read length; qualities take one byte per base and the sequence
			// two bases per byte, so 5 bases need 3 sequence bytes.
			var lQual = BitConverter.ToInt32(b, 20);
			var start = 36 + b[12] + CigarB.Length;
			// Computed in long so that a huge length cannot wrap and pass the bounds check.
			if (lQual < 0 || start + (((long)lQual + 1) >> 1) + lQual > b.Length)
				throw new Exception("BAM: Invalid sequence length");
			Qual = new byte[lQual];
			Seq = new byte[(Qual.Length + 1) >> 1];
			Array.Copy(b, start, Seq, 0, Seq.Length);
			Array.Copy(b, start + Seq.Length, Qual, 0, Qual.Length);
		}

		public Record1(string[] tokens, Dictionary<string, int> refName2Id) : base(tokens, refName2Id)
		{
			// Packs two bases per byte, the first base in the high nibble; for "ACG", byte 0 holds
			// A and C and byte 1 holds G in its high nibble.
			Seq = new byte[(tokens[9].Length + 1)>>1];
			for (var i = 0; i < tokens[9].Length / 2; i++)
				Seq[i] = (byte)(DnaSam.C2B[tokens[9][2 * i]] << 4 | DnaSam.C2B[tokens[9][2 * i + 1]]);
			if (tokens[9].Length % 2 == 1)
				Seq[Seq.Length - 1] = (byte)(DnaSam.C2B[tokens[9][tokens[9].Length - 1]] << 4);
			Qual = Encoding.ASCII.GetBytes(tokens[10]);
		}

		public void Write(BinaryWriter bw, bool printOptional = false)
		{
			bw.Write(Seq); //略
		}

		public BitArray16 GetBitArray16()
		{
			// (Seq.Length - 1) >> 3 plus one gives one ulong per 8 packed bytes (16 bases); 9
			// bytes need 2 ulongs and 0 bytes need none.
			var dna16 = new ulong[(Seq.Length - 1 >> 3) + 1];
			for (var i = 0; i < Seq.Length; i++)
				dna16[i >> 3] |= (ulong)(Seq[i] >> 4 | ((Seq[i] & 15) << 4)) << ((i & 7) << 3);
			return new BitArray16(dna16, ReadLen, DnaSam);
		}
	}

	public class Record2 : Record3
	{
		public ushort Flag { get; }
		public byte[] CigarB { get; }
		/// <summary>
		/// 1-based inclusive
		/// </summary>

		public int PosEnd => Pos+Cigar.GetTemplateLen(CigarB);
		public int ReadLen => Cigar.GetReadLen(CigarB);

		public Record2(int refId, int pos, int rnext, int pnext, int tlen, byte mapq, int hashQname, ushort flag, byte[] cigarB) : base(refId, pos, rnext, pnext, tlen, mapq, hashQname)
		{
			Flag = flag;
			CigarB = cigarB;
		}

		public Record2(byte[] b) : base(b)
		{
			// The flag is read from offset 18 and the CIGAR operation count from offset 16; each
			// operation takes 4 bytes, hence the shift by 2.
			Flag = BitConverter.ToUInt16(b, 18);
			CigarB=new byte[BitConverter.ToInt16(b, 16)<<2];
			// CIGAR bytes follow the name, whose length including its zero byte is at offset 12.
			Array.Copy(b, 36+b[12], CigarB, 0, CigarB.Length);
		}

		public Record2(string[] tokens, Dictionary<string, int> refName2Id) : base(tokens, refName2Id)
		{
			Flag = ushort.Parse(tokens[1]);
			CigarB = Cigar.GetBytes(tokens[5]);
		}
	}

	public class Record3 : Record4
	{
		public int Rnext { get; }
		public int Pnext { get; }
		public int Tlen { get; }
		public byte Mapq { get; }
		public int HashQname { get; }

		public Record3(int refId, int pos, int rnext, int pnext, int tlen, byte mapq, int hashQname) : base(refId, pos)
		{
			Rnext = rnext;
			Pnext = pnext;
			Tlen = tlen;
			Mapq = mapq;
			HashQname = hashQname;
		}

		public Record3(byte[] b) : base(b)
		{
			// Mate reference, mate position and template length are read from offsets 24, 28 and
			// 32, and mapping quality from offset 13.
			Rnext = BitConverter.ToInt32(b, 24);
			Pnext = BitConverter.ToInt32(b, 28);
			Tlen = BitConverter.ToInt32(b, 32);
			Mapq = b[13];
			HashQname = 0;
			// Hashes the name bytes from the last character back to the first, skipping the
			// terminating zero, with h = h * 31 ^ byte.
			for (var i = 36 + b[12] - 2; i >= 36; i--) //qname.length = b[12] -1
				HashQname = (HashQname * 31) ^ b[i];
		}

		public Record3(string[] tokens, Dictionary<string, int> refName2Id) : base(tokens, refName2Id)
		{
			// "=" means the mate is on this read's reference and "*" means none (-1); any other
			// name must be in refName2Id, or the dictionary indexer throws.
			Rnext = tokens[6] == "=" ? RefId : tokens[6] == "*" ? -1 : refName2Id[tokens[6]];
			// SAM positions are 1-based; subtracting one stores them 0-based, as Pos is.
			Pnext = int.Parse(tokens[7]) - 1;
			Tlen = int.Parse(tokens[8]);
			// Parsed as int and then truncated to a byte.
			Mapq = (byte)int.Parse(tokens[4]);
			HashQname = 0;
			var s = tokens[0];
			// Hashes the name forward from its first character with the same h * 31 ^ c step as
			// the binary constructor.
			foreach (var c in s)
				HashQname = (HashQname * 31) ^ c;
		}
	}

	public class Record4
	{
		/* both bin and tag are ignored*/
		public int RefId { get; }
		public int Pos { get; }

		public Record4(int refId, int pos)
		{
			RefId = refId;
			Pos = pos;
		}

		public Record4(byte[] b)
		{
			// Reference id and position are read from offsets 4 and 8, after the four-byte block
			// size at offset 0.
			RefId = BitConverter.ToInt32(b, 4);
			Pos = BitConverter.ToInt32(b, 8);
		}

		public Record4(string[] tokens, Dictionary<string, int> refName2Id)
		{
			// "*" marks an unmapped reference and becomes -1; the position is converted from
			// 1-based to 0-based.
			RefId = tokens[2] == "*" ? -1 : refName2Id[tokens[2]];
			Pos = int.Parse(tokens[3]) - 1;
		}
	}
}
