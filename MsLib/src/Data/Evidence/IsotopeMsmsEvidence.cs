/*
 * Isotope-pattern evidence backed by ordinary MS/MS hits, adding no fields beyond the base. It
 * writes tag 3 then the base block, and gathers reporter results from its labelled hits.
 */
using System.IO;
using System.Collections.Generic;

namespace MsLib.Data.Evidence {
    public class IsotopeMsmsEvidence : IsotopeEvidence, IMsmsEvidence {
        public IsotopeMsmsEvidence(BinaryReader reader) : base(reader) {}

        public IsotopeMsmsEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection,
            float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities) :
                base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities) {}

        public override double CalibratedMass => double.NaN;
        public override string Type => "ISO-MSMS";

        public override void Write(BinaryWriter writer) {
            // Tag 3 alone precedes the base block; no subclass fields follow.
            writer.Write(3);
            base.Write(writer);
        }

        /// <summary>
        /// Each labelled hit can add several results, so they are flattened into one array.
        /// Unlabelled hits add none.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            foreach (var msms in MsmsHits)
                if (msms.HasIsobaricLabels())
                    results.AddRange(msms.GetReporterResults());
            return results.ToArray();
        }
    }
}
