/*
 * Holds search results for multiplet-based MS/MS queries as five parallel arrays that share one
 * index: scan number, multiplet index, candidate peptides sorted best-first, fixed modification
 * ids, and whether the top candidate passes IsForward against the protein set. The arrays are kept
 * sorted by multiplet index, and Reduce leaves one entry per multiplet, which the binary searches
 * in ContainsIndex and GetBestPeptidesAt rely on. Data can live on disk: Write serializes the
 * arrays to filePath, DeepDispose drops them, and many accessors call Read to reload when their
 * field is null. Later stages use each entry's top candidate to fill protein-to-peptide tables,
 * rescore spectra and attach evidence to identified peptides.
 */
using BaseLibS.Mol;
using BaseLibS.Ms;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Features;
using MaxQuantPLibS.Matching;
using MsLib;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using NUMERICS = BaseLibS.Num;
using MsLib.Raw;


namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// An instance is either filled from queries by the three-argument constructor or points only
    /// at a file and loads lazily through Read.
    /// </summary>
    public class IdentificationsSp
    {
        /// <summary>
        /// Target of both Read and Write; the FilePath setter can redirect it.
        /// </summary>
        String filePath;
        int[] scanNumbers;
        /// <summary>
        /// peptides[i] holds the candidates for entry i, sorted by descending Score, so
        /// peptides[i][0] is the best candidate everywhere in this class.
        /// </summary>
        AndromedaPeptide[][] peptides;
        /// <summary>
        /// Kept in ascending order so that Array.BinarySearch and BinarySearchWithTies can locate
        /// entries by multiplet index.
        /// </summary>
        int[] multipletIndices;
        ushort[][] fixedModifications;
        /// <summary>
        /// Computed once at construction from the top candidate; the public getter reads this field
        /// without calling Read.
        /// </summary>
        bool[] isHighestScoringCorrect;


		/// <summary>
		/// Reorders every parallel array with the same permutation, where o[k] is the old position
		/// that moves to slot k, so entry alignment is kept; leaving one array out would pair scan
		/// numbers with the wrong peptides.
		/// </summary>
		internal void ApplyOrder(int[] o)
		{
			this.scanNumbers = NUMERICS.ArrayUtils.SubArray(this.scanNumbers, o);
			this.peptides = NUMERICS.ArrayUtils.SubArray(this.peptides, o);
			this.multipletIndices = NUMERICS.ArrayUtils.SubArray(this.multipletIndices, o);
			this.fixedModifications = NUMERICS.ArrayUtils.SubArray(this.fixedModifications, o);
			this.isHighestScoringCorrect = NUMERICS.ArrayUtils.SubArray(this.isHighestScoringCorrect, o);
		}

		/// <summary>
		/// Restores ascending multiplet order; for example indices [7,2,5] give o = [1,2,0] and the
		/// arrays become ordered as 2,5,7.
		/// </summary>
		internal void SortMultipletIndices()
		{
			int[] o = NUMERICS.ArrayUtils.Order(this.multipletIndices);
			this.ApplyOrder(o);
		}

		
       
		/// <summary>
		/// Creates a file-backed instance with no data in memory; the first accessor that finds a
		/// null field triggers Read.
		/// </summary>
		internal IdentificationsSp(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds the arrays from queries: sorts the queries by multiplet index, sorts each query's
        /// candidates best-first, drops queries without candidates, flags whether each top
        /// candidate is forward, and finally collapses duplicate multiplet indices with Reduce.
        /// </summary>
        internal IdentificationsSp(IList<AndromedaQuerySp> queries, string filePath, ProteinSet proteinSet)
        {
            this.filePath = filePath;
            scanNumbers = new int[queries.Count];

            multipletIndices = new int[queries.Count];
            peptides = new AndromedaPeptide[queries.Count][];
            FixedModifications = new ushort[queries.Count][];

            for (int i = 0; i < scanNumbers.Length; i++)
            {
                multipletIndices[i] = queries[i].Index;
            }
            // Sorting the queries themselves by the same permutation keeps each query aligned with
            // its sorted index.
            int[] o = NUMERICS.ArrayUtils.Order(multipletIndices);
            multipletIndices = NUMERICS.ArrayUtils.SubArray(multipletIndices, o);
            queries = NUMERICS.ArrayUtils.SubArray(queries, o);

            for (int i = 0; i < queries.Count; i++)
            {
                this.peptides[i] = queries[i].GetPeptides();
                this.FixedModifications[i] = (ushort[])queries[i].FixedMods;
                // Scores are negated so that the ascending Order yields a descending ranking; for
                // example scores [10,30,20] become [-10,-30,-20], Order gives [1,2,0], and the
                // candidates end up as 30,20,10.
                double[] scores = new double[this.peptides[i].Length];
                for (int j = 0; j < scores.Length; j++)
                {
                    scores[j] = -peptides[i][j].Score;
                }
                int[] oo = NUMERICS.ArrayUtils.Order(scores);
                peptides[i] = NUMERICS.ArrayUtils.SubArray(peptides[i], oo);

                scanNumbers[i] = queries[i].ScanNum;
                multipletIndices[i] = queries[i].Index;
            }

            // Queries with no candidate peptides are removed here, so every remaining entry has a
            // peptides[i][0] that the other methods can read.
            List<int> scanIndex = new List<int>();
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length != 0)
                {
                    scanIndex.Add(i);
                }
            }
            int[] indi = scanIndex.ToArray();
            scanNumbers = NUMERICS.ArrayUtils.SubArray(scanNumbers, indi);

            multipletIndices = NUMERICS.ArrayUtils.SubArray(multipletIndices, indi);
            this.peptides = NUMERICS.ArrayUtils.SubArray(peptides, indi);
            this.FixedModifications = NUMERICS.ArrayUtils.SubArray(FixedModifications, indi);

            // Must run after the filtering above, because IsHighestScoringCorrect(i, ...) reads
            // peptides[i][0] through GetPeptidesAt.
            this.isHighestScoringCorrect = new bool[multipletIndices.Length];
            for (int i = 0; i < this.isHighestScoringCorrect.Length; i++)
            {
                this.isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }

            // Reduce needs input sorted by multiplet index, which the Order step above ensures;
            // its out parameters replace all five fields at once.
            Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
        }

        public ushort[][] FixedModifications { get => fixedModifications; private set => fixedModifications = value; }
        /// <summary>
        /// Builds the key from the top candidate only, loading from file first if needed.
        /// </summary>
        public ModificationKey GetMods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return new ModificationKey(peptides[index][0]);
        }
        /// <summary>
        /// Reading the count can trigger a full file load, and if the file does not exist
        /// scanNumbers stays null.
        /// </summary>
        public int Count
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers.Length;
            }
        }

        public int[] ScanNumbers
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers;
            }
        }
        /// <summary>
        /// Internal accessor that loads lazily; ContainsIndex and GetBestPeptidesAt go through it
        /// rather than the field.
        /// </summary>
        internal int[] MultipletIndices
        {
            get
            {
                if (multipletIndices == null)
                {
                    Read();
                }
                return multipletIndices;
            }
        }

        /// <summary>
        /// Only redirects where Read and Write go; data already in memory is left as is.
        /// </summary>
        internal string FilePath
        {
            set
            {
                this.filePath = value;
            }
        }

        /// <summary>
        /// Returns the stored array itself, sorted best-first, not a copy.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index];
        }

        public double GetHighestScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Score;
        }

        /// <summary>
        /// Difference between the top score and the best score of a candidate with a different
        /// sequence; for example scores 80 (PEPTIDE), 75 (PEPTIDE, other modifications), 60
        /// (PEPTIDK) give 80 - 60 = 20. If every candidate shares the top sequence, second stays 0
        /// and the result equals the top score.
        /// </summary>
        public double GetDeltaScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            AndromedaPeptide[] pi = peptides[index];
            double first = pi[0].Score;
            string seq = pi[0].Peptide1.Sequence;
            double second = 0;
            for (int i = 1; i < pi.Length; i++)
            {
                if (!pi[i].Peptide1.Sequence.Equals(seq))
                {
                    second = pi[i].Score;
                    break;
                }
            }
            return first - second;
        }

        public string GetBestSequence(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Peptide1.Sequence;
        }
        /// <summary>
        /// Used only during construction, while peptides is already in memory.
        /// </summary>
        private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
        {
            return GetPeptidesAt(index)[0].IsForward(proteinSet);
        }
        /// <summary>
        /// Reads the stored flag directly without lazy loading, so the data must already be loaded
        /// or built.
        /// </summary>
        public bool IsHighestScoringCorrect(int index)
        {
            return isHighestScoringCorrect[index];
        }
        internal bool[] HighestScoringCorrect { get => isHighestScoringCorrect;  }
        /// <summary>
        /// Replaces all five arrays with the file contents, or returns and changes nothing when the
        /// file is missing. The layout must mirror Write: a record count, then for each record the
        /// scan number, multiplet index, candidate count, candidates in AndromedaPeptide's own
        /// format, fixed modification count and ids, and the flag.
        /// </summary>
        internal void Read()
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            using (BinaryReader reader = BaseLibS.Util.FileUtils.GetBinaryReader(filePath))
            {
                int n = reader.ReadInt32();
                this.scanNumbers = new int[n];
                this.multipletIndices = new int[n];
                this.peptides = new AndromedaPeptide[n][];
                this.FixedModifications = new ushort[n][];
                this.isHighestScoringCorrect = new bool[n];

                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    this.scanNumbers[i] = reader.ReadInt32();
                    this.multipletIndices[i] = reader.ReadInt32();
                    int m = reader.ReadInt32();
                    peptides[i] = new AndromedaPeptide[m];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        this.peptides[i][j] = new AndromedaPeptide(reader);
                    }
                    m = reader.ReadInt32();
                    FixedModifications[i] = new ushort[m];
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        this.FixedModifications[i][j] = reader.ReadUInt16();
                    }
                    this.isHighestScoringCorrect[i] = reader.ReadBoolean();
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Serializes all five arrays in the order Read expects; any existing file is deleted
        /// first, and every array must be in memory and of equal length.
        /// </summary>
        public void Write()
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = BaseLibS.Util.FileUtils.GetBinaryWriter(filePath))
            {
                writer.Write(this.scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    writer.Write(this.scanNumbers[i]);
                    writer.Write(this.multipletIndices[i]);
                    writer.Write(this.peptides[i].Length);
                    for (int j = 0; j < this.peptides[i].Length; j++)
                    {
                        this.peptides[i][j].Write(writer);
                    }
                    writer.Write(FixedModifications[i].Length);
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        writer.Write(this.FixedModifications[i][j]);
                    }
                    writer.Write(this.isHighestScoringCorrect[i]);
                }
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Replaces only the candidate arrays; the caller must keep the count and order consistent
        /// with the other arrays that are still held.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn)
        {
            this.peptides = peptidesIn;
        }
        /// <summary>
        /// Replaces all five arrays at once; they must share one length and be sorted by multiplet
        /// index for the binary searches to work.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn, int[] indexIn, int[] scanNumbersIn, ushort[][] fixedModificationsIn, bool[] isHighestScoringCorrectIn)
        {
            this.peptides = peptidesIn;
            this.multipletIndices = indexIn;
            this.scanNumbers = scanNumbersIn;
            this.FixedModifications = fixedModificationsIn;
            this.isHighestScoringCorrect = isHighestScoringCorrectIn;
        }
        /// <summary>
        /// Keeps only the entries at the positions in indi, in the order given; it works on the
        /// fields directly and does not trigger Read.
        /// </summary>
        public void Extract(int[] indi)
        {
            scanNumbers = NUMERICS.ArrayUtils.SubArray(scanNumbers, indi);
            multipletIndices = NUMERICS.ArrayUtils.SubArray(multipletIndices, indi);
            peptides = NUMERICS.ArrayUtils.SubArray(peptides, indi);
            FixedModifications = NUMERICS.ArrayUtils.SubArray(FixedModifications, indi);
            isHighestScoringCorrect = NUMERICS.ArrayUtils.SubArray(isHighestScoringCorrect, indi);
        }
        /// <summary>
        /// For each entry whose top candidate has a valid sequence and passes the score and
        /// delta-score thresholds, records the sequence under every protein it maps to, together
        /// with a mutation byte.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, ProteinSet proteinSet, MaxQuantParams mqpar, MsmsData msmsData, GroupParams param)
        {
            if (peptides == null)
            {
                Read();
            }
            foreach (AndromedaPeptide[] p in peptides)
            {
                AndromedaPeptide p1 = p[0];
                int[] protInd = p1.Peptide1.ProteinIndex;

                // byte instead of bool to be able to use minimum and strictest criterion
                string strippedSequenceWithX = p1.Peptide1.Sequence;
                if (!DigestionUtil.ValidPeptide(strippedSequenceWithX))
                {
                    continue;
                }
                string strippedSequence = strippedSequenceWithX;
                if (!DigestionUtil.ValidPeptide(strippedSequence))
                {
                    continue;
                }

                PeptideModificationState p1Mods = p1.Peptide1.Modifications.GetTrueModifications();
                double score = p1.Score;
                // Score thresholds are picked by whether the top candidate carries any true
                // modifications: with none, the unmodified minimums apply, otherwise the modified
                // ones.
                double deltaScore = Identifications.CalcDeltaScore(p, strippedSequence, score);
                if (score < (p1Mods.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides))
                    continue;
                if (deltaScore < (p1Mods.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides))
                    continue;

                // ProteinIndex and IsMutated are read with the same i, so the mutation flag at i
                // belongs to the protein at i.
                for (int i = 0; i < protInd.Length; i++)
                {
                    int pi = protInd[i];
                    byte isMutated = p1.Peptide1.IsMutated[i];
                    string proteinName = proteinSet.GetName(pi);
                    if (!protIdToPepSeqs.ContainsKey(proteinName))
                    {
                        protIdToPepSeqs.Add(proteinName, new Dictionary<string, byte>());
                    }
                    string sequence = p1.Peptide1.Sequence;
                    if (!protIdToPepSeqs[proteinName].ContainsKey(sequence))
                    {
                        protIdToPepSeqs[proteinName].Add(sequence, isMutated);
                    }
                    else
                    {
                        // When a sequence is seen again for the same protein the smaller byte is
                        // kept; for example 1 followed by 0 stores 0.
                        protIdToPepSeqs[proteinName][sequence] = Math.Min(protIdToPepSeqs[proteinName][sequence], isMutated);
                    }
                }
            }
        }

        /// <summary>
        /// Rescores each entry's MS/MS spectrum with Andromeda, using precursor details from the
        /// raw file and peak list, and for valid matches whose sequence is in peptideSequences adds
        /// multiplet evidence to the matching IdentifiedPeptide. Score caches are created per mass
        /// analyzer and stored in the caller's dictionary for reuse.
        /// </summary>
        internal void ProcessPeptides(IntensityPredictionModel ipm, MaxQuantParams mqpar, int fileIndex, 
            Dictionary<string, int> proteinIdToGroupIndex, GenericPeakListLayer peakList, RawFileLayer rf, 
            GenericRunLayer run, MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, 
            ReQuantResult reQuantResult, NeucodeQuantResult ncQuantResult, ProteinSet proteinSet, int[] topIntens, 
            IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer)
        {
            if (peptides == null)
            {
                Read();
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Dictionary<ushort, Modification2> specialMods = param.GetSpecialMods();
            Enzyme[] enzymes = Tables.ToEnzymes(param.enzymes);
            bool hasTims = mqpar.HasTims;
            EnzymeMode mode = param.enzymeMode;
            double[] precursorMzsRaw = rf.Ms2MonoisotopicMz;

            for (int i = 0; i < peptides.Length; i++)
            {
                //------search for msms directly, because a spectrum might not be stored in the mqpar.
                AndromedaPeptide[] pi = peptides[i];
                int ii = this.scanNumbers[i];
                // With TIMS data the scan number is used as the MS2 index directly; otherwise the
                // raw file maps it, and a negative result leaves the precursor fields at NaN or
                // -1.
                int sii = hasTims ? ii : rf.GetMs2IndexFromScanNumber(ii);

                int scanEventNumber = -1;
                double precursorMzPurged = double.NaN;
                double precursorMzUnpurged = double.NaN;
                double retentionTimePrecursor = double.NaN;
                double isolationRatioWindow = double.NaN;
                double isolationRatioTotal = double.NaN;
                double isolationRatioBasePeak = double.NaN;
                double precursorMonoisotopicIntensity = double.NaN;
                double precursorMonoisotopicIntensityRatio = double.NaN;
                double precursorMsMsIntensity = double.NaN;
                int precursorIsolationPeaks = -1;
                int precursorPeaks = -1;
                if (sii >= 0)
                {
                    //search the raw for more information
                    scanEventNumber = rf.GetScanEventNumberForMs2Ind(sii);
                    precursorMzPurged = rf.GetMs2ParentMz(sii, mqpar.ms2PrecursorShift);
                    precursorMzUnpurged = precursorMzsRaw[sii];
                    retentionTimePrecursor = rf.GetMs2Time(sii);
                    isolationRatioWindow = peakList.GetMs2ParentIntensityFractionWindow(sii);
                    isolationRatioTotal = peakList.GetMs2ParentIntensityFractionTotal(sii);
                    isolationRatioBasePeak = peakList.GetMs2ParentBasePeakFraction(sii);
                    peakList.GetMs2PrecursorData(sii, out precursorIsolationPeaks, out precursorMonoisotopicIntensity, out precursorMonoisotopicIntensityRatio, out precursorPeaks, out precursorMsMsIntensity);
                }
                // The multiplet and its charge come from the peak list by stored multiplet index,
                // whether or not the raw lookup succeeded.
                Multiplet multi = peakList.GetMultiplet(multipletIndices[i]);
                int charge = peakList.GetMultipletCharge(multi);

                #region get msmsdata, build msmshit
                MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(ii);

                string massAnalyzerString = spectrum.massAnalyzer;
                string fragTypeName = spectrum.fragType;
                double[] masses = spectrum.masses;
                double[] intensities = spectrum.intensities;
                if (massAnalyzerString == null)
                {
                    //bad things happened
                    continue;
                }
                FragmentationType fragType = FragmentationType.FromName(fragTypeName);

                // The fragment settings are looked up by the spectrum's mass-analyzer name, so a
                // missing entry in msmsParams would throw here.
                FragmentSpectrumSettings settings = mqpar.msmsParams[massAnalyzerString];

                #region remove matching masses
                string identifiedSequence;
                PeptideModificationState identifiedMods;
                object identifiedFixedMods;
                // Only when the run already reports an identification for this scan are the
                // spectrum's peaks compared with that identification's theoretical fragment
                // masses.
                if (run.IsIdentified(ii, out identifiedSequence, out identifiedMods, out identifiedFixedMods, proteinSet))
                {
                    Dictionary<char, ushort> modsDict = Modification.ToDictionary(Tables.FromIndices((ushort[])identifiedFixedMods));
                    PeptideModificationInfo modInfo = new PeptideModificationInfo(identifiedSequence, modsDict);
                    double[] expectedMassesCharge1;

                    PeakAnnotation[] annotations;
                    short[] varMods;
                    short[] deltaFs;
                    short[] deltaCs;
                    short[] additionalFragmentationSites;
                    //calcutale expected masses and matches!!
                    expectedMassesCharge1 = fragType.GetQueryMasses(new EmptyIntensityPredictionModel(), identifiedSequence, null, null, null, null, modInfo, identifiedMods, fragType, charge, false, true, true, true, true, true, true, new double[0], new char[0], null, null, specialMods, out annotations, out varMods, out deltaFs, out deltaCs, out additionalFragmentationSites);
                    // Expected masses are sorted before the nearest-mass lookup below.
                    Array.Sort(expectedMassesCharge1);

                    List<int> removeIndices = new List<int>();
                    for (int j = 0; j < masses.Length; j++)
                    {
                        // Each peak is compared with its nearest expected mass under the
                        // analyzer's tolerance in settings.MassMatch, and the collected peak
                        // indices select which masses and intensities go on to scoring.
                        int c = NUMERICS.ArrayUtils.ClosestIndex(expectedMassesCharge1, masses[j]);
                        if (c < 0 || !settings.MassMatch(masses[j], expectedMassesCharge1[c]))
                        {
                            removeIndices.Add(j);
                        }
                    }
                    int[] keepIndices = removeIndices.ToArray();
                    masses = NUMERICS.ArrayUtils.SubArray(masses, keepIndices);
                    intensities = NUMERICS.ArrayUtils.SubArray(intensities, keepIndices);
                }
                #endregion matching masses

                MsmsMassAnalyzer msmsMassAnalyzer = MsmsMassAnalyzer.FromName(massAnalyzerString);
                MsmsHit msmsHit = new MsmsHit(pi, ii, scanEventNumber, fileIndex, QueryType.Multiplet, -1,
                    retentionTimePrecursor, precursorMzPurged, precursorMzUnpurged, FixedModifications[i],
                    param.Multiplicity, param.GetLabels(), fragType.Index, msmsMassAnalyzer.Index,
                    isolationRatioWindow, isolationRatioTotal, isolationRatioBasePeak, precursorIsolationPeaks,
                    precursorMonoisotopicIntensity, precursorMonoisotopicIntensityRatio, precursorPeaks, 
                    precursorMsMsIntensity, sii, null);
                #endregion get msmsdata, build msmshit

                #region CalcAndromedaScore
                // One score cache per mass-analyzer name, created on first use and shared through
                // the dictionary by later scans of the same analyzer.
                if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(massAnalyzerString, out ICachedAndromedaScore cas))
                {
                    cas = new CachedAndromedaScoreDynamic(settings.TopxInterval, 500);
                    cachedAndromedaScoresForMassAnalyzer[massAnalyzerString] = cas;
                }
                msmsHit.CalcAndromedaScore(ipm,
                    settings.MatchTolerance, settings.MatchToleranceInPpm, settings.Topx, cas, param.fixedModifications, masses, intensities, fragType,
                    settings.HigherCharges, settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses, enzymes, mode, mqpar.independentEnzymes, 3, specialMods,
                     mqpar.connected, mqpar.connectedScore0, mqpar.connectedScore1, mqpar.connectedScore2, mqpar.etdIncludeB, topIntens);
                #endregion CalcAndromedaScore

                #region Peptide level
                // map the AndromedaPeptide to the sorted list of peptide sequences
                int seqInd = Array.BinarySearch(peptideSequences, pi[0].Peptide1.Sequence);
                // Array.BinarySearch needs peptideSequences sorted in ordinal default string
                // order; a negative result means the top sequence is absent and the entry is
                // skipped.
                if (seqInd < 0)
                {
                    //this sequence is not in the experiment
                    continue;
                }

                if (Identifications.ValidMatch(msmsHit, mqpar))
                {
                    //this is very advanced. The only reliable time to filter for uniqueness is now. 
                    //Later modifications would disrupt the whole process
                    HashSet<int> temp = new HashSet<int>();
                    // Collects the distinct protein group indices of the top candidate's proteins,
                    // ignoring proteins that have no group; for example proteins in groups 4, 4
                    // and 9 give two groups, so uniqueGroup is false.
                    foreach (int pii in pi[0].Peptide1.ProteinIndex)
                    {
                        string proteinName = proteinSet.GetName(pii);
                        if (!proteinIdToGroupIndex.ContainsKey(proteinName))
                        {
                            continue;
                        }
                        int groupInd = proteinIdToGroupIndex[proteinName];
                        if (!temp.Contains(groupInd))
                        {
                            temp.Add(groupInd);
                        }
                    }
                    // A peptide counts as protein-unique only when it maps to exactly one protein
                    // index.
                    bool uniqueProtein = pi[0].Peptide1.ProteinIndex.Length == 1;
                    bool uniqueGroup = temp.Count == 1;

                    AddSecondPeptideHit(identifiedPeptides[seqInd], msmsHit, pi, fileIndex, 
                        multipletIndices[i], multi, peakList, ncQuantResult);
                    // The flags are overwritten on each valid hit for this sequence, so the last
                    // processed entry decides them.
                    identifiedPeptides[seqInd].UniqueProtein = uniqueProtein;
                    identifiedPeptides[seqInd].UniqueGroup = uniqueGroup;
                }
                #endregion Peptide level
            }
        }

        /// <summary>
        /// Files the hit under the modified form of the identified peptide, keyed by the counts of
        /// the top candidate's true modifications, and creates that form with the peptide's mass on
        /// first use.
        /// </summary>
        private static void AddSecondPeptideHit(IdentifiedPeptide ip, MsmsHit msmsHit, IList<AndromedaPeptide> p,
            int fileIndex, int multipletId, Multiplet multiplet, GenericPeakListLayer peakList, NeucodeQuantResult ncQuantResult)
        {
            PeptideModificationCounts modCount = p[0].Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(modCount))
            {
                ModificationSpecificPeptide specificPeptide = new ModificationSpecificPeptide(ip.Mass, modCount);
                ip.modifiedPeptides.Add(modCount, specificPeptide);
            }
            AddSecondPeptideHit(ip.modifiedPeptides[modCount], msmsHit, fileIndex, multipletId, multiplet, peakList, 
                ncQuantResult);
        }

        /// <summary>
        /// Builds one evidence record from the multiplet's retention times, ratios, intensities,
        /// masses and quality counts, adds it to the modified peptide and attaches the MS/MS hit to
        /// it.
        /// </summary>
        private static void AddSecondPeptideHit(ModificationSpecificPeptide msp, MsmsHit msmsHit, int fileIndex,
            int multipletId, Multiplet multiplet, GenericPeakListLayer peakList, NeucodeQuantResult ncQuantResult)
        {
            // The peak list converts the multiplet's raw retention time into a calibrated one,
            // which is stored as float.
            double calibratedRetentionTime = peakList.GetCalibratedRtFromRt(multiplet.RetentionTime);
            double[] neucodeIntensities = null;
            // NeuCode intensities are optional; without a result the evidence gets null, otherwise
            // they are converted to float.
            if (ncQuantResult != null)
            {
                neucodeIntensities = ncQuantResult.GetAt(multipletId);
            }
            //ms evidence contains connections to iso
            MultipletSecpepEvidence msEv = new MultipletSecpepEvidence(multipletId, fileIndex, 
                peakList.GetMultipletCharge(multiplet), (float) calibratedRetentionTime, multiplet.RetentionTime, 
                multiplet.RetentionTimeMin, multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, 
                multiplet.NormalizedRatios, multiplet.Intensities, multiplet.IntensityCorrection, multiplet.Mass, 
                multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs, multiplet.Npoints, 
                multiplet.Niso, multiplet.Nscans, neucodeIntensities == null ? null : Array.ConvertAll(neucodeIntensities, x => (float) x));
            msp.Evidence.Add(msEv);
            msEv.AddMsmsHit(msmsHit);
        }

        /// <summary>
        /// Disposes every candidate peptide and nulls all arrays; afterwards the lazy accessors
        /// reload from filePath, so Write should have run first if the data is still needed.
        /// </summary>
        internal void DeepDispose()
        {
            this.scanNumbers = null;
            this.multipletIndices = null;
            if (this.peptides != null)
            {
                for (int index = 0; index < this.peptides.Length; index++)
                {
                    if (peptides[index] != null)
                    {
                        for (int k = 0; k < peptides[index].Length; k++)
                        {
                            if (peptides[index][k] != null)
                            {
                                this.peptides[index][k].Dispose();
                                this.peptides[index][k] = null;
                            }
                        }
                        peptides[index] = null;
                    }
                }
            }
            this.peptides = null;

            if (this.FixedModifications != null)
            {
                for (int k = 0; k < FixedModifications.Length; k++)
                {
                    FixedModifications[k] = null;
                }
                FixedModifications = null;
            }
            this.isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Combines another instance's entries into this one, keeping multiplet order and one entry
        /// per multiplet. It checks fields directly without calling Read, so an instance whose data
        /// is only on disk counts as empty.
        /// </summary>
        internal void Merge(IdentificationsSp other)
        {
            // With nothing on either side, empty arrays are set so later length checks and loops
            // see zero entries.
            if (scanNumbers == null && other == null)
            {
                scanNumbers = new int[0];
                peptides = new AndromedaPeptide[0][];
                multipletIndices = new int[0];
                FixedModifications = new ushort[0][];
                return;
            }
            // An absent or unloaded other leaves this instance unchanged.
            if (other?.scanNumbers == null)
            {
                return;
            }
            // When this instance is empty it takes other's arrays in sorted order, without running
            // Reduce.
            if (scanNumbers == null)
            {
                scanNumbers = other.scanNumbers;
                peptides = other.peptides;
                multipletIndices = other.multipletIndices;
                FixedModifications = other.FixedModifications;
                isHighestScoringCorrect = other.isHighestScoringCorrect;

                int[] o = NUMERICS.ArrayUtils.Order(multipletIndices);
                scanNumbers = NUMERICS.ArrayUtils.SubArray(scanNumbers, o);
                peptides = NUMERICS.ArrayUtils.SubArray(peptides, o);
                multipletIndices = NUMERICS.ArrayUtils.SubArray(multipletIndices, o);
                FixedModifications = NUMERICS.ArrayUtils.SubArray(FixedModifications, o);
                isHighestScoringCorrect = NUMERICS.ArrayUtils.SubArray(isHighestScoringCorrect, o);
                return;
            }
            // Both sides hold data: concatenate, sort the combined arrays by multiplet index, then
            // collapse duplicate indices.
            scanNumbers = NUMERICS.ArrayUtils.Concat(scanNumbers, other.scanNumbers);
            peptides = NUMERICS.ArrayUtils.Concat(peptides, other.peptides);
            multipletIndices = NUMERICS.ArrayUtils.Concat(multipletIndices, other.multipletIndices);
            FixedModifications = NUMERICS.ArrayUtils.Concat(FixedModifications, other.FixedModifications);
            isHighestScoringCorrect = NUMERICS.ArrayUtils.Concat(isHighestScoringCorrect, other.isHighestScoringCorrect);


            int[] o2 = NUMERICS.ArrayUtils.Order(multipletIndices);
            scanNumbers = NUMERICS.ArrayUtils.SubArray(scanNumbers, o2);
            peptides = NUMERICS.ArrayUtils.SubArray(peptides, o2);
            multipletIndices = NUMERICS.ArrayUtils.SubArray(multipletIndices, o2);
            FixedModifications = NUMERICS.ArrayUtils.SubArray(FixedModifications, o2);
            isHighestScoringCorrect = NUMERICS.ArrayUtils.SubArray(isHighestScoringCorrect, o2);
            Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
        }

        /// <summary>
        /// Collapses runs of equal adjacent indices into one entry, keeping the one with the
        /// highest top score, and on equal scores the first. The input must be sorted so duplicates
        /// are adjacent; for example indices [3,3,5] with top scores [40,55,20] give indices [3,5]
        /// with the 55 entry kept for 3.
        /// </summary>
        private static void Reduce(IList<int> indices1, IList<int> scanNumbers1, IList<AndromedaPeptide[]> peptides1, IList<ushort[]> fixedModifications1, IList<bool> isHighestScoringCorrect1, out int[] indices2, out int[] scanNumbers2, out AndromedaPeptide[][] peptides2, out ushort[][] fixedModifications2, out bool[] isHighestScoringCorrect2)
        {
            // Empty input gives five empty arrays, because the code below reads element 0
            // unconditionally.
            if (indices1.Count == 0)
            {
                indices2 = new int[0];
                scanNumbers2 = new int[0];
                peptides2 = new AndromedaPeptide[0][];
                fixedModifications2 = new ushort[0][];
                isHighestScoringCorrect2 = new bool[0];
                return;
            }
            List<int> nind, nscanNumbers;
            List<AndromedaPeptide[]> npeptides;
            List<ushort[]> nfixedModifications;

            List<bool> nisHighestScoringCorrect;

            nind = new List<int>();
            nscanNumbers = new List<int>();
            npeptides = new List<AndromedaPeptide[]>();
            nfixedModifications = new List<ushort[]>();
            nisHighestScoringCorrect = new List<bool>();

            nind.Add(indices1[0]);
            nscanNumbers.Add(scanNumbers1[0]);
            npeptides.Add(peptides1[0]);
            nfixedModifications.Add(fixedModifications1[0]);
            nisHighestScoringCorrect.Add(isHighestScoringCorrect1[0]);
            for (int i = 1; i < indices1.Count; i++)
            {
                if (indices1[i] == nind[nind.Count - 1])
                {
                    // Strictly less-than means a later entry with the same score does not replace
                    // the one already kept.
                    if (npeptides[npeptides.Count - 1][0].Score < peptides1[i][0].Score)
                    {
                        npeptides[npeptides.Count - 1] = peptides1[i];
                        nind[nind.Count - 1] = indices1[i];
                        nscanNumbers[nscanNumbers.Count - 1] = scanNumbers1[i];
                        nfixedModifications[nfixedModifications.Count - 1] = fixedModifications1[i];
                        nisHighestScoringCorrect[nisHighestScoringCorrect.Count - 1] = isHighestScoringCorrect1[i];
                    }
                }
                else
                {
                    npeptides.Add(peptides1[i]);
                    nind.Add(indices1[i]);
                    nscanNumbers.Add(scanNumbers1[i]);
                    nfixedModifications.Add(fixedModifications1[i]);
                    nisHighestScoringCorrect.Add(isHighestScoringCorrect1[i]);
                }
            }
            indices2 = nind.ToArray();
            peptides2 = npeptides.ToArray();
            scanNumbers2 = nscanNumbers.ToArray();
            fixedModifications2 = nfixedModifications.ToArray();
            isHighestScoringCorrect2 = nisHighestScoringCorrect.ToArray();
        }

        /// <summary>
        /// Adds each entry's top sequence to the set; after Read, a missing file still leaves
        /// peptides null, so the second check returns without adding anything.
        /// </summary>
        internal void AddSequences(HashSet<string> x)
        {
            if (peptides == null)
            {
                Read();
            }
            if (peptides == null)
            {
                return;
            }
            foreach (AndromedaPeptide[] p in peptides)
            {
                x.Add(p[0].Peptide1.Sequence);
            }
        }

        /// <summary>
        /// Uses the lazy accessor and a binary search, so multiplet indices must be in ascending
        /// order.
        /// </summary>
        internal bool ContainsIndex(int ind)
        {
            if (MultipletIndices == null)
            {
                return false;
            }
            return Array.BinarySearch(MultipletIndices, ind) >= 0;
        }

        public AndromedaPeptide[] GetBestPeptidesAt(int index) {
            ushort[] fixedMods;
            int scanNumber;
            return GetBestPeptidesAt(index, out fixedMods, out scanNumber);
        }
        /// <summary>
        /// Finds the entry for a multiplet index and returns its candidates, fixed modifications
        /// and scan number, or null and -1 when there is none. BinarySearchWithTies gives the span
        /// v1..v2 of equal indices; when it spans several entries, the one with the highest top
        /// score wins, and on equal scores the first.
        /// </summary>
        public AndromedaPeptide[] GetBestPeptidesAt(int index, out ushort[] fixedMods, out int scanNumber) {
            int[] idx = MultipletIndices;
            if (idx == null) {
                fixedMods = null;
                scanNumber = -1;
                return null;
            }
            int v1;
            int v2;
            NUMERICS.ArrayUtils.BinarySearchWithTies(idx, index, out v1, out v2);
            if (v1 < 0) {
                fixedMods = null;
                scanNumber = -1;
                return null;
            }
            if (v1 == v2) {
                // Only the multiplet indices go through the lazy accessor; fixedModifications,
                // scanNumbers and peptides are read as fields, so they must already be loaded.
                fixedMods = fixedModifications[v1];
                scanNumber = scanNumbers[v1];
                return peptides[v1];
            }
            int bestIdx = -1;
            double bestScore = double.MinValue;
            for (int i = v1; i <= v2; i++) {
                AndromedaPeptide[] peptide = peptides[i];
                if (peptide[0].Score > bestScore) {
                    bestIdx = i;
                    bestScore = peptide[0].Score;
                }
            }
            fixedMods = fixedModifications[bestIdx];
            scanNumber = scanNumbers[bestIdx];
            return peptides[bestIdx];
        }
    }
}
