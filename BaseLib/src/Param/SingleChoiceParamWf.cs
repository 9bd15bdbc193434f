/*
 * Edits one chosen index as a drop-down list of Values. The list style prevents typed text, so the
 * selection is always an item or none.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    [Serializable]
    public class SingleChoiceParamWf : SingleChoiceParam {
        [NonSerialized] private ComboBox control;

        public SingleChoiceParamWf(string name, int value) : base(name, value) { }

        public override void SetValueFromControl() {
            if (control != null) {
                // With nothing selected, this stores -1.
                Value = control.SelectedIndex;
            }
        }

        public override void UpdateControlFromValue() {
            if (control != null) {
                // An index outside the items clears the selection instead of throwing; Value 5
                // with 3 items shows nothing.
                control.SelectedIndex = Value >= 0 && Value < control.Items.Count ? Value : -1;
            }
        }

        public override object CreateControl() {
            control = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList};
            control.Items.AddRange(Values.Cast<object>().ToArray());
            UpdateControlFromValue();
            return control;
        }
    }
}
