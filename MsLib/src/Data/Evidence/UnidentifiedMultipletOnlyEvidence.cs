/*
 * Holds a multiplet evidence record extended with a single retention-time difference and
 * serializes it as a tag, the base fields and that float. The reader constructor reads the base
 * fields and the float but not the tag, so the caller must have consumed the tag first.
 */
using System.IO;

namespace MsLib.Data.Evidence
{
    public class UnidentifiedMultipletOnlyEvidence : UnidentifiedMultipletEvidence
    {
        public float TimeDiff { get; }

        public UnidentifiedMultipletOnlyEvidence(BinaryReader reader) : base(reader)
        {
            TimeDiff = reader.ReadSingle();
        }

        public UnidentifiedMultipletOnlyEvidence(int multipletId, int rawFileIndex, int charge,
            float calibRt, double matchTime, float retentionTime, float retentionTimeMin, float retentionTimeMax,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass,
            double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax,
                  ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass,
                  uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            // This is computed in double and then narrowed to float, the same way as in the MS/MS
            // variant.
            TimeDiff = (float)(calibRt - matchTime);
        }

        public override void Write(BinaryWriter writer)
        {
            // Tag 0x08 is written as a four-byte int and is distinct from the MS/MS variant's
            // 0x07.
            writer.Write(0x08);
            base.Write(writer);
            writer.Write(TimeDiff);
        }

        public override string Type => "UNIDENT-MULTI-ONLY";
    }
}
