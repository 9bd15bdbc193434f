/*
 * Binds a boolean parameter to a check box. CreateControl makes the box and keeps it, and the two
 * copy methods move the value between box and parameter; they do nothing until a box exists.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    [Serializable]
    public class BoolParamWf : BoolParam {
        /// <summary>
        /// NonSerialized, so the parameter serializes without its control; after deserialization
        /// this stays null until CreateControl runs again.
        /// </summary>
        [NonSerialized] private CheckBox control;

        public BoolParamWf(string name, bool value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (control != null) {
                Value = control.Checked;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                control.Checked = Value;
            }
        }

        public override object CreateControl() {
            return control = new CheckBox {Checked = Value};
        }
    }
}
