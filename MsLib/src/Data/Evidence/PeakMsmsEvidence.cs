/*
 * Evidence for a bare MS/MS spectrum without a multiplet or isotope pattern, so it has no
 * calibrated mass. It writes tag 5 then the base block and collects reporter results from labelled
 * hits.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;

namespace MsLib.Data.Evidence {
    public class PeakMsmsEvidence : AbstractEvidence, IMsmsEvidence {
        public PeakMsmsEvidence(BinaryReader reader) : base(reader) {}

        /// <summary>
        /// The retention window is fixed at ±0.5 around the given time. For example, 30.0 gives
        /// 29.5 to 30.5.
        /// </summary>
        public PeakMsmsEvidence(int fileIndex, int charge, float retentionTime, float calibratedRetentionTime)
            : base(fileIndex, retentionTime, retentionTime - 0.5f, retentionTime + 0.5f, calibratedRetentionTime, charge) {}

        public override void Write(BinaryWriter writer) {
            // Tag 5 precedes the base block; there are no extra fields.
            writer.Write(5);
            base.Write(writer);
        }

        public override double CalibratedMass => double.NaN;

        public override string Type => "MSMS";

        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            foreach (var msms in MsmsHits)
                if (msms.HasIsobaricLabels())
                    results.AddRange(msms.GetReporterResults());
            return results.ToArray();
        }
    }
}
