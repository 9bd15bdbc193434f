/*
 * Holds the on-disk result containers for one raw file and one ion polarity, and filters and
 * queries them. Init opens every container under a base path built from the folder, the file name
 * and the polarity. The Filter methods prune candidate peptides per scan with amino-acid count,
 * modification, minimum-match, mass-error and composition tests, drop scans left without
 * candidates, and write the containers back. The lookup methods resolve a scan or multiplet to its
 * first stored hit, searching multiplet, isotope and peak containers in that order. Subclasses
 * supply the raw file, peak list, calibration, per-multiplet mass error, amino-acid counts and
 * MS/MS ids. Init must run before any other member, and Dispose or DeepDispose releases the
 * containers afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MsLib.Predict;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using BaseLibS.Ms;
using MaxQuantPLibS.Matching;
using MaxQuantPLibS.MassDiff;
using MaxQuantPLibS.Denovo;
using MaxQuantPLibS.Dependent;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Search;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Basic;
using BaseLibS.Mol;
using MsLib.Raw;

namespace MaxQuantPLibS.Data
{
    /// <summary>
    /// Base type for a processed run. Derived classes provide the raw-file and peak-list layers and
    /// the per-multiplet lookups that the filters and queries here depend on.
    /// </summary>
    public abstract class GenericRunLayer : IDisposable
    {
        public abstract RawFileLayer RawFileLayer { get; }
        public abstract string RawFileName { get; }
        public abstract string RawFileFolder { get; }
        /// <summary>
        /// Polarity picks the subfolder, and the file name appears twice. For example, folder
        /// "runs", name "A" and Positive true give runs/A/p0/A. Every container path in Init is
        /// this string plus a suffix.
        /// </summary>
        public string BasePath { get { return Path.Combine(RawFileFolder, RawFileName, Positive ? "p0" : "n0", RawFileName); } }
        /// <summary>
        /// Defaults to false, so BasePath points at the "n0" folder until Init assigns the real
        /// polarity.
        /// </summary>
        internal bool Positive { get; set; }
        public Identifications MultiIdentifications { get; private set; }
        /// <summary>
        /// Unlike most of the identification containers, this one has a public setter, so it can be
        /// replaced after Init.
        /// </summary>
        public IdentificationsSp MultiIdentificationsSp { get; set; }
        public IdentificationsCross MultiIdentificationsCross { get; private set; }
        public Identifications IsotopeIdentifications { get; private set; }
        public IdentificationsCross IsotopeIdentificationsCross { get; private set; }
        public Identifications PeakIdentifications { get; private set; }
        public IdentificationsCross PeakIdentificationsCross { get; private set; }
        public IdentificationsDia IdentificationsDiaPrec { get; private set; }
        public IdentificationsDia IdentificationsDiaNoPrec { get; private set; }
        /// <summary>
        /// Dependent identifications, split into a multiplet-query container and an isotope-query
        /// container.
        /// </summary>
        public DependentIdentifications MultiDpi { get; set; }
        public DependentIdentifications IsoDpi { get; set; }
        public DenovoIdentifications DenovoIdentifications { get; set; }
        public MassDiffIdentifications MassDiffIdentifications { get; set; }
        public Results Results { get; set; }
        public MsmsData MsmsData { get; set; }
        public Ms3Data Ms3Data { get; set; }
        public LibraryMatchData LibraryMatchData { get; set; }
        public ReQuantResult ReQuantResult { get; set; }
        internal NeucodeQuantResult NeucodeQuantResult { get; set; }
        public IsotopeCalculationResults IsotopeCalculationResult { get; set; }

        #region Init

        /// <summary>
        /// Sets the polarity first, because BasePath depends on it, and then creates every
        /// container from BasePath plus its own suffix. The two MS/MS data objects each take a
        /// data-file path and an index-file path.
        /// </summary>
        internal void Init(bool positive)
        {
            this.Positive = positive;
            // Creates the polarity subfolder, for example runs/A/p0, so that containers writing
            // under BasePath have a directory to write into.
            if (!Directory.Exists(Path.GetDirectoryName(BasePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BasePath));
            }
            MultiIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Multiplet));
            IsotopeIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Isotope));
            PeakIdentifications = new Identifications(BasePath + Suffix.Iden(QueryType.Peak));
            MultiIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Multiplet));
            IsotopeIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Isotope));
            PeakIdentificationsCross = new IdentificationsCross(BasePath + Suffix.IdenCross(QueryType.Peak));
            MultiIdentificationsSp = new IdentificationsSp(BasePath + Suffix.idenSp);
            // The two DIA containers come from a static factory method instead of a constructor.
            IdentificationsDiaPrec = IdentificationsDia.FromFile(BasePath + Suffix.idenDiaPrec);
            IdentificationsDiaNoPrec = IdentificationsDia.FromFile(BasePath + Suffix.idenDiaNoPrec);
            MultiDpi = new DependentIdentifications(BasePath + Suffix.Dep(QueryType.Multiplet));
            IsoDpi = new DependentIdentifications(BasePath + Suffix.Dep(QueryType.Isotope));
            DenovoIdentifications = new DenovoIdentifications(BasePath + Suffix.tags);
            MassDiffIdentifications = new MassDiffIdentifications(BasePath + Suffix.mDiff);
            this.Results = new Results(BasePath + Suffix.res);
            MsmsData = new MsmsData(BasePath + Suffix.aplBin, BasePath + Suffix.aplInd);
            Ms3Data = new Ms3Data(BasePath + Suffix.aplBin3, BasePath + Suffix.aplInd3);
            LibraryMatchData = new LibraryMatchData(BasePath + Suffix.libMatch);
            string ReQuantFilePath = BasePath + Suffix.requant;
            ReQuantResult = new ReQuantResult(ReQuantFilePath);
            string NeuQuantFilePath = BasePath + Suffix.neuQuant;
            NeucodeQuantResult = new NeucodeQuantResult(NeuQuantFilePath);
            string IsotopeCalcFilePath = BasePath + Suffix.isoCalc;
            IsotopeCalculationResult = new IsotopeCalculationResults(IsotopeCalcFilePath);
        }

        #endregion Init

        #region Filter
        /// <summary>
        /// Filters second-peptide candidates in two passes, stores the result back, then compacts.
        /// Pass one keeps candidates that fit the multiplet's amino-acid counts and have valid
        /// modifications. Pass two keeps candidates within six mass-error sigmas, or all of them
        /// when doMassFiltering is false. Profiles left empty are removed, the parallel arrays are
        /// subset with them, the multiplet indices are sorted and the container is written.
        /// </summary>
        public void FilterMultiIdentificationsSp(bool doMassFiltering, GroupParams param, bool filterAaCounts)
        {
            // Called first, before any mass-error lookup, in each Filter method.
            ReadCalibration();
            // Amino acids that conflict across all label sets. FitsAaCounts receives them so that
            // labelled residues are judged together.
            var conflicts = MolUtil.GetConflictingAas(ArrayUtils.Concat(param.GetLabels()));
            int[] multipletIndices = MultiIdentificationsSp.MultipletIndices;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[multipletIndices.Length][];
            char[] singleLetters = AminoAcids.GetSingleLetters(param.GetAllAas());
            for (int silacProfileInd = 0; silacProfileInd < multipletIndices.Length; silacProfileInd++)
            {
                // The loop position indexes the container's rows. The value taken from
                // MultipletIndices is the multiplet row used for the amino-acid counts and mass
                // error.
                int index = multipletIndices[silacProfileInd];
                int[] aaCounts = GetMultipletAacounts(index);
                var peptidesHere = MultiIdentificationsSp.GetPeptidesAt(silacProfileInd);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                foreach (AndromedaPeptide andPep in peptidesHere)
                {
                    // The amino-acid count check applies only when filterAaCounts is set and the
                    // label multiplicity is above 1. For unlabelled, single-channel data only the
                    // modification check runs.
                    if (filterAaCounts && param.Multiplicity > 1)
                    {
                        if (!andPep.FitsAaCounts(singleLetters, aaCounts, conflicts)) continue;
                    }
                    if (!andPep.ValidModifications()) continue;
                    list.Add(andPep);
                }
                peptides[silacProfileInd] = list.ToArray();
            }
            // Stores the pass-one lists so that GetPeptidesAt in pass two returns the already
            // filtered candidates, not the original ones.
            MultiIdentificationsSp.SetData(peptides);
            for (int silacProfileInd = 0; silacProfileInd < multipletIndices.Length; silacProfileInd++)
            {
                int multipletRow = multipletIndices[silacProfileInd];
                var peptidesHere = MultiIdentificationsSp.GetPeptidesAt(silacProfileInd);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                foreach (AndromedaPeptide andPep in peptidesHere)
                {
                    double sigma = GetMultipletMassError(multipletRow, andPep.Mass);
                    // Keeps a hit when its absolute mass deviation is at most 6 sigma. With sigma
                    // 1.5 the limit is 9, so a deviation of -8 passes and 10 fails. The "||
                    // !doMassFiltering" term keeps every hit when mass filtering is off.
                    if (Math.Abs(andPep.DeltaMass) <= 6 * sigma || !doMassFiltering)
                    {
                        list.Add(andPep);
                    }
                }
                peptides[silacProfileInd] = list.ToArray();
            }
            // Collects the positions that still have candidates. For example, candidate counts [2,
            // 0, 1, 0] give validInd [0, 2] and top 2, and the resize trims the array to those two
            // entries.
            int top = 0;
            int[] validInd = new int[multipletIndices.Length];
            for (int i = 0; i < multipletIndices.Length; i++)
            {
                if (peptides[i].Length != 0)
                {
                    validInd[top++] = i;
                }
            }
            Array.Resize(ref validInd, top);
            peptides = peptides.SubArray(validInd);
            // Every parallel array is subset with the same validInd, so row k of peptides,
            // multiplet indices, scan numbers, fixed modifications and correctness flags still
            // describe the same profile.
            int[] pr = multipletIndices.SubArray(validInd);
            int[] sn = MultiIdentificationsSp.ScanNumbers.SubArray(validInd);
            ushort[][] fm = MultiIdentificationsSp.FixedModifications.SubArray(validInd);
            bool[] hsc = MultiIdentificationsSp.HighestScoringCorrect.SubArray(validInd);
            MultiIdentificationsSp.SetData(peptides, pr, sn, fm, hsc);
            // Sorted after compaction, because the removals above keep the original order, not a
            // sorted one.
            MultiIdentificationsSp.SortMultipletIndices();
            MultiIdentificationsSp.Write();
        }

        /// <summary>
        /// Filters cross-link candidates per MS/MS scan in two passes. Pass one applies the
        /// amino-acid count, modification and minimum cross-match tests and records whether the top
        /// survivor is forward or half-decoy. Pass two applies the mass-error and low-score
        /// composition tests, recomputes both flags from the new top survivor, and keeps only scans
        /// with survivors before writing.
        /// </summary>
        public void FilterMultiIdentificationsCross(bool doMassFiltering, bool filterAaCounts, GroupParams param, bool filterComposition, ProteinSet proteinSet)
        {
            ReadCalibration();
            int minMatchXl = param.minMatchXl;
            char[] singleLetters = AminoAcids.GetSingleLetters(param.GetAllAas());
            var conflicts = MolUtil.GetConflictingAas(ArrayUtils.Concat(param.GetLabels()));
            int[] scanNumbers = MultiIdentificationsCross.ScanNumbers;
            ushort[][] fixMods = MultiIdentificationsCross.FixedModifications;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            int[] pr = new int[scanNumbers.Length];
            ushort[][] fm = new ushort[scanNumbers.Length][];
            bool[] hsc = new bool[scanNumbers.Length];
            // Per-scan flag stored next to hsc: whether the best-scoring surviving candidate is a
            // half decoy.
            bool[] HighestScoringIsHalfdecoy = new bool[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                // Maps the MS/MS scan number to its multiplet; element 0 is the multiplet row. A
                // null result means the scan has no multiplet, and the scan gets an empty
                // candidate list.
                int[] infoForScanNumbers = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                if (infoForScanNumbers == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                int multipletRow = infoForScanNumbers[0];
                int[] aaCounts = GetMultipletAacounts(multipletRow);
                var peptidesHere = MultiIdentificationsCross.GetPeptidesAt(i);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                double besthlScore = 0;
                bool isForwardHighestScore = false;
                bool isHalfDecoyHighestScore = false;
                for (int j = 0; j < peptidesHere.Length; j++)
                {
                    AndromedaPeptide andPep = peptidesHere[j];
                    if (filterAaCounts && param.Multiplicity > 1)
                    {
                        if (!andPep.FitsAaCounts(singleLetters, aaCounts, conflicts)) continue;
                    }
                    if (!andPep.ValidModifications()) continue;
                    // Candidates whose MinCountCross is below the configured minMatchXl are
                    // discarded.
                    if (andPep.MinCountCross < minMatchXl) continue;
                    list.Add(andPep);
                    // Strict comparison against a running best that starts at 0, so the flags
                    // follow the first candidate with the highest positive score. Later candidates
                    // with an equal score do not replace it.
                    if (andPep.Score > besthlScore)
                    {
                        besthlScore = andPep.Score;
                        isForwardHighestScore = andPep.IsForward(proteinSet);
                        isHalfDecoyHighestScore = andPep.IsHalfDecoy(proteinSet);
                    }
                }
                peptides[i] = list.ToArray();
                pr[i] = scanNumbers[i];
                fm[i] = fixMods[i];
                // The flags are set only when something survived. Otherwise they keep their
                // default of false.
                if (list.Count > 0)
                {
                    hsc[i] = isForwardHighestScore;
                    HighestScoringIsHalfdecoy[i] = isHalfDecoyHighestScore;
                }
            }
            // Writes pass one back so the second loop's GetPeptidesAt reads the reduced lists.
            MultiIdentificationsCross.SetData(pr, peptides, fm, hsc, HighestScoringIsHalfdecoy);
            int top = 0;
            int[] validInd = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                Modification[] fixedModifications = null;
                if (filterComposition)
                {
                    // Converts the scan's fixed-modification indices into Modification objects.
                    // CalcComposition needs these to build the elemental composition for the
                    // composition check.
                    fixedModifications = Tables.FromIndices(fixMods[i]);
                }
                int[] infoForScanNumbers = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                if (infoForScanNumbers == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                int multipletRow = infoForScanNumbers[0];
                var peptidesHere = MultiIdentificationsCross.GetPeptidesAt(i);
                double besthlScore = 0;
                int index = 0;
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                for (int j = 0; j < peptidesHere.Length; j++)
                {
                    AndromedaPeptide andPep = peptidesHere[j];
                    bool include = true;
                    if (doMassFiltering)
                    {
                        double sigma = GetMultipletMassError(multipletRow, andPep.Mass);
                        include = Math.Abs(andPep.DeltaMass) <= 6 * sigma;
                    }
                    if (filterComposition)
                    {
                        // Only candidates scoring below 70 face the composition test. A hit at 70
                        // or above is kept even if its composition does not fit the multiplet; for
                        // example, a score of 69 with a non-fitting composition is dropped, but 70
                        // is kept.
                        if (andPep.Score < 70)
                        {
                            Molecule composition = andPep.CalcComposition(fixedModifications);
                            bool fits = GenericPeakListLayer.CompositionInfo.FitsAt(composition, multipletRow);
                            if (!fits)
                            {
                                include = false;
                            }
                        }
                    }
                    if (include)
                    {
                        list.Add(andPep);
                        if (andPep.Score > besthlScore)
                        {
                            besthlScore = andPep.Score;
                            index = j;
                        }
                    }
                }
                // A scan counts as valid only if at least one candidate passed. The flags are
                // recomputed from the best of those candidates.
                if (list.Count > 0)
                {
                    hsc[i] = peptidesHere[index].IsForward(proteinSet);
                    HighestScoringIsHalfdecoy[i] = peptidesHere[index].IsHalfDecoy(proteinSet);
                    validInd[top++] = i;
                }
                peptides[i] = list.ToArray();
            }
            Array.Resize(ref validInd, top);
            peptides = peptides.SubArray(validInd);
            pr = pr.SubArray(validInd);
            fm = fm.SubArray(validInd);
            hsc = hsc.SubArray(validInd);
            HighestScoringIsHalfdecoy = HighestScoringIsHalfdecoy.SubArray(validInd);
            MultiIdentificationsCross.SetData(pr, peptides, fm, hsc, HighestScoringIsHalfdecoy);
            MultiIdentificationsCross.Write();
        }

        /// <summary>
        /// Same two-pass scheme as the cross-link filter, but for multiplet identifications and
        /// without the minimum-match test or the forward and half-decoy recomputation. Scans with
        /// no multiplet or no survivors are dropped, and scan numbers, fixed modifications and
        /// correctness flags are subset in step before the write.
        /// </summary>
        public void FilterMultiIdentifications(bool doMassFiltering, bool filterAaCounts, GroupParams param, bool filterComposition)
        {
            ReadCalibration();
            char[] singleLetters = AminoAcids.GetSingleLetters(param.GetAllAas());
            var conflicts = MolUtil.GetConflictingAas(ArrayUtils.Concat(param.GetLabels()));
            int[] scanNumbers = MultiIdentifications.ScanNumbers;
            object[] fixMods = MultiIdentifications.FixedModifications;
            bool[] hsc = MultiIdentifications.HighestScoringCorrect;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                int[] infoForScanNumbers = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                if (infoForScanNumbers == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                int multipletRow = infoForScanNumbers[0];
                int[] aaCounts = GetMultipletAacounts(multipletRow);
                var peptidesHere = MultiIdentifications.GetPeptidesAt(i);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                foreach (AndromedaPeptide andPep in peptidesHere)
                {
                    if (filterAaCounts && param.Multiplicity > 1)
                    {
                        if (!andPep.FitsAaCounts(singleLetters, aaCounts, conflicts)) continue;
                    }
                    if (!andPep.ValidModifications()) continue;
                    list.Add(andPep);
                }
                peptides[i] = list.ToArray();
            }
            // Writes pass one back so the second pass reads the filtered lists through
            // GetPeptidesAt.
            MultiIdentifications.SetData(scanNumbers, peptides, fixMods, hsc);
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                Modification[] fixedModifications = null;
                if (filterComposition)
                {
                    // Fixed modifications are stored as object here. The cast assumes each entry
                    // is a ushort index array, as in the cross-link container.
                    fixedModifications = Tables.FromIndices((ushort[])fixMods[i]);
                }
                int[] infoForScanNumbers = GenericPeakListLayer.GetMultipletInfoForMsmsScanNumber(scanNumbers[i]);
                if (infoForScanNumbers == null)
                {
                    peptides[i] = new AndromedaPeptide[0];
                    continue;
                }
                int multipletRow = infoForScanNumbers[0];
                var peptidesHere = MultiIdentifications.GetPeptidesAt(i);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                foreach (AndromedaPeptide andPep in peptidesHere)
                {
                    bool include = true;
                    if (doMassFiltering)
                    {
                        double sigma = GetMultipletMassError(multipletRow, andPep.Mass);
                        include = Math.Abs(andPep.DeltaMass) <= 6 * sigma;
                    }
                    if (filterComposition)
                    {
                        if (andPep.Score < 70)
                        {
                            Molecule composition = andPep.CalcComposition(fixedModifications);
                            bool fits = GenericPeakListLayer.CompositionInfo.FitsAt(composition, multipletRow);
                            if (!fits)
                            {
                                include = false;
                            }
                        }
                    }
                    // A hit must pass both active tests. With both filters off, include stays true
                    // and every candidate is kept.
                    if (include) list.Add(andPep);
                }
                peptides[i] = list.ToArray();
            }
            // Same compaction as above: only scans with at least one remaining candidate keep
            // their place in the parallel arrays.
            int top = 0;
            int[] validInd = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length != 0)
                {
                    validInd[top++] = i;
                }
            }
            Array.Resize(ref validInd, top);
            peptides = peptides.SubArray(validInd);
            var scnb = scanNumbers.SubArray(validInd);
            var fmods = fixMods.SubArray(validInd);
            var hin = hsc.SubArray(validInd);
            MultiIdentifications.SetData(scnb, peptides, fmods, hin);
            MultiIdentifications.Write();
        }

        /// <summary>
        /// Applies no per-candidate test. It copies each scan's list, drops scans whose list is
        /// empty, subsets scan numbers, fixed modifications and flags in step, and writes the
        /// container.
        /// </summary>
        public void FilterPeakIdentifications(GroupParams groupParams)
        {
            ReadCalibration();
            int[] scanNumbers = PeakIdentifications.ScanNumbers;
            object[] fixMods = PeakIdentifications.FixedModifications;
            bool[] hsc = PeakIdentifications.HighestScoringCorrect;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var peptidesHere = PeakIdentifications.GetPeptidesAt(i);
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                foreach (AndromedaPeptide andPep in peptidesHere)
                {
                    list.Add(andPep);
                }
                peptides[i] = list.ToArray();
            }
            int top = 0;
            int[] validInd = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length != 0)
                {
                    validInd[top++] = i;
                }
            }
            Array.Resize(ref validInd, top);
            peptides = peptides.SubArray(validInd);
            int[] sn = scanNumbers.SubArray(validInd);
            object[] fm = fixMods.SubArray(validInd);
            bool[] hsc2 = hsc.SubArray(validInd);
            PeakIdentifications.SetData(sn, peptides, fm, hsc2);
            PeakIdentifications.Write();
        }

        /// <summary>
        /// Drops cross-link candidates below the minimum match count, takes the forward and
        /// half-decoy flags from the highest positive-scoring survivor, removes scans left empty
        /// and writes the compacted arrays.
        /// </summary>
        public void FilterPeakIdentificationsCross(GroupParams groupParams, ProteinSet proteinSet)
        {
            ReadCalibration();
            int minMatchXl = groupParams.minMatchXl;
            int[] scanNumbers = PeakIdentificationsCross.ScanNumbers;
            ushort[][] fixMods = PeakIdentificationsCross.FixedModifications;
            AndromedaPeptide[][] peptides = new AndromedaPeptide[scanNumbers.Length][];
            bool[] isForward = new bool[scanNumbers.Length];
            bool[] isHalfdecoy = new bool[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                var peptidesHere = PeakIdentificationsCross.GetPeptidesAt(i);
                double bestScoreHalfLink = 0;
                int bestScoreIndex = 0;
                List<AndromedaPeptide> list = new List<AndromedaPeptide>();
                for (int j = 0; j < peptidesHere.Length; j++)
                {
                    AndromedaPeptide andPep = peptidesHere[j];
                    if (andPep.MinCountCross < minMatchXl) continue;
                    list.Add(andPep);
                    // Strict greater-than keeps the earliest of equally scored candidates. The
                    // index refers to peptidesHere, not to the filtered list.
                    if (andPep.Score > bestScoreHalfLink)
                    {
                        bestScoreHalfLink = andPep.Score;
                        bestScoreIndex = j;
                    }
                }
                peptides[i] = list.ToArray();
                if (list.Count > 0)
                {
                    isForward[i] = peptidesHere[bestScoreIndex].IsForward(proteinSet);
                    isHalfdecoy[i] = peptidesHere[bestScoreIndex].IsHalfDecoy(proteinSet);
                }
            }
            int top = 0;
            int[] validInd = new int[scanNumbers.Length];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length != 0)
                {
                    validInd[top++] = i;
                }
            }
            Array.Resize(ref validInd, top);
            peptides = peptides.SubArray(validInd);
            var sn = scanNumbers.SubArray(validInd);
            var fm = fixMods.SubArray(validInd);
            var isf = isForward.SubArray(validInd);
            var ish = isHalfdecoy.SubArray(validInd);
            PeakIdentificationsCross.SetData(sn, peptides, fm, isf, ish);
            PeakIdentificationsCross.Write();
        }
        #endregion

        /// <summary>
        /// Returns null for any query type other than the three handled.
        /// </summary>
        public Identifications GetIdentifications(QueryType type)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentifications;
                case QueryType.Isotope:
                    return IsotopeIdentifications;
                case QueryType.Peak:
                    return PeakIdentifications;
            }
            return null;
        }

        /// <summary>
        /// Selects the DIA container by spectrum type. Any other value gives null.
        /// </summary>
        public IdentificationsDia GetIdentificationsDia(DiaSpecType type)
        {
            switch (type)
            {
                case DiaSpecType.Precursor:
                    return IdentificationsDiaPrec;
                case DiaSpecType.NoPrecursor:
                    return IdentificationsDiaNoPrec;
            }

            return null;
        }

        public IdentificationsCross GetIdentificationsCross(QueryType type)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentificationsCross;
                case QueryType.Isotope:
                    return IsotopeIdentificationsCross;
                case QueryType.Peak:
                    return PeakIdentificationsCross;
            }
            return null;
        }

        /// <summary>
        /// Only one second-peptide container exists, so no type is needed.
        /// </summary>
        public IdentificationsSp GetIdentificationsSp()
        {
            return MultiIdentificationsSp;
        }

        public abstract void ReadCalibration();

        /// <summary>
        /// Adds the sequences from each identification container into the shared
        /// protein-to-sequence table. The second-peptide and DIA containers contribute only when
        /// their conditions below hold.
        /// </summary>
        public void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, ProteinSet proteinSet,
            GroupParams groupParams,
            MaxQuantParams mqpar)
        {
            MultiIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            IsotopeIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            PeakIdentifications.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            // Second-peptide hits take part only when the option is on and the run type is not
            // timsDda. The same condition guards their processing in ProcessSearchEnginePeptides.
            bool shouldIterateSecpep = mqpar.secondPeptide && !Object.Equals(groupParams.lcmsRunType, LcmsRunTypes.timsDda);

            if (shouldIterateSecpep)
            {
                MultiIdentificationsSp.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            }

            // DIA containers are read only for run types derived from DiaRunType.
            if (groupParams.lcmsRunType is DiaRunType)
            {
                IdentificationsDiaPrec.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
                IdentificationsDiaNoPrec.FillProteinToPepTable(protIdToPepSeqs, proteinSet, mqpar, MsmsData, groupParams);
            }
        }

        /// <summary>
        /// Groups match evidence by modification counts. Peptides whose variable modifications
        /// project to the same counts share one ModificationSpecificPeptide, which is created on
        /// first use and then receives the evidence.
        /// </summary>
        internal static void AddMatches(IdentifiedPeptide ip, PeptideModificationState varMods, int fileIndex, int labelId, Multiplet labelCluster,
            GenericPeakListLayer peakList, Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime,
            double matchedScore, double qvalue)
        {
            // The projection discards positions, so two states with the same modification counts
            // at different sites map to the same key.
            PeptideModificationCounts projection = varMods.ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(projection))
            {
                ModificationSpecificPeptide msp = new ModificationSpecificPeptide(ip.Mass, projection);
                ip.modifiedPeptides.Add(projection, msp);
            }
            AddMatches(ip.modifiedPeptides[projection], fileIndex, labelId, labelCluster, peakList, modProbabilities, matchMass, matchTime, varMods, matchedScore, qvalue, ip.Sequence);
        }
        /// <summary>
        /// Builds one match-evidence record from the multiplet's quantitative fields and the match
        /// data, and appends it to the modification-specific peptide.
        /// </summary>
        private static void AddMatches(ModificationSpecificPeptide msp, int fileIndex, int multipletId, Multiplet multiplet,
            GenericPeakListLayer peakList, Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime,
            PeptideModificationState varMods, double matchedScore, double qvalue, string sequence)
        {
            // The calibrated retention time comes from the multiplet's raw retention time through
            // the peak list's calibration. The raw value is stored in the record as well.
            double calibratedRetentionTime = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
            // Probabilities are narrowed to float per element. A null probability map passes null
            // through the ?. operator instead of throwing.
            MultipletMatchEvidence depe = new MultipletMatchEvidence(multipletId, fileIndex,
                peakList.GetMultipletCharge(multipletId), (float) calibratedRetentionTime,
                modProbabilities?.ToDictionary(p => p.Key, p => Array.ConvertAll(p.Value, v => (float) v)), matchMass, matchTime, varMods, (float) matchedScore, multiplet.RetentionTime, multiplet.RetentionTimeMin,
                multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities,
                multiplet.IntensityCorrection, multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, multiplet.Niso, multiplet.Nscans, qvalue, sequence);
            msp.Evidence.Add(depe);
        }

        #region Dispose

        /// <summary>
        /// Disposes each container that is present, skipping null ones through ?., and then clears
        /// the references so later access sees null, not a disposed object.
        /// </summary>
        public void Dispose()
        {
            MsmsData?.Dispose();
            Ms3Data?.Dispose();
            MultiIdentifications?.Dispose();
            IsotopeIdentifications?.Dispose();
            PeakIdentifications?.Dispose();
            MultiIdentificationsCross?.Dispose();
            IsotopeIdentificationsCross?.Dispose();
            PeakIdentificationsCross?.Dispose();
            ReQuantResult?.Dispose();
            NeucodeQuantResult?.Dispose();
            MultiDpi?.Dispose();
            IsoDpi?.Dispose();
            DenovoIdentifications?.Dispose();
            MassDiffIdentifications?.Dispose();
            Results?.Dispose();
            Results = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MultiIdentificationsCross = null;
            IsotopeIdentificationsCross = null;
            PeakIdentificationsCross = null;
            IdentificationsDiaPrec = null;
            IdentificationsDiaNoPrec = null;
            MsmsData = null;
            Ms3Data = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }

        /// <summary>
        /// Same as Dispose, except the six search-identification containers get DeepDispose instead
        /// of Dispose. Subclasses can override it.
        /// </summary>
        internal virtual void DeepDispose()
        {
            MsmsData?.Dispose();
            Ms3Data?.Dispose();
            MultiIdentifications?.DeepDispose();
            IsotopeIdentifications?.DeepDispose();
            PeakIdentifications?.DeepDispose();
            MultiIdentificationsCross?.DeepDispose();
            IsotopeIdentificationsCross?.DeepDispose();
            PeakIdentificationsCross?.DeepDispose();
            ReQuantResult?.Dispose();
            NeucodeQuantResult?.Dispose();
            MultiDpi?.Dispose();
            IsoDpi?.Dispose();
            DenovoIdentifications?.Dispose();
            MassDiffIdentifications?.Dispose();
            Results?.Dispose();
            Results = null;
            MultiIdentifications = null;
            IsotopeIdentifications = null;
            PeakIdentifications = null;
            MultiIdentificationsCross = null;
            IsotopeIdentificationsCross = null;
            PeakIdentificationsCross = null;
            IdentificationsDiaPrec = null;
            IdentificationsDiaNoPrec = null;
            MsmsData = null;
            Ms3Data = null;
            ReQuantResult = null;
            MultiDpi = null;
            IsoDpi = null;
            DenovoIdentifications = null;
            MassDiffIdentifications = null;
        }

        #endregion Dispose

        #region Filter Functions

        /// <summary>
        /// Both score and delta score must reach their minimums. The thresholds depend on whether
        /// the hit has any true modification. For example, with a modified minimum of 40, a
        /// modified hit scoring 35 is rejected even if its delta score is high.
        /// </summary>
        protected static bool ValidMatchScore(MassList match, MaxQuantParams mqpar)
        {
            if (match.PeptideInfo.Score < (match.PeptideInfo.GetTrueModifications().Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides))
            {
                return false;
            }
            if (match.PeptideInfo.DeltaScore < (match.PeptideInfo.GetTrueModifications().Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides))
            {
                return false;
            }
            return true;
        }

        #endregion Filter Functions

        /// <summary>
        /// Picks the best hit for a multiplet by comparing the first candidate's score of each of
        /// its MS/MS scans in the multiplet container. The second-peptide container's best entry
        /// for the multiplet replaces it only if that score is higher. When nothing is found, it
        /// returns null with scan number -1.
        /// </summary>
        public AndromedaPeptide[] GetBestHitForMultiplet(int mid, out object fixedMods, out int scanNum)
        {
            int[] msmsids = GetMsmsIdsForMultiplet(mid);
            AndromedaPeptide[] peptides = null;
            object fixedMods1 = null;
            double bestScore = double.MinValue;
            int bestScanNum = -1;
            foreach (int msmsid in msmsids)
            {
                int scanNumber = GenericPeakListLayer.Ms2ScanNumbers[msmsid];
                int ind = MultiIdentifications.GetIndexByScanNumber(scanNumber);
                if (ind < 0) continue;
                AndromedaPeptide[] curPeptides = MultiIdentifications.GetPeptidesAt(ind);
                object curFixedMods = MultiIdentifications.FixedModifications[ind];
                // Only the first stored candidate of each scan is compared.
                double score = curPeptides[0].Score;
                if (score > bestScore)
                {
                    bestScore = score;
                    peptides = curPeptides;
                    fixedMods1 = curFixedMods;
                    bestScanNum = scanNumber;
                }
            }

            AndromedaPeptide[] pep2 = MultiIdentificationsSp.GetBestPeptidesAt(mid, out var fm2, out var sn);
            // If pep2 is null, the lifted comparison of a null score yields false, so a missing
            // second-peptide entry never wins.
            if (pep2?[0].Score > bestScore)
            {
                peptides = pep2;
                fixedMods1 = fm2;
                bestScanNum = sn;
            }
            fixedMods = fixedMods1;
            scanNum = bestScanNum;
            return peptides;
        }

        /// <summary>
        /// Collects distinct sequences from the multiplet, isotope and peak containers, plus
        /// second-peptide hits when requested. The HashSet removes duplicates across containers.
        /// </summary>
        public string[] GetIdentifiedSequences(bool secondPeptide)
        {
            HashSet<string> set = new HashSet<string>();
            MultiIdentifications.AddSequences(set);
            IsotopeIdentifications.AddSequences(set);
            PeakIdentifications.AddSequences(set);
            if (secondPeptide) MultiIdentificationsSp.AddSequences(set);
            return set.ToArray();
        }

        /// <summary>
        /// Looks up the scan's first hit through GetPeptide and fills its sequence, modified
        /// sequence, modification counts, score and protein ids. It returns IsForward for that hit,
        /// so a found but non-forward hit also returns false.
        /// </summary>
        public bool IsIdentified(int scanNum, out string sequence, out string modSequence, out string modi,
            out double score, ProteinSet proteinSet, out string[] proteins)
        {
            AndromedaPeptide pep = GetPeptide(scanNum);
            if (pep == null)
            {
                sequence = null;
                modSequence = null;
                modi = null;
                score = 0;
                proteins = new string[0];
                return false;
            }
            sequence = pep.Peptide1.Sequence;
            // Only true modifications enter the modified sequence and the count string.
            PeptideModificationState localMods = pep.Peptide1.Modifications.GetTrueModifications();
            modi = localMods.ProjectToCounts().ToString();
            modSequence = MsUtil.GetModifiedSequence(sequence, localMods);
            score = pep.Score;
            proteins = pep.GetProteinIds(proteinSet);
            return pep.IsForward(proteinSet);
        }

        /// <summary>
        /// Returns the highest-scoring peptide over the given MS/MS indices and reports which index
        /// produced it. With no indices it gives null and -1. With one index it returns that scan's
        /// lookup even when it is null.
        /// </summary>
        public AndromedaPeptide GetBestPeptide(int[] msmsIds, out int bestMsmsId)
        {
            if (msmsIds.Length == 0)
            {
                bestMsmsId = -1;
                return null;
            }
            if (msmsIds.Length == 1)
            {
                int ms2ScanNumber = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[0]);
                bestMsmsId = msmsIds[0];
                return GetPeptide(ms2ScanNumber);
            }
            int scanNum = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[0]);
            bestMsmsId = msmsIds[0];
            AndromedaPeptide bestPeptide = GetPeptide(scanNum);
            // Null lookups are skipped. A later hit replaces the current best only with a strictly
            // higher score, so scores [none, 40, 55, 55] pick the third index. bestMsmsId stays at
            // the first index if every lookup is null.
            for (int i = 1; i < msmsIds.Length; i++)
            {
                scanNum = RawFileLayer.GetScanNumberFromMs2Index(msmsIds[i]);
                AndromedaPeptide curPeptide = GetPeptide(scanNum);
                if (curPeptide == null) continue;
                if (bestPeptide == null || curPeptide.Score > bestPeptide.Score)
                {
                    bestPeptide = curPeptide;
                    bestMsmsId = msmsIds[i];
                }
            }
            return bestPeptide;
        }

        /// <summary>
        /// Checks the multiplet, isotope and peak containers in that order and returns the first
        /// stored candidate of the first container that has the scan. It returns null when no
        /// container has it.
        /// </summary>
        public AndromedaPeptide GetPeptide(int scanNum)
        {
            Identifications mult = MultiIdentifications;
            int ind = mult.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return mult.GetPeptidesAt(ind)[0];
            Identifications iso = IsotopeIdentifications;
            ind = iso.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return iso.GetPeptidesAt(ind)[0];
            Identifications peakIden = PeakIdentifications;
            ind = peakIden.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return peakIden.GetPeptidesAt(ind)[0];
            return null;
        }

        /// <summary>
        /// Finds the sequence of the best-scoring first candidate across the multiplet's MS/MS
        /// scans. The second-peptide container is used only as a fallback when no MS/MS scan has a
        /// hit, not compared on score.
        /// </summary>
        public string GetBestSequenceForMultiplet(int index)
        {
            Identifications mult = MultiIdentifications;
            int[] msmsIds = GetMsmsIdsForMultiplet(index);
            string sequence = null;
            double bestScore = double.MinValue;
            foreach (int msmsId in msmsIds)
            {
                int scanNumber = GenericPeakListLayer.Ms2ScanNumbers[msmsId];
                var ands = mult.GetPeptidesByScanNumber(scanNumber);
                if (ands == null)
                {
                    continue;
                }
                string curSequence = ands[0].Peptide1.Sequence;
                double score = ands[0].Score;
                if (score > bestScore)
                {
                    bestScore = score;
                    sequence = curSequence;
                }
            }
            // Fallback only: a second-peptide hit with any score is used only when the regular
            // search gave nothing.
            if (sequence == null)
            {
                IdentificationsSp mult2 = MultiIdentificationsSp;
                AndromedaPeptide[] ands = mult2.GetBestPeptidesAt(index);
                if (ands != null)
                {
                    string curSequence = ands[0].Peptide1.Sequence;
                    sequence = curSequence;
                }
            }
            return sequence;
        }

        /// <summary>
        /// Same container order as GetPeptide, but it returns the raw variable modifications and
        /// the stored fixed modifications of the first hit. It sets all outputs to null and returns
        /// false when no container has the scan.
        /// </summary>
        internal bool IsIdentified(int scanNum, out string sequence, out PeptideModificationState varMods, out object fixedMods,
            ProteinSet proteinSet)
        {
            Identifications mult = MultiIdentifications;
            int ind = mult.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                AndromedaPeptide ssr = mult.GetPeptidesAt(ind)[0];
                sequence = ssr.Peptide1.Sequence;
                fixedMods = mult.FixedModifications[ind];
                varMods = ssr.Peptide1.Modifications;
                return ssr.IsForward(proteinSet);
            }
            Identifications multIso = IsotopeIdentifications;
            ind = multIso.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                AndromedaPeptide ssr = multIso.GetPeptidesAt(ind)[0];
                sequence = ssr.Peptide1.Sequence;
                fixedMods = multIso.FixedModifications[ind];
                varMods = ssr.Peptide1.Modifications;
                return ssr.IsForward(proteinSet);
            }
            Identifications multIdenPeak = PeakIdentifications;
            ind = multIdenPeak.GetIndexByScanNumber(scanNum);
            if (ind >= 0)
            {
                AndromedaPeptide ssr = multIdenPeak.GetPeptidesAt(ind)[0];
                sequence = ssr.Peptide1.Sequence;
                fixedMods = multIdenPeak.FixedModifications[ind];
                varMods = ssr.Peptide1.Modifications;
                return ssr.IsForward(proteinSet);
            }

            sequence = null;
            varMods = null;
            fixedMods = null;
            return false;
        }

        /// <summary>
        /// Returns true as soon as one of the multiplet's MS/MS scans has a forward first hit in
        /// the multiplet container. The msmsIds output is the multiplet's id list sorted ascending.
        /// </summary>
        internal bool IsMultipletIdentified(int silInd, out int[] msmsIds, ProteinSet proteinSet)
        {
            msmsIds = GetMsmsIdsForMultiplet(silInd);
            if (msmsIds.Length == 0) return false;
            // Order gives the sorting permutation, and SubArray applies it, so the scans are
            // tested from the lowest MS/MS index up.
            int[] order = msmsIds.Order();
            msmsIds = msmsIds.SubArray(order);
            Identifications multIden1 = MultiIdentifications;
            foreach (int msmsId in msmsIds)
            {
                int scanNum = RawFileLayer.Ms2ScanNumbers[msmsId];
                int ind = multIden1.GetIndexByScanNumber(scanNum);
                if (ind < 0) continue;
                AndromedaPeptide ssr = multIden1.GetPeptidesAt(ind)[0];
                if (ssr.IsForward(proteinSet))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses each container's stored highest-scoring-correct flag, not a fresh protein check.
        /// The first container holding the scan decides, even if it reports false.
        /// </summary>
        internal bool IsIdentified(int scanNum)
        {
            Identifications multIden1 = MultiIdentifications;
            int ind = multIden1.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return multIden1.IsHighestScoringCorrect(ind);
            Identifications multIden2 = IsotopeIdentifications;
            ind = multIden2.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return multIden2.IsHighestScoringCorrect(ind);
            Identifications multIden3 = PeakIdentifications;
            ind = multIden3.GetIndexByScanNumber(scanNum);
            if (ind >= 0) return multIden3.IsHighestScoringCorrect(ind);
            return false;
        }

        /// <summary>
        /// Returns the first stored candidate from the multiplet, isotope or peak container, in
        /// that order, or null. The precursor argument does not affect the lookup.
        /// </summary>
        internal AndromedaPeptide GetSearchEnginePeptide(int msmsScanNumber, byte precursor)
        {
            Identifications multIden1 = MultiIdentifications;
            int ind1 = multIden1.GetIndexByScanNumber(msmsScanNumber);
            if (ind1 >= 0) return multIden1.GetPeptidesAt(ind1)[0];
            Identifications isIden = IsotopeIdentifications;
            ind1 = isIden.GetIndexByScanNumber(msmsScanNumber);
            if (ind1 >= 0) return isIden.GetPeptidesAt(ind1)[0];
            Identifications multIdenPeak = PeakIdentifications;
            ind1 = multIdenPeak.GetIndexByScanNumber(msmsScanNumber);
            if (ind1 >= 0) return multIdenPeak.GetPeptidesAt(ind1)[0];
            return null;
        }

        /// <summary>
        /// Returns -1 when the scan has no hit. Otherwise the label channel index is computed from
        /// the peptide's sequence against the labelled amino acids.
        /// </summary>
        public int GetLabelIndex(int msmsScanNumber, byte precursor, char[] aas, byte multiplicity, string[][] labels)
        {
            #region Determine peptide
            AndromedaPeptide pep = GetSearchEnginePeptide(msmsScanNumber, precursor);
            if (pep == null) return -1;
            #endregion
            return pep.CalcLabelIndex(aas, multiplicity, labels);
        }

        /// <summary>
        /// A multiplet counts as identified if any of its MS/MS scans has a flagged-correct hit, or
        /// if the second-peptide container holds an entry for it.
        /// </summary>
        internal bool MultipletIsIdentified(int ind)
        {
            int[] ids = GetMsmsIdsForMultiplet(ind);
            foreach (int id in ids)
            {
                int scanNum = RawFileLayer.GetScanNumberFromMs2Index(id);
                if (IsIdentified(scanNum)) return true;
            }
            if (MultipletIsSecpepIdentified(ind)) return true;

            return false;
        }

        /// <summary>
        /// Presence of the multiplet index in the second-peptide container is enough; no score or
        /// flag is checked.
        /// </summary>
        private bool MultipletIsSecpepIdentified(int ind)
        {
            return MultiIdentificationsSp.ContainsIndex(ind);
        }

        public abstract GenericPeakListLayer GenericPeakListLayer { get; }
        /// <summary>
        /// Returns the mass-error sigma for a multiplet at a given mass. The filters accept
        /// deviations up to six times this value.
        /// </summary>
        protected abstract double GetMultipletMassError(int id, double mass);
        /// <summary>
        /// Per-multiplet amino-acid counts that FitsAaCounts compares with each candidate's
        /// composition.
        /// </summary>
        protected abstract int[] GetMultipletAacounts(int index);
        /// <summary>
        /// MS/MS indices linked to a multiplet, used by the multiplet-level lookups.
        /// </summary>
        protected abstract int[] GetMsmsIdsForMultiplet(int mid);


        /// <summary>
        /// Array.ConvertAll builds a new double array on every access, so callers should keep the
        /// result instead of reading the property in a loop.
        /// </summary>
        public double[] Ms1Rt { get { return Array.ConvertAll(RawFileLayer.Ms1Rt, t => (double) t); } }
        public double[] Ms2Rt { get { return Array.ConvertAll(RawFileLayer.Ms2Rt, t => (double) t); } }
        public double[] Ms3Rt { get { return Array.ConvertAll(RawFileLayer.Ms3Rt, t => (double) t); } }

        /// <summary>
        /// Checks only whether the library-match file exists on disk, independent of whether
        /// LibraryMatchData has read it.
        /// </summary>
        public bool HasLibraryMatch { get { return File.Exists(BasePath + Suffix.libMatch); } }

        /// <summary>
        /// Returns null for query types other than the three handled, and whatever the container
        /// returns for an unknown scan.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesByScanNumber(QueryType type, int scanNumber)
        {
            switch (type)
            {
                case QueryType.Multiplet:
                    return MultiIdentifications.GetPeptidesByScanNumber(scanNumber);
                case QueryType.Isotope:
                    return IsotopeIdentifications.GetPeptidesByScanNumber(scanNumber);
                case QueryType.Peak:
                    return PeakIdentifications.GetPeptidesByScanNumber(scanNumber);
            }
            return null;
        }

        #region Post Process PeptideObjects
        /// <summary>
        /// Turns the stored hits into the shared peptide objects. Multiplet hits are processed
        /// first with the NeuCode results, then deuterium fractions are attached, then isotope and
        /// peak hits without NeuCode results. Second-peptide and DIA hits are added only under
        /// their run-type conditions.
        /// </summary>
        public void ProcessSearchEnginePeptides(IntensityPredictionModel ipm, int fileIndex, Dictionary<string, int> proteinIdToGroupIndex,
            IdentifiedPeptide[] peptides, string[] peptideSequences,
            ProteinSet proteinSet, GroupParams groupParams,
            MaxQuantParams mqpar,
            int[] topIntens,
            IDictionary<string, ICachedAndromedaScore> cachedAndromedaForMassAnalyzer)
        {

            // Read before the multiplet pass, which is one of the two passes that receive it.
            NeucodeQuantResult.Read();
            MultiIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex,
                GenericPeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult,
                NeucodeQuantResult, proteinSet, BasePath, topIntens, cachedAndromedaForMassAnalyzer);
            // The deuterium content estimated from the isotope pattern of each identified
            // multiplet (IsotopeCalc) goes to the peptide of its best MS/MS scan.
            IsotopeCalculationResult.Read();
            for (int i = 0; i < IsotopeCalculationResult.Count; i++)
            {
                IsotopeCalculationResult.GetAt(i, out int msmsIndex, out double fromMass, out double fromRatio);
                AndromedaPeptide pep = GetPeptide(RawFileLayer.GetScanNumberFromMs2Index(msmsIndex));
                // Array.BinarySearch requires peptideSequences sorted in the default string order,
                // parallel to peptides. A negative result, or no hit for the scan, leaves the
                // fraction unset.
                int seqInd = pep == null ? -1 : Array.BinarySearch(peptideSequences, pep.Peptide1.Sequence);
                if (seqInd >= 0)
                {
                    peptides[seqInd].SetDeuteriumFraction(fromMass, fromRatio);
                }
            }
            // Isotope and peak hits are processed with null for the NeuCode results, unlike the
            // multiplet and second-peptide passes.
            IsotopeIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex,
                GenericPeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult, null,
                proteinSet, BasePath, topIntens, cachedAndromedaForMassAnalyzer);
            PeakIdentifications.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex,
                GenericPeakListLayer, RawFileLayer, MsmsData, peptides, peptideSequences, ReQuantResult, null,
                proteinSet, BasePath, topIntens, cachedAndromedaForMassAnalyzer);
            // Same guard as in FillProteinToPepTable, so the peptides filled here match those
            // entered into the protein table.
            bool shouldIterateSecpep = mqpar.secondPeptide && !Object.Equals(groupParams.lcmsRunType, LcmsRunTypes.timsDda);
            if (shouldIterateSecpep)
            {
                MultiIdentificationsSp.ProcessPeptides(ipm, mqpar, fileIndex, proteinIdToGroupIndex,
                    GenericPeakListLayer, RawFileLayer, this, MsmsData, peptides, peptideSequences, ReQuantResult,
                    NeucodeQuantResult, proteinSet, topIntens, cachedAndromedaForMassAnalyzer);
            }

            // DIA hits go through a shorter processing call that takes no intensity model, spectra
            // or quantification results.
            if (groupParams.lcmsRunType is DiaRunType)
            {
                IdentificationsDiaPrec.ProcessPeptides(fileIndex, proteinIdToGroupIndex, GenericPeakListLayer, peptides,
                    peptideSequences, proteinSet);
                IdentificationsDiaNoPrec.ProcessPeptides(fileIndex, proteinIdToGroupIndex, GenericPeakListLayer,
                    peptides, peptideSequences, proteinSet);
            }
        }
        #endregion
    }
}
