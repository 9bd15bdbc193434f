/*
 * Draws an isotope profile inside a Windows Forms control by mapping model coordinates, bounded by
 * XMin/XMax and YMin/YMax, onto pixel positions. Background painting fills the back colour, then
 * draws grid lines at tick positions supplied by the attached IsotopeViewer, plus optional zero
 * lines. Foreground painting draws the viewer's per-column min/max arrays as a connected line with
 * vertical bars. When the width has changed it first invalidates the viewer's data, and when no
 * data is present it requests data instead of drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using Utils.Num;

namespace MaxQuantLib.Forms
{
public class IsotopePanel : BaseDrawControl
    {
        public Color2 HorizontalGridColor { get; set; }
        public Color2 VerticalGridColor { get; set; }
        public Int32 HorizontalGridWidth { get; set; }
        public Int32 VerticalGridWidth { get; set; }
        public Color2 HorizontalZeroColor { get; set; }
        public Color2 VerticalZeroColor { get; set; }
        public Int32 HorizontalZeroWidth { get; set; }
        public Int32 VerticalZeroWidth { get; set; }
        public Boolean HorizontalZeroVisible { get; set; }
        public Boolean VerticalZeroVisible { get; set; }
        public GridType HorizontalGrid { get; set; }
        public GridType VerticalGrid { get; set; }
        public Double XMin { get; set; }
        public Double XMax { get; set; }
        public Double YMin { get; set; }
        public Double YMax { get; set; }

        /// <summary>
        /// Starts at -1 so the first paint always counts as a width change and invalidates the
        /// viewer's data, since the data arrays are indexed by pixel column.
        /// </summary>
        public Int32 OldWidth { private get; set; }
        
        public IsotopeViewer IsotopePlot { private get; set; }
        
        public IsotopePanel()
        {
            OldWidth = -1;
            Name = "MsSpectrumPanel";
        }
        
        protected override void OnPaint(PaintEventArgs e)
        {
            DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        public override void DoPaintBackground(IGraphics g)
        {
            Brush2 backgroundBrush = new Brush2(BackColor.ToColor2());
            g.FillRectangle(backgroundBrush, 0, 0, Width, Height);

            if (IsotopePlot != null)
            {
                // Major ticks in tics[0] are always drawn when the grid is not Empty; minor ticks
                // in tics[1] are added only for GridType.Small.
                if (IsotopePlot.GetXTics() != null && VerticalGrid != GridType.Empty)
                {
                    Pen2 penVertical = new Pen2(VerticalGridColor, VerticalGridWidth);
                    Double[][] tics = IsotopePlot.GetXTics();
                    foreach (Double d in tics[0])
                    {
                        Int32 x = ModelToViewX(d);
                        g.DrawLine(penVertical, x, 0, x, Height - 1);
                    }
                    if (VerticalGrid == GridType.Small)
                    {
                        foreach (Double d in tics[1])
                        {
                            Int32 x = ModelToViewX(d);
                            g.DrawLine(penVertical, x, 0, x, Height - 1);
                        }
                    }
                }

                if (IsotopePlot.GetYTics() != null && HorizontalGrid != GridType.Empty)
                {
                    Pen2 penHorizontal = new Pen2(HorizontalGridColor, HorizontalGridWidth);
                    Double[][] tics = IsotopePlot.GetYTics();
                    foreach (Double d in tics[0])
                    {
                        // Tick values pass through the same logarithmic mapping as the data, so
                        // they are given in raw units, not log units.
                        Int32 y = ModelToViewY(d, IsotopePlot.Logarithmic);
                        g.DrawLine(penHorizontal, 0, y, Width - 1, y);
                    }
                    if (HorizontalGrid == GridType.Small)
                    {
                        foreach (Double d in tics[1])
                        {
                            Int32 y = ModelToViewY(d, IsotopePlot.Logarithmic);
                            g.DrawLine(penHorizontal, 0, y, Width - 1, y);
                        }
                    }
                }
                if (HorizontalZeroVisible)
                {
                    // In logarithmic mode, zero is clamped to 0.0001 and maps to log10 = -4, not
                    // to the bottom of a linear axis.
                    Int32 y = ModelToViewY(0, IsotopePlot.Logarithmic);
                    g.DrawLine(new Pen2(HorizontalZeroColor, HorizontalZeroWidth), 0, y, Width - 1, y);
                }
                if (VerticalZeroVisible)
                {
                    Int32 x = ModelToViewX(0);
                    g.DrawLine(new Pen2(VerticalZeroColor, VerticalZeroWidth), x, 0, x, Height - 1);
                }
            }
        }
        
        public override void DoPaint(IGraphics g)
        {
            try
            {
                if (!Visible) { return; }
                if (IsotopePlot == null) { return; }
                
                // Data is computed per pixel column, so a resize makes it stale; after requesting
                // new data, this paint draws nothing and a later paint draws the result.
                if (Width != OldWidth) { IsotopePlot.InvalidateData(); OldWidth = Width;}
                if (IsotopePlot.Data == null)
                {
                    IsotopePlot.FireDataNeeded();
                    return;
                }
                
                Pen2 pen = new Pen2(Color2.Black);
                Double[][] data = IsotopePlot.Data;
                // data[0] holds each column's minimum and data[1] each column's maximum; PaintLine
                // uses the array index as the x pixel.
                Double[] minVals = data[0];
                Double[] maxVals = data[1];
                
                PaintProfile(g, pen, minVals, maxVals);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                MessageBox.Show(e.StackTrace);
                // After showing the message and stack trace, the exception is rethrown unchanged.
                throw;
            }
        }
        
        private void PaintLine(IGraphics g, Pen2 pen, IList<Double> minVals, IList<Double> maxVals, IList<Int32> valids)
        {
            // Joins consecutive valid columns at their minimum values. Drawing is skipped when
            // YMin equals YMax, where ModelToViewY would divide by zero.
            for (var i = 0; i < valids.Count - 1; i++)
            {
                var y1 = minVals[valids[i]];
                var y2 = minVals[valids[i + 1]];
                if (YMin == YMax)
                {
                    continue;
                }
                var viewY1 = ModelToViewY(y1, IsotopePlot.Logarithmic);
                var viewY2 = ModelToViewY(y2, IsotopePlot.Logarithmic);
                g.DrawLine(pen, valids[i], viewY1, valids[i + 1], viewY2);
            }
            // Each valid column gets a vertical bar spanning its max and min, unless both round to
            // the same pixel.
            foreach (var valid in valids)
            {
                var maxVal = maxVals[valid];
                var minVal = minVals[valid];
                var viewYMax = ModelToViewY(maxVal, IsotopePlot.Logarithmic);
                var viewYMin = ModelToViewY(minVal, IsotopePlot.Logarithmic);
                if (viewYMax == viewYMin)
                {
                    continue;
                }
                g.DrawLine(pen, valid, viewYMax, valid, viewYMin);
            }
            if (valids.Count < 1) { return; }
            // When the first valid column is right of the left edge and its value is zero, a
            // baseline is drawn along the bottom row from x = 0; the last column is extended to
            // the right edge in the same way.
            if (valids[0] > 0 && minVals[valids[0]] == 0)
            {
                g.DrawLine(pen, 0, Height - 1, valids[0], Height - 1);
            }
            if (valids[valids.Count - 1] < Width - 1 && minVals[valids[valids.Count - 1]] == 0)
            {
                g.DrawLine(pen, valids[valids.Count - 1], Height - 1, Width, Height - 1);
            }
        }

        private void PaintProfile(IGraphics g, Pen2 pen, Double[] minVals, IList<Double> maxVals)
        {
            // The returned list is used as column indices into minVals and maxVals and directly as
            // x coordinates.
            var valids = minVals.ValidEntries();
            PaintLine(g, pen, minVals, maxVals, valids);
        }
        
        public Int32 ModelToViewX(Double val)
        {
            // Linear map onto columns 0 to Width-1, for example XMin 0, XMax 10, Width 101: val 5
            // gives 5/10*100 = 50.
            return (Int32)Math.Round((val - XMin) / (XMax - XMin) * (Width - 1));
        }
        
        public Int32 ModelToViewY(Double t, Boolean logarithmic)
        {
            // A NaN bound maps every value to row 0.
            if (Double.IsNaN(YMin) || Double.IsNaN(YMax)) { return 0; }
            // Values at or below 0.0001 become -4, so in this mode YMin and YMax must be given in
            // log10 units.
            if (logarithmic) {t = Math.Log10(Math.Max(0.0001,t));}
            // Scales by Height and then flips, for example YMin 0, YMax 100, Height 200: t = 0
            // gives viewY 0 and row 199 at the bottom, and t = 50 gives viewY 100 and row 99.
            Int32 viewY = (Int32)Math.Round((t - YMin) / (YMax - YMin) * Height);
            // flip over view height
            return Height - viewY - 1;
        }
    }
}
