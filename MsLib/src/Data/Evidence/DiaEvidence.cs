using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.Evidence {
    /// <summary>
    /// Evidence of a peptide identified in a data-independent (DIA) run: the peak it was found at,
    /// given by indices into the DIA peak data (peak, its retention time and m/z entries and the
    /// precursor peak) instead of an MS1 feature, so retention times and mass are unknown (NaN).
    /// </summary>
    public class DiaEvidence : AbstractEvidence, IMsmsEvidence {
        public int PeakIndex { get; }
        public int PeakRtIndex { get; }
        public int PeakMzIndex { get; }
        public int PrecursorPeakIndex { get; }

        public DiaEvidence(int rawFileIndex, int peakIndex, int peakRtIndex, int peakMzIndex, int precursorPeakIndex, int charge)
            : base(rawFileIndex, float.NaN, float.NaN, float.NaN, float.NaN, charge) {
            PeakIndex = peakIndex;
            PeakRtIndex = peakRtIndex;
            PeakMzIndex = peakMzIndex;
            PrecursorPeakIndex = precursorPeakIndex;
        }

        public DiaEvidence(BinaryReader reader) : base(reader) {
            PeakIndex = reader.ReadInt32();
            PeakRtIndex = reader.ReadInt32();
            PeakMzIndex = reader.ReadInt32();
            PrecursorPeakIndex = reader.ReadInt32();
        }

        public override void Write(BinaryWriter writer) {
            // Type tag 12 precedes the base fields.
            writer.Write(12);
            base.Write(writer);
            writer.Write(PeakIndex);
            writer.Write(PeakRtIndex);
            writer.Write(PeakMzIndex);
            writer.Write(PrecursorPeakIndex);
        }

        public override double CalibratedMass => double.NaN;

        public override string Type => "DIA";

        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            foreach (var msms in MsmsHits)
                if (msms.HasIsobaricLabels())
                    results.AddRange(msms.GetReporterResults());
            return results.ToArray();
        }
    }
}
