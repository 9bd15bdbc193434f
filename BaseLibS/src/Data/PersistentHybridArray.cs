using System;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

namespace BaseLibS.Data {
	/// <summary>
	/// A double array kept in a file of its own, like <see cref="PersistentArray{T}"/>. The file holds
	/// the values as floats where every value survives that exactly (half the size), else as doubles:
	/// a flag byte (1 = floats, 0 = doubles) followed by the array.
	/// </summary>
	public class PersistentHybridArray : PersistentArrayBase<double> {
		public PersistentHybridArray(string name) : base(name) {
		}

		protected override double[] ReadData(BinaryReader reader) => Read(reader);
		protected override void WriteData(double[] x, BinaryWriter writer) => Write(x, writer);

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
				FileUtils.Write(ArrayUtils.ToFloats(x), writer);
			} else {
				FileUtils.Write(x, writer);
			}
		}

		public static double[] Read(BinaryReader reader) {
			if (!reader.ReadBoolean()) {
				return FileUtils.ReadDoubleArray(reader);
			}
			return FileUtils.ReadFloatArray(reader).ToDoubles();
		}
	}
}
