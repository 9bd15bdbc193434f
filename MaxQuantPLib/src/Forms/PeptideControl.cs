using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using MaxQuantLibS.Graph;
using MsLib.Annot;
using Annotation = MaxQuantLibS.Graph.Annotation;

namespace MaxQuantPLib.Forms
{
    /// <summary>
    /// Shows the sequence of the peptide identified for the MS/MS spectrum, one residue per cell,
    /// with the matched fragments: an N-terminal fragment of length i as a bracket above and right
    /// of residue i, a C-terminal fragment of length j as a bracket below and left of residue n-j+1.
    /// The drawing is done by <see cref="peptidePlot"/>, which the spectrum export borrows for a
    /// while and gives back through <see cref="ReturnPeptidePlot"/>.
    /// </summary>
    public class PeptideControl : UserControl
    {
        public readonly PeptidePlot peptidePlot;

        public PeptideControl()
        {
            peptidePlot = new PeptidePlot { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.White };
            Controls.Add(peptidePlot);
        }

        public int CellWidth
        {
            get => peptidePlot.CellWidth;
            set => peptidePlot.CellWidth = value;
        }

        /// <summary>
        /// Takes the sequence from the best hit of the spectrum and the matched fragments from the
        /// annotations that are assigned to a peak.
        /// </summary>
        public void SetData(SpectrumInfo spectrumInfo, List<Annotation> annotations)
        {
            PeptideHit hit = spectrumInfo?.BestHit;
            peptidePlot.Sequence = hit?.Sequence ?? "";
            peptidePlot.NTermFragments.Clear();
            peptidePlot.CTermFragments.Clear();
            int n = peptidePlot.Sequence.Length;
            foreach (Annotation a in annotations)
            {
                PeakAnnotation pa = a.PeakAnnotation;
                if (pa == null || a.PeakId < 0 || pa is LossPeakAnnotation || pa is DiagnosticPeakAnnotation)
                {
                    continue;
                }
                if (pa.Index <= 0 || pa.Index >= n)
                {
                    continue;
                }
                if (pa.IsNTerminal)
                {
                    peptidePlot.NTermFragments.Add(pa.Index);
                }
                else
                {
                    peptidePlot.CTermFragments.Add(pa.Index);
                }
            }
            peptidePlot.Invalidate();
        }

        /// <summary>
        /// Puts the plot back after it was placed in another container.
        /// </summary>
        public void ReturnPeptidePlot()
        {
            peptidePlot.Parent?.Controls.Remove(peptidePlot);
            peptidePlot.Dock = DockStyle.Fill;
            Controls.Add(peptidePlot);
        }

        public class PeptidePlot : BasicUserControl
        {
            private static readonly Color2 nTermColor = Color2.FromArgb(0, 0, 200);
            private static readonly Color2 cTermColor = Color2.FromArgb(200, 0, 0);
            public string Sequence { get; set; } = "";
            public int CellWidth { get; set; } = 28;
            public HashSet<int> NTermFragments { get; } = new HashSet<int>();
            public HashSet<int> CTermFragments { get; } = new HashSet<int>();

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                CGraphics g = new CGraphics(e.Graphics);
                DoPaintBackground(g);
                DoPaint(g);
            }

            public override void DoPaintBackground(IGraphics g)
            {
                g.FillRectangle(new Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
            }

            public override void DoPaint(IGraphics g)
            {
                int n = Sequence.Length;
                if (n == 0)
                {
                    return;
                }
                int cell = CellWidth;
                // Residues wrap onto further rows when they do not fit the width.
                int perRow = System.Math.Max(1, (Width - 10) / cell);
                int rowHeight = cell * 2;
                Font2 font = new Font2("Arial", cell * 0.5f, FontStyle2.Bold);
                Brush2 brush = new Brush2(Color2.Black);
                Pen2 nPen = new Pen2(nTermColor, 1.5f);
                Pen2 cPen = new Pen2(cTermColor, 1.5f);
                for (int i = 0; i < n; i++)
                {
                    float x = 5 + (i % perRow) * cell;
                    float y = 5 + (i / perRow) * rowHeight + cell / 2f;
                    string s = Sequence[i].ToString();
                    Size2 size = g.MeasureString(s, font);
                    g.DrawString(s, font, brush, x + (cell - size.Width) / 2, y + (cell - size.Height) / 2);
                    // N-terminal fragment ending after residue i+1.
                    if (NTermFragments.Contains(i + 1))
                    {
                        float xr = x + cell;
                        g.DrawLine(nPen, xr, y + cell / 2f, xr, y - 2);
                        g.DrawLine(nPen, xr, y - 2, xr - cell / 3f, y - 2);
                    }
                    // C-terminal fragment starting at residue i+1, of length n-i.
                    if (i > 0 && CTermFragments.Contains(n - i))
                    {
                        g.DrawLine(cPen, x, y + cell / 2f, x, y + cell + 2);
                        g.DrawLine(cPen, x, y + cell + 2, x + cell / 3f, y + cell + 2);
                    }
                }
            }
        }
    }
}
