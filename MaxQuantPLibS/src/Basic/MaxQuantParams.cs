/*
 * Holds every setting of one MaxQuant run: search, FDR and quantification options, FASTA inputs,
 * parameter groups and per-file arrays (paths, experiments, fractions, PTM flags, group indices).
 * Reading starts in the file-path constructor, which scans for the version tag and hands the file
 * to a version-specific reader; writing always goes through the newest writer. From the file
 * arrays and groups it derives folder layouts, file-index subsets, LFQ grouping and combined
 * modification and decoy settings. Most derived members assume FilePaths, the other file arrays
 * and groups have been filled, and that the arrays share one index per raw file.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;

using System;
using System.IO;

using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Param;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Matching;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// Besides the base settings, it serves file indices and temporary folders through the two
    /// implemented interfaces, and both roles rely on the same FilePaths array.
    /// </summary>
    public class MaxQuantParams : BasicParams, IFileIndexProvider, ITempFolderProvider {

        /// <summary>
        /// Each descriptor takes a name, a second name and sometimes a default, and most defaults
        /// equal the initial values of the fields below. The constructor indexes this list by the
        /// first name, so every first name must be unique or construction fails.
        /// </summary>
        internal readonly List<InputParameter> vals = new List<InputParameter>() {
            new InputParameter<FastaFileInfo[]>("fastaFiles", "fastaFiles", new FastaFileInfo[0]),
            new InputParameter<FastaFileInfo[]>("fastaFilesProteogenomics", "fastaFilesProteogenomics", new FastaFileInfo[0]),
            new InputParameter<FastaFileInfo[]>("fastaFilesFirstSearch", "fastaFilesFirstSearch", new FastaFileInfo[0]),
            new InputParameter<string>("fixedSearchFolder", "fixedSearchFolder"),
            new InputParameter<int>("andromedaCacheSize", "andromedaCacheSize", 350000),
            
            new InputParameter<bool>("advancedRatios", "advancedRatios"),
            new InputParameter<double>("pvalThres", "pvalThres", 0.005),
            new InputParameter<bool>("neucodeRatioBasedQuantification", "neucodeRatioBasedQuantification"), 
            new InputParameter<bool>("neucodeStabilizeLargeRatios", "neucodeStabilizeLargeRatios"),
            new InputParameter<bool>("rtShift", "rtShift"),
            new InputParameter<bool>("separateLfq", "separateLfq", true),
            new InputParameter<bool>("lfqStabilizeLargeRatios", "lfqStabilizeLargeRatios"),
            new InputParameter<bool>("lfqRequireMsms", "lfqRequireMsms", true),
            
            new InputParameter<string>("decoyMode", "decoyMode"),
            new InputParameter<string>("boxCarMode", "boxCarMode"),
            new InputParameter<bool>("includeContaminants", "includeContamiants", true),
            new InputParameter<double>("maxPeptideMass", "maxPeptideMass", 5000),
            new InputParameter<bool>("epsilonMutationScore", "epsilonMutationScore", true),
            new InputParameter<bool>("mutatedPeptidesSeparately", "mutatedPeptidesSeparately", true),
            new InputParameter<bool>("proteogenomicPeptidesSeparately", "proteogenomicPeptidesSeparately", true),
            new InputParameter<double>("minDeltaScoreUnmodifiedPeptides", "minDeltaScoreUnmodifiedPeptides"),
            new InputParameter<double>("minDeltaScoreModifiedPeptides", "minDeltaScoreModifiedPeptides"),
            new InputParameter<double>("minScoreUnmodifiedPeptides", "minScoreUnmodifiedPeptides"),
            new InputParameter<double>("minScoreModifiedPeptides", "minScoreModifiedPeptides"),
            new InputParameter<bool>("secondPeptide", "secondPeptide", true),
            new InputParameter<bool>("matchBetweenRuns", "matchBetweenRuns"),
            new InputParameter<bool>("matchUnidentifiedFeatures", "matchUnidentifiedFeatures"),
            new InputParameter<bool>("matchBetweenRunsFdr", "matchBetweenRunsFdr"),
            new InputParameter<bool>("dependentPeptides", "dependentPeptides"),
            new InputParameter<double>("dependentPeptideFdr", "dependentPeptideFdr"),
            new InputParameter<double>("dependentPeptideMassBin", "dependentPeptideMassBin"),
            new InputParameter<bool>("dependentPeptidesBetweenRuns", "dependentPeptidesBetweenRuns"),
            new InputParameter<bool>("dependentPeptidesWithinExperiment", "dependentPeptidesWithinExperiment"),
            new InputParameter<bool>("dependentPeptidesWithinParameterGroup", "dependentPeptidesWithinParameterGroup"),
            new InputParameter<bool>("dependentPeptidesRestrictFractions", "dependentPeptidesRestrictFractions"),
            new InputParameter<int>("dependentPeptidesFractionDifference", "dependentPeptidesFractionDifference"),
            new InputParameter<bool>("msmsConnection", "msmsConnection"),
            new InputParameter<bool>("ibaq", "ibaq"),
            new InputParameter<bool>("top3", "top3"),
            new InputParameter<bool>("independentEnzymes", "independentEnzymes"),
            new InputParameter<bool>("useDeltaScore", "useDeltaScore"),
            
            new InputParameter<bool>("splitProteinGroupsByTaxonomy", "splitProteinGroupsByTaxonomy"),
            new InputParameter<string>("taxonomyLevel", "taxonomyLevel"),
            new InputParameter<bool>("avalon", "avalon"),
            new InputParameter<int>("nModColumns", "nModColumns", 3),
            new InputParameter<bool>("ibaqLogFit", "ibaqLogFit", true),
            new InputParameter<bool>("razorProteinFdr", "razorProteinFdr", true),
            new InputParameter<bool>("deNovoSequencing", "deNovoSequencing"),
            new InputParameter<bool>("deNovoVarMods", "deNovoVarMods"),
            new InputParameter<bool>("massDifferenceSearch", "massDifferenceSearch"),
            new InputParameter<bool>("isotopeCalc", "isotopeCalc"),
            new InputParameter<string>("writePeptidesForSpectrumFile", "writePeptidesForSpectrumFile"),
            new InputParameter<string[]>("intensityPredictionsFile", "intensityPredictionsFile", new string[0]),
            
            new InputParameter<int>("minPepLen", "minPepLen", 7),

            new InputParameter<double>("xPsmFdrInterProtein", "xPsmFdrInterProtein"),
            new InputParameter<double>("xPsmFdrIntraProtein", "xPsmFdrIntraProtein"),
            new InputParameter<double>("psmFdrMonolink", "psmFdrMonolink"),
            new InputParameter<double>("psmFdrLooplink", "psmFdrLooplink"),
            new InputParameter<double>("peptideFdr", "peptideFdr"),
            new InputParameter<double>("proteinFdr", "proteinFdr"),
            new InputParameter<double>("siteFdr", "siteFdr"),
            new InputParameter<int>("minPeptideLengthForUnspecificSearch", "minPeptideLengthForUnspecificSearch", 8),
            new InputParameter<int>("maxPeptideLengthForUnspecificSearch", "maxPeptideLengthForUnspecificSearch", 25),
            
            new InputParameter<bool>("useNormRatiosForOccupancy", "useNormRatiosForOccupancy"),
            new InputParameter<int>("minPeptides", "minPeptides"),
            new InputParameter<int>("minRazorPeptides", "minRazorPeptides"),
            new InputParameter<int>("minUniquePeptides", "minUniquePeptides"),
            new InputParameter<bool>("useCounterparts", "useCounterparts"),
            new InputParameter<bool>("advancedSiteIntensities", "advancedSiteIntensities"),
            new InputParameter<bool>("customProteinQuantification", "customProteinQuantification"),
            new InputParameter<string>("customProteinQuantificationFile", "customProteinQuantificationFile"),
            new InputParameter<int>("minRatioCount", "minRatioCount"),
            new InputParameter<bool>("restrictProteinQuantification", "restrictProteinQuantification"),
            new InputParameter<string[]>("restrictMods", "restrictMods"),
            new InputParameter<double>("matchingTimeWindow", "matchingTimeWindow"),
            new InputParameter<double>("alignmentTimeWindow", "alignmentTimeWindow"),
            new InputParameter<int>("numberOfCandidatesMultiplexedMsms", "numberOfCandidatesMultiplexedMsms", 25),
            new InputParameter<int>("numberOfCandidatesMsms", "numberOfCandidatesMsms", 15),
            new InputParameter<int>("compositionPrediction", "CompositionPrediction"),
            new InputParameter<int>("quantMode", "QuantMode"),
            new InputParameter<string[]>("massDifferenceMods", "massDifferenceMods"),
            new InputParameter<int>("mainSearchMaxCombinations", "mainSearchMaxCombinations", 400),
            
            new InputParameter<bool>("writeMsScansTable", "writeMsScansTable", true),
            new InputParameter<bool>("writeMsmsScansTable", "writeMsmsScansTable", true),
            new InputParameter<bool>("writePasefMsmsScansTable", "writePasefMsmsScansTable", true),
            new InputParameter<bool>("writeAccumulatedPasefMsmsScansTable", "writeAccumulatedPasefMsmsScansTable", true),
            new InputParameter<bool>("writeMs3ScansTable", "writeMs3ScansTable", true),
            new InputParameter<bool>("writeAllPeptidesTable", "writeAllPeptidesTable", true),
            new InputParameter<bool>("writeMzRangeTable", "writeMzRangeTable", true),
            new InputParameter<bool>("writeMzTab", "writeMzTab"),
            new InputParameter<bool>("disableMd5", "disableMd5"),
            new InputParameter<bool>("connected", "connected"),

            new InputParameter<bool>("cacheBinInds", "cacheBinInds", true),
            new InputParameter<bool>("etdIncludeB", "etdIncludeB"),
            new InputParameter<bool>("complementaryTmtCollapseNplets", "complementaryTmtCollapseNplets", true),
            new InputParameter<double>("connectedScore0", "connectedScore0", 0.8),
            new InputParameter<double>("connectedScore1", "connectedScore1", 0.8),
            new InputParameter<double>("connectedScore2", "connectedScore2", 0.8),
            new InputParameter<bool>("stackPeaks", "stackPeaks"),
            new InputParameter<double>("ms2PrecursorShift", "ms2PrecursorShift"),
            new InputParameter<double>("complementaryIonPpm", "complementaryIonPpm", 20),
            
            new InputParameter<string>("variationParseRule", "variationParseRule"),
            new InputParameter<string>("variationMode", "VariationMode"),
            new InputParameter<bool>("useSeriesReporters", "useSeriesReporters"),
            
            new InputParameter<string>("name", "name"),
            new InputParameter<string>("maxQuantVersion", "maxQuantVersion"),
            new InputParameter<string>("tempFolder", "tempFolder"),
            new InputParameter<string>("pluginFolder", "pluginFolder"),
            new InputParameter<int>("numThreads", "numThreads", 1),
            new InputParameter<string>("emailAddress", "emailAddress"),
            new InputParameter<string>("smtpHost", "smtpHost"),
            new InputParameter<string>("emailFromAddress", "emailFromAddress"),
            new InputParameter<string>("fixedCombinedFolder", "fixedCombinedFolder"),
            new InputParameter<double>("fullMinMz", "fullMinMz", double.MinValue),
            new InputParameter<double>("fullMaxMz", "fullMaxMz", double.MaxValue),
            
            new InputParameter<bool>("sendEmail", "sendEmail"),
            new InputParameter<bool>("ionCountIntensities", "ionCountIntensities"),
            new InputParameter<bool>("verboseColumnHeaders", "verboseColumnHeaders"),
            new InputParameter<bool>("calcPeakProperties", "calcPeakProperties"),
            new InputParameter<bool>("showCentroidMassDifferences", "showCentroidMassDifferences"),
            new InputParameter<bool>("showIsotopeMassDifferences", "showIsotopeMassDifferences"),
            new InputParameter<bool>("useDotNetCore", "useDotNetCore"),
            
            new InputParameter<string[]>("filePaths", "FilePaths"),
            new InputParameter<string[]>("experiments", "Experiments"),
            new InputParameter<short[]>("fractions", "Fractions"),
            new InputParameter<bool[]>("ptms", "Ptms"),
            new InputParameter<int[]>("paramGroupIndices", "ParamGroupIndices")
        };

        /// <summary>
        /// Built once by the constructor from vals and keyed by each descriptor's Name.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> map;
        /// <summary>
        /// Holds only the subset of map whose descriptors report IsFastaFileInfo.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> mapFasta;

        /// <summary>
        /// These three start as empty arrays rather than null, so length checks such as the one in
        /// FastaFilesFirstSearch work before anything is loaded.
        /// </summary>
        public FastaFileInfo[] fastaFiles = new FastaFileInfo[0];
        public FastaFileInfo[] fastaFilesProteogenomics = new FastaFileInfo[0];
        public FastaFileInfo[] fastaFilesFirstSearch = new FastaFileInfo[0];

        /// <summary>
        /// One entry per parameter group; ParamGroupIndices maps each raw file to an index in this
        /// array. Many members below loop over it with no null check, so it must be set before they
        /// are used.
        /// </summary>
        public GroupParams[] groups;

        /// <summary>
        /// An empty or null value means the search folder is derived from CombinedFolder instead;
        /// see UseFixedSearchFolder.
        /// </summary>
        public string fixedSearchFolder;

        public int andromedaCacheSize = 350000;
        
        public bool advancedRatios;
        public double pvalThres = 0.005;
        public bool neucodeRatioBasedQuantification;
        public bool neucodeStabilizeLargeRatios;
        public bool rtShift;
        public bool separateLfq = true;
        public bool lfqStabilizeLargeRatios;
        public bool lfqRequireMsms = true;
        
        /// <summary>
        /// Parsed by StringToDecoyMode, so it must be one of "randomize", "revert" or "reward" in
        /// any letter case.
        /// </summary>
        public string decoyMode = "revert";
        /// <summary>
        /// Parsed by StringToBoxCarMode, so it must be "all", "boxcar" or "full" in any letter
        /// case.
        /// </summary>
        public string boxCarMode = "all";
        public bool includeContamiants = true;
        public double maxPeptideMass = 5000;
        public bool epsilonMutationScore = true;
        public bool mutatedPeptidesSeparately = true;
        public bool proteogenomicPeptidesSeparately = true;
        public double minDeltaScoreUnmodifiedPeptides;
        public double minDeltaScoreModifiedPeptides;
        public double minScoreUnmodifiedPeptides;
        public double minScoreModifiedPeptides;
        public bool secondPeptide = true;
        public bool matchBetweenRuns;
        public bool matchUnidentifiedFeatures;
        public bool matchBetweenRunsFdr;
        public bool dependentPeptides;
        public double dependentPeptideFdr;
        public double dependentPeptideMassBin;
        public bool dependentPeptidesBetweenRuns;
        public bool dependentPeptidesWithinExperiment;
        public bool dependentPeptidesWithinParameterGroup;
        public bool dependentPeptidesRestrictFractions;
        public int dependentPeptidesFractionDifference;
        public bool msmsConnection;
        public bool ibaq;
        public bool top3;
        public bool independentEnzymes;
        public bool useDeltaScore;

        public bool splitProteinGroupsByTaxonomy;
        public string taxonomyLevel;
        public bool avalon;
        public int nModColumns = 3;
        public bool ibaqLogFit = true;
        public bool razorProteinFdr = true;
        public bool deNovoSequencing;
        public bool deNovoVarMods;
        public bool massDifferenceSearch;
        public bool isotopeCalc;

        public string writePeptidesForSpectrumFile;
        public string[] intensityPredictionsFile = new string[0];
        
        public int minPepLen = 7;

        public double xPsmFdrInterProtein;
        public double xPsmFdrIntraProtein;
        public double psmFdrMonolink;
        public double psmFdrLooplink;
        public double peptideFdr;
        public double proteinFdr;
        public double siteFdr;
        public int minPeptideLengthForUnspecificSearch = 8;
        public int maxPeptideLengthForUnspecificSearch = 25;

        public bool useNormRatiosForOccupancy;
        public int minPeptides;
        public int minRazorPeptides;
        public int minUniquePeptides;
        public bool useCounterparts;
        public bool advancedSiteIntensities;
        public bool customProteinQuantification;
        public string customProteinQuantificationFile;
        public int minRatioCount;
        public bool restrictProteinQuantification;
        /// <summary>
        /// Read by IsLfqOccModification and GetAllInVivoVarMods. The second one calls Contains on
        /// it without checking, so it must be non-null there.
        /// </summary>
        public string[] restrictMods;
        public double matchingTimeWindow;
        public double alignmentTimeWindow;
        public int numberOfCandidatesMultiplexedMsms = 25;
        public int numberOfCandidatesMsms = 15;
        /// <summary>
        /// The XML serializer skips this enum; the CompositionPrediction property carries it as an
        /// int under the element name "compositionPrediction".
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public CompositionPredictionMode compositionPrediction;
        /// <summary>
        /// Also skipped by the serializer and carried as an int by the QuantMode property.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public QuantMode quantMode;
        public string[] massDifferenceMods;
        public int mainSearchMaxCombinations = 400;

        public bool writeMsScansTable = true;
        public bool writeMsmsScansTable = true;
        public bool writePasefMsmsScansTable = true;
        public bool writeAccumulatedPasefMsmsScansTable = true;
        public bool writeMs3ScansTable = true;
        public bool writeAllPeptidesTable = true;
        public bool writeMzRangeTable = true;
        public bool writeMzTab;
        public bool disableMd5;
        public bool connected;

        public bool cacheBinInds = true;
        public bool etdIncludeB;
        public bool complementaryTmtCollapseNplets = true;
        public double connectedScore0 = 0.8f;
        public double connectedScore1 = 0.8f;
        public double connectedScore2 = 0.8f;
        public bool stackPeaks;
        public double ms2PrecursorShift;

        public double complementaryIonPpm = 20;

        public string variationParseRule;
        /// <summary>
        /// Keyed by FragmentSpectrumSettings.Name; the serializer skips it, and MsmsParamsArray
        /// gives the same content an array form.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, FragmentSpectrumSettings> msmsParams = new Dictionary<string, FragmentSpectrumSettings>();
        /// <summary>
        /// The serializer skips this enum; the VariationMode property converts it to and from a
        /// string.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public MsLib.Search.VariationMode variationMode = MsLib.Search.VariationMode.None;
        public bool useSeriesReporters;

        public string name;
        public string maxQuantVersion;
        public string tempFolder;
        public string pluginFolder;
        public int numThreads = 1;
        public string emailAddress, smtpHost, emailFromAddress;
        public string fixedCombinedFolder;

        /// <summary>
        /// The two bounds start at the extremes of the double range, so by default the interval
        /// they describe covers every finite m/z value.
        /// </summary>
        public double fullMinMz = double.MinValue;
        public double fullMaxMz = double.MaxValue;

        public bool sendEmail;
        public bool ionCountIntensities;
        public bool verboseColumnHeaders;
        public bool calcPeakProperties;
        public bool showCentroidMassDifferences;
        public bool showIsotopeMassDifferences;
        public bool useDotNetCore;

        /// <summary>
        /// Static and seeded with a fixed value, so the series of temp folder names from
        /// GetNextTempFolder repeats from run to run and is shared by every instance.
        /// </summary>
        static readonly Random random = new Random(7);

        /// <summary>
        /// Dictionary.Add throws on a repeated name, so a duplicate entry in vals makes
        /// construction fail. Both maps hold the same descriptor objects as vals.
        /// </summary>
        public MaxQuantParams() {
            map = new Dictionary<string, InputParameter>();
            mapFasta = new Dictionary<string, InputParameter>();
            foreach (var v in vals) {
                map.Add(v.Name, v);
                if (v.IsFastaFileInfo) {
                    mapFasta.Add(v.Name, v);
                }
            }
        }

        /// <summary>
        /// A null version leaves any previously stored maxQuantVersion unchanged. The writer is
        /// always the current one, whatever version the file was read from.
        /// </summary>
        public void Write(string filename, Version version) {
            if (version != null) {
                maxQuantVersion = version.ToString();
            }
            var w = GetCurrentWriter();
            w.Write(filename);
        }

        /// <summary>
        /// The getter returns a new array of the dictionary's values, so changing that array does
        /// not change msmsParams. The setter adds entries without clearing existing ones, and a
        /// name already present throws from Dictionary.Add.
        /// </summary>
        public FragmentSpectrumSettings[] MsmsParamsArray {
            get { return msmsParams.Values.ToArray(); }
            set {
                foreach (var fragmentSpectrumSettings in value) {
                    msmsParams.Add(fragmentSpectrumSettings.Name, fragmentSpectrumSettings);
                }
            }
        }

        /// <summary>
        /// Casting the int back to the enum does not check it, so any integer read from XML is
        /// accepted as-is.
        /// </summary>
        [System.Xml.Serialization.XmlElement("compositionPrediction")]
        public int CompositionPrediction {
            get { return (int)compositionPrediction; }
            set { compositionPrediction = (CompositionPredictionMode)value; }
        }

        /// <summary>
        /// Same int-to-enum round trip as CompositionPrediction, but for the quantification mode.
        /// </summary>
        [System.Xml.Serialization.XmlElement("quantMode")]
        public int QuantMode {
            get { return (int)quantMode; }
            set { quantMode = (QuantMode)value; }
        }

        /// <summary>
        /// Converts through AndromedaParams in both directions, so the accepted strings are
        /// whatever those two helpers map.
        /// </summary>
        [System.Xml.Serialization.XmlElement("variationMode")]
        public string VariationMode {
            get { return AndromedaParams.VariationModeStringFromEnum(variationMode); }
            set { variationMode = AndromedaParams.StringToVariationMode(value); }
        }

        /// <summary>
        /// True when fixedSearchFolder has text; GetSearchFolder then returns it unchanged instead
        /// of a folder under CombinedFolder.
        /// </summary>
        public bool UseFixedSearchFolder {
            get { return !string.IsNullOrEmpty(fixedSearchFolder); }
        }

        /// <summary>
        /// Falls back to FastaFiles when the first-search list is null or empty. For example, with
        /// no first-search files and two main files, both main files are used for the first search.
        /// </summary>
        public FastaFileInfo[] FastaFilesFirstSearch {
            get {
                if (fastaFilesFirstSearch != null && fastaFilesFirstSearch.Length > 0) {
                    return fastaFilesFirstSearch;
                }
                return FastaFiles;
            }
        }

        /// <summary>
        /// Parsed again on every read, so a change to the decoyMode string takes effect on the next
        /// access.
        /// </summary>
        public DecoyMode DecoyMode
        {
            get { return StringToDecoyMode(decoyMode); }
        }

        public BoxCarMode BoxCarMode
        {
            get { return StringToBoxCarMode(boxCarMode); }
        }

        public override bool CalcPeakProperties
        {
            get { return calcPeakProperties; }
        }

        /// <summary>
        /// Matching ignores letter case, and "revert" maps to DecoyMode.Reverse. Any other text
        /// throws, and a null string fails on ToLower.
        /// </summary>
        private static DecoyMode StringToDecoyMode(string b) {
            switch (b.ToLower()) {
                    case "randomize":
                        return DecoyMode.Randomize;
                    case "revert":
                        return DecoyMode.Reverse;
                    case "reward":
                        return DecoyMode.Reward;
                    default:
                        throw new Exception("Never get here.");
                }
        }

        /// <summary>
        /// Same pattern as StringToDecoyMode: case-insensitive matching of three known words, and
        /// an exception for anything else.
        /// </summary>
        private static BoxCarMode StringToBoxCarMode(string b) {
            switch (b.ToLower()) {
                case "all":
                    return BoxCarMode.All;
                case "boxcar":
                    return BoxCarMode.Boxcar;
                case "full":
                    return BoxCarMode.Full;
                default:
                    throw new Exception("Never get here.");
            }
        }

        public FastaFileInfo[] FastaFiles{
            get { return fastaFiles;}
        }

        public FastaFileInfo[] FastaFilesProteogenomics {
            get { return fastaFilesProteogenomics; }
        }

        /// <summary>
        /// Collects the distinct special residues of all groups. They are returned sorted only when
        /// there are fewer than four; otherwise the result is an empty string. Example: groups with
        /// "KR" and "RP" give the set {K, R, P} and the result "KPR". Adding a group with "D" makes
        /// four, so the result becomes "".
        /// </summary>
        public string SpecialAas
        {
            get {
                ISet<char> specialAas = new HashSet<char>();
                foreach (GroupParams group in groups) {
                    foreach (char c in group.SpecialAas) {
                        specialAas.Add(c);
                    }
                }
                if (specialAas.Count < 4) {
                    var mFrags = specialAas.ToArray();
                    Array.Sort(mFrags);
                    return new string(mFrags);
                }
                return "";
            }
        }

        /// <summary>
        /// True as soon as one group has a nonzero lfqMode; the loop stops at the first match.
        /// </summary>
        public bool HasLfq {
            get {
                foreach (GroupParams group in groups) {
                    if (group.lfqMode != 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool HasCrosslink {
            get {
                foreach (GroupParams group in groups) {
                    if (group.crosslinkSearch) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Compares each group's run type to the shared neuCode instance with Equals.
        /// HasNeucodeData does the same test but also rejects more than one match.
        /// </summary>
        public bool HasNeuCode {
            get {
                foreach (GroupParams group in groups) {
                    if (Equals(group.lcmsRunType, LcmsRunTypes.neuCode)) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Each group is compared with group 0 only, which is enough because equality of arrays
        /// carries across. With zero or one group the answer is true.
        /// </summary>
        public bool HasSameFixedMods
        {
            get {
                if (groups.Length < 2) {
                    return true;
                }
                for (int i = 1; i < groups.Length; i++) {
                    if (!ArrayUtils.EqualArrays(groups[i].fixedModifications, groups[0].fixedModifications)) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Uses the same Equals test as HasNeuCode, here against the timsDda run type.
        /// </summary>
        public bool HasTims {
            get {
                foreach (GroupParams group in groups) {
                    if (Equals(group.lcmsRunType, LcmsRunTypes.timsDda)) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Unlike the neighbouring checks, this one tests the run type's class with "is", so any
        /// DiaRunType instance counts, not only one shared value.
        /// </summary>
        public bool HasDia {
            get
            {
                foreach (GroupParams g in groups) {
                    if (g.lcmsRunType is DiaRunType)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// With separateLfq, each LFQ group counts once; without it, all LFQ groups merge into one.
        /// Example: lfqMode values [0, 1, 0, 2] give 2 when separate and 1 when merged.
        /// </summary>
        public int LfqGroupCount {
            get {
                if (separateLfq) {
                    int n = 0;
                    foreach (GroupParams group in groups) {
                        if (group.lfqMode != 0) {
                            n++;
                        }
                    }
                    return n;
                }
                return HasLfq ? 1 : 0;
            }
        }

        /// <summary>
        /// Returns group 0's own array when all groups agree, not a copy, so changing the result
        /// changes that group.
        /// </summary>
        public string [] GetCanonicalFixedMods() 
        {
            return (HasSameFixedMods) ? groups[0].fixedModifications : new string[0];
        }

        /// <summary>
        /// The fixed modifications each group with raw files was searched with
        /// (GroupParams.GetSearchFixedModifications), by group index; null for groups without files.
        /// </summary>
        public string[][] GetSearchFixedModifications() {
            // Groups whose index never appears in ParamGroupIndices keep a null slot. Distinct
            // makes sure each referenced group is asked only once.
            string[][] result = new string[groups.Length][];
            foreach (int g in ParamGroupIndices.Distinct()) {
                result[g] = groups[g].GetSearchFixedModifications();
            }
            return result;
        }

        /// <summary>
        /// The mass shift per residue of the fixed modifications all groups share (none when the
        /// groups differ).
        /// </summary>
        public Dictionary<char, double> GetFixedModificationMasses() {
            // Each residue a modification applies to is mapped to that modification's full
            // DeltaMass. If two shared modifications cover the same residue, the one listed later
            // overwrites the earlier value. Names missing from Tables.Modifications fail at the
            // lookup.
            Dictionary<char, double> massDict = new Dictionary<char, double>();
            foreach (string name in GetCanonicalFixedMods()) {
                Modification mod = Tables.Modifications[name];
                for (int k = 0; k < mod.AaCount; k++) {
                    massDict[mod.GetAaAt(k)] = mod.DeltaMass;
                }
            }
            return massDict;
        }

        /// <summary>
        /// With separateLfq, lfqInd counts only LFQ groups in array order. Example: lfqMode [0, 1,
        /// 0, 2] with lfqInd 1 selects group 3 and returns its non-PTM files; an lfqInd of 2 or
        /// more throws. Without separateLfq, every non-PTM file is returned, and an empty array is
        /// returned when no group uses LFQ.
        /// </summary>
        public int[] GetLfqFileInds(int lfqInd) {
            if (separateLfq) {
                int n = 0;
                for (int i = 0; i < groups.Length; i++) {
                    GroupParams group = groups[i];
                    if (group.lfqMode != 0) {
                        if (n == lfqInd) {
                            return GetFileIndsForParamGroupNoPtm(i);
                        }
                        n++;
                    }
                }
                throw new Exception("Never get here.");
            }
            if (!HasLfq) {
                return new int[0];
            }
            // A null Ptms array means no file is marked PTM, so every file index from 0 to
            // FileCount-1 is returned.
            if (Ptms == null) {
                return ArrayUtils.ConsecutiveInts(FilePaths.Length);
            }
            List<int> list = new List<int>();
            for (int i = 0; i < FilePaths.Length; i++) {
                if (!Ptms[i]) {
                    list.Add(i);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Scans every file and keeps the ones whose group index matches, so the result is in
        /// ascending file order.
        /// </summary>
        private int[] GetFileIndsForParamGroup(int groupIndex) {
            List<int> list = new List<int>();
            for (int i = 0; i < FilePaths.Length; i++) {
                if (ParamGroupIndices[i] == groupIndex) {
                    list.Add(i);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Like GetFileIndsForParamGroup but drops PTM files. A null Ptms array is treated as all
        /// files being non-PTM.
        /// </summary>
        private int[] GetFileIndsForParamGroupNoPtm(int groupIndex) {
            if (Ptms == null) {
                return GetFileIndsForParamGroup(groupIndex);
            }
            List<int> list = new List<int>();
            for (int i = 0; i < FilePaths.Length; i++) {
                if (!Ptms[i] && ParamGroupIndices[i] == groupIndex) {
                    list.Add(i);
                }
            }
            return list.ToArray();
        }

        public static MaxQuantParams Read(string filename) {
            return new MaxQuantParams(filename);
        }

        public override BaseLibS.Util.CalculationType CalculationType {
            get { return Utils.BuildType.calculationType; }
        }

        public bool HasTempFolder() {
            return !string.IsNullOrEmpty(tempFolder);
        }

        /// <summary>
        /// The folder of the first file alone, so files stored in other folders do not affect it.
        /// Null when there are no files.
        /// </summary>
        public override string GlobalBaseFolder {
            get { return FilePaths.Length == 0 ? null : Path.GetDirectoryName(FilePaths[0]); }
        }

        /// <summary>
        /// A fixed combined folder wins over the derived one. Example: with no fixed folder and
        /// FilePaths[0] = "D:\data\a.raw", the result is "D:\data\combined". The fixed folder is
        /// used even when FilePaths is empty.
        /// </summary>
        public override string CombinedFolder {
            get {
                if (!string.IsNullOrEmpty(fixedCombinedFolder)) {
                    return Path.Combine(fixedCombinedFolder, "combined");
                }
                return FilePaths.Length == 0 ? null : Path.Combine(GlobalBaseFolder, "combined");
            }
        }

        /// <summary>
        /// Checks FilePaths before using CombinedFolder, so with no files this is null even if a
        /// fixed combined folder is set; TxtFolder and SerFolder behave the same way.
        /// </summary>
        public override string ProcessFolder {
            get { return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "proc"); }
        }

        public override string TxtFolder {
            get { return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "txt"); }
        }

        public string SerFolder {
            get { return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "ser"); }
        }

        /// <summary>
        /// Creates the configured temp folder when it does not exist. Callers that combine the
        /// result into paths, such as TempTxtFolder, therefore need HasTempFolder to be true,
        /// because Path.Combine rejects a null argument.
        /// </summary>
        public string GetMainTempFolder() {
            if (!HasTempFolder()) {
                return null;
            }
            if (!Directory.Exists(tempFolder)) {
                Directory.CreateDirectory(tempFolder);
            }
            return tempFolder;
        }

        /// <summary>
        /// Draws names such as "t" plus a random non-negative int until one does not exist yet,
        /// then creates that folder. Reassigning tempFolder keeps the same path but makes sure the
        /// parent folder exists before the loop checks the subfolders.
        /// </summary>
        public override string GetNextTempFolder() {
            if (!HasTempFolder()) {
                return null;
            }
            tempFolder = GetMainTempFolder();
            string folder;
            do {
                folder = Path.Combine(tempFolder, "t" + random.Next());
            } while (Directory.Exists(folder));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The task index keeps folders apart: task 3 gets "txt3" under the main temp folder.
        /// TempSerFolder follows the same scheme with "ser".
        /// </summary>
        public string TempTxtFolder(int taskIndex) {
            return Path.Combine(GetMainTempFolder(), "txt" + taskIndex);
        }

        public string TempSerFolder(int taskIndex) {
            return Path.Combine(GetMainTempFolder(), "ser" + taskIndex);
        }

        public string RawFilePath(int fileIndex) {
            return FilePaths[fileIndex];
        }

        /// <summary>
        /// Removes only the last extension: "D:\data\a.raw" becomes "D:\data\a".
        /// </summary>
        public string BaseFolder(int fileIndex) {
            return Path.ChangeExtension(FilePaths[fileIndex], null);
        }

        /// <summary>
        /// The extension is replaced by Suffix.index in the raw file's own folder, next to the raw
        /// file.
        /// </summary>
        public override string IndexFilePath(int fileIndex) {
            return Path.ChangeExtension(FilePaths[fileIndex], Suffix.index);
        }

        /// <summary>
        /// Uses only the file name, so raw files from different folders with the same name map to
        /// the same temp path.
        /// </summary>
        public string TempRawFilePath(int fileIndex) {
            return !HasTempFolder() ? null : Path.Combine(GetMainTempFolder(), Path.GetFileName(FilePaths[fileIndex]));
        }

        /// <summary>
        /// The temp counterpart of BaseFolder; it is null whenever no temp folder is configured.
        /// </summary>
        public string TempBaseFolder(int fileIndex) {
            return !HasTempFolder() ? null : Path.ChangeExtension(TempRawFilePath(fileIndex), null);
        }

        public override string TempIndexFilePath(int fileIndex) {
            return !HasTempFolder() ? null : Path.ChangeExtension(TempRawFilePath(fileIndex), Suffix.index);
        }

        public override string GetFileNameWithoutExtension(int index) {
            return Path.GetFileNameWithoutExtension(FilePaths[index]);
        }

        public string GetFileNameWithExtension(int index) {
            return Path.GetFileName(FilePaths[index]);
        }

        /// <summary>
        /// Names lose both their folder and their extension, so "a.raw" and "a.d" both give "a".
        /// </summary>
        public string[] GetAllFileNames() {
            string[] result = new string[FilePaths.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = Path.GetFileNameWithoutExtension(FilePaths[i]);
            }
            return result;
        }

        /// <summary>
        /// Dictionary.Add throws when two files share a name without extension, so the file names
        /// must be unique once their extensions are removed.
        /// </summary>
        public Dictionary<string, int> GetFileName2Index() {
            string[] fileNames = GetAllFileNames();
            Dictionary<string, int> fileName2IndexMap = new Dictionary<string, int>();
            for (int i = 0; i < fileNames.Length; i++) {
                fileName2IndexMap.Add(fileNames[i], i);
            }
            return fileName2IndexMap;
        }

        /// <summary>
        /// short.MaxValue marks a file without a fraction, so any other value means fractions are
        /// in use.
        /// </summary>
        public override bool HasFractions
        {
            get {
                foreach (short t in Fractions) {
                    if (t != short.MaxValue) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A null or empty experiment name counts as no experiment.
        /// </summary>
        public override bool HasExperiments
        {
            get {
                foreach (string t in Experiments) {
                    if (!String.IsNullOrEmpty(t)) {
                        return true;
                    }
                }
                return false;
            }
        }

        public override string[] AllExperimentValues {
            get { return ArrayUtils.UniqueValues(Experiments); }
        }

        /// <summary>
        /// Leaves out the short.MaxValue marker, so only real fraction numbers remain.
        /// </summary>
        public short[] AllFractionValues {
            get { 
                short[] values = ArrayUtils.UniqueValues(Fractions);
                return ArrayUtils.Remove(values, short.MaxValue);
            }
        }

        public override int FileCount {
            get { return FilePaths.Length; }
        }

        /// <summary>
        /// Each Experiments entry is compared with string.Equals, which is ordinal and
        /// case-sensitive, so every entry must be non-null here.
        /// </summary>
        public override HashSet<int> GetFileIndices(string exp) {
            var set = new HashSet<int>();
            for (int i = 0; i < Experiments.Length; i++) {
                if (Experiments[i].Equals(exp)) {
                    set.Add(i);
                }
            }
            return set;
        }

        /// <summary>
        /// A null Ptms array means no file is excluded, and the call simply delegates to
        /// GetFileIndices.
        /// </summary>
        public HashSet<int> GetFileIndicesNoPtm(string exp) {
            if (Ptms == null) {
                return GetFileIndices(exp);
            }
            var set = new HashSet<int>();
            for (int i = 0; i < Experiments.Length; i++) {
                if (!Ptms[i] && Experiments[i].Equals(exp)) {
                    set.Add(i);
                }
            }
            return set;
        }

        /// <summary>
        /// Compares names without extension, case-sensitively, and returns the first match; -1
        /// means no file matched.
        /// </summary>
        public override int GetRawFileIndex(string rawFileName) {
            for (int i = 0; i < FilePaths.Length; i++) {
                if (GetFileNameWithoutExtension(i).Equals(rawFileName)) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The fileIndices pick entries from Experiments before duplicates are removed, so repeated
        /// indices or experiments show up once.
        /// </summary>
        public string[] GetExperimentValues(int[] fileIndices) {
            return ArrayUtils.UniqueValues(ArrayUtils.SubArray(Experiments, fileIndices));
        }

        public override bool UseDotNetCore
        {
            get { return useDotNetCore; }
        }

        public override string SmtpHost
        {
            get { return smtpHost; }
            set { smtpHost = value; }
        }

        public override string EmailFromAddress
        {
            get { return emailFromAddress; }
            set { emailFromAddress = value; }
        }

        public override string EmailAddress
        {
            get { return emailAddress; }
            set { emailAddress = value; }
        }

        public override bool SendEmail
        {
            get { return sendEmail; }
            set { sendEmail = value; }
        }

        public override string Name
        {
            get { return name; }
            set { name = value; }
        }

        public override int NumThreads
        {
            get { return numThreads; }
            set { numThreads = value; }
        }

        public override string MaxQuantVersion
        {
            get { return maxQuantVersion; }
            set { maxQuantVersion = value; }
        }

        /// <summary>
        /// FilePaths, Experiments, Fractions, Ptms and ParamGroupIndices are read by index
        /// together, so all of them are expected to have one entry per raw file. Ptms is the only
        /// one whose null value is handled above.
        /// </summary>
        public override string[] FilePaths
        {
            get;
            set;
        }

        public override string[] Experiments
        {
            get;
            set;
        }

        public override short[] Fractions
        {
            get;
            set;
        }

        public override bool[] Ptms
        {
            get;
            set;
        }

        public override int[] ParamGroupIndices
        {
            get;
            set;
        }

        /// <summary>
        /// Finds the file's group through ParamGroupIndices; an index outside groups throws.
        /// </summary>
        public GroupParams GetGroupParamsForFile(int fileIndex) {
            return groups[ParamGroupIndices[fileIndex]];
        }

        /// <summary>
        /// Chaining to the parameterless constructor builds map and mapFasta before the reader
        /// runs. A version that cannot be found is passed on as null.
        /// </summary>
        public MaxQuantParams(string filePath)
            : this() {
            Version version = ReadVersion(filePath);
            var r = GetReader(version);
            r.Read(filePath);
        }

        /// <summary>
        /// Each line loses its whitespace first, so a tag split by spaces still matches. The text
        /// between the first "&gt;" and the first "&lt;/" is parsed as a Version. A parse failure
        /// is swallowed and scanning goes on with the next line, and null is returned when no line
        /// works.
        /// </summary>
        private static Version ReadVersion(string filePath) {
            using (var r = new StreamReader(filePath)) {
                string line;
                while ((line = r.ReadLine()) != null) {
                    line = BaseLibS.Util.StringUtils.RemoveWhitespace(line);
                    try {
                        if (line.StartsWith("<maxQuantVersion>")) {
                            int firstClosingBracketIndex = line.IndexOf(">", StringComparison.InvariantCulture);
                            int secondClosingBracketIndex = line.IndexOf("</", StringComparison.InvariantCulture);
                            line = line.Substring(firstClosingBracketIndex + 1, secondClosingBracketIndex - firstClosingBracketIndex - 1);
                            return new Version(line);
                        }
                    }
                    catch (Exception) {}
                }
            }
            return null;
        }

        /// <summary>
        /// The file version chosen by GetFileVersion picks the reader class that fills this
        /// instance.
        /// </summary>
        public MaxQuantParamsReader GetReader(Version version) {
            switch (GetFileVersion(version)) {
                case 0:
                    return new MaxQuantParamsReaderV000(this);
                case 1:
                    return new MaxQuantParamsReaderV001(this);
                default:
                    throw new Exception("Version not supported.");
            }
        }

        public MaxQuantParamsWriter GetCurrentWriter() {
            return new MaxQuantParamsWriterV001(this);
        }

        public static int GetFileVersion(Version version) {
            return version < new Version("1.6.2.0") ? 0 : 1;
        }

        /// <summary>
        /// A fixed search folder is returned as it is, even when there are no files; otherwise the
        /// folder is "search" under CombinedFolder.
        /// </summary>
        public string GetSearchFolder() {
            if (UseFixedSearchFolder) {
                return fixedSearchFolder;                
            }
            return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "search");
        }

        public string GetCrossLinkSearchFolder() {
            return FilePaths.Length == 0 ? null : Path.Combine(CombinedFolder, "clsearch");
        }

        /// <summary>
        /// Counts the neuCode groups and throws when there are two or more, so a true result means
        /// exactly one such group.
        /// </summary>
        public bool HasNeucodeData() {
            int n = 0;
            foreach (GroupParams group in groups) {
                if (Equals(group.lcmsRunType, LcmsRunTypes.neuCode)) {
                    n++;
                }
            }
            switch (n) {
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    throw new Exception("Multiple parameter groups with Neucode labeling are not supported.");
            }
        }

        /// <summary>
        /// Returns the first neuCode group, which matches the single group HasNeucodeData allows,
        /// or null when there is none.
        /// </summary>
        public GroupParams GetNeucodeGroup() {
            foreach (GroupParams group in groups) {
                if (Equals(group.lcmsRunType, LcmsRunTypes.neuCode)) {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// Each call recomputes both inputs, so it reflects the current decoyMode and the groups'
        /// special residues.
        /// </summary>
        public DecoyStrategy GetDecoyStrategy()
        {
            return ProteinUtil.GetDecoyStrategy(DecoyMode, SpecialAas);
        }

        /// <summary>
        /// The protein set is built in the search folder from the main and proteogenomic FASTA
        /// files with the current decoy strategy. The contaminant and MD5 flags are passed through
        /// unchanged.
        /// </summary>
        public ProteinSet GetProteinSet()
        {
            var c = new PeptideListController(GetSearchFolder());
            return c.GetProteinSet(FastaFiles, FastaFilesProteogenomics, GetDecoyStrategy(), includeContamiants, disableMd5);
        }

        /// <summary>
        /// A null name gives null, while a name not in msmsParams throws KeyNotFoundException.
        /// </summary>
        public FragmentSpectrumSettings GetFragmentSpectrumSettings(string name1) {
            return name1 == null ? null : msmsParams[name1];
        }

        /// <summary>
        /// The analyzer's enum name is upper-cased before the lookup, so msmsParams keys must be in
        /// upper case to be found.
        /// </summary>
        public FragmentSpectrumSettings GetFragmentSpectrumSettings(MassAnalyzerEnum e) {
            var name = e.ToString().ToUpper();
            return GetFragmentSpectrumSettings(name);
        }

        /// <summary>
        /// When restriction is off, every modification qualifies; when it is on, only those missing
        /// from restrictMods do.
        /// </summary>
        public bool IsLfqOccModification(string mod) {
            if (!restrictProteinQuantification) {
                return true;
            }
            return ArrayUtils.IndexOf(restrictMods, mod) < 0;
        }

        /// <summary>
        /// Removes restrictMods from the union of variable modifications even when
        /// restrictProteinQuantification is false.
        /// </summary>
        public string[] GetAllInVivoVarMods() {
            string[] all = GetAllVarMods();
            List<string> list = new List<string>();
            foreach (string mod in all) {
                if (!restrictMods.Contains(mod)) {
                    list.Add(mod);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// A hash set removes modifications that several groups share, so the order of the returned
        /// array is not specified.
        /// </summary>
        public string[] GetAllVarMods() {
            ISet<string> set = new HashSet<string>();
            foreach (GroupParams group in groups) {
                foreach (string mod in group.variableModifications) {
                    set.Add(mod);
                }
            }
            return set.ToArray();
        }
    }
}
