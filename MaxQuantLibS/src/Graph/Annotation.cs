using System;
using BaseLibS.Graph;
using MsLib.Annot;
using MsLib.Util;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// The label of a matched fragment peak in a shown MS/MS spectrum: the theoretical fragment,
    /// where its label is placed, and its colour. PeakId, Mz and the deviation are those of the
    /// fragment annotation it wraps.
    /// </summary>
    public class Annotation : GraphicObject {
        private static readonly Font2 labelFont = new Font2("Arial", 8, FontStyle2.Bold);
        private static readonly Font2 detailFont = new Font2("Arial", 7);

        public PeakAnnotation PeakAnnotation { get; }
        /// <summary>Whether the annotation comes from the expert annotation.</summary>
        public bool Expert { get; set; }
        /// <summary>Where the label is drawn, in view coordinates.</summary>
        public Rectangle2 Location { get; set; }
        public Color2 Color { get; set; }

        public Annotation(PeakAnnotation peakAnnotation) {
            PeakAnnotation = peakAnnotation;
            Color = GetColor(this);
        }

        /// <summary>Theoretical m/z of the fragment.</summary>
        public double Mz => PeakAnnotation.Mz;

        public int PeakId {
            get => PeakAnnotation.PeakId;
            set => PeakAnnotation.PeakId = value;
        }

        /// <summary>Observed minus theoretical m/z, in DeviationUnit.</summary>
        public double Deviation {
            get => PeakAnnotation.Deviation;
            set => PeakAnnotation.Deviation = value;
        }

        public Unit DeviationUnit {
            get => PeakAnnotation.DeviationUnit;
            set => PeakAnnotation.DeviationUnit = value;
        }

        public bool IsLoss => PeakAnnotation is LossPeakAnnotation;
        public bool IsDiagnostic => PeakAnnotation is DiagnosticPeakAnnotation;

        /// <summary>
        /// The two lines of the label: the fragment name (e.g. "y7", "b3(2+)", "y7-H2O") and, with
        /// the additional and expert styles, the theoretical m/z below it. With the symbol style
        /// only the short second line (series and number) is given.
        /// </summary>
        public void GetText(out string s1, out string s2, out Font2 f1, out Font2 f2) {
            f1 = labelFont;
            f2 = detailFont;
            switch (Ms2Peak.annotationStyle) {
                case AnnotationStyle.Symbol:
                    s1 = null;
                    s2 = IsDiagnostic ? PeakAnnotation.ToString() : PeakAnnotation.Series + PeakAnnotation.Index;
                    break;
                case AnnotationStyle.Additional:
                case AnnotationStyle.Expert:
                    s1 = PeakAnnotation.ToString();
                    s2 = Mz.ToString("F2");
                    break;
                default:
                    s1 = PeakAnnotation.ToString();
                    s2 = null;
                    break;
            }
        }

        /// <summary>
        /// Colour by fragment kind: N-terminal series blue (a dark, b blue, c light), C-terminal
        /// series red (x dark, y red, z orange), diagnostic ions green and anything else gray.
        /// Neutral losses are drawn in a paler tone of their series' colour.
        /// </summary>
        public static Color2 GetColor(Annotation a) {
            PeakAnnotation pa = a.PeakAnnotation;
            if (pa is DiagnosticPeakAnnotation) {
                return Color2.Green;
            }
            PeakAnnotation basic = pa is LossPeakAnnotation loss ? loss.Parent : pa;
            Color2 color;
            switch (basic.Series) {
                case "a":
                    color = Color2.DarkBlue;
                    break;
                case "b":
                    color = Color2.Blue;
                    break;
                case "c":
                    color = Color2.FromArgb(0, 128, 255);
                    break;
                case "x":
                    color = Color2.DarkRed;
                    break;
                case "y":
                    color = Color2.Red;
                    break;
                case "z":
                    color = Color2.DarkOrange;
                    break;
                default:
                    color = Color2.Gray;
                    break;
            }
            if (pa is LossPeakAnnotation) {
                color = Color2.FromArgb(160, color);
            }
            return color;
        }

        /// <summary>
        /// Rank for choosing one label per peak; lower is better: plain fragments before neutral
        /// losses before diagnostic ions, then lower charge, then smaller absolute deviation.
        /// </summary>
        public double Rank() {
            int kind = IsDiagnostic ? 2 : IsLoss ? 1 : 0;
            double dev = double.IsNaN(Deviation) ? 0 : Math.Min(Math.Abs(Deviation), 999);
            return kind * 1e6 + PeakAnnotation.Charge * 1e3 + dev;
        }

        /// <summary>Draws the label lines at Location, each centred on the label width.</summary>
        public void Draw(IGraphics g) {
            GetText(out string s1, out string s2, out Font2 f1, out Font2 f2);
            Brush2 brush = new Brush2(Color);
            float y = Location.Y;
            if (s1 != null) {
                Size2 size = g.MeasureString(s1, f1);
                g.DrawString(s1, f1, brush, Location.X + (Location.Width - size.Width) / 2, y);
                y += size.Height * 0.9f;
            }
            if (s2 != null) {
                Size2 size = g.MeasureString(s2, f2);
                g.DrawString(s2, f2, brush, Location.X + (Location.Width - size.Width) / 2, y);
            }
        }
    }
}
