/*
 * Edits a set of chosen indices as a checked list of Values. When the parameter has named presets,
 * a context menu lists them. Picking a preset applies it through SelectDefault and then redraws
 * the checks from Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// A list of check boxes, one per choice. Its context menu offers the named presets, each of
    /// which checks its items (and only those).
    /// </summary>
    [Serializable]
    public class MultiChoiceParamWf : MultiChoiceParam {
        [NonSerialized] private CheckedListBox control;

        public MultiChoiceParamWf(string name, int[] value) : base(name, value) { }

        /// <summary>
        /// Allows about 18 per item plus 8, kept between 60 and 200: 5 items give 98, 2 give 60,
        /// and 20 give 200.
        /// </summary>
        public override float Height => Math.Min(200, Math.Max(60, 18 * Values.Count + 8));

        public override void SetValueFromControl() {
            if (control != null) {
                List<int> result = new List<int>();
                // CheckedIndices are in ascending order, so Value comes out sorted whatever order
                // the boxes were ticked in.
                foreach (int i in control.CheckedIndices) {
                    result.Add(i);
                }
                Value = result.ToArray();
            }
        }

        public override void UpdateControlFromValue() {
            if (control == null) {
                return;
            }
            for (int i = 0; i < control.Items.Count; i++) {
                // Every item not in Value is unchecked, so the list shows Value exactly.
                control.SetItemChecked(i, Value.Contains(i));
            }
        }

        public override object CreateControl() {
            control = new CheckedListBox {CheckOnClick = true, IntegralHeight = false};
            control.Items.AddRange(Values.Cast<object>().ToArray());
            UpdateControlFromValue();
            if (DefaultSelectorNames.Count > 0) {
                ContextMenuStrip menu = new ContextMenuStrip();
                foreach (string name in DefaultSelectorNames) {
                    // Each foreach pass has its own name variable, so each menu item applies its
                    // own preset.
                    menu.Items.Add(name, null, (sender, args) => {
                        SelectDefault(name);
                        // Redraws the check boxes from Value once the preset has been applied.
                        UpdateControlFromValue();
                    });
                }
                control.ContextMenuStrip = menu;
            }
            return control;
        }
    }
}
