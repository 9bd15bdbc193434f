/*
 * Acts as a switch whose Value selects which of two sub-parameter sets GetSubParameters returns.
 * Syncing controls, resetting and clearing act on both sets whatever the current Value is. Clone
 * gives the copy its own clones of both sets, so editing the copy's sub-parameters leaves this
 * object unchanged.
 */
using System;

namespace BaseLibS.Param {
	/// <summary>
	/// A switch with one set of sub-parameters for each of its states.
	/// </summary>
	[Serializable]
	public class BoolWithSubParams : ParameterWithSubParams<bool> {
		public BoolWithSubParams(string name) : this(name, false) { }

		public BoolWithSubParams(string name, bool value) : base(name) {
			Value = value;
			Default = value;
		}

		public Parameters SubParamsTrue { get; set; } = new Parameters();
		public Parameters SubParamsFalse { get; set; } = new Parameters();

		public override Parameters GetSubParameters() => Value ? SubParamsTrue : SubParamsFalse;

		public override string StringValue {
			get => Value.ToString();
			set => Value = bool.Parse(value.Trim());
		}

		public override void UpdateControlFromValue() {
			SubParamsTrue.UpdateControlsFromValue();
			SubParamsFalse.UpdateControlsFromValue();
		}

		public override void SetValueFromControl() {
			SubParamsTrue.SetValuesFromControl();
			SubParamsFalse.SetValuesFromControl();
		}

		public override void ResetValue() {
			Value = Default;
			SubParamsTrue.ResetValues();
			SubParamsFalse.ResetValues();
		}

		public override void Clear() {
			Value = false;
			SubParamsTrue.Clear();
			SubParamsFalse.Clear();
		}

		public override object Clone() {
			// Both sets are replaced on the result so that the clone and the original do not share
			// sub-parameter objects.
			BoolWithSubParams result = (BoolWithSubParams) base.Clone();
			result.SubParamsTrue = (Parameters) SubParamsTrue.Clone();
			result.SubParamsFalse = (Parameters) SubParamsFalse.Clone();
			return result;
		}
	}
}
