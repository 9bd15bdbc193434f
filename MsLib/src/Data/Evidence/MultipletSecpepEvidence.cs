/*
 * Multiplet evidence that adds no fields and no behaviour beyond its type label, forwarding
 * neucode intensities to the base and writing tag 6 before the base block.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public class MultipletSecpepEvidence : MultipletEvidence {
        public MultipletSecpepEvidence(BinaryReader reader) : base(reader) {}

        public MultipletSecpepEvidence(int multipletId, int rawFileIndex, int charge,
            float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios,
            float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, float[] ncIntens)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios,
                intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, ncIntens) {}

        public override void Write(BinaryWriter writer) {
            // Tag 6 precedes the base block, with nothing appended.
            writer.Write(6);
            base.Write(writer);
        }

        public override string Type => "MULTI-SECPEP";
    }
}
