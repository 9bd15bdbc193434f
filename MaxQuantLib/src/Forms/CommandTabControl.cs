using System.Collections.Generic;
using System.Windows.Forms;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The content of one ribbon tab: command sections side by side from the left.
    /// </summary>
    public class CommandTabControl : Panel {
        public List<CommandSectionControl> Panels { get; } = new List<CommandSectionControl>();

        public CommandTabControl() {
            AutoScroll = true;
        }

        /// <summary>
        /// Re-lays out the sections (and the buttons inside them) in the given number of rows.
        /// </summary>
        public void Pack(int rows, int rowHeight, float sfx) {
            SuspendLayout();
            Controls.Clear();
            int x = 0;
            foreach (CommandSectionControl section in Panels) {
                section.Dock = DockStyle.None;
                section.Margin = new Padding(0);
                int w = section.Pack(rows, rowHeight, sfx);
                section.SetBounds(x, 0, w, section.Height);
                Controls.Add(section);
                x += w;
            }
            ResumeLayout(true);
        }
    }
}
