/*
 * Holds an integer parameter whose text form uses the invariant culture; setting the text trims it
 * first, and int.Parse throws on malformed input.
 */
using System;
using System.Globalization;

namespace BaseLibS.Param {
	[Serializable]
	public class IntParam : Parameter<int> {
		public IntParam(string name) : this(name, 0) { }

		public IntParam(string name, int value) : base(name) {
			Value = value;
			Default = value;
		}

		public override string StringValue {
			get => Value.ToString(CultureInfo.InvariantCulture);
			set => Value = int.Parse(value.Trim(), CultureInfo.InvariantCulture);
		}
	}
}
