using System;
using System.IO;
using BaseLibS.Util;

namespace BaseLibS.Data {
	/// <summary>
	/// An array kept in a file of its own (see <see cref="PersistentArrayBase{T}"/>). Element types:
	/// int, long, float, double, bool, byte, string and int[].
	/// </summary>
	public class PersistentArray<T> : PersistentArrayBase<T> {
		/// <param name="name">The file name; <see cref="PrependPath"/> puts the folder or path prefix before it.</param>
		public PersistentArray(string name) : base(name) {
		}

		protected override void WriteData(T[] x, BinaryWriter writer) {
			switch (x) {
				case int[] a:
					FileUtils.Write(a, writer);
					break;
				case long[] a:
					FileUtils.Write(a, writer);
					break;
				case float[] a:
					FileUtils.Write(a, writer);
					break;
				case double[] a:
					FileUtils.Write(a, writer);
					break;
				case bool[] a:
					FileUtils.Write(a, writer);
					break;
				case byte[] a:
					FileUtils.Write(a, writer);
					break;
				case string[] a:
					FileUtils.Write(a, writer);
					break;
				case int[][] a:
					FileUtils.Write(a, writer);
					break;
				default:
					throw new NotSupportedException("Persistent arrays of " + typeof(T).Name + " are not supported.");
			}
		}

		protected override T[] ReadData(BinaryReader reader) {
			Type t = typeof(T);
			object result;
			if (t == typeof(int)) {
				result = FileUtils.ReadInt32Array(reader);
			} else if (t == typeof(long)) {
				result = FileUtils.ReadInt64Array(reader);
			} else if (t == typeof(float)) {
				result = FileUtils.ReadFloatArray(reader);
			} else if (t == typeof(double)) {
				result = FileUtils.ReadDoubleArray(reader);
			} else if (t == typeof(bool)) {
				result = FileUtils.ReadBooleanArray(reader);
			} else if (t == typeof(byte)) {
				result = FileUtils.ReadByteArray(reader);
			} else if (t == typeof(string)) {
				result = FileUtils.ReadStringArray(reader);
			} else if (t == typeof(int[])) {
				result = FileUtils.Read2DInt32Array(reader);
			} else {
				throw new NotSupportedException("Persistent arrays of " + t.Name + " are not supported.");
			}
			return (T[]) result;
		}
	}
}
