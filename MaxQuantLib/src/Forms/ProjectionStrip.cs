/*
 * Draws a value array as a filled, outlined profile, either across the width or stacked down the
 * height. SetValues stores the array, records its minimum and maximum, and requests a repaint.
 * OnPaint draws only when that range is nonzero, a HeatMap is set, and the ViewerControl's session
 * exists and is initialized.
 */
using System;
using BaseLibS.Num;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

namespace MaxQuantLib.Forms
{
    public class ProjectionStrip : BasicView
    {
        private double[] values;
        private double minVal, maxVal;

        public bool Horizontal { get; set; }
        public HeatMap HeatMap { internal get; set; }
        public ViewerControl ViewerControl { internal get; set; }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            // A constant or single-element array skips painting entirely, including the white
            // background.
            if (Math.Abs(minVal - maxVal) < double.Epsilon) return;
            if (HeatMap == null)
                return;

            if (ViewerControl?.ServerSession == null)
                return;
            if (!ViewerControl.ServerSession.IsInitialized())
                return;
            if (values == null)
                return;
            g.FillRectangle(Brushes2.White, 0, 0, width, height);

            if (Horizontal)
            {
                // The two extra points drop the outline to the baseline at both ends, so the
                // polygon closes.
                Point2[] points = new Point2[values.Length + 2];
                points[0] = new Point2(0, height - 1);
                for (int i = 0; i < values.Length; i++)
                {
                    // The y value is flipped so larger values rise from the bottom; e.g. height
                    // 101, maxVal 10, value 5 gives 100 - 50 = 50.
                    int x = (int) Math.Round(height - 1 - ModelToView(values[i], height));
                    points[i + 1] = new Point2(i, x);
                }
                points[points.Length - 1] = new Point2(values.Length - 1, height - 1);
                g.FillPolygon(Brushes2.LightCyan, points);
                g.DrawLines(Pens2.Black, points);
            }
            else
            {
                Point2[] points = new Point2[values.Length + 2];
                // The y coordinate is the array index, not scaled to height; index 0 is drawn at
                // the bottom.
                points[0] = new Point2(0, values.Length - 1);
                for (int i = 0; i < values.Length; i++)
                {
                    int x = (int) Math.Round(ModelToView(values[i], width));
                    points[i + 1] = new Point2(x, values.Length - 1 - i);
                }
                points[points.Length - 1] = new Point2(0, 0);
                g.FillPolygon(Brushes2.LightCyan, points);
                g.DrawLines(Pens2.Black, points);
            }
        }

        private double ModelToView(double x, int height)
        {
            // Scales by maxVal alone, so minVal does not move the origin.
            return x / maxVal * (height - 1);
        }

        public void SetValues(double[] proj)
        {
            values = proj;
            if (values != null)
            {
                ArrayUtils.MinMax(values, out minVal, out maxVal);
            }
            else
            {
                // This range keeps the equality check from tripping, but OnPaint still returns
                // because values is null.
                minVal = 0;
                maxVal = 1;
            }
            Invalidate();
        }
    }
}
