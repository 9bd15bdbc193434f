/*
 * Adds a posterior error probability and a single AIF hit to the shared isotope-pattern evidence,
 * and serializes them after the base fields. The type tag 4 is written first and is not read back
 * by the reading constructor. Whatever dispatches on the tag must consume it before calling that
 * constructor.
 */
using System.IO;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    public class IsotopeAifEvidence : IsotopeEvidence, IAifEvidence {
        private readonly double pep;
        private readonly MsmsHitAif aifHit;

        public IsotopeAifEvidence(BinaryReader reader) : base(reader) {
            // Fields are read in the same order Write emits them after the base block: pep, then
            // the hit.
            pep = reader.ReadDouble();
            aifHit = new MsmsHitAif(reader);
        }

        public IsotopeAifEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection,
            float calibRt, double pep, MsmsHitAif aifHit, float retentionTime,
            float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts,
            float[] normalizedRatios, float[] intensities)
            : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin,
                retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities) {
            this.pep = pep;
            this.aifHit = aifHit;
        }

        public override string Type => "ISO-AIF";

        public override double GetPep() {
            return pep;
        }

        public override void Write(BinaryWriter writer) {
            // Type tag goes before the base block so a reader can pick the subclass before any
            // field is parsed.
            writer.Write(4);
            base.Write(writer);
            // Order must stay pep then hit to match the reading constructor.
            writer.Write(pep);
            aifHit.Write(writer);
        }

        public MsmsHitAif AifHit => aifHit;
    }
}
