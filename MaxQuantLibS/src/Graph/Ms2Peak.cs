using System.Collections.Generic;
using BaseLibS.Graph;

namespace MaxQuantLibS.Graph {
    /// <summary>
    /// A centroid peak of a shown MS/MS spectrum with the fragment annotations matched to it. The
    /// peak is drawn as a stick (Path) with Pen; its best annotation as a label above it.
    /// </summary>
    public class Ms2Peak : GraphicObject {
        /// <summary>The annotation style of all shown spectra; it decides which annotations show.</summary>
        public static AnnotationStyle annotationStyle = AnnotationStyle.Off;

        /// <summary>Position of the peak in the order it was added to its graph; kept on sorting.</summary>
        public int Index { get; }
        /// <summary>m/z as shown (rounded).</summary>
        public double Mz { get; }
        /// <summary>m/z as measured.</summary>
        public double ExactMz { get; }
        public float Intensity { get; }
        /// <summary>The spectrum the peak belongs to (its scan number).</summary>
        public string Group { get; }
        public Pen2 Pen { get; } = new Pen2(Color2.Black);
        public LinePath Path { get; } = new LinePath();
        public List<Annotation> Annotations { get; } = new List<Annotation>();

        public Ms2Peak(int index, double mz, double exactMz, float intensity, string group) {
            Index = index;
            Mz = mz;
            ExactMz = exactMz;
            Intensity = intensity;
            Group = group;
        }

        public void AddPeakAnnotation(Annotation annotation) {
            Annotations.Add(annotation);
        }

        /// <summary>
        /// The annotation to label the peak with under the current style, or null. Nothing shows
        /// with the styles Off and NoAnnotation; the simple and symbol styles show only singly
        /// charged fragments without neutral loss; the others show all. Among those the one of
        /// lowest Annotation.Rank wins (the first on ties).
        /// </summary>
        public Annotation AnnotationWithHighestPriority() {
            if (annotationStyle == AnnotationStyle.Off || annotationStyle == AnnotationStyle.NoAnnotation) {
                return null;
            }
            bool simpleOnly = annotationStyle == AnnotationStyle.Simple || annotationStyle == AnnotationStyle.Symbol;
            Annotation best = null;
            double bestRank = double.MaxValue;
            foreach (Annotation a in Annotations) {
                if (simpleOnly && (a.IsLoss || a.IsDiagnostic || a.PeakAnnotation.Charge > 1)) {
                    continue;
                }
                double rank = a.Rank();
                if (rank < bestRank) {
                    best = a;
                    bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>
        /// Draws the stick and, when the label has been placed (connector given), the connector
        /// line and the label of the annotation.
        /// </summary>
        public void Draw(IGraphics g, Annotation annotation, Connector connector) {
            Path.Draw(g, Pen);
            if (annotation == null || connector == null) {
                return;
            }
            connector.Draw(g);
            annotation.Draw(g);
        }
    }
}
