/*
 * Edits a list of strings as the lines of a multi-line text box. Value is joined with the platform
 * newline for display. The whole text is written back through StringValue rather than split here.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A multi-line text box, one string per line.
    /// </summary>
    [Serializable]
    public class MultiStringParamWf : MultiStringParam {
        [NonSerialized] private TextBox control;

        public MultiStringParamWf(string name, string[] value) : base(name, value) { }

        public override float Height => 100;

        public override void SetValueFromControl() {
            if (control != null) {
                StringValue = control.Text;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                // Each element goes on its own line, and an empty Value gives an empty box.
                control.Text = string.Join(Environment.NewLine, Value);
            }
        }

        public override object CreateControl() {
            // AcceptsReturn makes Enter start a new line instead of triggering the form's default
            // button.
            control = new TextBox {Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true};
            UpdateControlFromValue();
            return control;
        }
    }
}
