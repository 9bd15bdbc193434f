/*
 * Holds a multiplet evidence record that also carries a retention-time difference and a list of
 * reporter results, and moves it to and from a binary stream. Write emits a tag, the base fields,
 * the time difference, a count and each result. The reader constructor reads that same sequence
 * but starts after the tag, so the stream must already be positioned past it.
 */
using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.Evidence
{
    public class UnidentifiedMultipletMsmsEvidence : UnidentifiedMultipletEvidence, IMsmsEvidence
    {
        public List<ReporterResult> reporterResults = new List<ReporterResult>();

        public float TimeDiff { get; }

        public UnidentifiedMultipletMsmsEvidence(BinaryReader reader) : base(reader)
        {
            TimeDiff = reader.ReadSingle();
            // The count is read once and counted down, so a zero or negative count adds no
            // results.
            for (var i = reader.ReadInt32(); i-- > 0;)
            {
                reporterResults.Add(new ReporterResult(reader));
            }
        }

        public UnidentifiedMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge,
            float calibRt, double matchTime, float retentionTime, float retentionTimeMin, float retentionTimeMax,
            float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass,
            double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax,
                  ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass,
                  uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans)
        {
            // The subtraction is done in double and then narrowed to float; for example, calibRt
            // 30.5 and matchTime 30.25 give 0.25. matchTime is not stored anywhere else.
            TimeDiff = (float)(calibRt - matchTime);
        }

        public override void Write(BinaryWriter writer)
        {
            // 0x07 is an int literal, so the tag takes four bytes.
            writer.Write(0x07);
            base.Write(writer);
            writer.Write(TimeDiff);
            writer.Write(reporterResults.Count);
            foreach (var rr in reporterResults)
            {
                rr.Write(writer);
            }
        }

        public override string Type => "UNIDENT-MULTI-MSMS";

        public void AddReporterResult(ReporterResult rr)
        {
            reporterResults.Add(rr);
        }

        public ReporterResult[] GetReporterResults()
        {
            return reporterResults.ToArray();
        }
    }
}
