/*
 * Draws a text header for one spectrum: the text comes from SpectrumInfo, is painted over a filled
 * background and can be framed. Lines builds the text through CreateLines on first read and keeps
 * it, so a caller that assigns a new SpectrumInfo must call InvalidateData and then repaint before
 * the new text shows. OnPaint wraps the WinForms Graphics in CGraphics and fills the background
 * before drawing the text, so the text lands on top of the fill. Changed is raised only when a
 * caller invokes OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using MaxQuantLibS.Graph;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// The text lines above the MS/MS spectrum: where the scan comes from, how it was measured and
    /// the peptide identified for it. The lines are built once per spectrum and cached until
    /// InvalidateData.
    /// </summary>
    public class SpectrumHeader : BasicUserControl
    {
        /// <summary>
        /// Both fonts are static and shared by every header; DoPaint uses the bold one for the
        /// first line only.
        /// </summary>
        private static readonly Font2 font = new Font2("Arial", 8f);
        private static readonly Font2 boldFont = new Font2("Arial", 8f, FontStyle2.Bold);
        /// <summary>
        /// Null means the text has not been built yet; the Lines property fills it.
        /// </summary>
        private string[] lines;

        public event EventHandler Changed;

        /// <summary>
        /// Assigning this does not clear the cached lines; call InvalidateData afterwards.
        /// </summary>
        public SpectrumInfo SpectrumInfo { get; set; }
        public Color2 FillColor { get; set; } = Color2.White;
        public float BorderWidth { get; set; }

        public void OnChanged(EventArgs e)
        {
            Changed?.Invoke(this, e);
        }

        public void InvalidateData()
        {
            // The next read of Lines rebuilds the text from whatever SpectrumInfo holds then.
            lines = null;
        }

        /// <summary>
        /// An empty array built while SpectrumInfo was null is cached as well, so a header that
        /// painted before its info was set stays blank until InvalidateData.
        /// </summary>
        private string[] Lines => lines ?? (lines = CreateLines(SpectrumInfo));

        private static string[] CreateLines(SpectrumInfo info)
        {
            if (info == null)
            {
                // With no info, DoPaint draws no text, only the background and the optional
                // border.
                return new string[0];
            }
            List<string> result = new List<string>();
            List<string> first = new List<string>();
            if (!string.IsNullOrEmpty(info.RawFileName)) first.Add("Raw file: " + info.RawFileName);
            // The scan number is always added, so the first line has text whenever info exists,
            // e.g. "Raw file: a   Scan number: 12" when the raw file name is a and the scan is 12.
            first.Add("Scan number: " + info.ScanNumber);
            if (info.MassAnalyzer != null) first.Add("Analyzer: " + info.MassAnalyzer);
            if (info.FragmentationType != null) first.Add("Fragmentation: " + info.FragmentationType);
            result.Add(string.Join("   ", first));
            PeptideHit hit = info.BestHit;
            // Without a sequence there is no second line, and the header shows acquisition details
            // only.
            if (hit != null && !string.IsNullOrEmpty(hit.Sequence))
            {
                // The charge gets a trailing plus, e.g. a charge of 2 shows as "Charge: 2+".
                List<string> second = new List<string> { "Sequence: " + hit.Sequence, "Charge: " + hit.Charge + "+" };
                if (hit.ProteinIDs != null && hit.ProteinIDs.Length > 0)
                {
                    // Several protein IDs are joined by semicolons inside one item; items are
                    // separated by three spaces.
                    second.Add("Proteins: " + string.Join(";", hit.ProteinIDs));
                }
                if (hit.GeneNames != null && hit.GeneNames.Length > 0)
                {
                    second.Add("Genes: " + string.Join(";", hit.GeneNames));
                }
                result.Add(string.Join("   ", second));
            }
            return result.ToArray();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            CGraphics g = new CGraphics(e.Graphics);
            DoPaintBackground(g);
            DoPaint(g);
        }

        public override void DoPaintBackground(IGraphics g)
        {
            g.FillRectangle(new Brush2(FillColor), 0, 0, Width, Height);
        }

        /// <summary>
        /// The first line is bold; a positive border width frames the header in the fore colour.
        /// </summary>
        public override void DoPaint(IGraphics g)
        {
            Brush2 brush = new Brush2(ForeColor.ToColor2());
            // Text starts 2 pixels below the top edge and 4 pixels from the left edge.
            float y = 2;
            string[] l = Lines;
            for (int i = 0; i < l.Length; i++)
            {
                Font2 f = i == 0 ? boldFont : font;
                g.DrawString(l[i], f, brush, 4, y);
                // Each line moves down by its own measured height, because the bold first line can
                // be taller than the others.
                y += g.MeasureString(l[i], f).Height;
            }
            if (BorderWidth > 0)
            {
                // Width - 1 and Height - 1 keep the right and bottom edges of the frame inside the
                // control.
                g.DrawRectangle(new Pen2(ForeColor.ToColor2(), BorderWidth), 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
