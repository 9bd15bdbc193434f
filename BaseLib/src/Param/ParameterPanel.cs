/*
 * Builds a scrollable editor for a Parameters object. Init clears the panel, then for each group
 * adds a bold header button (only for named groups) and a two-column table of name labels and
 * parameter controls to a single top-down flow. Each parameter's CreateControl is called here, so
 * parameters hold the controls of the latest Init. SetParameters later copies those controls'
 * contents back through Parameters. The sub-parameter editors reuse this class with Collapsible
 * turned off.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Param;

namespace BaseLib.Param {
    /// <summary>
    /// Edits a set of parameters: per group an optional heading (a click collapses or expands the
    /// group when Collapsible), then one row per visible parameter with its name on the left and
    /// the parameter's control on the right. Parameters that have no control show their value as
    /// text.
    /// </summary>
    public class ParameterPanel : Panel {
        /// <summary>
        /// One tooltip serves all labels of this panel and is disposed with it.
        /// </summary>
        private readonly ToolTip toolTip = new ToolTip();
        public Parameters Parameters { get; private set; }
        public bool Collapsible { get; set; } = true;
        public bool CollapsedDefault { get; set; }
        public float ParamNameWidth { get; private set; } = 250;
        public int TotalWidth { get; private set; } = 750;

        public ParameterPanel() {
            // Lets the auto-sized flow grow beyond the panel and be scrolled.
            AutoScroll = true;
        }

        public void Init(Parameters parameters) {
            Init(parameters, 250, 750);
        }

        /// <summary>
        /// The widths are stored before any table is built, because CreateGroupTable reads them.
        /// </summary>
        public void Init(Parameters parameters, float paramNameWidth, int totalWidth) {
            Parameters = parameters;
            ParamNameWidth = paramNameWidth;
            TotalWidth = totalWidth;
            // Layout is suspended so that adding many controls triggers a single layout pass at
            // the end.
            SuspendLayout();
            Controls.Clear();
            // With no parameters the panel stays empty, and ResumeLayout still runs to balance the
            // suspend.
            if (parameters == null) {
                ResumeLayout(true);
                return;
            }
            // A top-down flow without wrapping stacks headers and tables in one column, and
            // auto-sizing gives the flow the height of its contents.
            FlowLayoutPanel flow = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new Point(0, 0),
                Margin = new Padding(0)
            };
            for (int i = 0; i < parameters.GroupCount; i++) {
                ParameterGroup group = parameters.GetGroup(i);
                TableLayoutPanel table = CreateGroupTable(group);
                // Unnamed groups get no header, so they cannot be collapsed and their table stays
                // visible.
                if (!string.IsNullOrEmpty(group.Name)) {
                    // A group starts collapsed only when collapsing is allowed and either the
                    // group or the panel default asks for it.
                    bool collapsed = Collapsible && (group.Collapsed || CollapsedDefault);
                    Button header = new Button {
                        Text = (Collapsible ? (collapsed ? "+ " : "\u2212 ") : "") + group.Name,
                        TextAlign = ContentAlignment.MiddleLeft,
                        FlatStyle = FlatStyle.Flat,
                        Width = totalWidth,
                        Height = 24,
                        Margin = new Padding(0, 2, 0, 2),
                        Font = new Font(Font, FontStyle.Bold)
                    };
                    header.FlatAppearance.BorderSize = 0;
                    // The table is hidden rather than removed, so its controls keep their
                    // contents.
                    table.Visible = !collapsed;
                    if (Collapsible) {
                        // Toggling visibility lets the auto-sized flow shrink or grow, and the
                        // header text is rebuilt to match.
                        header.Click += (s, e) => {
                            table.Visible = !table.Visible;
                            header.Text = (table.Visible ? "\u2212 " : "+ ") + group.Name;
                        };
                    }
                    flow.Controls.Add(header);
                }
                flow.Controls.Add(table);
            }
            Controls.Add(flow);
            ResumeLayout(true);
        }

        private TableLayoutPanel CreateGroupTable(ParameterGroup group) {
            TableLayoutPanel table = new TableLayoutPanel {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ParamNameWidth));
            // The control column gets what is left of the total width, but at least 50: 750 and
            // 250 give 500, while 280 and 250 give 50.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(50, TotalWidth - ParamNameWidth)));
            int row = 0;
            foreach (Parameter p in group.ParameterList) {
                // Hidden parameters get neither a row nor a control.
                if (!p.Visible) {
                    continue;
                }
                Label label = new Label {
                    Text = p.Name,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.TopLeft,
                    Padding = new Padding(0, 5, 0, 0)
                };
                if (!string.IsNullOrEmpty(p.Help)) {
                    toolTip.SetToolTip(label, p.Help);
                }
                // A parameter whose CreateControl returns no Control shows its StringValue in a
                // label instead.
                Control c = p.CreateControl() as Control ?? new Label {
                    Text = p.StringValue,
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                c.Dock = DockStyle.Fill;
                c.Margin = new Padding(0, 1, 3, 1);
                // Each row is at least 20 high; GetHeight in the factory adds up the same minimums
                // plus the margins.
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(20, p.Height)));
                table.Controls.Add(label, 0, row);
                table.Controls.Add(c, 1, row);
                row++;
            }
            // Set from the number of visible parameters, which can be fewer than the group's list.
            table.RowCount = row;
            return table;
        }

        /// <summary>
        /// Copies the values shown in the controls into the parameters.
        /// </summary>
        public void SetParameters() {
            // Does nothing before the first Init that receives parameters.
            Parameters?.SetValuesFromControl();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                toolTip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
