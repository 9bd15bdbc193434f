using System;
using System.IO;
using MsLib.Util;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// Peaks (indices into the peak list, ordered by ascending m/z) that form the isotope
    /// pattern of one ion of the given charge. IsotopePatternStart is the isotope number of the
    /// first member within the theoretical pattern (negative when leading members lie before the
    /// monoisotopic peak); MultipletIndex the label multiplet the cluster was assigned to (-1
    /// for none).
    /// </summary>
    public class IsotopeCluster : IDisposable {
        public int[] Members { get; protected set; }
        public int Charge { get; protected set; }
        public float Intensity { get; set; }
        public double IsotopeCorrelation { get; set; } = double.NaN;
        public int IsotopePatternStart { get; set; }
        /// <summary>Bootstrap standard error of the mass in Da (NaN until estimated).</summary>
        public double MassError { get; set; } = double.NaN;
        public int MultipletIndex { get; set; } = -1;
        public float RetentionTime { get; set; } = float.NaN;
        public float RetentionTimeMin { get; set; } = float.NaN;
        public float RetentionTimeMax { get; set; } = float.NaN;
        public float RetentionTimeFwhm { get; set; } = float.NaN;

        public IsotopeCluster(int[] members, int charge) {
            Members = members;
            Charge = charge;
        }

        public IsotopeCluster(BinaryReader reader) {
            int n = reader.ReadInt32();
            Members = new int[n];
            for (int i = 0; i < n; i++) {
                Members[i] = reader.ReadInt32();
            }
            Charge = reader.ReadInt32();
            Intensity = reader.ReadSingle();
            IsotopeCorrelation = reader.ReadDouble();
            IsotopePatternStart = reader.ReadInt32();
            MassError = reader.ReadDouble();
            MultipletIndex = reader.ReadInt32();
            RetentionTime = reader.ReadSingle();
            RetentionTimeMin = reader.ReadSingle();
            RetentionTimeMax = reader.ReadSingle();
            RetentionTimeFwhm = reader.ReadSingle();
        }

        public virtual void Write(BinaryWriter writer) {
            writer.Write(Members.Length);
            foreach (int m in Members) {
                writer.Write(m);
            }
            writer.Write(Charge);
            writer.Write(Intensity);
            writer.Write(IsotopeCorrelation);
            writer.Write(IsotopePatternStart);
            writer.Write(MassError);
            writer.Write(MultipletIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
        }

        public int Count => Members.Length;
        public float RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        /// <summary>The mass error in Da at the given mass: the bootstrap error scaled by the normalisation.</summary>
        public double GetMassError(AutocorrFitfunc normalization, double mass) {
            return normalization == null ? MassError : normalization.GetMassError(MassError, mass);
        }

        /// <summary>
        /// The members at the isotope positions of the theoretical (averagine) pattern of the
        /// given mass: those from the monoisotopic peak on, at most as many as the pattern has
        /// peaks.
        /// </summary>
        public int[] GetStandardMembers(double approxMass) {
            int nTheor = MolUtil.GetAverageIsotopePattern(approxMass, true)[1].Length;
            int first = Math.Max(0, -IsotopePatternStart);
            int n = Math.Max(0, Math.Min(Members.Length - first, nTheor));
            int[] result = new int[n];
            Array.Copy(Members, first, result, 0, n);
            return result;
        }

        public virtual void Dispose() {
            Members = null;
        }
    }
}
