using System;
using System.IO;
using BaseLibS.Util;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// One peptide seen in several label states (SILAC multiplet): per label state the isotope
    /// cluster (-1 where the state was not found), its isotope pattern start, its mass offset
    /// from the first (lightest) state and its intensity. Ratios, NormalizedRatios and Shifts
    /// hold one entry per pair of states (i, j), i > j, at i * (i - 1) / 2 + j, e.g. M/L, H/L,
    /// H/M for a triplet. AaCounts are the labelled amino acid counts explaining the offsets.
    /// A single-state multiplet stands for one isotope cluster.
    /// </summary>
    public class Multiplet : IDisposable {
        public int[] IsotopeClusterIndices { get; private set; }
        public int[] IsotopePatternStarts { get; private set; }
        public double[] MassDiffs { get; private set; }
        public float[] Intensities { get; private set; }
        public float[] Ratios { get; set; }
        public float[] NormalizedRatios { get; set; }
        public int[] Shifts { get; set; }
        public int[] AaCounts { get; set; }
        public float IntensityCorrection { get; set; } = 1;
        public double TheorIsotopeCorr { get; set; } = double.NaN;
        /// <summary>Bootstrap standard error of the mass in Da.</summary>
        public double MassError { get; set; } = double.NaN;
        public double UncalibratedMass { get; set; } = double.NaN;
        public float Resolution { get; set; } = float.NaN;
        /// <summary>The m/z of the highest peak of each label state; NaN until measured.</summary>
        public double[] HighestPeakMzs { get; set; } = new double[0];
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }
        public float RetentionTime { get; set; } = float.NaN;
        public float RetentionTimeMin { get; set; } = float.NaN;
        public float RetentionTimeMax { get; set; } = float.NaN;
        public float RetentionTimeFwhm { get; set; } = float.NaN;
        /// <summary>Elution profile (intensity per scan over the multiplet's scan range) of each label state.</summary>
        public float[][] Profiles { get; set; } = new float[0][];
        /// <summary>Measured isotope pattern (intensity per isotope) of each label state.</summary>
        public float[][] IsotopePatterns { get; set; } = new float[0][];
        private double mass = double.NaN;

        public Multiplet(int isotopeClusterIndex) : this(new[] {isotopeClusterIndex}, new int[1], new double[1],
            new int[0]) {
        }

        public Multiplet(int[] isotopeClusterIndices, int[] isotopePatternStarts, double[] massDiffs, int[] aaCounts) {
            int n = isotopeClusterIndices.Length;
            IsotopeClusterIndices = isotopeClusterIndices;
            IsotopePatternStarts = isotopePatternStarts;
            MassDiffs = massDiffs;
            AaCounts = aaCounts;
            Intensities = new float[n];
            HighestPeakMzs = BaseLibS.Num.ArrayUtils.FillArray(double.NaN, n);
            int npairs = n * (n - 1) / 2;
            Ratios = new float[npairs];
            NormalizedRatios = new float[npairs];
            for (int i = 0; i < npairs; i++) {
                Ratios[i] = float.NaN;
                NormalizedRatios[i] = float.NaN;
            }
            Shifts = new int[npairs];
        }

        public Multiplet(BinaryReader reader) {
            IsotopeClusterIndices = FileUtils.ReadInt32Array(reader);
            IsotopePatternStarts = FileUtils.ReadInt32Array(reader);
            MassDiffs = FileUtils.ReadDoubleArray(reader);
            Intensities = FileUtils.ReadFloatArray(reader);
            Ratios = FileUtils.ReadFloatArray(reader);
            NormalizedRatios = FileUtils.ReadFloatArray(reader);
            Shifts = FileUtils.ReadInt32Array(reader);
            AaCounts = FileUtils.ReadInt32Array(reader);
            IntensityCorrection = reader.ReadSingle();
            TheorIsotopeCorr = reader.ReadDouble();
            MassError = reader.ReadDouble();
            mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            Resolution = reader.ReadSingle();
            HighestPeakMzs = FileUtils.ReadDoubleArray(reader);
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            RetentionTimeFwhm = reader.ReadSingle();
            Profiles = new float[reader.ReadInt32()][];
            for (int i = 0; i < Profiles.Length; i++) {
                Profiles[i] = FileUtils.ReadFloatArray(reader);
            }
            IsotopePatterns = new float[reader.ReadInt32()][];
            for (int i = 0; i < IsotopePatterns.Length; i++) {
                IsotopePatterns[i] = FileUtils.ReadFloatArray(reader);
            }
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(IsotopeClusterIndices, writer);
            FileUtils.Write(IsotopePatternStarts, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(Intensities, writer);
            FileUtils.Write(Ratios, writer);
            FileUtils.Write(NormalizedRatios, writer);
            FileUtils.Write(Shifts, writer);
            FileUtils.Write(AaCounts, writer);
            writer.Write(IntensityCorrection);
            writer.Write(TheorIsotopeCorr);
            writer.Write(MassError);
            writer.Write(mass);
            writer.Write(UncalibratedMass);
            writer.Write(Resolution);
            FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
            writer.Write(Profiles.Length);
            foreach (float[] p in Profiles) {
                FileUtils.Write(p, writer);
            }
            writer.Write(IsotopePatterns.Length);
            foreach (float[] p in IsotopePatterns) {
                FileUtils.Write(p, writer);
            }
        }

        public int Multiplicity => IsotopeClusterIndices.Length;

        /// <summary>The calibrated mass of the lightest label state; NaN until set.</summary>
        public double Mass => mass;
        /// <summary>The stored mass, whether or not it has been set.</summary>
        public double MassUnchecked => mass;
        public void SetMass(double m) {
            mass = m;
        }

        public float RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        public static int PairIndex(int i, int j) => i * (i - 1) / 2 + j;

        /// <summary>Ratio of label state i to label state j (i > j); the inverse for i &lt; j.</summary>
        public double GetRatio(int i, int j) {
            return i > j ? Ratios[PairIndex(i, j)] : 1.0 / Ratios[PairIndex(j, i)];
        }

        public double GetNormalizedRatio(int i, int j) {
            return i > j ? NormalizedRatios[PairIndex(i, j)] : 1.0 / NormalizedRatios[PairIndex(j, i)];
        }

        public double GetMassError(AutocorrFitfunc normalization) => GetMassError(normalization, mass);

        public double GetMassError(AutocorrFitfunc normalization, double m) {
            return normalization == null ? MassError : normalization.GetMassError(MassError, m);
        }

        public void Dispose() {
            Profiles = new float[0][];
            IsotopePatterns = new float[0][];
            HighestPeakMzs = new double[0];
        }
    }
}
