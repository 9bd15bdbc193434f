/*
 * Holds a boolean parameter whose text is parsed after trimming by bool.Parse, which accepts any
 * casing of "true" or "false". Clear sets the value to false.
 */
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class BoolParam : Parameter<bool> {
		public BoolParam(string name) : this(name, false) { }

		public BoolParam(string name, bool value) : base(name) {
			Value = value;
			Default = value;
		}

		public override string StringValue {
			get => Value.ToString();
			set => Value = bool.Parse(value.Trim());
		}

		public override void Clear() {
			Value = false;
		}
	}
}
