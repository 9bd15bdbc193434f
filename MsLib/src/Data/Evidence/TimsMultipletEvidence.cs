/*
 * Adds an ion-mobility index and its lower and upper bounds to multiplet evidence and carries them
 * through binary serialization, after the inherited fields.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public abstract class TimsMultipletEvidence : MultipletEvidence {
        public int ImsInd { get; set; }
        public int ImsIndMin { get; set; }
        public int ImsIndMax { get; set; }

        protected TimsMultipletEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, float[] ncIntens, int imsInd, int imsIndMin, int imsIndMax) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, ncIntens) {
            ImsInd = imsInd;
            ImsIndMin = imsIndMin;
            ImsIndMax = imsIndMax;
        }

        /// <summary>
        /// Reads the three indices right after the base fields, in the order Write appends them, so
        /// the two must change together.
        /// </summary>
        protected TimsMultipletEvidence(BinaryReader reader) : base(reader) {
            ImsInd = reader.ReadInt32();
            ImsIndMin = reader.ReadInt32();
            ImsIndMax = reader.ReadInt32();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(ImsInd);
            writer.Write(ImsIndMin);
            writer.Write(ImsIndMax);
        }
    }
}
