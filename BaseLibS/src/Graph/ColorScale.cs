using System;

namespace BaseLibS.Graph {
    /// <summary>
    /// Maps values to colours along a gradient between Min and Max, linearly or on a log10 scale.
    /// The gradient is given by colour stops at positions from 0 (Min) to 1 (Max).
    /// </summary>
    public class ColorScale {
        private double[] positions = {0, 0.1, 0.35, 0.6, 0.8, 1};
        private Color2[] colors = {
            Color2.White, Color2.PowderBlue, Color2.Blue, Color2.FromArgb(0, 180, 0), Color2.Yellow,
            Color2.Red
        };

        public double Min { get; set; }
        public double Max { get; set; } = 1;
        public bool IsLogarithmic { get; set; }
        public event ColorChangeHandler OnColorChange;

        public Color2[] Colors => (Color2[]) colors.Clone();
        public double[] Positions => (double[]) positions.Clone();

        /// <summary>
        /// Replaces the gradient; positions must rise from 0 to 1, one per colour.
        /// </summary>
        public void SetColors(double[] newPositions, Color2[] newColors) {
            positions = (double[]) newPositions.Clone();
            colors = (Color2[]) newColors.Clone();
            OnColorChange?.Invoke();
        }

        /// <summary>
        /// Sets Min and Max to the range of the finite values (on a log scale, of the positive
        /// ones). Without any such value the range stays as it is.
        /// </summary>
        public void Adjust(double[,] values) {
            if (values == null) {
                return;
            }
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (double v in values) {
                if (double.IsNaN(v) || double.IsInfinity(v) || IsLogarithmic && v <= 0) {
                    continue;
                }
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            if (min > max) {
                return;
            }
            Min = min;
            Max = max;
        }

        public Color2 GetColor(double value) {
            double t = GetRelativePosition(value);
            if (t <= positions[0]) {
                return colors[0];
            }
            for (int i = 1; i < positions.Length; i++) {
                if (t <= positions[i]) {
                    double w = (t - positions[i - 1]) / (positions[i] - positions[i - 1]);
                    return Interpolate(colors[i - 1], colors[i], w);
                }
            }
            return colors[colors.Length - 1];
        }

        /// <summary>
        /// Position of the value between Min (0) and Max (1), clamped to [0, 1]. NaN, and on a log
        /// scale values not above 0, give 0.
        /// </summary>
        private double GetRelativePosition(double value) {
            if (double.IsNaN(value)) {
                return 0;
            }
            double min = Min;
            double max = Max;
            if (IsLogarithmic) {
                if (value <= 0) {
                    return 0;
                }
                if (min <= 0) {
                    min = Math.Min(1, max);
                }
                value = Math.Log10(value);
                min = Math.Log10(min);
                max = max > 0 ? Math.Log10(max) : min;
            }
            if (max <= min) {
                return value <= min ? 0 : 1;
            }
            double t = (value - min) / (max - min);
            return t < 0 ? 0 : (t > 1 ? 1 : t);
        }

        private static Color2 Interpolate(Color2 c1, Color2 c2, double w) {
            int Mix(int a, int b) => (int) Math.Round(a + (b - a) * w);
            return Color2.FromArgb(Mix(c1.A, c2.A), Mix(c1.R, c2.R), Mix(c1.G, c2.G), Mix(c1.B, c2.B));
        }
    }
}
