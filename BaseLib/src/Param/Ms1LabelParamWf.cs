/*
 * Edits one set of chosen labels per channel. CreateControl lays out one checked list per channel
 * side by side, each listing all labels in Values. Value holds, per channel, the indices of the
 * checked labels. UpdateControlFromValue sets the checks from Value, and SetValueFromControl
 * rebuilds Value from the checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// One list of check boxes per label channel (light, medium, heavy, ...), each listing all
    /// labels.
    /// </summary>
    [Serializable]
    public class Ms1LabelParamWf : Ms1LabelParam {
        [NonSerialized] private CheckedListBox[] lists;

        public Ms1LabelParamWf(string name, int[][] value) : base(name, value) { }

        public override float Height => 150;

        public override void SetValueFromControl() {
            if (lists == null) {
                return;
            }
            // There is one array per list, in list order. CheckedIndices come in ascending order,
            // so checking labels 2 and then 0 in the first list gives [0, 2] as its entry.
            int[][] result = new int[lists.Length][];
            for (int i = 0; i < lists.Length; i++) {
                List<int> x = new List<int>();
                foreach (int j in lists[i].CheckedIndices) {
                    x.Add(j);
                }
                result[i] = x.ToArray();
            }
            Value = result;
        }

        public override void UpdateControlFromValue() {
            if (lists == null) {
                return;
            }
            // Only as many channels as both lists and Value have are updated; any further lists
            // keep their checks.
            for (int i = 0; i < lists.Length && i < Value.Length; i++) {
                for (int j = 0; j < lists[i].Items.Count; j++) {
                    lists[i].SetItemChecked(j, Value[i].Contains(j));
                }
            }
        }

        public override object CreateControl() {
            // The table always gets at least one column, but the number of lists follows
            // Multiplicity itself, so with zero channels the table holds no list.
            int n = Math.Max(1, Multiplicity);
            TableLayoutPanel table = new TableLayoutPanel {ColumnCount = n, RowCount = 1};
            lists = new CheckedListBox[Multiplicity];
            for (int i = 0; i < n; i++) {
                // Columns get equal shares, so three channels get about 33.3 percent each.
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / n));
            }
            for (int i = 0; i < lists.Length; i++) {
                lists[i] = new CheckedListBox {Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false};
                lists[i].Items.AddRange(Values.Cast<object>().ToArray());
                table.Controls.Add(lists[i], i, 0);
            }
            // Runs only after every list exists and is filled, because it sets checks by item
            // index.
            UpdateControlFromValue();
            return table;
        }
    }
}
