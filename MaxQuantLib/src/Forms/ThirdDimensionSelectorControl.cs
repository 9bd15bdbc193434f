using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using MaxQuantLibS.Base;

namespace MaxQuantLib.Forms {
    /// <summary>
    /// Chooses the range of the third dimension (the ion mobility scan index) that the MS heat map sums
    /// over: two sliders for the first and the last index, arrows that move the range, and the binning
    /// resolution. Every change makes the heat map recompute its values.
    /// </summary>
    public class ThirdDimensionSelectorControl : UserControl, IThirdDimensionControl {
        /// <summary>
        /// The index range runs from 0 to defaultIndexCount - 1, which is 0 to 999.
        /// </summary>
        private const int defaultIndexCount = 1000;
        private readonly SliderControl minSlider;
        private readonly SliderControl maxSlider;
        private readonly NumericUpDown resolutionBox;
        private readonly ComboBox modeBox;
        private readonly Label rangeLabel;
        /// <summary>
        /// While true, OnSliderChanged ignores slider events. Code that sets both sliders itself
        /// can then finish both moves and call Changed once, with no crossing check in between.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Last selectable index. Both slider maxima and the upper clamp in Shift use it.
        /// </summary>
        private double maxIndex = defaultIndexCount - 1;

        public HeatMapControlMs HeatMapControlMs { get; set; }
        public HeatMapControlMsms HeatMapControlMsms { get; set; }

        public ThirdDimensionSelectorControl() {
            minSlider = new SliderControl {Dock = DockStyle.Fill, Minimum = 0, Maximum = maxIndex, TickFrequency = 100};
            // Both sliders span the same range, so OnSliderChanged can copy one value to the other
            // without clamping.
            maxSlider = new SliderControl {Dock = DockStyle.Fill, Minimum = 0, Maximum = maxIndex, TickFrequency = 100};
            // Set before the ValueChanged handlers are attached, so construction triggers no
            // recompute. The range starts as the full 0 to 999.
            maxSlider.Value = maxIndex;
            // The flag tells OnSliderChanged which slider to leave alone when the two cross.
            minSlider.ValueChanged += (s, e) => OnSliderChanged(true);
            maxSlider.ValueChanged += (s, e) => OnSliderChanged(false);
            // Resolution runs from 0 to 1000000 in steps of 1000 and starts at 0. Each change
            // recomputes the maps; see Changed.
            resolutionBox = new NumericUpDown {
                Minimum = 0, Maximum = 1000000, DecimalPlaces = 0, Increment = 1000, Value = 0, Width = 90
            };
            resolutionBox.ValueChanged += (s, e) => Changed();
            modeBox = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Width = 120};
            modeBox.Items.AddRange(new object[] {"Index range", "Full range"});
            // Selected before the handler is attached, so construction does not run SetMinMax.
            modeBox.SelectedIndex = 0;
            // Only choosing "Full range" acts: the sliders reset to 0 and maxIndex and the maps
            // recompute. Switching back to "Index range" leaves the sliders where they are and
            // triggers nothing.
            modeBox.SelectedIndexChanged += (s, e) => {
                if (modeBox.SelectedIndex == 1) {
                    SetMinMax();
                }
            };
            rangeLabel = new Label {AutoSize = true, Margin = new Padding(6)};
            Button left = new Button {Text = "<", Width = 30};
            left.Click += (s, e) => MoveLeft();
            Button right = new Button {Text = ">", Width = 30};
            right.Click += (s, e) => MoveRight();
            FlowLayoutPanel buttons = new FlowLayoutPanel {Dock = DockStyle.Fill, WrapContents = false};
            buttons.Controls.Add(modeBox);
            buttons.Controls.Add(left);
            buttons.Controls.Add(right);
            buttons.Controls.Add(new Label {Text = "Resolution", AutoSize = true, Margin = new Padding(6)});
            buttons.Controls.Add(resolutionBox);
            buttons.Controls.Add(rangeLabel);
            // Rows 0 and 1 hold the First and Last sliders at 36 px each. Row 2 fills the rest
            // with the button strip, which spans both columns.
            TableLayoutPanel grid = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(new Label {Text = "First", AutoSize = true, Anchor = AnchorStyles.Left}, 0, 0);
            grid.Controls.Add(minSlider, 1, 0);
            grid.Controls.Add(new Label {Text = "Last", AutoSize = true, Anchor = AnchorStyles.Left}, 0, 1);
            grid.Controls.Add(maxSlider, 1, 1);
            grid.Controls.Add(buttons, 0, 2);
            grid.SetColumnSpan(buttons, 2);
            Controls.Add(grid);
            BackColor = Color.White;
            // Runs after both sliders have their values, so the first label reads "Index 0 - 999".
            UpdateLabel();
        }

