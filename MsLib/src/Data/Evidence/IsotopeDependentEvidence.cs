/*
 * Isotope-pattern evidence that collects dependent MS/MS hits into a list. The list is filled
 * through AddMsmsHit or read back as a count-prefixed sequence, and is written the same way after
 * tag 10 and the base fields. The hit with the lowest PEP drives both the intensity rebuild in
 * UpdateIntensities and nothing else here. Reporter results come from every dependent hit that
 * carries isobaric labels.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    public class IsotopeDependentEvidence : IsotopeEvidence, IMsmsEvidence {
        public List<MsmsHitDependent> DependentMsmsHits { get; }

        public IsotopeDependentEvidence(BinaryReader reader) : base(reader) {
            DependentMsmsHits = new List<MsmsHitDependent>();
            // Hits are stored as a count followed by that many hit records, mirroring Write.
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
                DependentMsmsHits.Add(new MsmsHitDependent(reader));
        }

        public IsotopeDependentEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection,
            float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, int charge,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities)
            : base(isotopeId, fileIndex, intensity, intensityCorrection, calibRt, retentionTime, retentionTimeMin,
                retentionTimeMax, charge, ratios, shifts, normalizedRatios, intensities) {
            DependentMsmsHits = new List<MsmsHitDependent>();
        }

        public override double CalibratedMass => double.NaN;
        public override string Type => "ISO-DEPENDENT";

        public override void Write(BinaryWriter writer) {
            // Tag 10 identifies this subclass; the base block and the hit list follow.
            writer.Write(10);
            base.Write(writer);
            writer.Write(DependentMsmsHits.Count);
            foreach (var msms in DependentMsmsHits)
                msms.Write(writer);
        }

        public void AddMsmsHit(MsmsHitDependent msmsHit) {
            DependentMsmsHits.Add(msmsHit);
        }

        /// <summary>
        /// Linear scan for the smallest Pep; ties keep the earlier hit, e.g. Peps 0.02, 0.01, 0.01
        /// give index 1. If every Pep is NaN the comparison never succeeds, minInd stays -1 and the
        /// first hit is returned; an empty list returns null.
        /// </summary>
        public MsmsHitDependent GetBestPepDependentMsmsHit() {
            var minInd = -1;
            var minDelta = double.MaxValue;
            for (var i = 0; i < DependentMsmsHits.Count; i++) {
                var delta = DependentMsmsHits[i].Pep;
                if (delta < minDelta) {
                    minDelta = delta;
                    minInd = i;
                }
            }
            return minInd == -1 ? (DependentMsmsHits.Count > 0 ? DependentMsmsHits[0] : null) : DependentMsmsHits[minInd];
        }

        /// <summary>
        /// Replaces the per-channel intensities of the base with a dependent-hit version: the
        /// best-PEP hit's MultipletIndex picks the only channel that receives Intensity. When a
        /// rebuild happens, at least one dependent hit must exist, since the best hit is
        /// dereferenced directly.
        /// </summary>
        public override void UpdateIntensities(byte multiplicity) {
            if (multiplicity == 1) return;

            if (multiplicity == 2) {
                //If intensities stays as before
                if (intensities == null || float.IsNaN(intensities[0]) ||
                    float.IsNaN(intensities[1]) || intensities[0] == 0 ||
                    intensities[1] == 0) {
                    // The fresh array starts at zeros, so a MultipletIndex outside 0..1 leaves
                    // both channels zero.
                    intensities = new float[2];
                    var mult = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (mult == 0) {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1) {
                        intensities[1] = Intensity;
                    }
                }
            }
            // A triplet is rebuilt when any pair of channels sums to zero. For example, {5, 0, 0}
            // has channels 1 and 2 summing to 0, so it becomes {Intensity, 0, 0} when the best hit
            // has index 0.
            if (multiplicity == 3) {
                //If intensities valid, stays the same
                if (intensities == null || float.IsNaN(intensities[0]) ||
                    float.IsNaN(intensities[1]) || float.IsNaN(intensities[2]) || intensities[0] + intensities[1] == 0
                    || intensities[0] + intensities[2] == 0 || intensities[1] + intensities[2] == 0) {
                    intensities = new float[3];
                    var mult = GetBestPepDependentMsmsHit().MultipletIndex;
                    if (mult == 0) {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1) {
                        intensities[1] = Intensity;
                    }
                    if (mult == 2) {
                        intensities[2] = Intensity;
                    }
                }
            }
        }

        /// <summary>
        /// Each labelled dependent hit contributes exactly one result; unlabelled hits are skipped.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            for (var i = 0; i < DependentMsmsHits.Count; i++)
                if (DependentMsmsHits[i].HasIsobaricLabels())
                    results.Add(DependentMsmsHits[i].GetReporterResult());
            return results.ToArray();
        }
    }
}
