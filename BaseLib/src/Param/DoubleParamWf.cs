/*
 * Edits a double in a text box. Parsing ignores the system locale, so a point is always the
 * decimal separator. SetValueFromControl keeps the old value when the text fails to parse.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A text box for a number; text that is no number turns red and leaves the value unchanged.
    /// </summary>
    [Serializable]
    public class DoubleParamWf : DoubleParam {
        [NonSerialized] private TextBox control;

        public DoubleParamWf(string name, double value) : base(name, value) { }

        /// <summary>
        /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
        /// separator, so " 1.5e3 " gives 1500 and "1,5" fails.
        /// </summary>
        private static bool TryParse(string s, out double x) {
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x);
        }

        public override void SetValueFromControl() {
            if (control != null && TryParse(control.Text, out double x)) {
                Value = x;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                control.Text = StringValue;
            }
        }

        public override object CreateControl() {
            control = new TextBox {Text = StringValue};
            // Only the text colour changes here; the value changes only when SetValueFromControl
            // is called. The initial text is set before this handler is attached, so it is not
            // checked until the first edit.
            control.TextChanged += (s, e) =>
                control.ForeColor = TryParse(control.Text, out double _) ? SystemColors.WindowText : Color.Red;
            return control;
        }
    }
}
