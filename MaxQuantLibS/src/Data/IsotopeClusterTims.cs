/*
 * Extends the isotope cluster with mass, ion-mobility extent and MS/MS selection data for TIMS
 * peaks. Write appends these fields after the base fields, and the reading constructor reads them
 * back in the same order, so the two must change together.
 */
using System.IO;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// An isotope cluster of TIMS peaks, with its place and extent in ion mobility (in mobility
    /// scan indices), its mass, and the PASEF frames (first and last frame of each) in which it
    /// was selected for fragmentation. Times are kept as double here.
    /// </summary>
    public class IsotopeClusterTims : IsotopeCluster {
        public double Mass { get; set; } = double.NaN;
        /// <summary>
        /// The hiding double properties store their values through the base float properties, so
        /// every value set here is rounded to float precision; code that sees the object as
        /// IsotopeCluster reads the same numbers.
        /// </summary>
        public new double RetentionTime { get => base.RetentionTime; set => base.RetentionTime = (float)value; }
        public new double RetentionTimeMin { get => base.RetentionTimeMin; set => base.RetentionTimeMin = (float)value; }
        public new double RetentionTimeMax { get => base.RetentionTimeMax; set => base.RetentionTimeMax = (float)value; }
        public new double RetentionTimeFwhm { get => base.RetentionTimeFwhm; set => base.RetentionTimeFwhm = (float)value; }
        /// <summary>
        /// Takes its operands from the hiding properties, which read the float base values, so the
        /// result matches the base RetentionTimeLength.
        /// </summary>
        public new double RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;
        public double IonMobilityInd { get; set; } = double.NaN;
        public double IonMobilityIndMin { get; set; } = double.NaN;
        public double IonMobilityIndMax { get; set; } = double.NaN;
        public double IonMobilityIndFwhmMin { get; set; } = double.NaN;
        public double IonMobilityIndFwhmMax { get; set; } = double.NaN;
        public double IonMobilityIndLength => IonMobilityIndMax - IonMobilityIndMin;
        /// <summary>
        /// Stays NaN until both FWHM bounds are set, because the defaults are NaN.
        /// </summary>
        public double IonMobilityIndFwhm => IonMobilityIndFwhmMax - IonMobilityIndFwhmMin;
        /// <summary>
        /// Starts as an empty array so that Write can record a zero count when no frames are set.
        /// </summary>
        public int[][] MsmsFrameInds { get; set; } = new int[0][];
        public int MsmsScanNumber { get; set; } = -1;
        public int Nframes { get; set; }
        public int Niso { get; set; }
        public int Npoints { get; set; }
        public double Resolution { get; set; } = double.NaN;

        public IsotopeClusterTims(int[] members, int charge) : base(members, charge) {
        }

        /// <summary>
        /// The base constructor has already read the base fields here, and Write emits them first,
        /// so the stream is positioned at Mass.
        /// </summary>
        public IsotopeClusterTims(BinaryReader reader) : base(reader) {
            Mass = reader.ReadDouble();
            IonMobilityInd = reader.ReadDouble();
            IonMobilityIndMin = reader.ReadDouble();
            IonMobilityIndMax = reader.ReadDouble();
            IonMobilityIndFwhmMin = reader.ReadDouble();
            IonMobilityIndFwhmMax = reader.ReadDouble();
            int n = reader.ReadInt32();
            MsmsFrameInds = new int[n][];
            for (int i = 0; i < n; i++) {
                // Each entry comes back as exactly two ints, the first and last frame index.
                MsmsFrameInds[i] = new[] {reader.ReadInt32(), reader.ReadInt32()};
            }
            MsmsScanNumber = reader.ReadInt32();
            Nframes = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Npoints = reader.ReadInt32();
            Resolution = reader.ReadDouble();
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(Mass);
            writer.Write(IonMobilityInd);
            writer.Write(IonMobilityIndMin);
            writer.Write(IonMobilityIndMax);
            writer.Write(IonMobilityIndFwhmMin);
            writer.Write(IonMobilityIndFwhmMax);
            writer.Write(MsmsFrameInds.Length);
            foreach (int[] f in MsmsFrameInds) {
                writer.Write(f[0]);
                // Only the first and last element of each entry are written, so an entry of one
                // element is written as that value twice.
                writer.Write(f[f.Length - 1]);
            }
            writer.Write(MsmsScanNumber);
            writer.Write(Nframes);
            writer.Write(Niso);
            writer.Write(Npoints);
            writer.Write(Resolution);
        }
    }
}
