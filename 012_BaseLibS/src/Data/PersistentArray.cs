using System;
using System.IO;
using BaseLibS.Util;

namespace BaseLibS.Data {
	/// <summary>
	/// An array kept in a file of its own: setting <see cref="Data"/> writes the file, reading it
	/// loads the file on first use. <see cref="Dispose"/> drops the copy in memory. Element types:
	/// int, long, float, double, bool, byte, string and int[].
	/// </summary>
	public class PersistentArray<T> : IDisposable {
		private T[] data;

		/// <param name="name">The file name; <see cref="PrependPath"/> puts the folder or path prefix before it.</param>
		public PersistentArray(string name) {
			Path = name;
		}

		public string Path { get; private set; }

		public void PrependPath(string prefix) {
			Path = prefix + Path;
		}

		public bool Exists => data != null || File.Exists(Path);

		public T[] Data {
			get {
				if (data == null && File.Exists(Path)) {
					using (BinaryReader reader = FileUtils.GetBinaryReader(Path)) {
						data = Read(reader);
					}
				}
				return data;
			}
			set {
				data = value;
				if (value == null) {
					return;
				}
				using (BinaryWriter writer = FileUtils.GetBinaryWriter(Path)) {
					Write(value, writer);
				}
			}
		}

		public void Dispose() {
			data = null;
		}

		private static void Write(T[] x, BinaryWriter writer) {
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

		private static T[] Read(BinaryReader reader) {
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
