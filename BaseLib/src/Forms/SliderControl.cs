/*
 * Draws a track with a rectangular thumb and maps between pixel positions and values along the
 * Orientation axis, leaving a thumbSize margin at each end. Value is the single source of truth:
 * presses, drags and arrow keys all assign it. Its setter clamps the value, repaints and raises
 * ValueChanged only when the value really changes. Changing Minimum or Maximum reassigns the
 * current value so it stays inside the range.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BaseLib.Forms {
    /// <summary>
    /// A slider over a continuous range [Minimum, Maximum] with optional ticks; dragging the
    /// thumb, clicking on the track and the arrow keys change Value.
    /// </summary>
    public class SliderControl : Control {
        private double minimum;
        private double maximum;
        private double value;
        private bool dragging;
        /// <summary>
        /// Pixel margin at each end of the track, so the thumb, centered on its position, fits
        /// inside the control.
        /// </summary>
        private const int thumbSize = 10;
        public event EventHandler ValueChanged;
        public Orientation Orientation { get; set; } = Orientation.Horizontal;
        public TickStyle TickStyle { get; set; } = TickStyle.BottomRight;
        public double TickFrequency { get; set; }

        public SliderControl() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            SetStyle(ControlStyles.Selectable, true);
        }

        public double Minimum {
            get => minimum;
            set {
                minimum = value;
                Value = this.value;
                Invalidate();
            }
        }

        public double Maximum {
            get => maximum;
            set {
                maximum = value;
                Value = this.value;
                Invalidate();
            }
        }

        public double Value {
            get => value;
            set {
                // Clamped to [minimum, maximum]; if maximum is below minimum, the value is pinned
                // to minimum.
                double v = Math.Max(minimum, Math.Min(Math.Max(minimum, maximum), value));
                // Skips the repaint and the event when clamping leaves the value unchanged, e.g.
                // setting 12 on a slider already at its maximum 10.
                if (v.Equals(this.value)) {
                    return;
                }
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool Horizontal => Orientation == Orientation.Horizontal;
        /// <summary>
        /// Usable track length in pixels, at least 1 so position fractions never divide by zero;
        /// e.g. a width of 220 gives 200.
        /// </summary>
        private int Length => Math.Max(1, (Horizontal ? Width : Height) - 2 * thumbSize);

        private int ValueToPos(double v) {
            // Fraction along the range, 0 when the range is empty; vertical sliders are flipped so
            // the minimum sits at the bottom. Example: range 0..10, value 5 and length 200 give 10
            // + 100 = 110.
            double f = maximum > minimum ? (v - minimum) / (maximum - minimum) : 0;
            if (!Horizontal) {
                f = 1 - f;
            }
            return thumbSize + (int) Math.Round(f * Length);
        }

        private double PosToValue(int pos) {
            // Inverse of ValueToPos; clicks beyond either end are clamped to the range ends.
            double f = Math.Max(0, Math.Min(1, (pos - thumbSize) / (double) Length));
            if (!Horizontal) {
                f = 1 - f;
            }
            return minimum + f * (maximum - minimum);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // The track runs at a third of the cross size, with ticks 8 to 13 pixels below it or
            // to its right.
            int mid = Horizontal ? Height / 3 : Width / 3;
            using (Pen trackPen = new Pen(SystemColors.ControlDark, 3))
            using (Pen tickPen = new Pen(SystemColors.ControlDarkDark))
            using (Brush thumbBrush = new SolidBrush(Enabled ? SystemColors.Highlight : SystemColors.ControlDark)) {
                if (Horizontal) {
                    g.DrawLine(trackPen, thumbSize, mid, thumbSize + Length, mid);
                } else {
                    g.DrawLine(trackPen, mid, thumbSize, mid, thumbSize + Length);
                }
                if (TickStyle != TickStyle.None && maximum > minimum) {
                    // Without TickFrequency, ticks are a tenth of the range apart but at least 1
                    // apart: 0..100 gives 11 ticks, while 0..1 gives ticks at 0 and 1 only.
                    double step = TickFrequency > 0 ? TickFrequency : Math.Max(1, (maximum - minimum) / 10);
                    // The small tolerance keeps the tick at maximum when repeated addition lands
                    // just above it.
                    for (double t = minimum; t <= maximum + 1e-9; t += step) {
                        int p = ValueToPos(t);
                        if (Horizontal) {
                            g.DrawLine(tickPen, p, mid + 8, p, mid + 13);
                        } else {
                            g.DrawLine(tickPen, mid + 8, p, mid + 13, p);
                        }
                    }
                }
                int pos = ValueToPos(value);
                if (Horizontal) {
                    // The thumb is 10 by 16 pixels, centered on the value position.
                    g.FillRectangle(thumbBrush, pos - thumbSize / 2, mid - 8, thumbSize, 16);
                } else {
                    g.FillRectangle(thumbBrush, mid - 8, pos - thumbSize / 2, 16, thumbSize);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left) {
                // A press jumps the value to the pointer and starts a drag that follows the mouse
                // until release.
                dragging = true;
                Value = PosToValue(Horizontal ? e.X : e.Y);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (dragging) {
                Value = PosToValue(Horizontal ? e.X : e.Y);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            dragging = false;
        }

        protected override bool IsInputKey(Keys keyData) {
            // Arrow keys count as input keys so they reach OnKeyDown instead of moving focus.
            return keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Up || keyData == Keys.Down ||
                   base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // The key step is TickFrequency, or else a hundredth of the range but at least 1:
            // range 0..1000 steps by 10. Left and Down lower the value; Right and Up raise it.
            double step = TickFrequency > 0 ? TickFrequency : Math.Max(1, (maximum - minimum) / 100);
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) {
                Value -= step;
            } else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) {
                Value += step;
            }
        }
    }
}
