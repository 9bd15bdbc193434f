/*
 * Fixes the parameter's type to T; DefaultValue boxes the given default, which is default(T) when
 * omitted.
 */
using System;

namespace BaseLibS.Util {
	public class InputParameter<T> : InputParameter {
		private readonly T defaultValue;

		public InputParameter(string name, string variableName, T defaultValue = default(T)) : base(name, variableName) {
			this.defaultValue = defaultValue;
		}

		public override Type Type => typeof(T);
		public override object DefaultValue => defaultValue;
	}
}
