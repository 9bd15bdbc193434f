/*
 * Edits a choice that has its own sub-parameters for each item. A drop-down sits at the top, and
 * beneath it one nested ParameterPanel per item shares the same space; only the panel for the
 * selected index is visible. The copy methods handle the drop-down, then defer to the base class.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A drop-down list above the sub-parameters that belong to the chosen item.
    /// </summary>
    [Serializable]
    public class SingleChoiceWithSubParamsWf : SingleChoiceWithSubParams {
        [NonSerialized] private ComboBox comboBox;

        public SingleChoiceWithSubParamsWf(string name, int value) : base(name, value) { }

        /// <summary>
        /// Reserves 30 for the drop-down plus the tallest sub-parameter set, since all panels share
        /// one area; with no sub-parameters the height is 30.
        /// </summary>
        public override float Height {
            get {
                float max = 0;
                foreach (Parameters p in SubParams) {
                    max = Math.Max(max, WinFormsParameterFactory.GetHeight(p));
                }
                return 30 + max;
            }
        }

        public override void SetValueFromControl() {
            if (comboBox != null) {
                Value = comboBox.SelectedIndex;
            }
            base.SetValueFromControl();
        }

        public override void UpdateControlFromValue() {
            if (comboBox != null) {
                comboBox.SelectedIndex = Value >= 0 && Value < comboBox.Items.Count ? Value : -1;
            }
            base.UpdateControlFromValue();
        }

        public override object CreateControl() {
            comboBox = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top};
            comboBox.Items.AddRange(Values.Cast<object>().ToArray());
            Panel panel = new Panel();
            ParameterPanel[] subPanels = new ParameterPanel[SubParams.Count];
            for (int i = 0; i < subPanels.Length; i++) {
                // Visibility starts from Value, so the matching panel shows even before the
                // selection is set below.
                subPanels[i] = new ParameterPanel {Dock = DockStyle.Fill, Collapsible = false, Visible = i == Value};
                // Each nested panel uses the parent's name width and takes the remainder of the
                // total as its own total.
                subPanels[i].Init(SubParams[i], ParamNameWidth, (int) (TotalWidth - ParamNameWidth));
                panel.Controls.Add(subPanels[i]);
            }
            // Switches panels on every selection change, and an index of -1 hides them all.
            comboBox.SelectedIndexChanged += (s, e) => {
                for (int i = 0; i < subPanels.Length; i++) {
                    subPanels[i].Visible = i == comboBox.SelectedIndex;
                }
            };
            // Set after the handler is attached, so a change here also runs the handler and aligns
            // the panels. An out-of-range Value selects nothing.
            comboBox.SelectedIndex = Value >= 0 && Value < comboBox.Items.Count ? Value : -1;
            // The drop-down is added after the Fill panels, so it claims its top strip first and
            // the panels fill the rest.
            panel.Controls.Add(comboBox);
            return panel;
        }
    }
}
