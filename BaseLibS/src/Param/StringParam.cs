/*
 * Holds free text as a string parameter whose text form is the value unchanged; clearing sets "".
 */
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class StringParam : Parameter<string> {
		public StringParam(string name) : this(name, "") { }

		public StringParam(string name, string value) : base(name) {
			Value = value;
			Default = value;
		}

		public override string StringValue {
			get => Value;
			set => Value = value;
		}

		public override void Clear() {
			Value = "";
		}
	}
}
