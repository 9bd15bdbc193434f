/*
 * Draws the chromatogram for the owning ChromatogramControl: the background pass fills, then draws
 * grid and zero lines from the owner's axis tics, and the paint pass draws either the two TIC rows
 * or one coloured line per mass trace. Model values map to pixels through XMin/XMax and YMin/YMax,
 * which the owner sets on zoom and when new data arrives. When the owner's cache is empty, the
 * paint pass requests data and draws nothing, and the owner's setters invalidate again once data
 * is assigned. Each bin index serves directly as a pixel x position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using MaxQuantLibS.Graph;
using Color = System.Drawing.Color;

namespace MaxQuantLib.Forms
{
    public class ChromatogramPaneView : BasicView
    {
        #region profile stuff
        public BaseLibS.Graph.Color2 HorizontalGridColor { get; set; }
        public BaseLibS.Graph.Color2 VerticalGridColor { get; set; }
        public int HorizontalGridWidth { get; set; }
        public int VerticalGridWidth { get; set; }
        public BaseLibS.Graph.Color2 HorizontalZeroColor { get; set; }
        public BaseLibS.Graph.Color2 VerticalZeroColor { get; set; }
        public int HorizontalZeroWidth { get; set; }
        public int VerticalZeroWidth { get; set; }
        public bool HorizontalZeroVisible { get; set; }
        public bool VerticalZeroVisible { get; set; }
        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }

        #endregion

        private SpectrumPlotStyle style = SpectrumPlotStyle.Profile;
        /// <summary>
        /// Starts at -1 so the first paint always counts as a width change and clears the owner's
        /// caches.
        /// </summary>
        public int OldWidth { private get; set; }
        /// <summary>
        /// Owner back-reference; while it is null, both paint passes draw only the background fill.
        /// </summary>
        public ChromatogramControl MsSpectrumPlot { private get; set; }

        public ChromatogramPaneView()
        {
            OldWidth = -1;
        }

        public MaxQuantLibS.Graph.SpectrumPlotStyle Style
        {
            get { return style; }
            set
            {
                style = value;
                Invalidate();
            }
        }

        #region Paint methods

        /// <summary>
        /// Element 0 of each tic array is always drawn and element 1 only for GridType.Both. The
        /// zero lines use the same mapping as the data, so in log mode the horizontal zero line
        /// lands where values at or below 1 are drawn.
        /// </summary>
        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            Brush2 backGround = new Brush2(BackColor);
            g.FillRectangle(backGround, 0, 0, width, height);
            if (MsSpectrumPlot != null)
            {
                if (MsSpectrumPlot.GetXTics() != null && VerticalGrid != GridType.None)
                {
                    Pen2 verticalGridPen = new Pen2(VerticalGridColor, VerticalGridWidth);
                    double[][] ticsX = MsSpectrumPlot.GetXTics();
                    foreach (double val in ticsX[0])
                    {
                        int x = ModelToViewX(val, width);
                        g.DrawLine(verticalGridPen, x, 0, x, height - 1);
                    }
                    if (VerticalGrid == GridType.Both)
                    {
                        foreach (double val in ticsX[1])
                        {
                            int x = ModelToViewX(val, width);
                            g.DrawLine(verticalGridPen, x, 0, x, height - 1);
                        }
                    }
                }
                if (MsSpectrumPlot.GetYTics() != null && HorizontalGrid != GridType.None)
                {
                    Pen2 horizontalGridPen = new Pen2(HorizontalGridColor, HorizontalGridWidth);
                    double[][] ticsX = MsSpectrumPlot.GetYTics();
                    foreach (double val in ticsX[0])
                    {
                        int y = ModelToViewY(val, MsSpectrumPlot.Logarithmic, height);
                        g.DrawLine(horizontalGridPen, 0, y, width - 1, y);
                    }
                    if (HorizontalGrid == GridType.Both)
                    {
                        foreach (double val in ticsX[1])
                        {
                            int y = ModelToViewY(val, MsSpectrumPlot.Logarithmic, height);
                            g.DrawLine(horizontalGridPen, 0, y, width - 1, y);
                        }
                    }
                }
                if (HorizontalZeroVisible)
                {
                    int zeroVerticalPos = ModelToViewY(0, MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(new Pen2(HorizontalZeroColor, HorizontalZeroWidth), 0, zeroVerticalPos, width - 1, zeroVerticalPos);
                }
                if (VerticalZeroVisible)
                {
                    int zeroHorizontalPos = ModelToViewX(0, width);
                    g.DrawLine(new Pen2(VerticalZeroColor, VerticalZeroWidth), zeroHorizontalPos, 0, zeroHorizontalPos, height - 1);
                }

            }
        }

        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
            {
                return;
            }
            if (MsSpectrumPlot == null)
            {
                return;
            }
			// Bins are one pixel column each, so a width change clears the owner's caches; the
			// null check below then requests new data and skips drawing for this pass.
			if (width != OldWidth)
            {
                MsSpectrumPlot.InvalidateData();
				OldWidth = width;
            }
            if (MsSpectrumPlot.ShowMassTraces)
            {
                if (MsSpectrumPlot.Values == null)
                {
                    MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    double[,] traces = MsSpectrumPlot.Values;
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
                    // Row 0 is passed as the lower values that form the line and row 1 as the
                    // upper values.
                    Pen2 pen = new Pen2(Color2.Black);
                    double[][] ms = MsSpectrumPlot.Data;
                    PaintProfile(g, pen, ms[0], ms[1], width, height);
                }
            }
        }

        /// <summary>
        /// Copies column j of the [bin, trace] grid and passes it as both lower and upper values,
        /// so PaintLine's vertical strokes have zero length and are skipped. The colour list is
        /// fetched once per trace and must hold at least as many colours as there are trace
        /// columns.
        /// </summary>
        private void PaintTraces(IGraphics g, double[,] traces, int width, int height)
        {
            for (int j = 0; j < traces.GetLength(1); j++)
            {
                double[] trace = new double[traces.GetLength(0)];
                for (int i = 0; i < trace.Length; i++)
                {
                    trace[i] = traces[i, j];
                }
                List<Color2> colors = MsSpectrumPlot.ViewerControl.ServerSession.GetMassTraceColors(MaxQuantLibS.Data.VisibleData.Protein);
                Pen2 pen = new Pen2(colors[j]);
                PaintProfile(g, pen, trace, trace, width, height);
            }
        }
        /// <summary>
        /// Three passes over the valid bins: lines joining consecutive valid bins at their lower
        /// values, bridging any invalid bins between them (skipped when YMin equals YMax, which
        /// would give a zero divisor in ModelToViewY); vertical strokes from upper to lower value
        /// at each bin; and baseline segments on the bottom row from the edges to the first or last
        /// valid bin when that bin's lower value is exactly 0. Valid bins 5 and 9 with values 0 and
        /// 3 draw a line from x 5 to x 9 and a baseline from x 0 to x 5.
        /// </summary>
        private void PaintLine(IGraphics g, Pen2 pen, IList<double> minVals, IList<double> maxVals, IList<int> valids,
            int width, int height)
        {
            for (int i = 0; i < valids.Count - 1; i++)
            {
                double val1 = minVals[valids[i]];
                double val2 = minVals[valids[i + 1]];

                if (YMin == YMax)
                {
                    continue;
                }
                int y1 = ModelToViewY(val1, MsSpectrumPlot.Logarithmic, height);
                int y2 = ModelToViewY(val2, MsSpectrumPlot.Logarithmic, height);

                g.DrawLine(pen, valids[i], y1, valids[i + 1], y2);
            }

            // vertical lines
            foreach (int valid in valids)
            {
                double val1 = maxVals[valid];
                double val2 = minVals[valid];
                int y1 = ModelToViewY(val1, MsSpectrumPlot.Logarithmic, height);
                int y2 = ModelToViewY(val2, MsSpectrumPlot.Logarithmic, height);
                if (y1 == y2)
                {
                    continue;
                }
                g.DrawLine(pen, valid, y1, valid, y2);
            }

            // to zero line
            if (valids.Count < 1)
            {
                return;
            }
            if (valids[0] > 0 && minVals[valids[0]] == 0)
            {
                g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
            }
            if (valids[valids.Count - 1] < width - 1 && minVals[valids[valids.Count - 1]] == 0)
            {
                g.DrawLine(pen, valids[valids.Count - 1], height - 1, width, height - 1);
            }
        }

        /// <summary>
        /// Marks each bin with a small X spanning 2 px in each direction around its upper value.
        /// </summary>
        private void PaintPoints(IGraphics g, Pen2 pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int index in valids)
            {
                double maxVal = maxVals[index];
                int y = ModelToViewY(maxVal, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, index + 2, y + 2, index - 2, y - 2);
                g.DrawLine(pen, index + 2, y - 2, index - 2, y + 2);
            }
        }

        /// <summary>
        /// Draws a vertical stick from the upper value down to the bottom pixel row.
        /// </summary>
        private void PaintSticks(IGraphics g, Pen2 pen, IList<double> maxVals, IEnumerable<int> valids, int height)
        {
            foreach (int index in valids)
            {
                double maxVal = maxVals[index];
                int y = ModelToViewY(maxVal, MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, index, y, index, height - 1);
            }
        }

        /// <summary>
        /// Only indices returned by NumUtil.ValidEntries for the lower values are drawn, and they
        /// double as x pixels. Profile draws the line, ProfileSticksPoints adds X markers to it,
        /// Sticks draws only sticks, and any other style draws nothing.
        /// </summary>
        private void PaintProfile(IGraphics g, Pen2 pen, double[] minVals, IList<double> maxVals,
            int width, int height)
        {
            int[] valids = Utils.Num.NumUtil.ValidEntries(minVals);
            if (style == SpectrumPlotStyle.Profile || style == SpectrumPlotStyle.ProfileSticksPoints)
            {
                PaintLine(g, pen, minVals, maxVals, valids, width, height);
            }
            if (style == SpectrumPlotStyle.ProfileSticksPoints)
            {
                PaintPoints(g, pen, maxVals, valids, height);
            }
            if (style == SpectrumPlotStyle.Sticks)
            {
                PaintSticks(g, pen, maxVals, valids, height);
            }
        }

        /// <summary>
        /// Linear map onto 0..width-1: XMin 10, XMax 20 and width 101 put 15 at x 50. Values
        /// outside the range land off the surface.
        /// </summary>
        public int ModelToViewX(double val, int width)
        {
            return (int)Math.Round((val - XMin) / (XMax - XMin) * (width - 1));
        }

        /// <summary>
        /// Returns 0 while the intensity range is NaN, i.e. no positive data has set it. Otherwise
        /// it scales onto 0..height and flips so larger values sit higher: with YMin 0, YMax 1000
        /// and height 100, 250 maps to 25 and then to 74, and 0 maps to the bottom row 99. In log
        /// mode t becomes ln(max(1, t)), matching the log-scaled range the owner computes.
        /// </summary>
        public int ModelToViewY(double t, bool logarithmic, int height)
        {
            if (Double.IsNaN(YMin) || Double.IsNaN(YMax))
            {
                return 0;
            }
            if (logarithmic)
            {
                t = Math.Log(Math.Max(1, t));
            }
            int unMirrored = (int) Math.Round((t - YMin) / (YMax - YMin) * height);
            return height - unMirrored - 1;
        }
        #endregion
    
    }
}
