using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Decoy;
using System;
using BaseLibS.Num;
using MsLib.Fragment;

namespace MsLib.Search
{
    /// <summary>
    /// Search engine parameters.
    /// </summary>
    public partial class AndromedaParams
    {
        /// <summary>
        /// Topx.
        /// </summary>
        public int Topx { get; set; }

        /// <summary>
        /// TopxWindow.
        /// </summary>
        public double TopxWindow { get; private set; }

        /// <summary>
        /// Fragment ion tolerance.
        /// </summary>
        public double FragmentIonTol { get; set; }

        /// <summary>
        /// FragmentationType name.
        /// </summary>
        public string FragType { get; set; }

        /// <summary>
        /// Fixed modifications.
        /// </summary>
        public string[] FixedModifications { get; set; }

        /// <summary>
        /// Variable modifications.
        /// </summary>
        public string[] VariableModifications { get; set; }

        /// <summary>
        /// Crosslink.
        /// </summary>
        public string Crosslink { get; set; }

        /// <summary>
        /// Multi modifications.
        /// </summary>
        public string[] MultiModifications { get; set; }

        /// <summary>
        /// Label modifications.
        /// </summary>
        public string[][] LabelModifications { get; set; }

        /// <summary>
        /// Maximum missed cleavages.
        /// </summary>
        public int MaxMissedCleavages { get; set; }

        /// <summary>
        /// Enzymes array.
        /// </summary>
        public string[] Enzymes { get; set; }

        /// <summary>
        /// Enzyme mode.
        /// </summary>
        public string EnzymeMode { get; set; }

        /// <summary>
        /// Whether to use different enzymes independently.
        /// </summary>
        public bool IndependentEnzymes { get; set; }

        /// <summary>
        /// VariationMode.
        /// </summary>
        public string VariationModeString { get; set; }
        /// <summary>
        /// VariationParseRule
        /// </summary>
        public string VariationParseRule { get; set; }

        /// <summary>
        /// Whether to generate higher charges for fragments.
        /// </summary>
        public bool HigherCharges { get; set; }

        /// <summary>
        /// Fragment ion tolerance unit.
        /// </summary>
        public string FragmentIonTolUnit { get; set; }

        /// <summary>
        /// AllIonFragmentation.
        /// </summary>
        public bool AllIonFragmentation { get; private set; }

        /// <summary>
        /// Peptide mass tolerance.
        /// </summary>
        public double PeptideMassTol { get; set; }

        /// <summary>
        /// Peptide mass tolerance unit.
        /// </summary>
        public string PeptideMassTolUnit { get; set; }

        /// <summary>
        /// Maximum peptide mass.
        /// </summary>
        public double MaxPeptideMass { get; set; }

        /// <summary>
        /// Fasta files.
        /// </summary>
        public string[] FastaFiles { get; set; }

        /// <summary>
        /// Fasta files PG.
        /// </summary>
        public string[] FastaFilesPg { get; set; }

        /// <summary>
        /// DecoyMode.
        /// </summary>
        public string DecoyMode { get; set; }

        /// <summary>
        /// Whether to include contaminants.
        /// </summary>
        public bool IncludeContaminants { get; set; }

        /// <summary>
        /// Special amino acids.
        /// </summary>
        public string SpecialAas { get; set; }

        /// <summary>
        /// Max combinations, for labeling.
        /// </summary>
        public int MaxCombinations { get; set; }

        /// <summary>
        /// Include water loss.
        /// </summary>
        public bool IncludeWater { get; set; }

        /// <summary>
        /// Include ammonia loss.
        /// </summary>
        public bool IncludeAmmonia { get; set; }
        
        /// <summary>
        /// Whether to do dependent neutral losses.
        /// </summary>
        public bool DependentLosses { get; set; }

        /// <summary>
        /// Whether there are additional variable modifications. If true
        /// then it implies that FixedModifications and VariableModifications are not used.
        /// </summary>
        public bool HasAdditionalVariableModifications { get; set; }

        /// <summary>
        /// Array of additional variable modifications. Aa character followed by mass.
        /// </summary>
        public string[][] AdditionalVariableModifications { get; set; }

        /// <summary>
        /// Array of proteins for which additional variable modifications apply.
        /// </summary>
        public string[][] AdditionalVariableModificationProteins { get; set; }

        /// <summary>
        /// Max number of modifications per peptide.
        /// </summary>
        public int MaxNmods { get; set; }

        /// <summary>
        /// Empirical correction.
        /// </summary>
        public bool EmpiricalCorrection { get; set; }

        /// <summary>
        /// Maximum peptide length for unspecific digestion.
        /// </summary>
        public int MaxPepLenNoEnzyme { get; set; }

        /// <summary>
        /// Minimum peptide length for unspecific digestion.
        /// </summary>
        public int MinPepLenNoEnzyme { get; set; }

        /// <summary>
        /// Number of candidates in list.
        /// </summary>
        public int NumberOfCandidates { get; set; }

        /// <summary>
        /// Maximum charge.
        /// </summary>
        public int MaxCharge { get; set; }

        /// <summary>
        /// If true skips the MD5 checksum calculations for speed up. At the expense of risk
        /// of duplicate proteins in the fasta files not being detected.
        /// </summary>
        public bool DisableMd5 { get; set; }

