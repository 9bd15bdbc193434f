/*
 * Edits an integer with a spin box whose range covers every int, so any stored value can be shown
 * and any entry can be cast back.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    [Serializable]
    public class IntParamWf : IntParam {
        [NonSerialized] private NumericUpDown control;

        public IntParamWf(string name, int value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (control != null) {
                // NumericUpDown holds a decimal; because its range is limited to int, this cast
                // cannot overflow.
                Value = (int) control.Value;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                control.Value = Value;
            }
        }

        public override object CreateControl() {
            // Minimum and Maximum are assigned before Value in the initializer, so a value outside
            // the control's default range of 0 to 100 does not throw.
            return control = new NumericUpDown {Minimum = int.MinValue, Maximum = int.MaxValue, Value = Value};
        }
    }
}
