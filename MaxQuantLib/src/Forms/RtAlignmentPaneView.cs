/*
 * Draws one pane of a retention-time alignment plot from data held by an RtAlignmentViewer.
 * OnPaintBackground fills the pane and draws grid lines at the viewer's X and Y tics, plus
 * optional zero lines. OnPaint asks the viewer for data when it has none; otherwise it draws
 * either a single min/max profile or one coloured line per mass trace. Both paths turn model
 * values into pixels through ModelToViewX and ModelToViewY, using the XMin, XMax, YMin and YMax
 * bounds set on the pane. Profile arrays are indexed by pixel column, so a change of width calls
 * the viewer's InvalidateData.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;

using MaxQuantLibS.Data;
using MaxQuantLibS.Graph;
using Utils.Num;

namespace MaxQuantLib.Forms
{
    public class RtAlignmentPaneView : BasicView
    {
        public Color2 HorizontalGridColor { get; set; }
        public Color2 VerticalGridColor { get; set; }
        public int HorizontalGridWidth { get; set; }
        public int VerticalGridWidth { get; set; }
        public Color2 HorizontalZeroColor { get; set; }
        public Color2 VerticalZeroColor { get; set; }
        public int HorizontalZeroWidth { get; set; }
        public int VerticalZeroWidth { get; set; }
        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }
        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }

        /// <summary>
        /// New panes draw profiles as connected lines until Style is changed.
        /// </summary>
        private SpectrumPlotStyle style = SpectrumPlotStyle.Line;

        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }

        /// <summary>
        /// Width seen at the last paint; it starts at -1 so the first paint always counts as a
        /// width change.
        /// </summary>
        public int OldWidth { private get; set; }
        /// <summary>
        /// Source of tics, data, log mode and colours; while it is null OnPaint draws nothing and
        /// the background gets no grid or zero lines.
        /// </summary>
        public RtAlignmentViewer MsSpectrumPlot { private get; set; }
        public RtAlignmentPaneView()
        {
            OldWidth = -1;
        }

        public SpectrumPlotStyle Style
        {
            get { return style; }
            // Setting the style triggers Invalidate so the pane is repainted in the new style.
            set
            {
                style = value;
                Invalidate();
            }
        }

        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            var backgroundFillBrush = new Brush2(BackColor);
            g.FillRectangle(backgroundFillBrush, 0, 0, width, height);
            if (MsSpectrumPlot != null)
            {
                if (MsSpectrumPlot.GetXTics() != null)
                {
                    if (VerticalGrid != GridType.None)
                    {
                        Pen2 grid = new Pen2(VerticalGridColor, VerticalGridWidth);
                        double[][] tics = MsSpectrumPlot.GetXTics();
                        // The first tic array is always drawn; the second is added only when the
                        // grid type is Secundary.
                        foreach (double r in tics[0])
                        {
                            int y = ModelToViewX(r, width);
                            g.DrawLine(grid, y, 0, y, height - 1);
                        }
                        if (VerticalGrid == GridType.Secundary)
                        {
                            foreach (double r in tics[1])
                            {
                                int y = ModelToViewX(r, width);
                                g.DrawLine(grid, y, 0, y, height - 1);
                            }
                        }
                    }
                }
                if (MsSpectrumPlot.GetYTics() != null)
                {
                    if (HorizontalGrid != GridType.None)
                    {
                        Pen2 grid = new Pen2(HorizontalGridColor, HorizontalGridWidth);
                        double[][] tics = MsSpectrumPlot.GetYTics();
                        foreach (double v in tics[0])
                        {
                            var y = ModelToViewY(v, MsSpectrumPlot.Logarithmic, height);
                            g.DrawLine(grid, 0, y, width - 1, y);
                        }
                        if (HorizontalGrid == GridType.Secundary)
                        {
                            foreach (double v in tics[1])
                            {
                                var y = ModelToViewY(v, MsSpectrumPlot.Logarithmic, height);
                                g.DrawLine(grid, 0, y, width - 1, y);
                            }
                        }
                    }
                }
                // The zero line sits at model y = 0; in log mode 0 is clamped to 1 and log(1) = 0,
                // so it lands at the same height.
                if (HorizontalZeroVisible)
                {
                    int z = ModelToViewY(0, MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(new Pen2(HorizontalZeroColor, HorizontalZeroWidth), 0, z, width - 1, z);
                }
                if (VerticalZeroVisible)
                {
                    int z = ModelToViewX(0, width);
                    g.DrawLine(new Pen2(VerticalZeroColor, VerticalZeroWidth), z, 0, z, height - 1);
                }
            }
        }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible) return;
            if (MsSpectrumPlot == null) return;

            // Profile data holds one entry per pixel column, so data computed for another width
            // cannot be reused.
            if (width != OldWidth)
            {
                MsSpectrumPlot.InvalidateData();
                OldWidth = width;
            }

            if (MsSpectrumPlot.ShowMassTraces)
            {
                // With no data yet, the viewer is asked for it and nothing is drawn in this pass.
                if (MsSpectrumPlot.Values == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    var traces = MsSpectrumPlot.Values;
                    PaintTraces(g, traces, width, height);
                }
            }
            else
            {
                if (MsSpectrumPlot.Data == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    Pen2 pen = new Pen2(Color2.Black);
                    // Row 0 holds the per-column minima and row 1 the maxima.
                    double[][] line = MsSpectrumPlot.Data;
                    PaintProfile(g, pen, line[0], line[1], width, height);
                }
            }
        }

        /// <summary>
        /// Each column of traces is one mass trace and each row one pixel column; trace i is copied
        /// out and drawn with the i-th colour from the session.
        /// </summary>
        private void PaintTraces(IGraphics g, double[,] traces, int width, int height)
        {
            for (int i = 0; i < traces.GetLength(1); i++)
            {
                double[] vals = new double[traces.GetLength(0)];
                for (int j = 0; j < vals.Length; j++)
                {
                    vals[j] = traces[j, i];
                }
                var colors = MsSpectrumPlot.ViewerControl.ServerSession.GetMassTraceColors(VisibleData.U);
                var p = new Pen2(colors[i]);
                // The same array is passed as minima and maxima, so the per-column vertical
                // segments in PaintLine collapse to nothing and only the connecting line remains.
                PaintProfile(g, p, vals, vals, width, height);
            }
        }

        /// <summary>
        /// Valid indices double as pixel x positions. Consecutive minima are joined, a vertical
        /// segment spans max to min within each column, and a zero-valued edge point is extended
        /// along the bottom row to the pane border.
        /// </summary>
        private void PaintLine(IGraphics g, Pen2 pen, IList<double> minVals, IList<double> maxVals, IList<int> valids, int width, int height)
        {
            for (int i = 0; i < valids.Count - 1; i++)
            {
                double y1 = minVals[valids[i]];
                double y2 = minVals[valids[i + 1]];
                // With equal Y bounds no connecting segments are drawn.
                if (YMin == YMax) continue;
                var p1 = ModelToViewY(y1, MsSpectrumPlot.Logarithmic, height);
                var p2 = ModelToViewY(y2, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, valids[i], p1, valids[i + 1], p2);
            }
            foreach (int x in valids)
            {
                double y1 = maxVals[x];
                double y2 = minVals[x];
                var p1 = ModelToViewY(y1, MsSpectrumPlot.Logarithmic, height);
                var p2 = ModelToViewY(y2, MsSpectrumPlot.Logarithmic, height);
                // Columns whose minimum and maximum map to the same pixel row get no vertical
                // segment.
                if (p1 == p2) continue;
                g.DrawLine(pen, x, p1, x, p2);
            }
            // With no valid entries there is no edge point to extend from.
            if (valids.Count < 1)
            {
                return;
            }
            // If the first valid column is right of the left edge and its value is 0, a baseline
            // is drawn from x = 0 to that column.
            if (valids[0] > 0)
            {
                if (minVals[valids[0]] == 0)
                {
                    g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
                }
            }
            if (valids[valids.Count - 1] < width - 1)
            {
                if (minVals[valids[valids.Count - 1]] == 0)
                {
                    g.DrawLine(pen, valids[valids.Count - 1], height - 1, width, height - 1);
                }
            }
        }

        /// <summary>
        /// Marks each valid column's maximum with a 5×5 pixel X, offset ±2 pixels in both
        /// directions.
        /// </summary>
        private void PaintPoints(IGraphics g, Pen2 pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int x in valids)
            {
                double y = maxVals[x];
                var p = ModelToViewY(y, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, x + 2, p + 2, x - 2, p - 2);
                g.DrawLine(pen, x + 2, p - 2, x - 2, p + 2);
            }
        }

        /// <summary>
        /// Draws a vertical stick from each valid column's maximum down to the bottom row.
        /// </summary>
        private void PaintSticks(IGraphics g, Pen2 pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int x in valids)
            {
                double y = maxVals[x];
                var p = ModelToViewY(y, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, x, p, x, height - 1);
            }
        }

        /// <summary>
        /// The style picks the painters: Line draws lines only, LinePt draws lines plus point
        /// marks, and Stick draws sticks only. Valid indices come from the minima array.
        /// </summary>
        private void PaintProfile(IGraphics g, Pen2 pen, double[] minVals, IList<double> maxVals, int width, int height)
        {
            int[] valids = NumUtil.ValidEntries(minVals);

            if (Style == SpectrumPlotStyle.Line || Style == SpectrumPlotStyle.LinePt)
            {
                PaintLine(g, pen, minVals, maxVals, valids, width, height);
            }
            if (Style == SpectrumPlotStyle.LinePt)
            {
                PaintPoints(g, pen, maxVals, valids, height);
            }
            if (Style == SpectrumPlotStyle.Stick)
            {
                PaintSticks(g, pen, maxVals, valids, height);
            }
        }

        /// <summary>
        /// Maps XMin to pixel 0 and XMax to width - 1, rounding to the nearest pixel; e.g. XMin 0,
        /// XMax 10, width 101 puts 5 at 0.5 × 100 = 50.
        /// </summary>
        public int ModelToViewX(double val, int width)
        {
            return (int)Math.Round((val - XMin) / (XMax - XMin) * (width - 1));
        }

        public int ModelToViewY(double t, bool logarithmic, int height)
        {
            // A NaN bound maps every value to the top row.
            if (double.IsNaN(YMin) || double.IsNaN(YMax))
            {
                return 0;
            }
            if(logarithmic)
            {
                // Values below 1 are clamped to 1 before the natural log, so 0 maps to 0. YMin and
                // YMax are used unchanged against the logged value.
                t = Math.Log(Math.Max(1,t));
            }
            // The y axis is flipped so larger values move up. With YMin 0, YMax 100 and height
            // 200, t = 50 gives y = 100 and row 99, t = 0 gives row 199, and t = 100 gives row -1.
            int y = (int)Math.Round((t - YMin) / (YMax - YMin) * height);
            return height - y - 1;
        }
    }
}