        /// <summary>
        /// Cache size.
        /// </summary>
        public int CacheSize { get; set; }

        /// <summary>
        /// Whether to cache bin indexes. This uses considerable memory for many peptides
        /// but speeds things up.
        /// </summary>
        public bool CacheBinInds { get; set; }

        /// <summary>
        /// Whether to include b ions in ETD fragmentations.
        /// </summary>
        public bool EtdIncludeB { get; set; }

        /// <summary>
        /// Whether to use the connected scoring mode.
        /// </summary>
        public bool Connected { get; set; }

        /// <summary>
        /// Prior to searches of each set of differently modified peptides, scores for
        /// peptides without connected fragment peaks will be increased by this amount.
        /// Should a peptide  spectrum match have connected peaks, both are scored again,
        /// and the higher score will be used. This is a direct way to fix otherwise
        /// unmatched parts of the spectrum.
        /// </summary>
        public float ConnectedScore0 { get; set; }

        /// <summary>
        /// Prior to searches of each set of differently modified peptides, scores for
        /// peptides with connected fragment peaks will be increased by the estimator
        /// for the probability of a random match times this value. Should a peptide
        /// spectrum match have less connected peaks, the lower score will be used. This
        /// rewards connected peak patterns and allows the estimation of unobserved
        /// fragmentation events, without inflation of the score otherwise. The factors
        /// chosen in the following apply to the distribution of PEP scores and might
        /// need reinvestigation when applied to the another scoring method.
        /// </summary>
        public float ConnectedScore1 { get; set; }

        /// <summary>
        /// See ConnectedScore1.
        /// </summary>
        public float ConnectedScore2 { get; set; }

        /// <summary>
        /// Constructor without all ion fragmentation and label modifications.
        /// </summary>
        /// <param name="enzymes">Enzyme to digest with.</param>
        /// <param name="enzymeMode">Enzyme mode.</param>
        /// <param name="independentEnzymes">Whether to do parallel independent digests with multiple enzymes.</param>
        /// <param name="maxMissedCleavages">Maximum number of missed cleavage sites per peptide. This does not apply to missed cleavage sites at the C-term of the N-term.</param>
        /// <param name="varMods">Array of names of variable modifications.</param>
        /// <param name="multiMods">Array of names that designate multi-modifications.</param>
        /// <param name="fixedMods">Array of names of fixed modifications. The mass of a fixed modifications will be added to the mass of the respectie amino acid residue upon database import.</param>
        /// <param name="fastaFiles">Array of files with protein sequences in FASTA format.</param>
        /// <param name="fastaFilesPg"></param>
        /// <param name="decoyMode">The mode of decoy protein generation.</param>
        /// <param name="includeContaminants">Whether to include common contaminant proteins in the database.</param>
        /// <param name="specialAas">String containing the special amino acid to be considered in PTM identifications, e.g. CKR.</param>
        /// <param name="searchTol">Mass tolerance for precursor masses.</param>
        /// <param name="searchTolInPpm">The unit of the mass precursor mass tolerance.</param>
        /// <param name="maxCombinations">Maximum number of combinations to consider for simultaneous differential isotopic labeling.</param>
        /// <param name="hasAddtlVarMods">Whether there are additional variable modifications that are to be treated separately. If true
        /// then it implies that FixedModifications and VariableModifications are not used.</param>
        /// <param name="addtlVarMods">Array of arrays of additional variable modifications, each member array designates one modification group: Aa, mass and name.</param>
        /// <param name="addtlVarModProteins">Array of arrays of affected proteins for each addtional variable modifications. Use a vague regex.</param>
        /// <param name="maxPeptideMass">Maximum mass of peptides to consider.</param>
        /// <param name="maxNmods">Maximum number of modifications per peptide, both fixed and variable.</param>
        /// <param name="empiricalCorrection">Whether to include correction of precursor masses.</param>
        /// <param name="minPepLenNoEnzyme">Minimum peptide length for unspecific digestion, otherwise discard.</param>
        /// <param name="maxPepLenNoEnzyme">Maximum peptide length for unspecific digestion, otherwise discard.</param>
        /// <param name="maxCharge">Maximum peptide charge to consider in isotope inference.</param>
        /// <param name="variationMode">Include all possible codon changes?</param>
        /// <param name="variationParseRule">Get protein id.</param>
        /// <param name="disableMd5">Whether to skip the calculation of MD5.</param>
        /// <param name="crosslink">Crosslink.</param>
        /// <param name="cacheSize">Cache size.</param>
        /// <param name="cacheBinInds">Whether to cache bin indexes. </param>
        /// <param name="connected">Whether to use connected scoring mode. </param>
        /// <param name="connectedScore0">See ConnectedScore0. Circa 0.</param>
        /// <param name="connectedScore1">See ConnectedScore1. Something between 10 and 30.</param>
        /// <param name="connectedScore2">See ConnectedScore2. Circa 1.</param>
        /// <param name="etdIncludeB">Whether to include b ions in ETD spectra.</param>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, 
            int maxMissedCleavages, string[] varMods, string[] multiMods, 
            string[] fixedMods, string[] fastaFiles, string[] fastaFilesPg, DecoyMode decoyMode, bool includeContaminants, 
            string specialAas, double searchTol, bool searchTolInPpm, int maxCombinations, bool hasAddtlVarMods, string[][] addtlVarMods, 
            string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, bool empiricalCorrection, int minPepLenNoEnzyme, 
            int maxPepLenNoEnzyme, int maxCharge, VariationMode variationMode, 
            string variationParseRule, bool disableMd5, string crosslink, int cacheSize, 
            bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB)
            : this(enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, varMods, multiMods, 
            fixedMods, false, new string[0][], fastaFiles, fastaFilesPg, decoyMode, includeContaminants,
            specialAas, searchTol, searchTolInPpm, maxCombinations, hasAddtlVarMods, addtlVarMods,
            addtlVarModProteins, maxPeptideMass, maxNmods, empiricalCorrection,
            minPepLenNoEnzyme, maxPepLenNoEnzyme, maxCharge, variationMode, 
            variationParseRule, disableMd5, crosslink, cacheSize, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB) {}

