/*
 * Holds a double parameter whose text is written and parsed with the invariant culture, so "1.5"
 * means the same under every locale. IsModified uses Equals, which counts NaN as equal to NaN.
 */
using System;
using System.Globalization;

namespace BaseLibS.Param {
	[Serializable]
	public class DoubleParam : Parameter<double> {
		public DoubleParam(string name) : this(name, 0) { }

		public DoubleParam(string name, double value) : base(name) {
			Value = value;
			Default = value;
		}

		public override string StringValue {
			get => Value.ToString(CultureInfo.InvariantCulture);
			set => Value = double.Parse(value.Trim(), CultureInfo.InvariantCulture);
		}

		public override bool IsModified => !(Value.Equals(Default));
	}
}
