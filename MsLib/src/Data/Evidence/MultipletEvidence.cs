/*
 * Base for evidence built from a labelled multiplet. It holds pairwise ratio, shift and
 * normalized-ratio arrays addressed through ArrayUtils.TriangleToLinearIndex, per-channel and
 * neucode intensities, calibrated and uncalibrated mass, peak statistics and extra reporter
 * results keyed by an integer. Subclasses write a type tag, call Write here and then append their
 * own fields. The reading constructor parses the same layout after the tag.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Num;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public abstract class MultipletEvidence : AbstractEvidence {
        private readonly float[] ratios;
        private readonly int[] shifts;
        private readonly float[] normalizedRatios;
        private readonly float[] intensities;
        /// <summary>
        /// The field constructor turns a null argument into an empty array, so that path never
        /// stores null.
        /// </summary>
        public readonly float[] neucodeIntensities;
        private readonly float intensityCorrection;

        public override double CalibratedMass { get; }
        public double UncalibratedMass { get; }
        public int MultipletId { get; set; }

        public float Resolution { get; }
        public double[] HighestPeakMzs { get; set; }

        public double IntensityCorrection => intensityCorrection;
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// The reading constructor always creates this dictionary, while the field constructor
        /// leaves it null until it is assigned.
        /// </summary>
        public Dictionary<int, ReporterResult> AddtlReporterResults { get; set; }

        protected MultipletEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, float retentionTime,
            float retentionTimeMin, float retentionTimeMax,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection,
            double
                calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso,
            int nscans, float[] ncIntens)
            : base(rawFileIndex, retentionTime, retentionTimeMin, retentionTimeMax, calibRt, charge) {
            MultipletId = multipletId;
            this.ratios = ratios;
            this.shifts = shifts;
            this.normalizedRatios = normalizedRatios;
            this.intensities = intensities;
            this.intensityCorrection = intensityCorrection;
            CalibratedMass = calibratedMass;
            UncalibratedMass = uncalibratedMass;
            Resolution = resolution;
            HighestPeakMzs = highestPeakMzs;
            Npoints = npoints;
            Niso = niso;
            Nscans = nscans;
            neucodeIntensities = ncIntens ?? new float[0];
        }

        /// <summary>
        /// Field order must mirror Write exactly; the reporter dictionary comes last as a count
        /// then key/result pairs.
        /// </summary>
        protected MultipletEvidence(BinaryReader reader) : base(reader) {
            MultipletId = reader.ReadInt32();
            ratios = FileUtils.ReadFloatArray(reader);
            shifts = FileUtils.ReadInt32Array(reader);
            normalizedRatios = FileUtils.ReadFloatArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            intensityCorrection = reader.ReadSingle();
            CalibratedMass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            Resolution = reader.ReadSingle();
            HighestPeakMzs = FileUtils.ReadDoubleArray(reader);
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            neucodeIntensities = FileUtils.ReadFloatArray(reader);
            var n = reader.ReadInt32();
            AddtlReporterResults = new Dictionary<int, ReporterResult>();
            for (var i = 0; i < n; i++)
                AddtlReporterResults.Add(reader.ReadInt32(), new ReporterResult(reader));
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(MultipletId);
            FileUtils.Write(ratios, writer);
            FileUtils.Write(shifts, writer);
            FileUtils.Write(normalizedRatios, writer);
            FileUtils.Write(intensities, writer);
            writer.Write(intensityCorrection);
            writer.Write(CalibratedMass);
            writer.Write(UncalibratedMass);
            writer.Write(Resolution);
            FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
            FileUtils.Write(neucodeIntensities, writer);
            // A null dictionary is written as count 0, so after a round trip it comes back as an
            // empty dictionary, not null.
            writer.Write(AddtlReporterResults?.Count ?? 0);
            if (AddtlReporterResults != null)
                foreach (var kv in AddtlReporterResults) {
                    writer.Write(kv.Key);
                    kv.Value.Write(writer);
                }
        }

        /// <summary>
        /// Out-of-range indices read as NaN, so absent channel pairs look missing rather than
        /// throwing.
        /// </summary>
        private float GetRatio(int ind) {
            return ind >= ratios.Length ? float.NaN : ratios[ind];
        }

        private float GetNormalizedRatio(int ind) {
            return ind >= normalizedRatios.Length ? float.NaN : normalizedRatios[ind];
        }

        /// <summary>
        /// Missing shifts read as 0.
        /// </summary>
        private int GetShift(int ind) {
            return ind >= shifts.Length ? 0 : shifts[ind];
        }

        public float GetRatio(int ind1, int ind2) {
            return GetRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public int GetShift(int ind1, int ind2) {
            return GetShift(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        public float GetNormalizedRatio(int ind1, int ind2) {
            return GetNormalizedRatio(ArrayUtils.TriangleToLinearIndex(ind1, ind2));
        }

        /// <summary>
        /// The sum is narrowed to float.
        /// </summary>
        public float GetIntensitySum() {
            return (float) ArrayUtils.Sum(intensities);
        }

        /// <summary>
        /// An index beyond the array returns NaN.
        /// </summary>
        public float GetIntensity(int which) {
            return which >= intensities.Length ? (float) double.NaN : intensities[which];
        }
    }
}
