/*
 * Multiplet evidence transferred by matching from another run. It keeps the identified sequence, a
 * q-value, the matched score, the time and mass offsets to the matched feature, optional
 * positional modification probabilities and an optional modification state. After tag 1 and the
 * multiplet block, the fields are serialized with length prefixes and a presence flag. The reading
 * constructor restores the same structure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;

namespace MsLib.Data.Evidence {
    public class MultipletMatchEvidence : MultipletEvidence {
        /// <summary>
        /// Keyed by modification index; each array holds one probability per position, read by
        /// GetPositionalProbability.
        /// </summary>
        private readonly Dictionary<ushort, float[]> modProbabilities;
        private readonly PeptideModificationState varMods;

        public float MatchTimeDifference { get; }
        public float MatchMassDifference { get; }
        public float Qvalue { get; }
        public float MatchedScore { get; }
        public string Sequence { get; }

        public MultipletMatchEvidence(int multipletId, int rawFileIndex,
            int charge, float calibRt, Dictionary<ushort, float[]> modProbabilities, double matchMass,
            double matchTime, PeptideModificationState varMods, float matchedScore, float retentionTime, float retentionTimeMin,
            float retentionTimeMax, float[] ratios,
            int[] shifts, float[] normalizedRatios, float[] intensities, float intensityCorrection, double calibratedMass,
            double uncalibratedMass, float resolution, double[] highestPeakMzs, int npoints, int niso, int nscans, double qvalue, string sequence)
            : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios,
                shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, resolution,
                highestPeakMzs, npoints, niso, nscans, null) {
            this.modProbabilities = modProbabilities;
            this.varMods = varMods;
            // Offsets are stored, not the matched values. For example, calibRt 35.2 and matchTime
            // 35.0 give 0.2.
            MatchTimeDifference = (float) (calibRt - matchTime);
            MatchMassDifference = (float) (calibratedMass - matchMass);
            MatchedScore = matchedScore;
            // The q-value is narrowed from double to float on storage.
            Qvalue = (float) qvalue;
            Sequence = sequence;
        }

        public MultipletMatchEvidence(BinaryReader reader) : base(reader) {
            MatchTimeDifference = reader.ReadSingle();
            MatchMassDifference = reader.ReadSingle();
            MatchedScore = reader.ReadSingle();
            Qvalue = reader.ReadSingle();
            Sequence = reader.ReadString();
            // Layout: key count, all keys, then for each key in the same order a length and its
            // floats. n is reused for each array length.
            var n = reader.ReadInt32();
            // A count of 0 leaves the dictionary null, so an empty dictionary written as 0 comes
            // back null; both read as probability 0.
            if (n > 0) {
                modProbabilities = new Dictionary<ushort, float[]>();
                var modInds = new ushort[n];
                for (var i = 0; i < modInds.Length; i++)
                    modInds[i] = reader.ReadUInt16();
                foreach (var modInd in modInds) {
                    n = reader.ReadInt32();
                    var probs = new float[n];
                    for (var i = 0; i < probs.Length; i++)
                        probs[i] = reader.ReadSingle();
                    modProbabilities.Add(modInd, probs);
                }
            }
            // A boolean flag precedes the optional modification state; without it varMods stays
            // null.
            var m = reader.ReadBoolean();
            if (m)
                varMods = PeptideModificationState.Read(reader);
        }

        public PeptideModificationState VarMods => varMods;

        /// <summary>
        /// Returns 0 when there are no probabilities or the modification is unknown; otherwise it
        /// returns the value at pos for that modification.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            if (modProbabilities == null)
                return 0;
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        /// <summary>
        /// Tag 1 first, then the base block, then fields in the order the reading constructor
        /// expects.
        /// </summary>
        public override void Write(BinaryWriter writer) {
            writer.Write(1);
            base.Write(writer);
            writer.Write(MatchTimeDifference);
            writer.Write(MatchMassDifference);
            writer.Write(MatchedScore);
            writer.Write(Qvalue);
            // BinaryWriter.Write(string) rejects null, so Sequence must be set before writing.
            writer.Write(Sequence);
            if (modProbabilities == null) {
                writer.Write(0);
            } else {
                // Keys are written in one pass and their arrays in a second pass over the same key
                // array, so the reader can pair them by position.
                var modInds = modProbabilities.Keys.ToArray();
                writer.Write(modInds.Length);
                foreach (var modInd in modInds)
                    writer.Write(modInd);
                foreach (var prob in modInds.Select(key => modProbabilities[key])) {
                    writer.Write(prob.Length);
                    foreach (var v in prob)
                        writer.Write(v);
                }
            }
            var hasVarMods = varMods != null;
            writer.Write(hasVarMods);
            if (hasVarMods) varMods.Write(writer);
        }

        public override string Type => "MULTI-MATCH";

        /// <summary>
        /// Labelled hits each add their full set of results, then every extra reporter result from
        /// the base is appended; AddtlReporterResults must be non-null here.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            var results = new List<ReporterResult>();
            foreach (var msms in MsmsHits)
                if (msms.HasIsobaricLabels())
                    results.AddRange(msms.GetReporterResults());
            foreach (var res in AddtlReporterResults.Values)
                results.Add(res);
            return results.ToArray();
        }

        public override string GetSequence() {
            return Sequence;
        }
    }
}
