/*
 * Chooses one of Values by index, with a Parameters set per item; the index selects which set
 * GetSubParameters returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A choice of one item of <see cref="Values"/>, with one set of sub-parameters per item.
	/// </summary>
	[Serializable]
	public class SingleChoiceWithSubParams : ParameterWithSubParams<int> {
		public SingleChoiceWithSubParams(string name) : this(name, 0) { }

		public SingleChoiceWithSubParams(string name, int value) : base(name) {
			Value = value;
			Default = value;
		}

		public IList<string> Values { get; set; } = new string[0];
		public IList<Parameters> SubParams { get; set; } = new Parameters[0];

		/// <summary>
		/// An index outside SubParams, such as -1, yields null.
		/// </summary>
		public override Parameters GetSubParameters() =>
			Value >= 0 && Value < SubParams.Count ? SubParams[Value] : null;

		public string SelectedValue => Value >= 0 && Value < Values.Count ? Values[Value] : null;

		public override string StringValue {
			get => SelectedValue ?? "";
			set => Value = ChoiceUtils.IndexOf(Values, value);
		}

		/// <summary>
		/// Every sub-parameter set is refreshed, not only the chosen one, so switching the choice
		/// shows current values.
		/// </summary>
		public override void UpdateControlFromValue() {
			foreach (Parameters p in SubParams) {
				p.UpdateControlsFromValue();
			}
		}

		public override void SetValueFromControl() {
			foreach (Parameters p in SubParams) {
				p.SetValuesFromControl();
			}
		}

		public override void ResetValue() {
			Value = Default;
			foreach (Parameters p in SubParams) {
				p.ResetValues();
			}
		}

		public override void Clear() {
			// Clearing picks the first item, index 0, not the default, and clears every set.
			Value = 0;
			foreach (Parameters p in SubParams) {
				p.Clear();
			}
		}

		public override object Clone() {
			// MemberwiseClone shares the SubParams list, so it is replaced by clones to keep the
			// copy's sub-parameters separate.
			SingleChoiceWithSubParams result = (SingleChoiceWithSubParams) base.Clone();
			result.SubParams = SubParams.Select(p => (Parameters) p.Clone()).ToArray();
			return result;
		}
	}
}
