/*
 * Keeps the identification details attached to a mass list, namely the sequence, modification
 * state, PEP, intensity, file index and calibrated time, together with an Andromeda score and a
 * delta score computed from a spectrum. The scoring constructor takes a ranked list of candidate
 * peptides and scores the first one through CalcAndromedaScore, which also returns per-site
 * modification probabilities. CalcDeltaScore then scores the first candidate with a different
 * sequence and subtracts. CalcAndromedaScore turns the candidate's label and true modifications
 * into the name lists, conflict tables and count arrays that
 * AndromedaScorePositioning.CalcAndromedaScore takes. Write and the BinaryReader constructor share
 * one field order, with a boolean null flag in front of each optional part.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Fragment;
using MsLib.Annot;
using MsLib.Util;
using System.IO;
using System.Linq;

namespace MaxQuantPLibS.Matching {
    public class MassListPeptideInfo : IDisposable {

        /// <summary>
        /// Modification indices handed to GetLabelModifications when the scoring step works out the
        /// label modifications.
        /// </summary>
        internal ushort[] FixedMods { get; set; }
        internal string Sequence { get; private set; }
        public double Pep { get; }
        /// <summary>
        /// Filled from the modProb output of the scoring call; it stays null when that output is
        /// empty or when the stream marked it absent.
        /// </summary>
        private Dictionary<ushort, double[]> modProbabilities;
        private PeptideModificationState modState;
        internal double Score { get; }
        internal double DeltaScore { get; }
        internal Dictionary<ushort, double[]> ModProbabilities { get { return modProbabilities; } }
        internal double Intensity { get; }
        internal ushort FileIndex { get; }
        internal double CalTime { get; }

        public MassListPeptideInfo(IList<AndromedaPeptide> pep, double intens, double ms2Tol, bool inPpm, int topx,
            ICachedAndromedaScore cachedAndromedaScore, string[] fixedModifications,
            double[] specMasses, double[] specIntensities, int[] specLabelState,
            int[] specWeights, string[] specAacounts, double[] specCorrelation, FragmentationType fragType,
            bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts, bool includeWater, bool includeAmmonia,
            bool dependentLosses, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, ushort[] fixedMods1, 
            int charge, double avMass, ushort fileIndex, double calTime, bool epsilonMutationScore, 
            bool connected, double connectedScore0, double connectedScore1, double connectedScore2, 
            bool etdIncludeB, IntensityPredictionModel ipm, int[] topIntens) {
            this.FixedMods = fixedMods1;
            // pep[0] supplies the kept sequence, modifications, PEP and score, so the candidate
            // list must not be empty.
            this.Sequence = pep[0].Peptide1.Sequence;
            this.modState = pep[0].Peptide1.Modifications.GetTrueModifications();
            this.Pep = pep[0].Pep;
            // Scores pep[0] against the spectrum and also fills modProbabilities through the out
            // parameter.
            this.Score = CalcAndromedaScore(ipm, pep[0], ms2Tol, inPpm, topx, cachedAndromedaScore, fixedModifications,
               specMasses, specIntensities, specLabelState, specWeights, specAacounts,
               specCorrelation, charge, out modProbabilities, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, avMass,
               enzymes, enzymeMode, independentEnzymes, FixedMods, epsilonMutationScore, connected, connectedScore0, connectedScore1, 
               connectedScore2, etdIncludeB, topIntens);
            // Takes this.Score as the reference, so it must run after the line above has set
            // Score.
            this.DeltaScore = CalcDeltaScore(ipm, pep, pep[0].Peptide1.Sequence, this.Score, ms2Tol, inPpm, topx, cachedAndromedaScore, fixedModifications,
                specMasses, specIntensities, specLabelState, specWeights, specAacounts,
                specCorrelation, charge, fragType, higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, avMass,
                enzymes, enzymeMode, independentEnzymes, FixedMods, epsilonMutationScore, connected, connectedScore0, connectedScore1, connectedScore2,
                etdIncludeB, topIntens);
            // An empty dictionary is turned into null so Write stores only the null flag instead
            // of a zero count.
            if (this.modProbabilities != null && this.modProbabilities.Count == 0) {
                this.modProbabilities = null;
            }
            this.Intensity = intens;
            this.FileIndex = fileIndex;
            this.CalTime = calTime;
        }

        /// <summary>
        /// Reads the layout Write produces: the sequence, PEP, intensity, modification state,
        /// probability dictionary, score, delta score, fixed modifications, file index and time,
        /// each optional part behind a null flag.
        /// </summary>
        public MassListPeptideInfo(BinaryReader reader) {
            bool isnull = reader.ReadBoolean();
            if (!isnull) {
                Sequence = reader.ReadString();
            }
            Pep = reader.ReadDouble();
            Intensity = reader.ReadDouble();
            isnull = reader.ReadBoolean();
            if (!isnull) {
                modState = PeptideModificationState.Read(reader);
            }
            isnull = reader.ReadBoolean();
            if (!isnull) {
                // Each dictionary entry is a ushort key followed by an Int32 length and that many
                // doubles.
                int count = reader.ReadInt32();
                this.modProbabilities = new Dictionary<ushort, double[]>();
                for (int i = 0; i < count; i++) {
                    ushort index = reader.ReadUInt16();
                    int length = reader.ReadInt32();
                    double[] probabilities = new double[length];
                    for (int j = 0; j < length; j++) {
                        probabilities[j] = reader.ReadDouble();
                    }
                    this.modProbabilities.Add(index, probabilities);
                }
            }
            Score = reader.ReadDouble();
            DeltaScore = reader.ReadDouble();
            isnull = reader.ReadBoolean();
            if (!isnull) {
                int length = reader.ReadInt32();
                this.FixedMods = new ushort[length];
                for (int i = 0; i < length; i++) {
                    this.FixedMods[i] = reader.ReadUInt16();
                }
            }
            this.FileIndex = reader.ReadUInt16();
            this.CalTime = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer) {
            bool isnull = Sequence == null;
            writer.Write(isnull);
            if (!isnull) {
                writer.Write(Sequence);
            }
            writer.Write(Pep);
            writer.Write(Intensity);
            isnull = modState == null;
            writer.Write(isnull);
            if (!isnull) {
                modState.Write(writer);
            }
            isnull = modProbabilities == null;
            writer.Write(isnull);
            if (!isnull) {
                // Keys are written in the order the dictionary enumerates them; because a
                // dictionary cannot hold a key twice, Add in the reader will not hit a duplicate
                // when reading this output back.
                ushort[] indices = modProbabilities.Keys.ToArray();
                writer.Write(indices.Length);
                foreach (ushort index in indices) {
                    writer.Write(index);
                    double[] probabilities = modProbabilities[index];
                    writer.Write(probabilities.Length);
                    foreach (double d in probabilities) {
                        writer.Write(d);
                    }
                }
            }
            writer.Write(Score);
            writer.Write(DeltaScore);
            isnull = FixedMods == null;
            writer.Write(isnull);
            if (!isnull) {
                writer.Write(FixedMods.Length);
                foreach (ushort s in FixedMods) {
                    writer.Write(s);
                }
            }
            writer.Write(FileIndex);
            writer.Write(CalTime);
        }

        internal PeptideModificationCounts GetTrueModificationCounts() {
            // Needs modState to be set; an instance read from a stream whose flag marked the
            // modification state null has none.
            return modState.ProjectToCounts();
        }

        internal PeptideModificationState GetTrueModifications() {
            return modState;
        }

        /// <summary>
        /// Scores the first candidate after pep[0] whose sequence differs from the given one and
        /// returns the given score minus that candidate's score. With candidate scores 120, 110 for
        /// the same sequence and 85 for another sequence, the result is 120 - 85 = 35. Candidates
        /// that differ only in their modifications are skipped.
        /// </summary>
        private static double CalcDeltaScore(IntensityPredictionModel ipm, IList<AndromedaPeptide> pep, string sequence,
            double score, double ms2Tol, bool inPpm, int topx,
            ICachedAndromedaScore topxWindow, string[] fixedModificationNames,
            double[] specMasses, double[] specIntensities, int[] specLabelState,
            int[] specWeights, string[] specAacounts, double[] specCorrelation, int charge,
            FragmentationType fragType, bool higherCharges, bool allIonFrag, Dictionary<char, double>[] lmodShifts,
            bool includeWater, bool includeAmmonia, bool dependentLosses, double mass,
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, ushort[] fixedMods,
            bool epsilonMutationScore, bool connected, double connectedScore0, double connectedScore1, 
            double connectedScore2, bool etdIncludeB, int[] topIntens) {
            for (int i = 1; i < pep.Count; i++) {
                if (!string.Equals(pep[i].Peptide1.Sequence, sequence)) {
                    double otherScore;
                    Dictionary<ushort, double[]> bla;
                    otherScore = CalcAndromedaScore(ipm, pep[i], ms2Tol, inPpm, topx,
                        topxWindow, fixedModificationNames, specMasses,
                        specIntensities, specLabelState, specWeights,
                        specAacounts, specCorrelation, charge, out bla, fragType,
                        higherCharges, allIonFrag, lmodShifts, includeWater, includeAmmonia, dependentLosses, mass,
                        enzymes, enzymeMode, independentEnzymes, fixedMods, epsilonMutationScore, connected, connectedScore0,
                        connectedScore1, connectedScore2, etdIncludeB, topIntens);
                    // Stops at the first differing sequence, so later candidates are never scored.
                    return score - otherScore;
                }
            }
            // When no candidate has another sequence, the full score is returned, as if the
            // runner-up had scored zero.
            return score;
        }

        /// <summary>
        /// Builds the inputs for AndromedaScorePositioning.CalcAndromedaScore from one candidate
        /// and returns its score; the only other result passed back is modProb.
        /// </summary>
        internal static double CalcAndromedaScore(IntensityPredictionModel ipm, AndromedaPeptide pep, double ms2Tol, bool inPpm, int topx, 
            ICachedAndromedaScore cachedAndromedaScore, string[] fixedModificationNames, 
            double[] specMasses, double[] specIntensities, int[] specLabelState, 
            int[] specWeights, string[] specAacounts, double[] specCorrelation, int charge, 
            out Dictionary<ushort, double[]> modProb, FragmentationType fragType, bool higherCharges, bool allIonFrag, 
            Dictionary<char, double>[] lmodShifts,  bool includeWater, bool includeAmmonia, bool dependentLosses, double mass, 
            Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, ushort[] fixedMods,
            bool epsilonMutationScore, bool connected, double connectedScore0, double connectedScore1,
            double connectedScore2, bool etdIncludeB, int[] topIntens) {
            // Copies the names so the label modifications below can be added without changing the
            // caller's array.
            List<string> fixedModificationsList = new List<string>();
            foreach (string ffm in fixedModificationNames) {
                fixedModificationsList.Add(ffm);
            }
            // Label modifications of the peptide are scored as fixed modifications, so their names
            // join the fixed list.
            var labelMods = pep.Peptide1.Modifications.GetLabelModifications(fixedMods, pep.Peptide1.Sequence);
            var mis = labelMods.ProjectToCounts().ModificationTypes;
            foreach (var mi in mis) {
                fixedModificationsList.Add(Tables.ModificationList[mi].Name);
            }
            // The residue characters are sorted and modMasses is filled in that sorted order, so
            // conflictingMods[i] and modMasses[i] always refer to the same residue.
            Dictionary<char, double> shifts = MolUtil.GetConflictingModMasses(fixedModificationsList.ToArray());
            char[] conflictingMods = shifts.Keys.ToArray();
            Array.Sort(conflictingMods);
            double[] modMasses = new double[conflictingMods.Length];
            for (int i = 0; i < modMasses.Length; i++) {
                modMasses[i] = shifts[conflictingMods[i]];
            }
            //Holds fixed modifications as list
            var fixedModifications = Modification2.FromStrings(fixedModificationsList);
            Modification nTermMod, cTermMod;
            // Terminal modifications are taken from the same combined list, label modifications
            // included.
            MolUtil.GetTerminalModifications(fixedModificationsList.ToArray(), out nTermMod, out cTermMod);
            // The true modifications become parallel arrays, where variableModifications[i] is a
            // name and vmCount[i] is how many times that type occurs on the peptide.
            var modCounts = pep.Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
            var modTypes = modCounts.ModificationTypes;
            string[] variableModifications = new string[modTypes.Length];
            int[] vmCount = new int[modTypes.Length];
            for (int i = 0; i < modTypes.Length; i++) {
                variableModifications[i] = Tables.ModificationList[modTypes[i]].Name;
                vmCount[i] = modCounts.GetModificationCount(modTypes[i]);
            }
            var variableModificationsList = Modification2.FromStrings(variableModifications);
            // These receive outputs the scoring call requires, but none of them leave this method.
            bool lowMassAccuracy;
            PeptideModificationState bestModState;
            int ntt;
            double pep2;
            PeakAnnotation[] annot;
            double[] summedProb;
            double[] summedProbCharge;
            double[] sequenceProb;
            Dictionary<ushort, double[]> otherModProb;
            int matchCount;
            double gaussMean;
            double gaussStddev;
            EtdSeriesType etdSeriesType;
            EthcdSeriesType ethcdSeriesType;
            // The mutation argument is the candidate's IsAlwaysMutated value only when
            // epsilonMutationScore is set, and 0 otherwise.
            return AndromedaScorePositioning.CalcAndromedaScore(ipm, ms2Tol, inPpm, topx, cachedAndromedaScore,
                pep.Peptide1.Sequence, 
                fixedModifications, variableModificationsList, vmCount, specMasses, 
                specIntensities, specWeights, specLabelState, specAacounts, null, specCorrelation, charge, 
                epsilonMutationScore ? pep.IsAlwaysMutated : (byte)0,
                out lowMassAccuracy, out bestModState, out ntt, out pep2, out annot, out sequenceProb, out summedProb, out summedProbCharge, out modProb, out otherModProb, fragType, higherCharges,
                includeWater, includeAmmonia, dependentLosses, lmodShifts, allIonFrag, mass, out matchCount, out gaussMean, 
                out gaussStddev, modMasses, conflictingMods, nTermMod, cTermMod, out etdSeriesType, out ethcdSeriesType, connected,
                connectedScore0, connectedScore1, connectedScore2, etdIncludeB, topIntens);
        }

        /// <summary>
        /// Drops the references and clears the probability dictionary; Sequence, modState and
        /// FixedMods read as null afterwards.
        /// </summary>
        public void Dispose() {
            this.FixedMods = null;
            this.modState = null;
            this.Sequence = null;
            if (this.modProbabilities != null) {
                this.modProbabilities.Clear();
                this.modProbabilities = null;
            }
        }
    }
}
