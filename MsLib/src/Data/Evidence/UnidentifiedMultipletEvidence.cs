/*
 * Abstract multiplet layer that adds nothing but constructors, both forwarding to the multiplet
 * base. Serialization and type tags are left to concrete subclasses.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public abstract class UnidentifiedMultipletEvidence : MultipletEvidence {
        protected UnidentifiedMultipletEvidence(BinaryReader reader) : base(reader) {}

        /// <summary>
        /// Neucode intensities are not accepted here; null is passed, so the base stores an empty
        /// array.
        /// </summary>
        protected UnidentifiedMultipletEvidence(int multipletId, int rawFileIndex, int charge,
            float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios,
            float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios,
                intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, null) {}
    }
}
