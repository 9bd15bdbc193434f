/*
 * Multiplet evidence from an AIF identification, carrying a PEP, a score and one AIF hit. These
 * are appended after the multiplet block in the order pep, score, hit, and read back in the same
 * order. GetScore and GetPep return the stored values instead of anything derived from other hits.
 */
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    public class MultipletAifEvidence : MultipletEvidence, IAifEvidence {
        private readonly double pep;
        private readonly float score;
        private readonly MsmsHitAif aifHit;

        public MultipletAifEvidence(BinaryReader reader) : base(reader) {
            pep = reader.ReadDouble();
            score = reader.ReadSingle();
            aifHit = new MsmsHitAif(reader);
        }

        /// <summary>
        /// Neucode intensities are passed as null, so the base stores an empty array for them.
        /// </summary>
        public MultipletAifEvidence(int multipletId, int rawFileIndex,
            int charge, float calibRt, double pep, float score, MsmsHitAif aifHit, float retentionTime,
            float retentionTimeMin, float retentionTimeMax,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection,
            double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints,
            int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios,
                intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, null) {
            this.pep = pep;
            this.score = score;
            this.aifHit = aifHit;
        }

        public override void Write(BinaryWriter writer) {
            // Tag 2 first; the trailing fields must stay in the order the reading constructor
            // reads them.
            writer.Write(2);
            base.Write(writer);
            writer.Write(pep);
            writer.Write(score);
            aifHit.Write(writer);
        }

        /// <summary>
        /// Returns the score given at construction or read from the stream.
        /// </summary>
        public override float GetScore() {
            return score;
        }

        public override string Type => "MULTI-AIF";

        public override double GetPep() {
            return pep;
        }

        public MsmsHitAif AifHit => aifHit;
    }
}
