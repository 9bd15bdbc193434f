using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Util {
	/// <summary>
	/// Binary reading and writing of arrays: the length (Int32) followed by the elements.
	/// </summary>
	public static partial class FileUtils {
		public static void Write(int[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (int v in x) {
				writer.Write(v);
			}
		}

		public static void Write(long[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (long v in x) {
				writer.Write(v);
			}
		}

		/// <summary>Same layout as <see cref="Write(long[],BinaryWriter)"/>, from any list.</summary>
		public static void Write(IList<long> x, BinaryWriter writer) {
			writer.Write(x.Count);
			foreach (long v in x) {
				writer.Write(v);
			}
		}

		public static void Write(double[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (double v in x) {
				writer.Write(v);
			}
		}

		public static void Write(float[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (float v in x) {
				writer.Write(v);
			}
		}

		public static void Write(bool[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (bool v in x) {
				writer.Write(v);
			}
		}

		public static void Write(byte[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (byte v in x) {
				writer.Write(v);
			}
		}

		public static void Write(short[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (short v in x) {
				writer.Write(v);
			}
		}

		public static void Write(ushort[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (ushort v in x) {
				writer.Write(v);
			}
		}

		public static void Write(uint[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (uint v in x) {
				writer.Write(v);
			}
		}

		public static void Write(sbyte[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (sbyte v in x) {
				writer.Write(v);
			}
		}

		public static void Write(char[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (char v in x) {
				writer.Write(v);
			}
		}

		public static int[] ReadInt32Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			int[] result = new int[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadInt32();
			}
			return result;
		}

		public static long[] ReadInt64Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			long[] result = new long[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadInt64();
			}
			return result;
		}

		public static double[] ReadDoubleArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			double[] result = new double[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadDouble();
			}
			return result;
		}

		public static float[] ReadFloatArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			float[] result = new float[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadSingle();
			}
			return result;
		}

		public static bool[] ReadBooleanArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			bool[] result = new bool[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadBoolean();
			}
			return result;
		}

		public static byte[] ReadByteArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			byte[] result = new byte[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadByte();
			}
			return result;
		}

		public static short[] ReadInt16Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			short[] result = new short[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadInt16();
			}
			return result;
		}

		public static ushort[] ReadUInt16Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			ushort[] result = new ushort[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadUInt16();
			}
			return result;
		}

		public static uint[] ReadUInt32Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			uint[] result = new uint[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadUInt32();
			}
			return result;
		}

		public static sbyte[] ReadSByteArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			sbyte[] result = new sbyte[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadSByte();
			}
			return result;
		}

		public static char[] ReadCharArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			char[] result = new char[n];
			for (int i = 0; i < n; i++) {
				result[i] = reader.ReadChar();
			}
			return result;
		}

		public static void Write(string[] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (string v in x) {
				WriteString(v, writer);
			}
		}

		public static string[] ReadStringArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			string[] result = new string[n];
			for (int i = 0; i < n; i++) {
				result[i] = ReadString(reader);
			}
			return result;
		}

		/// <summary>
		/// Writes a string; null is written as the empty string.
		/// </summary>
		public static void WriteString(string s, BinaryWriter writer) {
			writer.Write(s ?? "");
		}

		public static string ReadString(BinaryReader reader) {
			return reader.ReadString();
		}

		public static void Write(int[][] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (int[] v in x) {
				Write(v, writer);
			}
		}

		public static int[][] Read2DInt32Array(BinaryReader reader) {
			int n = reader.ReadInt32();
			int[][] result = new int[n][];
			for (int i = 0; i < n; i++) {
				result[i] = ReadInt32Array(reader);
			}
			return result;
		}

		public static void Write(double[][] x, BinaryWriter writer) {
			writer.Write(x.Length);
			foreach (double[] v in x) {
				Write(v, writer);
			}
		}

		public static double[][] Read2DDoubleArray(BinaryReader reader) {
			int n = reader.ReadInt32();
			double[][] result = new double[n][];
			for (int i = 0; i < n; i++) {
				result[i] = ReadDoubleArray(reader);
			}
			return result;
		}

		public static void Write(IDictionary<int, int> x, BinaryWriter writer) {
			writer.Write(x.Count);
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
				result[key] = reader.ReadInt32();
			}
			return result;
		}
	}
}
