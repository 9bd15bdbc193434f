/*
 * Concrete MS/MS form of TIMS multiplet evidence. Write puts the integer type code 11 before the
 * inherited fields. GetReporterResults gathers reporter results into one array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.Psm;
using System.Xml.Serialization;
using MsLib.Data.Peptide;

namespace MsLib.Data.Evidence {
    public class TimsMultipletMsmsEvidence : TimsMultipletEvidence, IMsmsEvidence {
        public TimsMultipletMsmsEvidence(BinaryReader reader) : base(reader) {
        }

        public TimsMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, float calibRt, float retentionTime, float retentionTimeMin, float retentionTimeMax, float[] ratios, int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass, double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, float[] ncIntens, int imsInd, int imsIndMin, int imsIndMax)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution, highestPeakMzs, npoints, niso, nscans, ncIntens, imsInd, imsIndMin, imsIndMax) {
        }

        public override void Write(BinaryWriter writer) {
            writer.Write(11);
            base.Write(writer);
        }

        public override string Type {
            get { return "MULTI-MSMS"; }
        }

        /// <summary>
        /// Takes the results of each MS/MS hit that has isobaric labels, in MsmsHits order, then
        /// appends every value of AddtlReporterResults. Duplicates are kept. With no labelled hits
        /// and no extra results it returns an empty array.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            List<ReporterResult> rrList = new List<ReporterResult>();
            foreach (MsmsHit mh in MsmsHits) {
                if (mh.HasIsobaricLabels()) {
                    rrList.AddRange(mh.GetReporterResults());
                }
            }
            foreach (ReporterResult rr in AddtlReporterResults.Values) {
                rrList.Add(rr);
            }
            return rrList.ToArray();
        }
    }
}