        /// <summary>
        /// Full constructor.
        /// </summary>
        /// <param name="enzymes">Enzyme to digest with.</param>
        /// <param name="enzymeMode">Enzyme mode to use.</param>
        /// <param name="independentEnzymes">Whether to do parallel independent digests with multiple enzymes.</param>
        /// <param name="maxMissedCleavages">Maximum number of missed cleavage sites per peptide. This does not apply to missed cleavage sites at the C-term of the N-term.</param>
        /// <param name="varMods">Array of names of variable modifications.</param>
        /// <param name="multiMods">Array of names that designate multi-modifications..</param>
        /// <param name="fixedMods">Array of names of fixed modifications. The mass of a fixed modifications will be added to the mass of the respectie amino acid residue upon database import.</param>
        /// <param name="allIonFrag">All ion fragmentation.</param>
        /// <param name="labelMods">Array of label modifications.</param>
        /// <param name="fastaFiles">Array of files with protein sequences in FASTA format.</param>
        /// <param name="fastaFilesPg"></param>
        /// <param name="decoyMode">The mode of decoy protein generation.</param>
        /// <param name="includeContaminants">Whether to include common contaminant proteins in the database.</param>
        /// <param name="specialAas">String containing the special amino acid to be considered in PTM identifications, e.g. CKR.</param>
        /// <param name="searchTol">Mass tolerance for precursor masses.</param>
        /// <param name="searchTolInPpm">The unit of the mass precursor mass tolerance.</param>
        /// <param name="maxCombinations">Maximum number of combinations to consider for simultaneous differential isotopic labeling.</param>
        /// <param name="hasAdditionalVarMods">Whether there are additional variable modifications that are to be treated separately. If true
        /// then it implies that FixedModifications and VariableModifications are not used.</param>
        /// <param name="addtlVarMods">Array of arrays of additional variable modifications, each member array designates one modification group: Aa, mass and name.</param>
        /// <param name="addtlVarModProteins">Array of arrays of affected proteins for each addtional variable modifications. Use a vague regex.</param>
        /// <param name="maxPeptideMass">Maximum mass of peptides to consider.</param>
        /// <param name="maxNmods">Maximum number of modifications per peptide, both fixed and variable.</param>
        /// <param name="empiricalCorrection">Whether to include correction of precursor masses.</param>
        /// <param name="minPepLenNoEnzyme">Minimum peptide length for unspecific digestion, otherwise discard.</param>
        /// <param name="maxPepLenNoEnzyme">Maximum peptide length for unspecific digestion, otherwise discard.</param>
        /// <param name="maxCharge">Maximum peptide charge to consider in isotope inference.</param>
        /// <param name="variationMode">Include additional peptide sequences caused by codon changes?</param>
        /// <param name="variationParseRule">Get protein id.</param>
        /// <param name="disableMd5">Whether to skip the calculation of MD5.</param>
        /// <param name="crosslink">Crosslink.</param>
        /// <param name="cacheSize">Cache size.</param>
        /// <param name="cacheBinInds">Whether to cache bin indexes. </param>
        /// <param name="connected">Whether to use connected scoring mode. </param>
        /// <param name="connectedScore0">See ConnectedScore0.</param>
        /// <param name="connectedScore1">See ConnectedScore1.</param>
        /// <param name="connectedScore2">See ConnectedScore2.</param>
        /// <param name="etdIncludeB">Whether to include b ions in ETD spectra.</param>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, 
            int maxMissedCleavages, string[] varMods, string[] multiMods, string[] fixedMods, 
            bool allIonFrag, string[][] labelMods, string[] fastaFiles, string[] fastaFilesPg, DecoyMode decoyMode, 
            bool includeContaminants, string specialAas, double searchTol, bool searchTolInPpm, int maxCombinations, 
            bool hasAdditionalVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, 
            double maxPeptideMass, int maxNmods, bool empiricalCorrection, int minPepLenNoEnzyme, 
            int maxPepLenNoEnzyme, int maxCharge, VariationMode variationMode, string variationParseRule, bool disableMd5, 
            string crosslink, int cacheSize, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB)
        {
            // The loss and higher-charge flags start true here and keep that value until
            // SetFromFragmentationType or SetForAllIonFragmentation overrides them. Topx,
            // TopxWindow, FragmentIonTol, FragmentIonTolUnit and FragType are not set by this
            // constructor, so they stay 0 or null until one of those methods runs.
            HigherCharges = true;
            Enzymes = enzymes;
            // Modes are kept as text so that Write can emit them directly. The enum views parse
            // the text on every read.
            EnzymeMode = EnzymeModeToString(enzymeMode);
            IndependentEnzymes = independentEnzymes;
            VariationModeString = VariationModeStringFromEnum(variationMode);
            VariationParseRule = variationParseRule;
            PeptideMassTol = searchTol;
            MaxPeptideMass = maxPeptideMass;
            MaxCombinations = maxCombinations;
            // GetPeptideDeltaM and the reader compare this unit case-insensitively.
            PeptideMassTolUnit = searchTolInPpm ? "ppm" : "Da";
            MaxMissedCleavages = maxMissedCleavages;
            // Copies are stored so that later changes to the caller's arrays do not reach these
            // settings. A null argument throws here. The other arrays are stored by reference.
            VariableModifications = (string[])varMods.Clone();
            MultiModifications = (string[])multiMods.Clone();
            FixedModifications = (string[])fixedMods.Clone();
            AllIonFragmentation = allIonFrag;
            LabelModifications = labelMods;
            FastaFiles = fastaFiles;
            FastaFilesPg = fastaFilesPg;
            DecoyMode = DecoyModeToString(decoyMode);
            IncludeWater = true;
            IncludeAmmonia = true;
            DependentLosses = true;
            IncludeContaminants = includeContaminants;
            SpecialAas = specialAas;
            HasAdditionalVariableModifications = hasAdditionalVarMods;
            AdditionalVariableModifications = addtlVarMods;
            AdditionalVariableModificationProteins = addtlVarModProteins;
            MaxNmods = maxNmods;
            MinPepLenNoEnzyme = minPepLenNoEnzyme;
            MaxPepLenNoEnzyme = maxPepLenNoEnzyme;
            EmpiricalCorrection = empiricalCorrection;
            // No constructor argument covers this value, so it is fixed at 10 unless a file sets
            // it.
            NumberOfCandidates = 10;
            MaxCharge = maxCharge;
            DisableMd5 = disableMd5;
            Connected = connected;
            ConnectedScore0 = connectedScore0;
            ConnectedScore1 = connectedScore1;
            ConnectedScore2 = connectedScore2;
            CacheSize = cacheSize;
            CacheBinInds = cacheBinInds;
            EtdIncludeB = etdIncludeB;
            Crosslink = crosslink;
        }

        /// <summary>
        /// The strings must stay the exact inverse of StringToEnzymeMode, because Write stores this
        /// text and EnzymeModeEnum parses it back. Any enum value outside the six listed throws.
        /// </summary>
        internal static string EnzymeModeToString(EnzymeMode enzymeMode)
        {
            switch (enzymeMode)
            {
                case BaseLibS.Mol.EnzymeMode.Specific:
                    return "specific";
                case BaseLibS.Mol.EnzymeMode.SemiSpecificN:
                    return "semispecific_n";
                case BaseLibS.Mol.EnzymeMode.SemiSpecificC:
                    return "semispecific_c";
                case BaseLibS.Mol.EnzymeMode.SemiSpecific:
                    return "semispecific";
                case BaseLibS.Mol.EnzymeMode.Unspecific:
                    return "unspecific";
                case BaseLibS.Mol.EnzymeMode.None:
                    return "none";
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// The match is case-sensitive and there is no lowercasing, unlike StringToDecoyMode.
        /// "Specific" in a file is stored unchecked by the reader and only throws when
        /// EnzymeModeEnum is read.
        /// </summary>
        internal static EnzymeMode StringToEnzymeMode(string s)
        {
            switch (s)
            {
                case "specific":
                    return BaseLibS.Mol.EnzymeMode.Specific;
                case "semispecific_n":
                    return BaseLibS.Mol.EnzymeMode.SemiSpecificN;
                case "semispecific_c":
                    return BaseLibS.Mol.EnzymeMode.SemiSpecificC;
                case "semispecific":
                    return BaseLibS.Mol.EnzymeMode.SemiSpecific;
                case "unspecific":
                    return BaseLibS.Mol.EnzymeMode.Unspecific;
                case "none":
                    return BaseLibS.Mol.EnzymeMode.None;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Constructor from file.
        /// </summary>
        /// <param name="filename">File name.</param>
        public AndromedaParams(string filename)
        {
            // Closing the StreamReader also closes the FileStream it wraps.
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reader = new StreamReader(fs);
            ReadSearchEngineParams(reader);
            reader.Close();
        }

        /// <summary>
        /// Constructor from textreader.
        /// </summary>
        /// <param name="reader">Text reader.</param>
        public AndromedaParams(TextReader reader)
        {
            ReadSearchEngineParams(reader);
        }

        /// <summary>
        /// These defaults are set before any line is read, so a key missing from the file keeps
        /// them. Any other member that has no key stays at its type default (0, false or null). If
        /// a key appears more than once, the last line wins.
        /// </summary>
        private void ReadSearchEngineParams(TextReader reader)
        {
            LabelModifications = new string[0][];
            HigherCharges = true;
            Topx = 6;
            TopxWindow = 100;
            DependentLosses = true;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                // Every non-blank line must contain '='. Otherwise IndexOf returns -1 and
                // Substring(0, -1) throws. Only the first '=' splits the line, so the value may
                // contain further '=' signs.
                int ind = line.IndexOf('=');
                string type = line.Substring(0, ind).Trim().ToLower();
                string val = line.Substring(ind + 1).Trim();
                // Keys are matched after trimming and lowercasing, so "peptide mass tolerance
                // Unit" as written by Write still matches. Values keep their case.
                switch (type)
                {
                    case "enzymes":
                        // An empty value gives an empty array, not null. Empty entries are
                        // dropped, so "a,,b" gives two names. Entries are not trimmed, so "a, b"
                        // keeps a leading space on "b".
                        Enzymes = val.Length > 0 ? val.Split(new[] { ","}, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "enzyme mode":
                        EnzymeMode = val;
                        break;
                    case "independent enzymes":
                        // bool.Parse accepts "true" and "false" in any case, including the "True"
                        // and "False" that Write emits. Any other text throws.
                        IndependentEnzymes = bool.Parse(val);
                        break;
                    case "variation mode":
                        VariationModeString = val;
                        break;
                    case "variation parse rule":
                        VariationParseRule = val;
                        break;
                    case "variable modifications":
                        VariableModifications = val.Length > 0 ? val.Split(new[] { ","}, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "multi modifications":
                        MultiModifications = val.Length > 0 ? val.Split(new[] { ","}, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "has additional variable modifications":
                        HasAdditionalVariableModifications = bool.Parse(val);
                        break;
                    case "additional variable modifications":
                        AdditionalVariableModifications = SplitAddMods(val);
                        break;
                    case "additional variable modification proteins":
                        AdditionalVariableModificationProteins = SplitAddMods(val);
                        break;
                    case "max number of modifications":
                        MaxNmods = int.Parse(val);
                        break;
                    case "max peptide length no enzyme":
                        MaxPepLenNoEnzyme = int.Parse(val);
                        break;
                    case "min peptide length no enzyme":
                        MinPepLenNoEnzyme = int.Parse(val);
                        break;
                    case "empirical correction":
                        EmpiricalCorrection = bool.Parse(val);
                        break;
                    case "fixed modifications":
                        FixedModifications = val.Length > 0 ? val.Split(new[] { ","}, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        break;
                    case "label modifications":
                        LabelModifications = LabelModsFromString(val);
                        break;
                    case "peptide mass tolerance":
                        // double.Parse and the formatting in Write both use the current culture. A
                        // file therefore reads back only under a culture with the same decimal
                        // separator.
                        PeptideMassTol = double.Parse(val);
                        break;
                    case "max peptide mass":
                        MaxPeptideMass = double.Parse(val);
                        break;
                    case "max charge":
                        MaxCharge = int.Parse(val);
                        break;
                    case "max combinations":
                        MaxCombinations = int.Parse(val);
                        break;
                    case "peptide mass tolerance unit":
                        PeptideMassTolUnit = val;
                        // The unit is validated case-insensitively but stored exactly as written.
                        if (!PeptideMassTolUnit.ToLower().Equals("ppm") && !PeptideMassTolUnit.ToLower().Equals("da"))
                        {
                            throw new Exception("Invalid TOLU: " + PeptideMassTolUnit);
                        }
                        break;
                    case "fragment mass tolerance":
                        FragmentIonTol = double.Parse(val);
                        break;
                    case "top peaks":
                        Topx = int.Parse(val);
                        break;
                    case "top peaks window":
                        TopxWindow = double.Parse(val);
                        break;
                    case "fragment mass tolerance unit":
                        FragmentIonTolUnit = val;
                        if (!FragmentIonTolUnit.ToLower().Equals("ppm") && !FragmentIonTolUnit.ToLower().Equals("da"))
                        {
                            throw new Exception("Invalid ITOLU: " + FragmentIonTolUnit);
                        }
                        break;
                    case "max missed cleavages":
                        MaxMissedCleavages = int.Parse(val);
                        break;
                    case "fasta file":
                        // Paths are read as quoted CSV so that a path containing a comma survives.
                        // This pairs with JoinQuotedCsv in Write.
                        FastaFiles = val.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(val);
                        break;
                    case "fasta file pg":
                        FastaFilesPg = val.Length == 0 ? new string[0] : StringUtils.SplitQuotedCsv(val);
                        break;
                    case "decoy mode":
                        DecoyMode = val;
                        break;
                    case "include water":
                        IncludeWater = bool.Parse(val);
                        break;
                    case "include ammonia":
                        IncludeAmmonia = bool.Parse(val);
                        break;
                    case "dependent losses":
                        DependentLosses = bool.Parse(val);
                        break;
                    case "include contaminants":
                        IncludeContaminants = bool.Parse(val);
                        break;
                    case "special aas":
                        SpecialAas = val;
                        break;
                    case "fragment all":
                        AllIonFragmentation = bool.Parse(val);
                        break;
                    case "higher charges":
                        HigherCharges = bool.Parse(val);
                        break;
                    case "fragmentation type":
                        FragType = val;
                        break;
                    case "number of candidates":
                        NumberOfCandidates = int.Parse(val);
                        break;
                    case "disable md5":
                        DisableMd5 = bool.Parse(val);
                        break;
                    case "connected":
                        Connected = bool.Parse(val);
                        break;
                    case "connected score0":
                        ConnectedScore0 = float.Parse(val);
                        break;
                    case "connected score1":
                        ConnectedScore1 = float.Parse(val);
                        break;
                    case "connected score2":
                        ConnectedScore2 = float.Parse(val);
                        break;
                    case "cache size":
                        CacheSize = int.Parse(val);
                        break;
                    case "cache bin inds":
                        CacheBinInds = bool.Parse(val);
                        break;
                    case "etd include b":
                        EtdIncludeB = bool.Parse(val);
                        break;
                    case "crosslink":
                        Crosslink = val;
                        break;
                    default:
                        // Unknown keys are only reported on the console, so a file with extra keys
                        // still loads.
                        Console.WriteLine("Unknown key: " + type);
                        break;
                }
            }
        }

        private static string[] Split(string value)
        {
            return value.Length > 0 ? value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        /// <summary>
        /// Groups are separated by tabs and members by commas, matching the "\t" and "," that Write
        /// passes to StringUtils.Concat. For example, "A,1.5\tB" gives [["A", "1.5"], ["B"]]. Empty
        /// groups are dropped, so indexes can shift relative to another array built the same way.
        /// </summary>
        private static string[][] SplitAddMods(string value)
        {
            if (value.Length > 0)
            {
                var a = value.Split(new[] { "\t"}, StringSplitOptions.RemoveEmptyEntries);
                var r = new string[a.Length][];
                for (int i = 0; i < r.Length; i++)
                {
                    r[i] = Split(a[i]);
                }
                return r;
            }
            return new string[0][];
        }

        /// <summary>
        /// Groups are separated by ';' and names within a group by ','. Unlike SplitAddMods, empty
        /// entries are kept, so group positions are preserved. For example, "a;;b" gives [[a], [],
        /// [b]], a trailing ';' adds a final empty group, and "a,,b" gives ["a", "", "b"].
        /// </summary>
        private static string[][] LabelModsFromString(string value)
        {
            value = value.Trim();
            if (value.Length == 0)
            {
                return new string[0][];
            }
            string[] s = value.Split(new[] { ';' });
            var r = new string[s.Length][];
            for (int i = 0; i < r.Length; i++)
            {
                r[i] = s[i].Length > 0 ? s[i].Split(new[] { ',' }) : new string[0];
            }
            return r;
        }

        /// <summary>
        /// Sets from fragmentation type.
        /// </summary>
        /// <param name="ftd">FragmentTypeDefinition.</param>
        /// <param name="ft">FragmentationType.</param>
        public void SetFromFragmentationType(FragmentSpectrumSettings ftd, FragmentationType ft)
        {
            // This overrides the loss and higher-charge defaults set by the constructors with the
            // values from the fragment settings.
            FragmentIonTol = ftd.MatchTolerance;
            FragmentIonTolUnit = ftd.MatchToleranceInPpm ? "ppm" : "Da";
            FragType = ft.Name;
            HigherCharges = ftd.HigherCharges;
            IncludeWater = ftd.IncludeWater;
            IncludeAmmonia = ftd.IncludeAmmonia;
            DependentLosses = ftd.DependentLosses;
            Topx = ftd.Topx;
            TopxWindow = ftd.TopxInterval;
        }

        /// <summary>
        /// Sets for all ion fragmentation.
        /// </summary>
        /// <param name="fragmentIonTol">Tolerance for error.</param>
        /// <param name="fragmentIonTolUnit">Fragment ion tolerance unit.</param>
        /// <param name="topx">TopX.</param>
        /// <param name="topxWindow">TopXWindow.</param>
        public void SetForAllIonFragmentation(double fragmentIonTol, string fragmentIonTolUnit, int topx, double topxWindow)
        {
            // For all ion fragmentation, the fragmentation type is always "HCD", higher charges
            // and water and ammonia losses are off, and dependent losses are on.
            FragmentIonTol = fragmentIonTol;
            FragmentIonTolUnit = fragmentIonTolUnit;
            FragType = "HCD";
            HigherCharges = false;
            IncludeWater = false;
            IncludeAmmonia = false;
            DependentLosses = true;
            Topx = topx;
            TopxWindow = topxWindow;
        }

        /// <summary>
        /// Write to file.
        /// </summary>
        /// <param name="parameterFile">File name.</param>
        public void Write(string parameterFile)
        {
            // File.CreateText overwrites an existing file. Every key written here has a matching
            // case in the reader. A null string is written as an empty value and so reads back as
            // "" rather than null.
            StreamWriter writer = File.CreateText(parameterFile);
            writer.WriteLine("enzymes={0}", StringUtils.Concat(",", Enzymes));
            writer.WriteLine("enzyme mode={0}", EnzymeMode);
            writer.WriteLine("independent enzymes={0}", IndependentEnzymes);
            writer.WriteLine("variation mode={0}", VariationModeString);
            writer.WriteLine("variation parse rule={0}", VariationParseRule);
            writer.WriteLine("variable modifications={0}", StringUtils.Concat(",", VariableModifications));
            writer.WriteLine("multi modifications={0}", StringUtils.Concat(",", MultiModifications));
            writer.WriteLine("fixed modifications={0}", StringUtils.Concat(",", FixedModifications));
            // The ';' and ',' separators must match LabelModsFromString.
            writer.WriteLine("label modifications={0}", StringUtils.Concat(";", ",", LabelModifications));
            writer.WriteLine("has additional variable modifications={0}", HasAdditionalVariableModifications);
            // The tab and comma separators must match SplitAddMods.
            writer.WriteLine("additional variable modifications={0}", StringUtils.Concat("\t", ",", AdditionalVariableModifications));
            writer.WriteLine("additional variable modification proteins={0}", StringUtils.Concat("\t", ",", AdditionalVariableModificationProteins));
            writer.WriteLine("peptide mass tolerance={0}", PeptideMassTol);
            writer.WriteLine("max peptide mass={0}", MaxPeptideMass);
            writer.WriteLine("max combinations={0}", MaxCombinations);
            writer.WriteLine("max charge={0}", MaxCharge);
            writer.WriteLine("peptide mass tolerance Unit={0}", PeptideMassTolUnit);
            writer.WriteLine("fragment mass tolerance={0}", FragmentIonTol);
            writer.WriteLine("fragment mass tolerance Unit={0}", FragmentIonTolUnit);
            writer.WriteLine("top peaks={0}", Topx);
            writer.WriteLine("top peaks window={0}", TopxWindow);
            writer.WriteLine("max missed cleavages={0}", MaxMissedCleavages);
            writer.WriteLine("fasta file={0}", StringUtils.JoinQuotedCsv(FastaFiles));
            writer.WriteLine("fasta file pg={0}", StringUtils.JoinQuotedCsv(FastaFilesPg));
            writer.WriteLine("decoy mode={0}", DecoyMode);
            writer.WriteLine("include contaminants={0}", IncludeContaminants);
            writer.WriteLine("include water={0}", IncludeWater);
            writer.WriteLine("include ammonia={0}", IncludeAmmonia);
            writer.WriteLine("dependent losses={0}", DependentLosses);
            writer.WriteLine("special aas={0}", SpecialAas);
            writer.WriteLine("fragment all={0}", AllIonFragmentation);
            writer.WriteLine("empirical correction={0}", EmpiricalCorrection);
            writer.WriteLine("higher charges={0}", HigherCharges);
            writer.WriteLine("fragmentation type={0}", FragType);
            writer.WriteLine("max number of modifications={0}", MaxNmods);
            writer.WriteLine("min peptide length no enzyme={0}", MinPepLenNoEnzyme);
            writer.WriteLine("max peptide length no enzyme={0}", MaxPepLenNoEnzyme);
            writer.WriteLine("number of candidates={0}", NumberOfCandidates);
            writer.WriteLine("disable md5={0}", DisableMd5);
            writer.WriteLine("connected={0}", Connected);
            writer.WriteLine("connected score0={0}", ConnectedScore0);
            writer.WriteLine("connected score1={0}", ConnectedScore1);
            writer.WriteLine("connected score2={0}", ConnectedScore2);
            writer.WriteLine("cache size={0}", CacheSize);
            writer.WriteLine("cache bin inds={0}", CacheBinInds);
            writer.WriteLine("etd include b={0}", EtdIncludeB);
            writer.WriteLine("crosslink={0}", Crosslink);
            writer.Close();
            writer.Dispose();
        }

        /// <summary>
        /// Add fixed modification.
        /// </summary>
        /// <param name="s">String.</param>
        public void AddFixedModification(string s)
        {
            FixedModifications = ArrayUtils.Concat(FixedModifications, s);
        }

        /// <summary>
        /// Clone.
        /// </summary>
        /// <returns>New object.</returns>
        public object Clone()
        {
            // MemberwiseClone is shallow. Only the three modification arrays are copied. Enzymes,
            // LabelModifications, FastaFiles, FastaFilesPg and the additional-modification arrays
            // stay shared, so changing their elements in one instance shows in the other. All
            // three copied arrays must be non-null: a reader-built instance leaves them null if
            // their keys are absent.
            AndromedaParams res = (AndromedaParams)MemberwiseClone();
            res.FixedModifications = (string[])FixedModifications.Clone();
            res.VariableModifications = (string[])VariableModifications.Clone();
            res.MultiModifications = (string[])MultiModifications.Clone();
            return res;
        }

        /// <summary>
        /// Get peptide delta mass.
        /// </summary>
        /// <param name="m">Mass.</param>
        /// <param name="charge">Charge.</param>
        /// <returns>Mass tolerance conversion for peptide mass.</returns>
        public double GetPeptideDeltaM(double m, int charge)
        {
            // A dalton tolerance is multiplied by the charge, while a ppm tolerance is scaled by m
            // and ignores the charge. For example, 0.01 Da at charge 3 gives 0.03, and 20 ppm at m
            // = 2000 gives 0.04. The unit is compared case-insensitively, and any unit other than
            // "da" is treated as ppm.
            if (PeptideMassTolUnit.ToLower().Equals("da"))
            {
                return PeptideMassTol * charge;
            }
            return PeptideMassTol * m / 1000000;
        }
        
        /// <summary>
        /// Decoy mode.
        /// </summary>
        public DecoyMode DecoyModeEnum
        {
            get
            {
                // The text is parsed on every get, so invalid stored text throws here rather than
                // when it was assigned.
                return StringToDecoyMode(DecoyMode);
            }
            set
            {
                DecoyMode = DecoyModeToString(value);
            }
        }
        /// <summary>
        /// Converts string to decoy mode.
        /// </summary>
        /// <param name="s">String.</param>
        /// <returns>Decoy mode.</returns>
        public static DecoyMode StringToDecoyMode(string s)
        {
            // The input is lowercased, so decoy text is matched case-insensitively. "reverse" maps
            // to Revert and "random" to Randomize. Unknown text throws, and a null string throws
            // on ToLower.
            switch (s.ToLower())
            {
                case "none":
                    return MsLib.Decoy.DecoyMode.None;
                case "reverse":
                    return MsLib.Decoy.DecoyMode.Revert;
                case "random":
                    return MsLib.Decoy.DecoyMode.Randomize;
                case "reward":
                    return MsLib.Decoy.DecoyMode.Reward;
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Converts decoy mode to string.
        /// </summary>
        /// <param name="decoyMode">Decoy mode.</param>
        /// <returns>String.</returns>
        public static string DecoyModeToString(DecoyMode decoyMode)
        {
            // This must stay the exact inverse of StringToDecoyMode, or a written file will not
            // read back.
            switch (decoyMode)
            {
                case MsLib.Decoy.DecoyMode.None: return "none";
                case MsLib.Decoy.DecoyMode.Revert: return "reverse";
                case MsLib.Decoy.DecoyMode.Randomize: return "random";
                case MsLib.Decoy.DecoyMode.Reward: return "reward";
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Get label modifications.
        /// </summary>
        /// <returns></returns>
        public string[][] GetLabelModifications()
        {
            // With all ion fragmentation on, the result is an empty array. Otherwise it is the
            // stored array itself, not a copy.
            return AllIonFragmentation ? new string[0][] : LabelModifications;
        }
        /// <summary>
        /// Label modifications.
        /// </summary>
        /// <returns></returns>
        public Modification2[][] GetLabelModifications2()
        {
            // Only when all ion fragmentation is on are the label names turned into Modification2
            // objects. Otherwise the result is an empty array. An empty inner group gives an empty
            // row.
            string[][] mods = AllIonFragmentation ? LabelModifications : null;
            Modification2[][] res = mods != null ? new Modification2[mods.Length][] : new Modification2[0][];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = new Modification2[mods[i].Length];
                for (int j = 0; j < res[i].Length; j++)
                {
                    res[i][j] = new Modification2(mods[i][j]);
                }
            }
            return res;
        }

        /// <summary>
        /// Gets LmodShifts.
        /// </summary>
        /// <param name="lMods">lMods modification2 array.</param>
        /// <returns>LmodShifts.</returns>
        public Dictionary<char, double>[] GetLmodShifts(Modification2[][] lMods)
        {
            // The result is null, not empty, unless all ion fragmentation is on and there are at
            // least two label groups. Each group maps a residue to its delta mass. Dictionary.Add
            // throws if a residue appears twice within one group.
            Dictionary<char, double>[] res = null;
            if (AllIonFragmentation && lMods.Length > 1)
            {
                res = new Dictionary<char, double>[lMods.Length];
                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = new Dictionary<char, double>();
                    foreach (Modification2 mod in lMods[i])
                    {
                        for (int j = 0; j < mod.AaCount; j++)
                        {
                            // Two modifications in the same group that share a residue throw here.
                            res[i].Add(mod.GetAaAt(j), mod.DeltaMass);
                        }
                    }
                }
            }
            return res;
        }
        
        /// <summary>
        /// EnzymeMode.
        /// </summary>
        public EnzymeMode EnzymeModeEnum
        {
            // The text is parsed on every get. Text that the reader stored unchecked throws here.
            get { return StringToEnzymeMode(EnzymeMode); }
        }

        /// <summary>
        /// Variation mode.
        /// </summary>
        public VariationMode VariationModeEnum
        {
            get { return StringToVariationMode(VariationModeString); }
        }

        /// <summary>
        /// Get decoy mode string from strategy.
        /// </summary>
        /// <param name="decoyStrategy">DecoyStrategy.</param>
        /// <returns></returns>
        public static string DecoyModeStringFromStrategy(DecoyStrategy decoyStrategy)
        {
            // A null strategy falls back to the enum's zero value. That value must be one of the
            // four members handled by DecoyModeToString, or the call throws.
            return DecoyModeToString(decoyStrategy?.DecoyMode ?? default(MsLib.Decoy.DecoyMode));
        }
        /// <summary>
        /// Converts variation mode enum to string.
        /// </summary>
        /// <param name="mutationMode">Variation mode enum.</param>
        /// <returns></returns>
        public static string VariationModeStringFromEnum(VariationMode mutationMode)
        {
            // The strings must stay the inverse of StringToVariationMode. Any value not listed
            // throws.
            switch (mutationMode)
            {
                case VariationMode.None:
                    return "none";
                case VariationMode.AllCodonChanges:
                    return "codons";
                case VariationMode.KnownMutations:
                    return "file";
                default:
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Converts string to variation mode enum.
        /// </summary>
        /// <param name="str">String.</param>
        /// <returns></returns>
        public static VariationMode StringToVariationMode(string str)
        {
            // Unknown text maps to None instead of throwing. A null string also reaches default,
            // because switching on a null string matches no case.
            switch (str)
            {
                case "none": return VariationMode.None;
                case "codons": return VariationMode.AllCodonChanges;
                case "file": return VariationMode.KnownMutations;
                default:
                    return VariationMode.None;
            }
        }
    }
}
