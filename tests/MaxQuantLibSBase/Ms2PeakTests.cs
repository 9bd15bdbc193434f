/*
 * Checks how the shared static annotation style chooses the label annotation of one MS2 peak,
 * switching that style inside the test and putting it back at the end.
 */
using MaxQuantLibS.Graph;
using MsLib.Annot;
using Xunit;

namespace Tests.MaxQuantLibSBase
{
    public class Ms2PeakTests
    {
        /// <summary>
        /// The simple style labels a peak only with a singly charged fragment without loss; the
        /// additional style prefers the plain fragment over its neutral loss and the closer match
        /// among equal kinds.
        /// </summary>
        [Fact]
        public void LabelDependsOnAnnotationStyle()
        {
            // The style is static and shared by every Ms2Peak, so it is restored in finally;
            // otherwise later tests would run under whatever style this test set last.
            AnnotationStyle saved = Ms2Peak.annotationStyle;
            try
            {
                Ms2Peak peak = new Ms2Peak(0, 500.25, 500.2501, 100, "1");
                Annotation loss = new Annotation(new LossPeakAnnotation(new PeakAnnotation("y", 5, 1, false), "H2O")) {Deviation = 0.1};
                Annotation b2 = new Annotation(new PeakAnnotation("b", 9, 2, true)) {Deviation = 0.5};
                Annotation y4Far = new Annotation(new PeakAnnotation("y", 4, 1, false)) {Deviation = 8};
                Annotation b4Near = new Annotation(new PeakAnnotation("b", 4, 1, true)) {Deviation = -2};
                peak.AddPeakAnnotation(loss);
                peak.AddPeakAnnotation(b2);
                Ms2Peak.annotationStyle = AnnotationStyle.Simple;
                // Neither annotation qualifies here: one carries an H2O loss, and the other is
                // built with 2 where the singly charged ones use 1.
                Assert.Null(peak.AnnotationWithHighestPriority());
                Ms2Peak.annotationStyle = AnnotationStyle.Additional;
                Assert.Same(b2, peak.AnnotationWithHighestPriority());
                peak.AddPeakAnnotation(y4Far);
                peak.AddPeakAnnotation(b4Near);
                // b4Near beats y4Far because |-2| < 8, and it also displaces b2 even though b2's
                // deviation of 0.5 is smaller, so closeness is not the only criterion.
                Assert.Same(b4Near, peak.AnnotationWithHighestPriority());
                Ms2Peak.annotationStyle = AnnotationStyle.NoAnnotation;
                // Even with four annotations attached, this style gives no label at all.
                Assert.Null(peak.AnnotationWithHighestPriority());
            }
            finally
            {
                Ms2Peak.annotationStyle = saved;
            }
        }
    }
}
