using System;
using System.Collections;

namespace BaseLibS.Param {
	[Serializable]
	public abstract class Parameter<T> : Parameter {
		protected Parameter(string name) : base(name) { }

		public T Value { get; set; }
		public T Default { get; set; }

		/// <summary>
		/// The editor's current value: what the control shows, where one was created, else the value.
		/// </summary>
		public T Value2 {
			get {
				SetValueFromControl();
				return Value;
			}
			set {
				Value = value;
				UpdateControlFromValue();
			}
		}

		public override bool IsModified {
			get {
				if (Value is IStructuralEquatable v) {
					return !v.Equals(Default, StructuralComparisons.StructuralEqualityComparer);
				}
				return !Equals(Value, Default);
			}
		}

		public override void ResetValue() {
			Value = Default;
		}

		public override void Clear() {
			Value = default(T);
		}
	}
}
