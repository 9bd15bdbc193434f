/*
 * Writes arrays, a long list, jagged arrays and an int dictionary to a BinaryWriter, each with an
 * Int32 count first, and reads them back from a BinaryReader. The stream carries no type marks, so
 * each value must be read with the matching Read method, in the order of writing and with the same
 * element type. Most pairs go through WriteAll and ReadAll with a delegate per element. Jagged
 * arrays nest these, so each inner array carries its own count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Util {
	/// <summary>
	/// Binary reading and writing of arrays: the length (Int32) followed by the elements.
	/// </summary>
	public static partial class FileUtils {
		public static void Write(int[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(long[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		/// <summary>Same layout as <see cref="Write(long[],BinaryWriter)"/>, from any list.</summary>
		public static void Write(IList<long> x, BinaryWriter writer) {
			// The bytes are the same as for a long[], so ReadInt64Array reads either one; the list
			// {5} gives the Int32 count 1 and then 8 bytes.
			writer.Write(x.Count);
			foreach (long v in x) {
				writer.Write(v);
			}
		}

		public static void Write(double[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(float[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(bool[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(byte[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(short[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(ushort[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(uint[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static void Write(sbyte[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		/// <summary>
		/// BinaryWriter writes each char in its encoding, so the reader must use the same encoding
		/// for ReadChar.
		/// </summary>
		public static void Write(char[] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => w.Write(v));
		}

		public static int[] ReadInt32Array(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadInt32());
		}

		public static long[] ReadInt64Array(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadInt64());
		}

		public static double[] ReadDoubleArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadDouble());
		}

		public static float[] ReadFloatArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadSingle());
		}

		public static bool[] ReadBooleanArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadBoolean());
		}

		public static byte[] ReadByteArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadByte());
		}

		public static short[] ReadInt16Array(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadInt16());
		}

		public static ushort[] ReadUInt16Array(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadUInt16());
		}

		public static uint[] ReadUInt32Array(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadUInt32());
		}

		public static sbyte[] ReadSByteArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadSByte());
		}

		public static char[] ReadCharArray(BinaryReader reader) {
			return ReadAll(reader, r => r.ReadChar());
		}

		public static void Write(string[] x, BinaryWriter writer) {
			// Each element goes through WriteString, so null elements are read back as "".
			WriteAll(x, writer, (w, v) => WriteString(v, w));
		}

		public static string[] ReadStringArray(BinaryReader reader) {
			return ReadAll(reader, r => ReadString(r));
		}

		/// <summary>
		/// Writes a string; null is written as the empty string.
		/// </summary>
		public static void WriteString(string s, BinaryWriter writer) {
			// BinaryWriter writes the length prefix of the string, which reader.ReadString reads
			// back.
			writer.Write(s ?? "");
		}

		public static string ReadString(BinaryReader reader) {
			return reader.ReadString();
		}

		public static void Write(int[][] x, BinaryWriter writer) {
			// The outer count comes first, then each inner array with its own count; for example,
			// {{1,2},{3}} gives the Int32s 2, 2, 1, 2, 1, 3.
			WriteAll(x, writer, (w, v) => Write(v, w));
		}

		public static int[][] Read2DInt32Array(BinaryReader reader) {
			return ReadAll(reader, r => ReadInt32Array(r));
		}

		public static void Write(double[][] x, BinaryWriter writer) {
			WriteAll(x, writer, (w, v) => Write(v, w));
		}

		public static double[][] Read2DDoubleArray(BinaryReader reader) {
			return ReadAll(reader, r => ReadDoubleArray(r));
		}

		public static void Write(IDictionary<int, int> x, BinaryWriter writer) {
			writer.Write(x.Count);
			// Pairs are written in the dictionary's enumeration order, key before value.
			foreach (KeyValuePair<int, int> pair in x) {
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

		public static Dictionary<int, int> ReadDictionaryIntInt(BinaryReader reader) {
			int n = reader.ReadInt32();
			Dictionary<int, int> result = new Dictionary<int, int>(n);
			for (int i = 0; i < n; i++) {
				int key = reader.ReadInt32();
				// Assigning through the indexer means a repeated key in the stream keeps its last
				// value instead of throwing.
				result[key] = reader.ReadInt32();
			}
			return result;
		}

		/// <summary>The length followed by each element as write puts it.</summary>
		private static void WriteAll<T>(T[] x, BinaryWriter writer, Action<BinaryWriter, T> write) {
			writer.Write(x.Length);
			foreach (T v in x) {
				write(writer, v);
			}
		}

		/// <summary>Reads what <see cref="WriteAll{T}"/> wrote: the count, then each element with read.</summary>
		private static T[] ReadAll<T>(BinaryReader reader, Func<BinaryReader, T> read) {
			// A count of 0 gives an empty array, and a negative count makes the array creation
			// throw an OverflowException.
			int n = reader.ReadInt32();
			T[] result = new T[n];
			for (int i = 0; i < n; i++) {
				result[i] = read(reader);
			}
			return result;
		}
	}
}
