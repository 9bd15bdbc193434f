/*
 * Edits a string in a plain text box. Null shows as an empty box, and reading back stores the box
 * text, so a null value becomes "" once SetValueFromControl runs.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    [Serializable]
    public class StringParamWf : StringParam {
        [NonSerialized] private TextBox control;

        public StringParamWf(string name, string value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (control != null) {
                Value = control.Text;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                control.Text = Value ?? "";
            }
        }

        public override object CreateControl() {
            return control = new TextBox {Text = Value ?? ""};
        }
    }
}
