using System;
using System.IO;
using BaseLibS.Util;

namespace BaseLibS.Data {
	/// <summary>
	/// A double array kept in a file of its own, like <see cref="PersistentArray{T}"/>. The file holds
	/// the values as floats where every value survives that exactly (half the size), else as doubles:
	/// a flag byte (1 = floats, 0 = doubles) followed by the array.
	/// </summary>
	public class PersistentHybridArray : IDisposable {
		private double[] data;

		public PersistentHybridArray(string name) {
			Path = name;
		}

		public string Path { get; private set; }

		public void PrependPath(string prefix) {
			Path = prefix + Path;
		}

		public bool Exists => data != null || File.Exists(Path);

		public double[] Data {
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

		public static void Write(double[] x, BinaryWriter writer) {
			bool asFloat = true;
			foreach (double d in x) {
				if (!double.IsNaN(d) && (double) (float) d != d) {
					asFloat = false;
					break;
				}
			}
			writer.Write(asFloat);
			if (asFloat) {
				float[] f = new float[x.Length];
				for (int i = 0; i < x.Length; i++) {
					f[i] = (float) x[i];
				}
				FileUtils.Write(f, writer);
			} else {
				FileUtils.Write(x, writer);
			}
		}

		public static double[] Read(BinaryReader reader) {
			if (!reader.ReadBoolean()) {
				return FileUtils.ReadDoubleArray(reader);
			}
			float[] f = FileUtils.ReadFloatArray(reader);
			double[] result = new double[f.Length];
			for (int i = 0; i < f.Length; i++) {
				result[i] = f[i];
			}
			return result;
		}
	}
}
