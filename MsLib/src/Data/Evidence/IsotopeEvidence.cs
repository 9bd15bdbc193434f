/*
 * Base for evidence built from a single isotope pattern. It holds pairwise ratios, shifts and
 * normalized ratios in flat arrays indexed through ArrayUtils.TriangleToLinearIndex, plus
 * per-channel intensities and a correction factor. Subclasses write their type tag, then call
 * Write here, then append their own fields. The reading constructor consumes the same layout after
 * the tag. UpdateIntensities can replace the intensity array later, which is why that field alone
 * is mutable and protected.
 */
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public abstract class IsotopeEvidence : AbstractEvidence {
        private readonly float[] ratios;
        private readonly int[] shifts;
        private readonly float[] normalizedRatios;
        /// <summary>
        /// Not readonly, because UpdateIntensities here and in subclasses may swap in a rebuilt
        /// array.
        /// </summary>
        protected float[] intensities;
        private readonly float intensityCorrection;
        public int IsotopeId { get; }
        public float Intensity { get; }
        
        protected IsotopeEvidence(int isotopeId, int fileIndex, float intensity, float intensityCorrection, float calibRt, float retentionTime,
            float retentionTimeMin, float retentionTimeMax, int charge, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities) : base(fileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge) {
            IsotopeId = isotopeId;
            Intensity = intensity;
            this.intensityCorrection = intensityCorrection;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
        }

        protected IsotopeEvidence(BinaryReader reader) : base(reader) {
            IsotopeId = reader.ReadInt32();
            // Read order must mirror Write: id, four arrays, then correction and Intensity.
            ratios = FileUtils.ReadFloatArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadFloatArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            Intensity = reader.ReadSingle();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(IsotopeId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(Intensity);
        }

        public override double CalibratedMass => double.NaN;

        /// <summary>
        /// Sums whatever the current intensity array holds, so the result changes after
        /// UpdateIntensities rebuilds it.
        /// </summary>
        public double GetIntensitySum() {
            return ArrayUtils.Sum(intensities);
        }

        public float IntensityCorrection => intensityCorrection;

        /// <summary>
        /// An index past the end yields NaN instead of an exception, so a pair beyond the stored
        /// ratios reads as missing.
        /// </summary>
        private float GetRatio(int ind) {
            return ind >= ratios.Length ? float.NaN : ratios[ind];
        }

        /// <summary>
        /// Missing shifts default to 0 rather than NaN.
        /// </summary>
        private int GetShift(int ind) {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        private float GetNormalizedRatio(int ind) {
            return ind >= normalizedRatios.Length ? float.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// The channel pair is folded to one flat index by ArrayUtils.TriangleToLinearIndex before
        /// the bounds-checked lookup.
        /// </summary>
        public float GetRatio(int ind1, int ind2) {
            return GetRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public int GetShift(int ind1, int ind2) {
            return GetShift(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public float GetNormalizedRatio(int ind1, int ind2) {
            return GetNormalizedRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public float GetIntensity(int which) {
            return which >= intensities.Length ? float.NaN : intensities[which];
        }

        /// <summary>
        /// True only when a ratio array exists, is non-empty and its first entry is a number.
        /// </summary>
        public bool IsRequantified => ratios != null && ratios.Length > 0 && !double.IsNaN(ratios[0]);

        /// <summary>
        /// For duplets and triplets, keeps existing intensities when they look usable; otherwise it
        /// puts Intensity into the one channel named by the first MultipletIndexArray entry of the
        /// best-PEP MS/MS hit, leaving the other channels zero. Multiplicity 1, or any value other
        /// than 2 or 3, leaves the array untouched.
        /// </summary>
        public virtual void UpdateIntensities(byte multiplicity) {
            if (multiplicity == 1) return;

            if (multiplicity == 2) {
                //If intensities stays as before
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || intensities[0] == 0 || intensities[1] == 0) {
                    intensities = new float[2];
                    var mult = GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (mult == 0) {
                        intensities[0] = Intensity;
                    }
                    if (mult == 1) {
                        intensities[1] = Intensity;
                    }
                }
            }
            if (multiplicity == 3) {
                //If intensities valid, stays the same
                if (intensities == null || float.IsNaN(intensities[0]) || float.IsNaN(intensities[1]) || float.IsNaN(intensities[2]) || intensities[0] + intensities[1] == 0 || intensities[0] + intensities[2] == 0 || intensities[1] + intensities[2] == 0) {
                    intensities = new float[3];
                    // Only the first multiplet index of the best hit is used to choose the
                    // channel.
                    var mult = GetBestPepMsmsHit().MultipletIndexArray[0];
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
    }
}
