using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using Xunit;

namespace Tests.BaseLibSGraph {
    public class GraphTests {
        [Fact]
        public void TicsUseNiceStepsAndMinorTicsSkipMajors() {
            double[][] tics = AxisUtils.GetTics(0, 100, 300);
            Assert.Equal(new double[] {0, 20, 40, 60, 80, 100}, tics[0]);
            Assert.Equal(15, tics[1].Length);
            Assert.Equal(5, tics[1][0]);
            Assert.DoesNotContain(20.0, tics[1]);
            // A step of 0.2 is divided into 4 minor steps; the values carry no rounding noise.
            double[][] small = AxisUtils.GetTics(0.1, 1.05, 300);
            Assert.Equal(new[] {0.2, 0.4, 0.6, 0.8, 1.0}, small[0]);
            Assert.Equal(new[] {0.1, 0.15, 0.25, 0.3}, small[1][..4]);
        }

        [Fact]
        public void ColorScaleSpansDataRangeOnLogScale() {
            ColorScale scale = new ColorScale {IsLogarithmic = true};
            scale.SetColors(new[] {0.0, 1.0}, new[] {Color2.Black, Color2.FromArgb(255, 200, 100)});
            // NaN and non-positive values do not take part in the range on a log scale.
            scale.Adjust(new[,] {{10, double.NaN}, {0, 1000}});
            Assert.Equal(10, scale.Min);
            Assert.Equal(1000, scale.Max);
            // 100 lies half way between 10 and 1000 in log10.
            Color2 mid = scale.GetColor(100);
            Assert.Equal(Color2.FromArgb(128, 100, 50), mid);
            Assert.Equal(Color2.Black, scale.GetColor(0));
            Assert.Equal(Color2.FromArgb(255, 200, 100), scale.GetColor(1e6));
        }

        [Fact]
        public void BitmapLinesBlendAndTransposeKeepsPixels() {
            Bitmap2 b = new Bitmap2(10, 4);
            b.FillRectangle(Color2.White, 0, 0, 10, 4);
            b.DrawLine(Color2.FromArgb(128, 0, 0, 0), 0, 1, 9, 1, true, 1);
            // Dashed: 3 pixels on, 3 off; half-transparent black over white gives mid grey.
            Assert.Equal(Color2.FromArgb(127, 127, 127), b.GetPixel(2, 1));
            Assert.Equal(Color2.White, b.GetPixel(3, 1));
            Assert.Equal(Color2.FromArgb(127, 127, 127), b.GetPixel(6, 1));
            b.SetPixel(9, 3, Color2.Red);
            Bitmap2 t = b.Transpose();
            Assert.Equal(4, t.Width);
            Assert.Equal(Color2.Red, t.GetPixel(3, 9));
            t.MirrorY();
            Assert.Equal(Color2.Red, t.GetPixel(3, 0));
        }


        [Fact]
        public void OverviewWindowKeepsDataAspect() {
            // Whole range 400 x 400 pixels wide, twice as high as wide (scale 2); the view shows a
            // 100 x 200 window at x offset 100 and y at a quarter of the height.
            Rectangle2 win = GraphUtil.CalcWin(new Size2(100, 100), new SizeI2(400, 400), new RectangleI2(100, 100, 100, 200), 1, 2);
            Assert.Equal(new Rectangle2(12.5f, 25, 12.5f, 25), win);
            Assert.Equal(ZoomButtonState.PressPlus, GraphUtil.GetNewZoomButtonState(289, 189, 300, 200, true));
            Assert.Equal(MoveButtonState.HighlightLeft, GraphUtil.GetNewMoveButtonState(257, 155, 300, 200, false));
        }
    }
}
