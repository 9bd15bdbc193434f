/*
 * Holds one peptide-spectrum match from a data-independent search, together with its scored
 * fragment-peak annotation. The first constructor builds it from a best-first list of candidate
 * peptides. The second constructor reads a binary record, and Write emits the fields in exactly
 * the order that constructor consumes them, so the two must change together. CalcAndromedaScore
 * rescores against a spectrum, overwriting Score, the per-peak arrays, the positional tables, the
 * combinatorics count, nloss and possibly TrueModifications. After the list constructor, the
 * arrays and dictionaries stay null until CalcAndromedaScore runs, so Write, HasDiagnosticPeak and
 * the positional lookups need it called first. Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Mol;

namespace MsLib.Data.Psm
{
    public class MsmsHitAif : IMsmsHit
    {
        /// <summary>
        /// Query kind, stored in the binary record as byte 0, 1 or 2.
        /// </summary>
        private readonly QueryType type;
        /// <summary>
        /// Precursor mass of the best candidate; it is passed into scoring and persisted near the
        /// end of the record.
        /// </summary>
        private readonly double mass;
        /// <summary>
        /// Set only as an out value of scoring and carried through serialization.
        /// </summary>
        private int nloss;

        public int Charge { get; }

        public double Pep { get; }

        public float Score { get; private set; }

        public float DeltaScore { get; }

        public PeptideModificationState TrueModifications { get; set; }

        public double MassErrorPpm { get; }

        public int RawFileIndex { get; }
        
        public int Id { get; set; }

        /// <summary>
        /// Expects a non-empty list ordered best first, since every top-level value comes from
        /// index 0.
        /// </summary>
        public MsmsHitAif(IList<AndromedaPeptide> peptides, int fileIndex, QueryType type, int charge)
        {
            RawFileIndex = fileIndex;
            this.type = type;
            Pep = peptides[0].Pep;
            Score = peptides[0].Score;
            MassErrorPpm = peptides[0].MassErrorPpm;
            mass = peptides[0].Mass;
            Charge = charge;
            // Sentinel for "no candidate with a different sequence found".
            int delta = -1;
            for (int i = 1; i < peptides.Count; i++)
            {
                // Candidates sharing the top sequence, differing only in modifications, are
                // skipped, so DeltaScore measures the gap to a genuinely different peptide.
                // Example: scores 120 and 118 with the same sequence, then 95 with another, give
                // 120 - 95 = 25.
                if (!Equals(peptides[i].Peptide1.Sequence, peptides[0].Peptide1.Sequence))
                {
                    delta = i;
                    break;
                }
            }
            if (delta != -1)
            {
                DeltaScore = peptides[0].Score - peptides[delta].Score;
            }
            else
            {
                // With a single candidate, or all sharing one sequence, there is nothing to
                // compare against, so the delta equals the top score.
                DeltaScore = peptides[0].Score;
            }
            TrueModifications = peptides[0].Peptide1.Modifications.GetTrueModifications();
        }

        /// <summary>
        /// Filled by scoring as out values; scoreCounts is exposed as Combinatorics.
        /// </summary>
        private bool scoreFinished;
        private int scoreCounts;

        public int Combinatorics
        {
            get { return scoreCounts; }
        }

        /// <summary>
        /// This array and the four that follow are parallel: index a in each refers to the same
        /// annotated peak, and all share one length.
        /// </summary>
        private PeakAnnotation[] annotation;

        public PeakAnnotation[] Annotation
        {
            get { return annotation; }
        }

        private float[] intensities;

        public float[] Intensities
        {
            get { return intensities; }
        }

        private float[] massDiffs;

        public float[] MassDiffs
        {
            get { return massDiffs; }
        }

        private double[] masses;

        public double[] Masses
        {
            get { return masses; }
        }

        private float[] correlations;

        public float[] Correlations
        {
            get { return correlations; }
        }

        /// <summary>
        /// Keyed by modification type; each array is indexed by sequence position. modScoreDiffs
        /// below uses the same layout.
        /// </summary>
        private Dictionary<ushort, float[]> modProbabilities;

        private Dictionary<ushort, float[]> modScoreDiffs;
        
        /// <summary>
        /// Reads fields in the exact sequence Write produces; any reordering on one side corrupts
        /// every later field.
        /// </summary>
        public MsmsHitAif(BinaryReader reader)
        {
            RawFileIndex = reader.ReadInt32();
            var t = reader.ReadByte();
            // A byte other than 0, 1 or 2 leaves type at QueryType's default value.
            switch (t)
            {
                case 0: type = QueryType.Multiplet; break;
                case 1: type = QueryType.Isotope; break;
                case 2: type = QueryType.Peak; break;
            }
            Pep = reader.ReadDouble();
            Score = reader.ReadSingle();
            DeltaScore = reader.ReadSingle();
            TrueModifications = PeptideModificationState.Read(reader);
            scoreCounts = reader.ReadInt32();
            scoreFinished = reader.ReadBoolean();
            MassErrorPpm = reader.ReadDouble();
            int annotCount = reader.ReadInt32();
            annotation = new PeakAnnotation[annotCount];
            intensities = new float[annotCount];
            massDiffs = new float[annotCount];
            masses = new double[annotCount];
            correlations = new float[annotCount];
            for (int a = 0; a < annotCount; a++)
            {
                // This local shadows the field. The annotation kind code precedes its payload so
                // MsmsHit.ReadAnnotation can pick the matching subtype before reading it.
                int type = reader.ReadInt32();
                annotation[a] = MsmsHit.ReadAnnotation(type, reader);
                intensities[a] = reader.ReadSingle();
                massDiffs[a] = reader.ReadSingle();
                masses[a] = reader.ReadDouble();
                correlations[a] = reader.ReadSingle();
            }
            Charge = reader.ReadInt32();
            modProbabilities = new Dictionary<ushort, float[]>();
            // Dictionary layout is a key count, then all keys, then for each key in that same
            // order a value count and its floats. key1Count is reused for each inner length.
            int key1Count = reader.ReadInt32();
            var keys1 = new ushort[key1Count];
            for (int j = 0; j < keys1.Length; j++)
            {
                keys1[j] = reader.ReadUInt16();
            }
            foreach (ushort key in keys1)
            {
                key1Count = reader.ReadInt32();
                var vals = new float[key1Count];
                for (int j = 0; j < vals.Length; j++)
                {
                    vals[j] = reader.ReadSingle();
                }
                modProbabilities.Add(key, vals);
            }
            modScoreDiffs = new Dictionary<ushort, float[]>();
            key1Count = reader.ReadInt32();
            keys1 = new ushort[key1Count];
            for (int j = 0; j < keys1.Length; j++)
            {
                keys1[j] = reader.ReadUInt16();
            }
            foreach (ushort key in keys1)
            {
                key1Count = reader.ReadInt32();
                var vals = new float[key1Count];
                for (int j = 0; j < vals.Length; j++)
                {
                    vals[j] = reader.ReadSingle();
                }
                modScoreDiffs.Add(key, vals);
            }
            // Id, mass and nloss close the record.
            Id = reader.ReadInt32();
            mass = reader.ReadDouble();
            nloss = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(RawFileIndex);
            switch (type)
            {
                case QueryType.Multiplet:
                    writer.Write((byte)0);
                    break;
                case QueryType.Isotope:
                    writer.Write((byte)1);
                    break;
                case QueryType.Peak:
                    writer.Write((byte)2);
                    break;
            }
            writer.Write(Pep);
            writer.Write(Score);
            writer.Write(DeltaScore);
            TrueModifications.Write(writer);
            writer.Write(scoreCounts);
            writer.Write(scoreFinished);
            writer.Write(MassErrorPpm);
            writer.Write(annotation.Length);
            for (int a = 0; a < annotation.Length; a++)
            {
                // The kind code is written before the payload, mirroring ReadAnnotation in the
                // reader constructor.
                int type = MsmsHit.GetAnnotType(annotation[a]);
                writer.Write(type);
                annotation[a].Write(writer);
                writer.Write(intensities[a]);
                writer.Write(massDiffs[a]);
                writer.Write(masses[a]);
                writer.Write(correlations[a]);
            }
            writer.Write(Charge);
            // Keys are snapshotted once so the key list and the value blocks that follow are
            // emitted in the same order the reader pairs them.
            var modProbKeys = modProbabilities.Keys.ToArray();
            writer.Write(modProbKeys.Length);
            foreach (ushort key in modProbKeys)
            {
                writer.Write(key);
            }
            foreach (var float1 in modProbKeys.Select(key => modProbabilities[key]))
            {
                writer.Write(float1.Length);
                foreach (float value in float1)
                {
                    writer.Write(value);
                }
            }
            var modScoreKeys = modScoreDiffs.Keys.ToArray();
            writer.Write(modScoreKeys.Length);
            foreach (ushort key in modScoreKeys)
            {
                writer.Write(key);
            }
            foreach (var float1 in modScoreKeys.Select(key => modScoreDiffs[key]))
            {
                writer.Write(float1.Length);
                foreach (float value in float1)
                {
                    writer.Write(value);
                }
            }
            writer.Write(Id);
            writer.Write(mass);
            writer.Write(nloss);
        }

        public double GetPositionalProbability(ushort mod, int pos)
        {
            // An unknown modification type yields probability 0; pos must lie within that type's
            // array.
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        public double GetScoreDiff(ushort mod, int pos)
        {
            // Returns NaN rather than 0 for an unknown type, so "not scored" stays distinguishable
            // from a zero difference.
            return !modScoreDiffs.ContainsKey(mod) ? double.NaN : modScoreDiffs[mod][pos];
        }

        public ushort[] GetAllTrueInternalModifications()
        {
            return TrueModifications.GetAllInternalModifications();
        }

        /// <summary>
        /// Drops all references, clearing the dictionaries first; the object is not usable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            TrueModifications = null;
            annotation = null;
            intensities = null;
            massDiffs = null;
            masses = null;
            correlations = null;
            if (modProbabilities != null)
            {
                modProbabilities.Clear();
                modProbabilities = null;
            }
            if (modScoreDiffs != null)
            {
                modScoreDiffs.Clear();
                modScoreDiffs = null;
            }
        }

        /// <summary>
        /// Combines the sequence mass with fixed modifications applied and the summed delta mass of
        /// the current variable modifications. It reflects any positioning change made by
        /// CalcAndromedaScore.
        /// </summary>
        public double CalcMass(string sequence, string[] fixedModifications)
        {
            double mass = AminoAcids.CalcMonoisotopicMass(sequence, Tables.ToModifications(fixedModifications), false, false);
            mass += TrueModifications.GetDeltaMass();
            return mass;
        }

        public void CalcAndromedaScore(double ms2Tol, bool inPpm, int topx, double topxWindow, string[] fixedModifications, string sequence, double[] specMasses, float[] specIntensities, int[] specWeights, int[] specSilInds, string[] specAacounts, float[] specCorr, FragmentationType fragType, string[][] labelMods, bool dependentLosses, int ncleave, bool consecutiveCleave, bool empiricalCorrection, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool etdIncludeB)
        {

            var fixedModificationsList = new List<string>();
            foreach (string t in fixedModifications)
            {
                fixedModificationsList.Add(t);
            }
            // Keys are sorted by residue character, and the masses are copied in that order, so
            // sortedChars[a] and sortedMasses[a] stay paired.
            Dictionary<char, double> conflictingModMasses = MolUtil.GetConflictingModMasses(fixedModificationsList.ToArray());
            char[] sortedChars = conflictingModMasses.Keys.ToArray();
            Array.Sort(sortedChars);
            var sortedMasses = new double[sortedChars.Length];
            for (int a = 0; a < sortedMasses.Length; a++)
            {
                sortedMasses[a] = conflictingModMasses[sortedChars[a]];
            }
            Modification fixedNterm;
            Modification fixedCterm;
            MolUtil.GetTerminalModifications(fixedModifications, out fixedNterm, out fixedCterm);
            // A null labelMods becomes an empty set; each name is resolved through
            // Tables.Modifications.
            Modification[][] labelMods2 = labelMods == null ? new Modification[0][] : new Modification[labelMods.Length][];
            for (int a = 0; a < labelMods2.Length; a++)
            {
                labelMods2[a] = new Modification[labelMods[a].Length];
                for (int b = 0; b < labelMods2[a].Length; b++)
                {
                    labelMods2[a][b] = Tables.Modifications[labelMods[a][b]];
                }
            }
            Dictionary<char, double>[] conflictingIsoMassDiffs = null;
            // Per-label residue mass shifts are built only with two or more label states;
            // otherwise null is passed. Add throws if a label state lists the same residue twice.
            if (labelMods2.Length > 1)
            {
                conflictingIsoMassDiffs = new Dictionary<char, double>[labelMods2.Length];
                for (int a = 0; a < conflictingIsoMassDiffs.Length; a++)
                {
                    conflictingIsoMassDiffs[a] = new Dictionary<char, double>();
                    foreach (Modification mod in labelMods2[a])
                    {
                        for (int b = 0; b < mod.AaCount; b++)
                        {
                            conflictingIsoMassDiffs[a].Add(mod.GetAaAt(b), mod.DeltaMass);
                        }
                    }
                }
            }
            // Turns the current variable modifications into parallel arrays of names and counts,
            // which is the form the scorer takes.
            var trueModCounts = TrueModifications.ProjectToCounts();
            ushort[] types = trueModCounts.ModificationTypes;
            var varMods = new string[types.Length];
            var varModCounts = new int[types.Length];
            for (int a = 0; a < types.Length; a++)
            {
                varMods[a] = Tables.ModificationList[types[a]].Name;
                varModCounts[a] = trueModCounts.GetModificationCount(types[a]);
            }

            // Almost all state is replaced through out parameters here, including the annotation
            // arrays, both positional dictionaries, scoreFinished, scoreCounts and nloss.
            // Discarded outs and etd types are not kept.
            Score = (float)AndromedaScorePositioning.CalcAndromedaScore(ms2Tol, inPpm, topx, topxWindow, sequence,
                Modification2.FromStrings(fixedModificationsList), Modification2.FromStrings(varMods), varModCounts, specMasses, specIntensities, specWeights, specSilInds, specAacounts, null, specCorr, Charge, 0, out scoreFinished, out var truePepMods, out scoreCounts, out _, out annotation, out intensities, out massDiffs, out masses, out correlations, out modProbabilities, out modScoreDiffs, fragType, false, false, false, dependentLosses, conflictingIsoMassDiffs, true, mass, ncleave, consecutiveCleave, out nloss, empiricalCorrection, AndromedaScore.Correction, out _, out _, sortedMasses, sortedChars, fixedNterm, fixedCterm, out var etdtype, out var ethcdEtdType, connected, connectedScore0, connectedScore1, connectedScore2, etdIncludeB);
            // The scorer may place variable modifications differently; if so, its placement
            // becomes the new TrueModifications.
            if (!truePepMods.Equals(TrueModifications))
            {
                TrueModifications = truePepMods;
            }
        }

        /// <summary>
        /// Scans the current annotation, so CalcAndromedaScore or the reader constructor must have
        /// filled it.
        /// </summary>
        public bool HasDiagnosticPeak(ushort modType, char aa)
        {
            foreach (PeakAnnotation peak in annotation)
            {
                var diag = peak as DiagnosticPeakAnnotation;
                // For non-diagnostic peaks diag is null, so the null-conditional yields null, the
                // comparison is false and diag.Aa is never touched. The first peak matching both
                // modification and residue returns true.
                if (diag?.ModInd == modType && diag.Aa == aa)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
