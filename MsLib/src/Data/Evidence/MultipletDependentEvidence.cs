/*
 * Multiplet evidence that accumulates dependent MS/MS hits in a list, filled through AddMsmsHit or
 * read as a count-prefixed sequence. It writes tag 9, then the multiplet block, then the hits. Its
 * reporter results combine one per labelled dependent hit with the extra results held by the base.
 */
using System.Collections.Generic;
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    public class MultipletDependentEvidence : MultipletEvidence, IMsmsEvidence {
        public List<MsmsHitDependent> DependentMsmsHits { get; }

        public MultipletDependentEvidence(BinaryReader reader) : base(reader) {
            DependentMsmsHits = new List<MsmsHitDependent>();
            // Count followed by that many hit records, matching Write.
            var n = reader.ReadInt32();
            for (int i = 0; i < n; i++)
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
        }

        /// <summary>
        /// No neucode intensities are passed, so the base stores an empty array.
        /// </summary>
        public MultipletDependentEvidence(int silacId, int rawFileIndex, int charge, float calibRt,
            float retentionTime, float retentionTimeMin, float retentionTimeMax,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection,
            double calibratedMass,
            double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(silacId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios,
                shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass,
                resolution, highestPeakMzs, npoints, niso, nscans, null) {
            DependentMsmsHits = new List<MsmsHitDependent>();
        }

        public override void Write(BinaryWriter writer) {
            // Tag 9 comes first; the base block is followed by the hit list.
            writer.Write(9);
            base.Write(writer);
            writer.Write(DependentMsmsHits.Count);
            foreach (var ms2 in DependentMsmsHits)
                ms2.Write(writer);
        }

        public override string Type => "MULTI-DEPENDENT";

        public void AddMsmsHit(MsmsHitDependent msmsHit) {
            DependentMsmsHits.Add(msmsHit);
        }

        /// <summary>
        /// Labelled dependent hits come first, one result each, then every value of
        /// AddtlReporterResults. An instance from the field constructor needs AddtlReporterResults
        /// assigned before this call, because the base constructor leaves it null.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            for (var i = 0; i < DependentMsmsHits.Count; i++)
                if (DependentMsmsHits[i].HasIsobaricLabels())
                    results.Add(DependentMsmsHits[i].GetReporterResult());
            foreach (var res in AddtlReporterResults.Values)
                results.Add(res);
            return results.ToArray();
        }
    }
}
