/*
 * Plain multiplet evidence backed by ordinary MS/MS hits, the one shown subclass whose constructor
 * forwards neucode intensities instead of null. It writes tag 0 followed only by the base block.
 * Reporter results merge labelled hits with the base's extra results.
 */
using System.IO;
using System.Collections.Generic;

namespace MsLib.Data.Evidence {
    public class MultipletMsmsEvidence : MultipletEvidence, IMsmsEvidence {
        public MultipletMsmsEvidence(BinaryReader reader) : base(reader) {}

        /// <summary>
        /// ncIntens is forwarded as given; null becomes an empty array in the base.
        /// </summary>
        public MultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge,
            float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios,
            float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, float[] ncIntens)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios,
                intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, ncIntens) {}

        public override void Write(BinaryWriter writer) {
            // Tag 0; no fields follow the base block.
            writer.Write(0);
            base.Write(writer);
        }

        public override string Type => "MULTI-MSMS";

        /// <summary>
        /// Results from every labelled hit come first, then all AddtlReporterResults values, which
        /// must be non-null when the instance came from the field constructor.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            foreach (var msms in MsmsHits)
                if (msms.HasIsobaricLabels())
                    results.AddRange(msms.GetReporterResults());
            foreach (var res in AddtlReporterResults.Values)
                results.Add(res);
            return results.ToArray();
        }
    }
}