        /// <summary>
        /// 0 sums over the selected index range; 1 uses the full range.
        /// </summary>
        public int SelectedIndex {
            get => modeBox.SelectedIndex;
            // Values outside the item range are clamped, so 5 gives 1 and -3 gives 0. A real
            // change of selection fires SelectedIndexChanged, and choosing 1 then resets the
            // range.
            set => modeBox.SelectedIndex = Math.Max(0, Math.Min(modeBox.Items.Count - 1, value));
        }

        /// <summary>
        /// Converted from the decimal of the NumericUpDown. 0 is the starting value.
        /// </summary>
        public float Resolution => (float) resolutionBox.Value;

        public double MinVal {
            get => minSlider.Value;
            // Unlike SetMinMax and Shift, this goes through OnSliderChanged. Setting MinVal above
            // MaxVal therefore pulls MaxVal up with it, and the maps recompute.
            set => minSlider.Value = value;
        }

        public double MaxVal {
            get => maxSlider.Value;
            // As with MinVal, setting MaxVal below MinVal pulls MinVal down to meet it.
            set => maxSlider.Value = value;
        }

        /// <summary>
        /// Ordered and rounded, so callers always get whole indices with ZIndMin &lt;= ZIndMax.
        /// Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public double ZIndMin => Math.Round(Math.Min(MinVal, MaxVal));
        public double ZIndMax => Math.Round(Math.Max(MinVal, MaxVal));

        /// <summary>
        /// Takes the run whose map is shown; the index range starts as the full range of the run.
        /// </summary>
        public void SetValues(IServerSessionProxy serverSession, int fileIndex) {
            // Resets to the full index count and reapplies it to both slider maxima. The session
            // and file index do not change the count here.
            maxIndex = defaultIndexCount - 1;
            // Guarded so that any ValueChanged raised while the maxima change triggers no
            // recompute. SetMinMax then recomputes once.
            updating = true;
            minSlider.Maximum = maxIndex;
            maxSlider.Maximum = maxIndex;
            updating = false;
            SetMinMax();
        }

        /// <summary>
        /// Selects the full range 0 to maxIndex and recomputes once. Both slider sets are guarded,
        /// so neither runs the crossing check.
        /// </summary>
        public void SetMinMax() {
            updating = true;
            minSlider.Value = 0;
            maxSlider.Value = maxIndex;
            updating = false;
            Changed();
        }

        public void MoveLeft() {
            // Moves by the width of the range, so consecutive clicks step through adjacent blocks.
            // For example, 100–199 becomes 0–99.
            Shift(-(ZIndMax - ZIndMin + 1));
        }

        public void MoveRight() {
            // For example, 100–199 becomes 200–299.
            Shift(ZIndMax - ZIndMin + 1);
        }

        /// <summary>
        /// Keeps the width while clamping to 0 to maxIndex. For example, 20–119 moved by -100 gives
        /// -80–19, which becomes 0–99. 950–999 moved by +50 gives 1000–1049, which becomes 950–999.
        /// </summary>
        private void Shift(double delta) {
            double min = ZIndMin + delta;
            double max = ZIndMax + delta;
            if (min < 0) {
                max -= min;
                min = 0;
            }
            if (max > maxIndex) {
                min -= max - maxIndex;
                max = maxIndex;
            }
            updating = true;
            // Math.Max keeps the minimum at 0 or above after the upper clamp has subtracted from
            // it.
            minSlider.Value = Math.Max(0, min);
            maxSlider.Value = max;
            updating = false;
            Changed();
        }

        /// <summary>
        /// Keeps min &lt;= max by moving the other slider onto the one just dragged. For example,
        /// dragging First to 600 while Last is 500 sets Last to 600.
        /// </summary>
        private void OnSliderChanged(bool minMoved) {
            if (updating) {
                return;
            }
            if (minSlider.Value > maxSlider.Value) {
                // Guarded so that correcting the other slider does not re-enter this handler.
                updating = true;
                if (minMoved) {
                    maxSlider.Value = minSlider.Value;
                } else {
                    minSlider.Value = maxSlider.Value;
                }
                updating = false;
            }
            // Also runs when nothing crossed, so every user move recomputes.
            Changed();
        }

        /// <summary>
        /// The label is updated first, then both heat maps recompute. Either map may be absent; a
        /// null map is skipped.
        /// </summary>
        private void Changed() {
            UpdateLabel();
            foreach (HeatMap map in new[] {HeatMapControlMs?.heatMapViewer?.heatMap, HeatMapControlMsms?.heatMapViewer?.heatMap}) {
                if (map == null) {
                    continue;
                }
                // true requests recomputed values, not just a repaint, because the summed index
                // range changes the data.
                map.InvalidateData(true);
                map.Invalidate();
            }
        }

        private void UpdateLabel() {
            rangeLabel.Text = "Index " + ZIndMin + " - " + ZIndMax;
        }
    }
}
