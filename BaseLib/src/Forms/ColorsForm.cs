/*
 * Draws the current ColorScale as a gradient interpolated column by column, with triangle markers
 * for its stops, and rebuilds the positions and colors arrays on each edit before handing them to
 * ColorScale.SetColors. Painting and hit testing share one geometry: a 10-pixel margin on each
 * side, a bar height of the panel height minus 40 (at least 10), and StopX to turn a position in
 * [0, 1] into a pixel. The first and last stops can be recolored but not removed, and a new stop
 * is never inserted as the first or last one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;

namespace BaseLib.Forms {
    /// <summary>
    /// Edits a color scale: the gradient is shown as a bar with its color stops below it; a click
    /// on a stop picks a new color for it, a double click on the bar adds a stop there, a right
    /// click on a stop removes it. Preset gradients and a logarithmic scale can be chosen. Every
    /// change goes to ColorScale at once (which notifies its listeners).
    /// </summary>
    public class ColorsForm : Form {
        /// <summary>
        /// Created with the form and never replaced; every edit below calls SetColors on this
        /// instance.
        /// </summary>
        public ColorScale ColorScale { get; } = new ColorScale();
        private readonly Panel bar;
        private const int margin = 10;

        /// <summary>
        /// Each preset pairs ascending positions from 0 to 1 with one color per position, the same
        /// shape the form passes to SetColors everywhere else.
        /// </summary>
        private static readonly (string name, double[] positions, Color2[] colors)[] presets = {
            ("Rainbow", new[] {0, 0.1, 0.35, 0.6, 0.8, 1},
                new[] {Color2.White, Color2.PowderBlue, Color2.Blue, Color2.FromArgb(0, 180, 0), Color2.Yellow, Color2.Red}),
            ("Grey", new[] {0.0, 1}, new[] {Color2.White, Color2.Black}),
            ("Heat", new[] {0, 0.33, 0.66, 1}, new[] {Color2.Black, Color2.Red, Color2.Yellow, Color2.White}),
            ("Blue-white-red", new[] {0, 0.5, 1}, new[] {Color2.Blue, Color2.White, Color2.Red})
        };

        public ColorsForm() {
            Text = "Colors";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 130);
            bar = new Panel {Dock = DockStyle.Fill, BackColor = Color.White};
            // Panel.DoubleBuffered is protected, so it is set through reflection to stop the
            // column-by-column gradient from flickering; if the property is not found the call is
            // skipped.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.NonPublic |
                                                         System.Reflection.BindingFlags.Instance)?.SetValue(bar, true);
            bar.Paint += (s, e) => PaintBar(e.Graphics);
            bar.Resize += (s, e) => bar.Invalidate();
            bar.MouseClick += BarMouseClick;
            bar.MouseDoubleClick += BarMouseDoubleClick;
            FlowLayoutPanel top = new FlowLayoutPanel {Dock = DockStyle.Top, Height = 30};
            ComboBox presetBox = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Width = 140};
            foreach (var p in presets) {
                presetBox.Items.Add(p.name);
            }
            presetBox.SelectedIndexChanged += (s, e) => {
                var p = presets[presetBox.SelectedIndex];
                ColorScale.SetColors(p.positions, p.colors);
                bar.Invalidate();
            };
            CheckBox logBox = new CheckBox {Text = "Logarithmic", Checked = ColorScale.IsLogarithmic, AutoSize = true};
            logBox.CheckedChanged += (s, e) => {
                ColorScale.IsLogarithmic = logBox.Checked;
                ColorScale.SetColors(ColorScale.Positions, ColorScale.Colors);
            };
            Button close = new Button {Text = "Close", DialogResult = DialogResult.OK};
            top.Controls.AddRange(new Control[] {presetBox, logBox, close});
            Controls.Add(bar);
            Controls.Add(top);
            // Escape closes the form through the Close button.
            CancelButton = close;
        }

        /// <summary>
        /// At least 1, so that positions never map onto an empty bar and the division in the
        /// double-click handler never divides by zero; a 360-pixel panel gives 340.
        /// </summary>
        private int BarWidth => Math.Max(1, bar.Width - 2 * margin);
        /// <summary>
        /// Example: position 0.5 on a 340-pixel bar gives 10 + 170 = 180.
        /// </summary>
        private int StopX(double position) => margin + (int) Math.Round(position * BarWidth);

        private void PaintBar(Graphics g) {
            g.Clear(bar.BackColor);
            // Leaves 40 pixels under the gradient for the stop markers and the range text.
            int h = Math.Max(10, bar.Height - 40);
            double[] positions = ColorScale.Positions;
            Color2[] colors = ColorScale.Colors;
            for (int x = 0; x < BarWidth; x++) {
                // t runs from 0 at the first column to 1 at the last, so both end colors appear
                // exactly.
                double t = x / (double) Math.Max(1, BarWidth - 1);
                using (Pen p = new Pen(GetColor(positions, colors, t).ToColor())) {
                    g.DrawLine(p, margin + x, 5, margin + x, 5 + h);
                }
            }
            g.DrawRectangle(Pens.Black, margin, 5, BarWidth, h);
            for (int i = 0; i < positions.Length; i++) {
                int x = StopX(positions[i]);
                // Upward triangle 12 pixels wide under the stop; StopAt uses the same half-width
                // of 6 for hits.
                Point[] tri = {new Point(x, 7 + h), new Point(x - 6, 19 + h), new Point(x + 6, 19 + h)};
                using (Brush b = new SolidBrush(colors[i].ToColor())) {
                    g.FillPolygon(b, tri);
                }
                g.DrawPolygon(Pens.Black, tri);
            }
            string range = ColorScale.Min.ToString("g4") + " \u2013 " + ColorScale.Max.ToString("g4") +
                           (ColorScale.IsLogarithmic ? " (log)" : "");
            g.DrawString(range, Font, Brushes.Black, margin, 22 + h);
        }

        /// <summary>
        /// Linear interpolation, channel by channel in ARGB and truncated to int, between the two
        /// stops around t; a t outside the stops takes the nearest end color. Example: stops 0
        /// white and 1 black at t 0.5 give (255, 127, 127, 127). The 1e-12 floor keeps two stops at
        /// the same position from dividing by zero. Needs at least one stop and ascending
        /// positions.
        /// </summary>
        private static Color2 GetColor(double[] positions, Color2[] colors, double t) {
            if (t <= positions[0]) {
                return colors[0];
            }
            for (int i = 1; i < positions.Length; i++) {
                if (t <= positions[i]) {
                    double w = (t - positions[i - 1]) / Math.Max(1e-12, positions[i] - positions[i - 1]);
                    Color2 a = colors[i - 1];
                    Color2 b = colors[i];
                    return Color2.FromArgb((int) (a.A + (b.A - a.A) * w), (int) (a.R + (b.R - a.R) * w),
                        (int) (a.G + (b.G - a.G) * w), (int) (a.B + (b.B - a.B) * w));
                }
            }
            return colors[colors.Length - 1];
        }

        /// <summary>
        /// Returns the first stop whose marker lies within 6 pixels horizontally, or -1; only
        /// points at or below the bottom edge of the gradient count, and where markers overlap the
        /// lower index wins.
        /// </summary>
        private int StopAt(int x, int y) {
            int h = Math.Max(10, bar.Height - 40);
            if (y < 5 + h) {
                return -1;
            }
            double[] positions = ColorScale.Positions;
            for (int i = 0; i < positions.Length; i++) {
                if (Math.Abs(StopX(positions[i]) - x) <= 6) {
                    return i;
                }
            }
            return -1;
        }

        private void BarMouseClick(object sender, MouseEventArgs e) {
            int i = StopAt(e.X, e.Y);
            if (i < 0) {
                return;
            }
            double[] positions = ColorScale.Positions;
            Color2[] colors = ColorScale.Colors;
            if (e.Button == MouseButtons.Right) {
                // Right clicks on the end stops are ignored, so removal only ever takes interior
                // stops.
                if (i == 0 || i == positions.Length - 1) {
                    return;
                }
                // Copies every stop except index i into arrays one element shorter.
                double[] p2 = new double[positions.Length - 1];
                Color2[] c2 = new Color2[colors.Length - 1];
                for (int j = 0, k = 0; j < positions.Length; j++) {
                    if (j != i) {
                        p2[k] = positions[j];
                        c2[k++] = colors[j];
                    }
                }
                ColorScale.SetColors(p2, c2);
            } else {
                ColorDialog dialog = new ColorDialog {Color = colors[i].ToColor()};
                if (dialog.ShowDialog() != DialogResult.OK) {
                    return;
                }
                // Writes the new color into the array returned by Colors and passes that array
                // back with the unchanged positions.
                colors[i] = dialog.Color.ToColor2();
                ColorScale.SetColors(positions, colors);
            }
            bar.Invalidate();
        }

        private void BarMouseDoubleClick(object sender, MouseEventArgs e) {
            if (StopAt(e.X, e.Y) >= 0) {
                return;
            }
            // Pixel to position in [0, 1], clamped so clicks in the margins go to the ends.
            double t = Math.Max(0, Math.Min(1, (e.X - margin) / (double) BarWidth));
            double[] positions = ColorScale.Positions;
            Color2[] colors = ColorScale.Colors;
            // at ends as the first index from 1 whose position is not below t, and the new stop
            // goes before it. Example: stops 0, 0.5, 1 and t 0.3 give at 1 and the stops 0, 0.3,
            // 0.5, 1.
            int at = 1;
            while (at < positions.Length && positions[at] < t) {
                at++;
            }
            // Reached only when every stop from index 1 onward lies below t, that is when the last
            // stop is below 1 and the click falls beyond it.
            if (at >= positions.Length) {
                return;
            }
            double[] p2 = new double[positions.Length + 1];
            Color2[] c2 = new Color2[colors.Length + 1];
            for (int j = 0, k = 0; j < p2.Length; j++) {
                if (j == at) {
                    p2[j] = t;
                    // The new stop takes the gradient's color at that point, so the bar looks the
                    // same until the stop is recolored.
                    c2[j] = GetColor(positions, colors, t);
                } else {
                    p2[j] = positions[k];
                    c2[j] = colors[k++];
                }
            }
            ColorScale.SetColors(p2, c2);
            bar.Invalidate();
        }

        /// <summary>
        /// Hides Form.Invalidate(bool) so that invalidating the form also repaints the gradient
        /// panel; since this is not an override, a call through a Control reference does not reach
        /// it.
        /// </summary>
        public new void Invalidate(bool invalidateChildren) {
            base.Invalidate(invalidateChildren);
            bar.Invalidate();
        }
    }
}
