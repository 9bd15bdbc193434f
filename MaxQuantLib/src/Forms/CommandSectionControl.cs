/*
 * Lays out the toolbar items of one command section in a set number of rows, with a grey caption
 * under them and a separator line on the right. Pack throws away the previous row strips, spreads
 * Buttons evenly over new ToolStrip rows and sizes the control to the widest row or the caption.
 * The width it returns is the step CommandTabControl uses to place the next section.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// A titled section of a ribbon-like command bar: its buttons in a few rows above the title.
    /// Changes to Buttons show after the owning CommandTabControl's Pack.
    /// </summary>
    public class CommandSectionControl : UserControl {
        public List<ToolStripItem> Buttons { get; } = new List<ToolStripItem>();
        private readonly List<ToolStrip> strips = new List<ToolStrip>();
        private readonly Label titleLabel;

        public CommandSectionControl() {
            titleLabel = new Label {
                Dock = DockStyle.Bottom,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = SystemColors.GrayText,
                AutoSize = false
            };
            Controls.Add(titleLabel);
            BackColor = SystemColors.Control;
        }

        public override string Text {
            get => base.Text;
            set {
                base.Text = value;
                // The null check covers any Text set that happens before the constructor has
                // assigned titleLabel.
                if (titleLabel != null) {
                    titleLabel.Text = value;
                }
            }
        }

        /// <summary>
        /// Lays the buttons out in the given number of rows, each rowHeight high (times sfx), and
        /// returns the width the section needs.
        /// </summary>
        public int Pack(int rows, int rowHeight, float sfx) {
            SuspendLayout();
            // Clearing Items first detaches the shared Buttons, so disposing the old strip does
            // not dispose them and they can go into the new strips.
            foreach (ToolStrip s in strips) {
                s.Items.Clear();
                Controls.Remove(s);
                s.Dispose();
            }
            strips.Clear();
            int h = (int) Math.Round(rowHeight * sfx);
            rows = Math.Max(1, rows);
            // perRow is the ceiling of Buttons.Count / rows: 7 buttons in 3 rows gives (7 + 2) / 3
            // = 3, so the rows hold 3, 3 and 1; with fewer buttons than rows the later strips stay
            // empty.
            int perRow = Math.Max(1, (Buttons.Count + rows - 1) / rows);
            int width = 0;
            for (int r = 0; r < rows; r++) {
                ToolStrip strip = new ToolStrip {
                    Dock = DockStyle.None,
                    GripStyle = ToolStripGripStyle.Hidden,
                    LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
                    RenderMode = ToolStripRenderMode.System,
                    BackColor = BackColor,
                    AutoSize = true,
                    Location = new Point(2, 2 + r * h),
                    CanOverflow = false
                };
                for (int i = r * perRow; i < Math.Min(Buttons.Count, (r + 1) * perRow); i++) {
                    strip.Items.Add(Buttons[i]);
                }
                strips.Add(strip);
                Controls.Add(strip);
                width = Math.Max(width, strip.PreferredSize.Width);
            }
            // The caption is h - 4 high when that exceeds 10, otherwise 14: rowHeight 24 and sfx
            // 1.25 give h = 30 and a caption 26 high, so 3 rows make the section 90 + 26 + 4 = 120
            // high.
            titleLabel.Height = h - 4 > 10 ? h - 4 : 14;
            int titleWidth = TextRenderer.MeasureText(Text ?? "", titleLabel.Font).Width;
            width = Math.Max(width, titleWidth) + 6;
            Height = rows * h + titleLabel.Height + 4;
            Width = width;
            ResumeLayout(true);
            return width;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen p = new Pen(SystemColors.ControlDark)) {
                // A vertical line one pixel inside the right edge separates this section from the
                // next one placed beside it.
                e.Graphics.DrawLine(p, Width - 1, 3, Width - 1, Height - 4);
            }
        }
    }
}
