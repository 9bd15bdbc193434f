using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BaseLib.Graphic;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// The maps of several runs side by side: one thumbnail (SmallMapControl) per selected run, each
    /// PlotWidth x PlotHeight pixels with the file name above it, in NRows rows (0: as many columns as fit
    /// the width). All thumbnails show the window defined on the MS map.
    /// </summary>
    public class MultiMapViewer : UserControl {
        /// <summary>
        /// Pixels between thumbnails, and the height of the file-name label above each one.
        /// </summary>
        private const int gap = 6;
        private const int labelHeight = 16;
        private readonly Panel panel;
        private readonly List<SmallMapControl> maps = new List<SmallMapControl>();
        private readonly List<Label> labels = new List<Label>();
        private bool[] selectedRuns;

        public ViewerControl ViewerControl { get; set; }
        public int NRows { get; set; }
        public int PlotWidth { get; set; } = 200;
        public int PlotHeight { get; set; } = 150;

        public MultiMapViewer() {
            panel = new Panel {Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White};
            Controls.Add(panel);
            // A fixed row count does not depend on the width, so only the automatic column count
            // needs a new layout.
            panel.Resize += (sender, args) => {
                if (NRows <= 0) {
                    LayoutMaps();
                }
            };
        }

        /// <summary>
        /// The thumbnails are built when the viewer is first shown with runs loaded.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // The thumbnails are built lazily, once there are runs to show.
            if (Visible && maps.Count == 0 && FileNames.Length > 0) {
                RefreshPlot();
            }
        }

        /// <summary>
        /// Never null; empty without a session.
        /// </summary>
        private string[] FileNames {
            get {
                if (ViewerControl?.ServerSession == null) {
                    return new string[0];
                }
                return ViewerControl.ServerSession.GetFilenames() ?? new string[0];
            }
        }

        /// <summary>
        /// Builds the thumbnails anew for the selected runs and recomputes their values.
        /// </summary>
        public void RefreshPlot() {
            string[] names = FileNames;
            // The selection resets to all runs the first time and whenever the number of runs
            // changes.
            if (selectedRuns == null || selectedRuns.Length != names.Length) {
                selectedRuns = new bool[names.Length];
                for (int i = 0; i < selectedRuns.Length; i++) {
                    selectedRuns[i] = true;
                }
            }
            panel.SuspendLayout();
            // Clearing the panel's Controls does not dispose them, so the old thumbnails and
            // labels are disposed first.
            foreach (Control c in maps) {
                c.Dispose();
            }
            foreach (Control c in labels) {
                c.Dispose();
            }
            maps.Clear();
            labels.Clear();
            panel.Controls.Clear();
            for (int i = 0; i < names.Length; i++) {
                if (!selectedRuns[i]) {
                    continue;
                }
                // RunIndex is the index in the full file list, not the position among the
                // thumbnails shown.
                SmallMapControl map = new SmallMapControl {ViewerControl = ViewerControl, RunIndex = i, BackColor = Color.White};
                Label label = new Label {
                    Text = Path.GetFileNameWithoutExtension(names[i]), AutoEllipsis = true, TextAlign = ContentAlignment.MiddleCenter
                };
                maps.Add(map);
                labels.Add(label);
                panel.Controls.Add(map);
                panel.Controls.Add(label);
            }
            LayoutMaps();
            panel.ResumeLayout(true);
            Invalidate(true);
        }

        private void LayoutMaps() {
            int n = maps.Count;
            if (n == 0) {
                return;
            }
            // With NRows set, there are ceil(n / NRows) columns: 7 maps in 3 rows give 3 columns.
            // Otherwise the count is as many as fit the width, at least one: (650 - 6) / (200 + 6)
            // = 3.
            int cols = NRows > 0 ? (n + NRows - 1) / NRows : Math.Max(1, (panel.ClientSize.Width - gap) / (PlotWidth + gap));
            // AutoScrollPosition is negative when scrolled, so adding it places the controls
            // relative to the scrolled view.
            Point scroll = panel.AutoScrollPosition;
            for (int k = 0; k < n; k++) {
                int col = k % cols;
                int row = k / cols;
                int x = gap + col * (PlotWidth + gap) + scroll.X;
                // Each row takes the label, the plot and a gap: 16 + 150 + 6 = 172 px.
                int y = gap + row * (PlotHeight + labelHeight + gap) + scroll.Y;
                labels[k].SetBounds(x, y, PlotWidth, labelHeight);
                maps[k].SetBounds(x, y + labelHeight, PlotWidth, PlotHeight);
            }
        }

        /// <summary>
        /// This uses the same rule as LayoutMaps, but with at least one map so it is never zero.
        /// </summary>
        private int Columns {
            get {
                int n = Math.Max(1, maps.Count);
                return NRows > 0 ? (n + NRows - 1) / NRows : Math.Max(1, (panel.ClientSize.Width - gap) / (PlotWidth + gap));
            }
        }

        private int Rows {
            get {
                int n = Math.Max(1, maps.Count);
                return (n + Columns - 1) / Columns;
            }
        }

        public void ZoomIn() {
            // Scales by 1.25: 200 x 150 becomes 250 x 188.
            PlotWidth = (int) Math.Round(PlotWidth * 1.25);
            PlotHeight = (int) Math.Round(PlotHeight * 1.25);
        }

        public void ZoomOut() {
            // Scales down by 1.25, to no less than 20 px: 200 x 150 becomes 160 x 120.
            PlotWidth = Math.Max(20, (int) Math.Round(PlotWidth / 1.25));
            PlotHeight = Math.Max(20, (int) Math.Round(PlotHeight / 1.25));
        }

        /// <summary>
        /// Makes the plots as wide as fits the visible width for the current number of columns.
        /// </summary>
        public void FitWidth() {
            int cols = Columns;
            // For width 650 and 3 columns: (650 - 6) / 3 - 6 = 208, at least 20.
            PlotWidth = Math.Max(20, (panel.ClientSize.Width - gap) / cols - gap);
        }

        /// <summary>
        /// Makes the plots as high as fits the visible height for the current number of rows.
        /// </summary>
        public void FitHeight() {
            int rows = Rows;
            // For height 500 and 2 rows: (500 - 6) / 2 - 6 - 16 = 225, at least 20.
            PlotHeight = Math.Max(20, (panel.ClientSize.Height - gap) / rows - gap - labelHeight);
        }

        public void InvalidateImages() {
            foreach (SmallMapControl map in maps) {
                map.InvalidateImage();
            }
        }

        /// <summary>
        /// Lets the user choose the runs to show.
        /// </summary>
        public void SelectFiles() {
            string[] names = FileNames;
            if (names.Length == 0) {
                return;
            }
            if (selectedRuns == null || selectedRuns.Length != names.Length) {
                selectedRuns = new bool[names.Length];
                for (int i = 0; i < selectedRuns.Length; i++) {
                    selectedRuns[i] = true;
                }
            }
            using (Form form = new Form {
                Text = "Select files", Size = new Size(400, 450), StartPosition = FormStartPosition.CenterParent
            }) {
                CheckedListBox list = new CheckedListBox {Dock = DockStyle.Fill, CheckOnClick = true};
                for (int i = 0; i < names.Length; i++) {
                    // List items follow the order of names, so item i maps back to
                    // selectedRuns[i].
                    list.Items.Add(Path.GetFileName(names[i]), selectedRuns[i]);
                }
                Button ok = new Button {Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom};
                form.Controls.Add(list);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                // Closing the dialog without OK keeps the previous selection.
                if (form.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                for (int i = 0; i < names.Length; i++) {
                    selectedRuns[i] = list.GetItemChecked(i);
                }
            }
            // The thumbnails are rebuilt to match the new selection.
            RefreshPlot();
        }

        public void SaveImage() {
            ExportGraphics.ExportGraphic(panel, "MultiMap");
        }
    }
}
