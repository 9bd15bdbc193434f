/*
 * Shows a boolean parameter as a check box with two nested parameter panels beneath it, one for
 * the sub-parameters of true and one for those of false. Only the panel that matches the box is
 * visible, and it switches as the box changes. The copy methods move Value from or into the box,
 * then defer to the base class.
 */
using System;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A check box above the sub-parameters that belong to its state.
    /// </summary>
    [Serializable]
    public class BoolWithSubParamsWf : BoolWithSubParams {
        [NonSerialized] private CheckBox checkBox;

        public BoolWithSubParamsWf(string name, bool value) : base(name, value) { }

        /// <summary>
        /// Reserves 28 for the check-box row plus the taller of the two sub-parameter sets, since
        /// both panels share the same space; sets that need 100 and 60 give 128.
        /// </summary>
        public override float Height =>
            28 + Math.Max(WinFormsParameterFactory.GetHeight(SubParamsTrue), WinFormsParameterFactory.GetHeight(SubParamsFalse));

        public override void SetValueFromControl() {
            if (checkBox != null) {
                Value = checkBox.Checked;
            }
            base.SetValueFromControl();
        }

        public override void UpdateControlFromValue() {
            if (checkBox != null) {
                checkBox.Checked = Value;
            }
            base.UpdateControlFromValue();
        }

        public override object CreateControl() {
            checkBox = new CheckBox {Checked = Value, Dock = DockStyle.Top, Height = 24};
            ParameterPanel truePanel = new ParameterPanel {Dock = DockStyle.Fill, Collapsible = false};
            // The nested panel keeps the parent's name width and takes what remains of the total
            // as its own total; 750 and 250 give a nested total of 500.
            truePanel.Init(SubParamsTrue, ParamNameWidth, (int) (TotalWidth - ParamNameWidth));
            ParameterPanel falsePanel = new ParameterPanel {Dock = DockStyle.Fill, Collapsible = false};
            falsePanel.Init(SubParamsFalse, ParamNameWidth, (int) (TotalWidth - ParamNameWidth));
            truePanel.Visible = Value;
            falsePanel.Visible = !Value;
            // Visibility follows the box at once, before any value is copied back into the
            // parameter.
            checkBox.CheckedChanged += (s, e) => {
                truePanel.Visible = checkBox.Checked;
                falsePanel.Visible = !checkBox.Checked;
            };
            Panel panel = new Panel();
            // The Fill panels are added before the Top-docked check box, so the box claims the top
            // strip and the panels fill what is left.
            panel.Controls.Add(truePanel);
            panel.Controls.Add(falsePanel);
            panel.Controls.Add(checkBox);
            return panel;
        }
    }
}
