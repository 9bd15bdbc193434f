/*
 * Holds one parameter group's settings and turns them into the objects the rest of the pipeline
 * consumes. Plain public fields carry the values and defaults. Int-valued properties wrap the enum
 * fields, and the vals list names every setting; the constructor indexes that list into map.
 * Derived methods read the fields on every call and cache nothing: label sets for SILAC-style or
 * NeuCode runs, modification lookups through Tables.Modifications, search-engine parameters for
 * the first and main search, and the isobaric reporter grid with its correction matrix.
 * lcmsRunType selects the NeuCode branch in several of them, so changing it changes what
 * GetLabels, GetLmods, Multiplicity and GetSpecialMods return.
 */
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Lfq;
using MaxQuantPLibS.Neucode;
using MsLib.Decoy;
using MsLib.Instrument;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using MaxQuantLibS.Base;
using BaseLibS.Util;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;

namespace MaxQuantPLibS.Basic
{
    // MQ GroupSpecificParameters
    public class GroupParams : BasicGroupParams
    {

        #region accessed by test

        /// <summary>
        /// Keyed by each InputParameter's Name and filled once in the constructor; Dictionary.Add
        /// throws on a repeated key, so every entry in vals needs a distinct Name.
        /// </summary>
        internal readonly Dictionary<string, InputParameter> map;
     

        #endregion

        #region MQ settings

        /// <summary>
        /// These overrides, down to MaxCharge, return the public fields declared further down, so
        /// whatever value a field holds at the time of the call is what the base class sees.
        /// </summary>
        public override MsInstrument MsInstrument1
        {
            get { return msInstrument; }
        }

        public override double CentroidMatchTol
        {
            get { return centroidMatchTol; }
        }

        public override bool CentroidMatchTolInPpm
        {
            get { return centroidMatchTolInPpm; }
        }

        public override double CentroidHalfWidth
        {
            get { return centroidHalfWidth; }
        }

        public override bool CentroidHalfWidthInPpm
        {
            get { return centroidHalfWidthInPpm; }
        }

        public override double ValleyFactor
        {
            get { return valleyFactor; }
        }

        public override bool AdvancedPeakSplitting
        {
            get { return advancedPeakSplitting; }
        }

        public override bool CutPeaks
        {
            get { return cutPeaks; }
        }

        /// <summary>
        /// MinTime and MaxTime default to NaN through their fields, so callers must treat NaN as a
        /// value that can occur.
        /// </summary>
        public override double MinTime
        {
            get { return minTime; }
        }

        public override double MaxTime
        {
            get { return maxTime; }
        }

        public override bool UseMs1Centroids
        {
            get { return useMs1Centroids; }
        }

        public override double IntensityThreshold
        {
            get { return intensityThreshold; }
        }

        public override IntensityDetermination IntensityDetermination1
        {
            get { return intensityDetermination; }
        }

        public override int GapScans
        {
            get { return gapScans; }
        }

        public override int MinPeakLen
        {
            get { return minPeakLen; }
        }

        public override int MaxCharge
        {
            get { return maxCharge; }
        }

        /// <summary>
        /// Field initializers run before this body, so vals is already filled when the loop walks
        /// it; a duplicate Name makes the constructor throw ArgumentException.
        /// </summary>
        public GroupParams()
        {
            map = new Dictionary<string, InputParameter>();
            foreach (InputParameter i in vals)
            {
                map.Add(i.Name, i);
            }
        }

        /// <summary>
        /// Returns false in one case only: multiplicity is exactly 2 and the second label set holds
        /// at least two labels whose DeltaMass values are exactly equal as doubles. With two labels
        /// of delta mass 8.0142 in that set the result is false; with 8.0142 and 6.0201 it is true.
        /// </summary>
        public bool FilterAacounts
        {
            get
            {
                if (multiplicity != 2)
                {
                    return true;
                }
                // Index 1 is the second label state; GetLmods rebuilds every label object on each
                // call, and the index needs at least two label sets to exist.
                LabelModification[] mixture1 = GetLmods()[1];
                if (mixture1.Length < 2)
                {
                    return true;
                }
                // HashSet membership compares doubles exactly, so masses that differ in the last
                // digit count as distinct.
                HashSet<double> masses = new HashSet<double>();
                foreach (LabelModification mod in mixture1)
                {
                    double mass = mod.DeltaMass;
                    if (masses.Contains(mass))
                    {
                        return false;
                    }
                    masses.Add(mass);
                }
                return true;
            }
        }

        /// <summary>
        /// The count of distinct reporter masses in the isobaric grid; exceptions from
        /// GetIsobaricLabels propagate, unlike GetIsobaricLabelMasses, which turns any exception
        /// into null.
        /// </summary>
        public int ReporterMultiplicity
        {
            get
            {
                double[] masses;
                string[] specificities;
                Modification[][] representativeMods;
                double[,] correction;
                // Only the masses output is used; the other out values are computed and discarded.
                GetIsobaricLabels(out masses, out specificities, out representativeMods, out correction);
                return masses.Length;
            }
        }

        #endregion // MQ settings

        #region MQV settings

        /// <summary>
        /// Left at the enum's zero value unless something assigns it, either directly or through
        /// the IntensityDetermination int property.
        /// </summary>
        public IntensityDetermination intensityDetermination;

        public MsInstrument msInstrument = MsInstruments.thermoOrbi;

        /// <summary>
        /// The setter treats value as a position in the array from GetAllInstruments(true), so a
        /// value outside that array throws; the getter returns the instrument's Index.
        /// </summary>
        public int MsInstrument
        {
            get
            {
                return msInstrument.Index;
            }
            set
            {
                msInstrument = MsInstruments.GetAllInstruments(true)[value];
            }
        }

        /// <summary>
        /// The int casts in this and the other int-wrapping properties do no range check, so any
        /// int is stored even if it names no enum member.
        /// </summary>
        public int IntensityDetermination
        {
            get
            {
                return (int) intensityDetermination;
            }
            set
            {
                intensityDetermination = (IntensityDetermination) value;
            }
        }

        #endregion // MQV settings

        #region Basic/GroupParams

        /// <summary>
        /// Stores the run type object and exposes only its Name; if GetTypeFromName yields null,
        /// the null-coalescing falls back to the standard type.
        /// </summary>
        public string LcMsRunType
        {
            get
            {
                return lcmsRunType.Name;
            }
            set
            {
                lcmsRunType = LcmsRunTypes.GetTypeFromName(value) ?? LcmsRunTypes.standard;
            }
        }

        /// <summary>
        /// vals refers to this int property by name instead of the lfqMode field; EnzymeMode,
        /// ComplementaryReporterType, NeucodeIntensityMode and EnzymeModeFirstSearch follow the
        /// same pattern.
        /// </summary>
        public int LfqMode
        {
            get
            {
                return (int) lfqMode;
            }
            set
            {
                lfqMode = (LfqMode) value;
            }
        }

        /// <summary>
        /// Entry i is label state i, its modification names joined with ';'; an empty string stands
        /// for an unlabeled state. GetLabels and GetLmods split it, and SetLabels writes it.
        /// </summary>
        public string[] labelMods;

        public bool reQuantify;

        public int lfqMinEdgesPerNode = 3;
        public int lfqAvEdgesPerNode = 6;

        public int lfqMaxFeatures = 1000;

        public double neucodeMaxPpm = 2;

        public double neucodeResolution = 10;

        public bool neucodeResolutionInMda = true;

        public bool neucodeInSilicoLowRes = true;

        public bool fastLfq = true;

        public bool lfqSkipNorm;

        public bool lfqRestrictFeatures;

        public int lfqMinRatioCount = 2;

        public int maxLabeledAa;
        public int maxNmods;

        public int EnzymeMode
        {
            get { return (int) enzymeMode; }
            set { enzymeMode = (EnzymeMode) value; }
        }

        public int maxMissedCleavages = 2;

        /// <summary>
        /// The raw field; the Multiplicity property replaces it with the NeuCode group count for
        /// NeuCode runs, while FilterAacounts and GetLabeledAAs read this field directly.
        /// </summary>
        public byte multiplicity;

        public string[] enzymes;

        public string[] enzymesFirstSearch;

        public bool useEnzymeFirstSearch;

        public bool useVariableModificationsFirstSearch;

        public string[] variableModifications;

        public bool useMultiModification;

        /// <summary>
        /// Plain mutable array defaults; replacing the array, not editing it, is how settings
        /// change elsewhere in this class.
        /// </summary>
        public string[] fixedModifications = { "Carbamidomethyl (C)" };

        public string[] multiModifications = { };

        public string[] isobaricLabels;

        public string[] neucodeLabels = { };

        public string[] variableModificationsFirstSearch;

        public bool hasAdditionalVariableModifications;

        public string[][] additionalVariableModifications;

        public string[][] additionalVariableModificationProteins;

        public bool doMassFiltering = true;

        public double firstSearchTol = 20;

        public double mainSearchTol = 4.5;

        public bool searchTolInPpm = true;

        public double isotopeMatchTol = 2;

        public bool isotopeMatchTolInPpm = true;

        public double isotopeTimeCorrelation = 0.6;

        public double theorIsotopeCorrelation = 0.6;

        public bool checkMassDeficit = true;

        public bool recalibrationInPpm = true;

        public bool intensityDependentCalibration = true;

        public double minScoreForCalibration = 70;

        public bool matchLibraryFromFile;
        public string libraryFile;
        public double matchLibraryMassTolPpm;
        public double matchLibraryTimeTolMin;
        public double matchLabelTimeTolMin;

        public double reporterMassTolerance;
        public double reporterPif = 0.75;
        public bool filterPif;
        public double reporterFraction;
        public double reporterBasePeakRatio;
        public int timsHalfWidth;
        public int timsStep;
        public double timsResolution;
        public double timsMinMsmsIntensity = 1.5;
        public bool timsRemovePrecursor = true;
        public bool timsIsobaricLabels;
        public bool timsCollapseMsms = true;

        public bool crosslinkSearch;
        public string crossLinker;
        public int minPepLenXl;
        public int minMatchXl;
        public int minPairedPepLenXl = 6;
        public bool crosslinkOnlyIntraProtein;
        public int crosslinkMaxMonoUnsaturated;
        public int crosslinkMaxMonoSaturated;
        public int crosslinkMaxDiUnsaturated;
        public int crosslinkMaxDiSaturated;
        public bool crosslinkUseSeparateFasta;
        public string[] crosslinkCleaveModifications;
        public FastaFileInfo[] crosslinkFastaFiles = new FastaFileInfo[0];
        /// <summary>
        /// Stored as text; the CrosslinkMode property converts in both directions, and on read any
        /// unrecognized string becomes PeptidesWithModXPeptidesWithMod.
        /// </summary>
        public string crosslinkMode = "PeptidesWithCleavedLinker";

        public CrosslinkMode CrosslinkMode
        {
            get { return StringToCrosslinkMode(crosslinkMode); }
            set { crosslinkMode = CrosslinkModeToString(value); }
        }

        public int ComplementaryReporterType
        {
            get
            {
                return (int) complementaryReporterType;
            }
            set
            {
                complementaryReporterType = (ComplementaryReporterType) value;
            }
        }

        public int NeucodeIntensityMode
        {
            get
            {
                return (int) neucodeIntensityMode;
            }
            set
            {
                neucodeIntensityMode = (NeucodeIntensityMode) value;
            }
        }

        public int EnzymeModeFirstSearch
        {
            get
            {
                return (int) enzymeModeFirstSearch;
            }
            set
            {
                enzymeModeFirstSearch = (EnzymeMode) value;
            }
        }

        /// <summary>
        /// For NeuCode runs this is the number of nominal-mass groups from GetNeucodeLabels, cast
        /// to byte; otherwise the multiplicity field.
        /// </summary>
        public byte Multiplicity
        {
            get
            {
                return Equals(lcmsRunType, LcmsRunTypes.neuCode) ? (byte) GetNeucodeLabels().Length : multiplicity;
            }
        }

        /// <summary>
        /// When enabled, yields multiModifications minus any name also listed in
        /// variableModifications, in the original order. For example, multi {A, B} and variable {B}
        /// give {A}.
        /// </summary>
        public string[] MultiModifications
        {
            get
            {
                if (!useMultiModification)
                {
                    return new string[0];
                }
                // new HashSet throws ArgumentNullException if variableModifications is null, so
                // the property needs it set whenever useMultiModification is true.
                HashSet<string> varMods = new HashSet<string>(variableModifications);
                List<string> l = new List<string>();
                foreach (string mod in multiModifications)
                {
                    if (!varMods.Contains(mod))
                    {
                        l.Add(mod);
                    }
                }
                return l.ToArray();
            }
        }

        public EnzymeMode enzymeMode;
        public EnzymeMode enzymeModeFirstSearch;

        /// <summary>
        /// NeuCode handling throughout this class compares this field against LcmsRunTypes.neuCode
        /// with Equals.
        /// </summary>
        public LcmsRunType lcmsRunType = LcmsRunTypes.standard;

        public LfqMode lfqMode = Lfq.LfqMode.None;

        public ComplementaryReporterType complementaryReporterType;

        public NeucodeIntensityMode neucodeIntensityMode = Neucode.NeucodeIntensityMode.MaxElution;

        /// <summary>
        /// Collects the union of every configured enzyme's special residues; duplicates collapse,
        /// and the set's enumeration order is not defined. The returned object is the HashSet
        /// itself, typed as IEnumerable.
        /// </summary>
        public IEnumerable<char> SpecialAas
        {
            get
            {
                HashSet<char> specials = new HashSet<char>();
                foreach (string name in enzymes)
                {
                    Enzyme enzyme = Tables.Enzymes[name];
                    string aas = enzyme.GetSpecialAas();
                    for (int i = 0; i < aas.Length; i++)
                    {
                        char c = aas[i];
                        specials.Add(c);
                    }
                }
                return specials;
            }
        }

        #endregion // Basic/GroupParams

        #region Untersucht

        #region Main

        /// <summary>
        /// vals repeats these defaults in its third arguments, so a default changed here has to be
        /// changed there as well.
        /// </summary>
        public int maxCharge = 7;
        public int minPeakLen = 2;
        public bool useMs1Centroids = true;

        public bool useMs2Centroids = true;

        public bool cutPeaks = true;

        public int gapScans = 1;

        public double minTime = Double.NaN;

        public double maxTime = Double.NaN;

        /// <summary>
        /// GetMatchType accepts only the four exact spellings used in its switch; any other stored
        /// string makes it throw.
        /// </summary>
        public string matchType = "MatchFromAndTo";

        public double centroidMatchTol = 7.5;

        public bool centroidMatchTolInPpm = true;

        public double centroidHalfWidth = 7.5;

        public bool centroidHalfWidthInPpm = true;

        public double valleyFactor = 1.4;

        public double isotopeValleyFactor = 1.4;

        public bool advancedPeakSplitting = true;

        public double intensityThreshold = 500;

        #endregion // Main

        #endregion // Untersucht

        #region oben

        /// <summary>
        /// Matching is case-sensitive and has no fallback, unlike StringToCrosslinkMode, which
        /// lowercases and falls back to a default mode.
        /// </summary>
        public MatchType GetMatchType()
        {
            switch (matchType)
            {
                case "NoMatching":
                    return MatchType.NoMatching;
                case "MatchFrom":
                    return MatchType.MatchFrom;
                case "MatchTo":
                    return MatchType.MatchTo;
                case "MatchFromAndTo":
                    return MatchType.MatchFromAndTo;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The exact inverse of GetMatchType, so a value written here always reads back as the same
        /// MatchType.
        /// </summary>
        public void SetMatchType(MatchType type)
        {
            switch (type)
            {
                case MatchType.NoMatching:
                    matchType = "NoMatching";
                    break;
                case MatchType.MatchFrom:
                    matchType = "MatchFrom";
                    break;
                case MatchType.MatchTo:
                    matchType = "MatchTo";
                    break;
                case MatchType.MatchFromAndTo:
                    matchType = "MatchFromAndTo";
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        #endregion // oben

        /// <summary>
        /// Each entry gives a parameter name, the name of a member of this class as its second
        /// argument and, for some, a default. The constructor keys map by Name. The first and
        /// second names can differ, as with matchLibraryFile and matchLibraryFromFile.
        /// </summary>
        internal readonly List<InputParameter> vals = new List<InputParameter>
        {
            // Main page
            new InputParameter<int>("msInstrument", "MsInstrument"),
            new InputParameter<int>("maxCharge", "maxCharge", 7),
            new InputParameter<int>("minPeakLen", "minPeakLen", 2),
            new InputParameter<bool>("useMs1Centroids", "useMs1Centroids", true),
            new InputParameter<bool>("useMs2Centroids", "useMs2Centroids", true),
            new InputParameter<bool>("cutPeaks", "cutPeaks", true),
            new InputParameter<int>("gapScans", "gapScans", 1),
            new InputParameter<double>("minTime", "minTime", double.NaN),
            new InputParameter<double>("maxTime", "maxTime", double.NaN),
            new InputParameter<string>("matchType", "matchType", "MatchFromAndTo"),
            new InputParameter<int>("intensityDetermination", "IntensityDetermination"),
            new InputParameter<double>("centroidMatchTol", "centroidMatchTol", 7.5),
            new InputParameter<bool>("centroidMatchTolInPpm", "centroidMatchTolInPpm", true),
            new InputParameter<double>("centroidHalfWidth", "centroidHalfWidth", 7.5),
            new InputParameter<bool>("centroidHalfWidthInPpm", "centroidHalfWidthInPpm", true),
            new InputParameter<double>("valleyFactor", "valleyFactor", 1.4),
            new InputParameter<double>("isotopeValleyFactor", "isotopeValleyFactor", 1.4),
            new InputParameter<bool>("advancedPeakSplitting", "advancedPeakSplitting", true),
            new InputParameter<double>("intensityThreshold", "intensityThreshold", 500),
            new InputParameter<string[]>("labelMods", "labelMods"),
            new InputParameter<string>("lcmsRunType", "LcMsRunType"),
            new InputParameter<bool>("reQuantify", "reQuantify"),

            // LFQ settings
            new InputParameter<int>("lfqMode", "LfqMode"),
            new InputParameter<bool>("lfqSkipNorm", "lfqSkipNorm"),
            new InputParameter<int>("lfqMinEdgesPerNode", "lfqMinEdgesPerNode", 3),
            new InputParameter<int>("lfqAvEdgesPerNode", "lfqAvEdgesPerNode", 6),
            new InputParameter<int>("lfqMaxFeatures", "lfqMaxFeatures", 1000),

            new InputParameter<double>("neucodeMaxPpm", "neucodeMaxPpm", 2.0) ,
            new InputParameter<double>("neucodeResolution", "neucodeResolution", 10) ,
            new InputParameter<bool>("neucodeResolutionInMda", "neucodeResolutionInMda", true) ,
            new InputParameter<bool>("neucodeInSilicoLowRes", "neucodeInSilicoLowRes", true) ,

            new InputParameter<bool>("fastLfq", "fastLfq", true) ,
            new InputParameter<bool>("lfqRestrictFeatures", "lfqRestrictFeatures"),
            new InputParameter<int>("lfqMinRatioCount", "lfqMinRatioCount", 2),

            // PTMs
            new InputParameter<int>("maxLabeledAa", "maxLabeledAa"),
            new InputParameter<int>("maxNmods", "maxNmods"),

            // Global identification parameters

            new InputParameter<int>("maxMissedCleavages", "maxMissedCleavages", 2),
            new InputParameter<byte>("multiplicity", "multiplicity"),

            new InputParameter<int>("enzymeMode", "EnzymeMode"),
            new InputParameter<int>("complementaryReporterType", "ComplementaryReporterType"),
            new InputParameter<int>("neucodeIntensityMode", "NeucodeIntensityMode"),

            new InputParameter<string[]>("fixedModifications", "fixedModifications", new[]{"Carbamidomethyl (C)"}),

            new InputParameter<string[]>("enzymes", "enzymes"),
            new InputParameter<string[]>("enzymesFirstSearch", "enzymesFirstSearch"),
            new InputParameter<int>("enzymeModeFirstSearch", "EnzymeModeFirstSearch"),
            new InputParameter<bool>("useEnzymeFirstSearch", "useEnzymeFirstSearch"),
            new InputParameter<bool>("useVariableModificationsFirstSearch", "useVariableModificationsFirstSearch"),
            new InputParameter<string[]>("variableModifications", "variableModifications"),

            new InputParameter<bool>("useMultiModification", "useMultiModification"),
            new InputParameter<string[]>("multiModifications", "multiModifications", new string[]{}),


            new InputParameter<string[]>("isobaricLabels", "isobaricLabels"),
            new InputParameter<string[]>("neucodeLabels", "neucodeLabels", new string[]{}),
            
            new InputParameter<string[]>("variableModificationsFirstSearch", "variableModificationsFirstSearch"),
            new InputParameter<bool>("hasAdditionalVariableModifications", "hasAdditionalVariableModifications"),
            new InputParameter<string[][]>("additionalVariableModifications", "additionalVariableModifications"),
            new InputParameter<string[][]>("additionalVariableModificationProteins", "additionalVariableModificationProteins"),

            // Advanced HCD/CID identification parameters
            new InputParameter<bool>("doMassFiltering", "doMassFiltering", true),
            new InputParameter<double>("firstSearchTol", "firstSearchTol", 20.0),
            new InputParameter<double>("mainSearchTol", "mainSearchTol", 4.5),
            new InputParameter<bool>("searchTolInPpm", "searchTolInPpm", true),

            new InputParameter<double>("isotopeMatchTol", "isotopeMatchTol", 2.0),
            new InputParameter<bool>("isotopeMatchTolInPpm", "isotopeMatchTolInPpm", true),
            
            new InputParameter<double>("isotopeTimeCorrelation", "isotopeTimeCorrelation", 0.6),
            new InputParameter<double>("theorIsotopeCorrelation", "theorIsotopeCorrelation", 0.6),
            new InputParameter<bool>("checkMassDeficit", "checkMassDeficit", true),

            new InputParameter<bool>("recalibrationInPpm", "recalibrationInPpm", true),
            new InputParameter<bool>("intensityDependentCalibration", "intensityDependentCalibration", true),
            new InputParameter<double>("minScoreForCalibration", "minScoreForCalibration", 70.0),


            new InputParameter<bool>("matchLibraryFile", "matchLibraryFromFile"),
            new InputParameter<string>("libraryFile", "libraryFile"),
            new InputParameter<double>("matchLibraryMassTolPpm", "matchLibraryMassTolPpm"),
            new InputParameter<double>("matchLibraryTimeTolMin", "matchLibraryTimeTolMin"),
            new InputParameter<double>("matchLabelTimeTolMin", "matchLabelTimeTolMin"),

            new InputParameter<double>("reporterMassTolerance", "reporterMassTolerance"),
            new InputParameter<double>("reporterPif", "reporterPif", 0.75),
            new InputParameter<bool>("filterPif", "filterPif"),
            new InputParameter<double>("reporterFraction", "reporterFraction"),
            new InputParameter<double>("reporterBasePeakRatio", "reporterBasePeakRatio"),
            new InputParameter<int>("timsHalfWidth", "timsHalfWidth"),
            new InputParameter<int>("timsStep", "timsStep"),
            new InputParameter<double>("timsResolution", "timsResolution"),
            new InputParameter<double>("timsMinMsmsIntensity", "timsMinMsmsIntensity", 1.5),
            new InputParameter<bool>("timsRemovePrecursor", "timsRemovePrecursor", true),
            new InputParameter<bool>("timsIsobaricLabels", "timsIsobaricLabels"),
            new InputParameter<bool>("timsCollapseMsms", "timsCollapseMsms", true),

            new InputParameter<bool>("crosslinkSearch", "crosslinkSearch"),
            new InputParameter<string>("crossLinker", "crossLinker"),
            new InputParameter<int>("minPepLenXl", "minPepLenXl"),
            new InputParameter<int>("minMatchXl", "minMatchXl"),
            new InputParameter<int>("minPairedPepLenXl", "minPairedPepLenXl", 6),
            new InputParameter<bool>("crosslinkOnlyIntraProtein", "crosslinkOnlyIntraProtein"),
            new InputParameter<int>("crosslinkMaxMonoUnsaturated", "crosslinkMaxMonoUnsaturated"),
            new InputParameter<int>("crosslinkMaxMonoSaturated", "crosslinkMaxMonoSaturated"),
            new InputParameter<int>("crosslinkMaxDiUnsaturated", "crosslinkMaxDiUnsaturated"),
            new InputParameter<int>("crosslinkMaxDiSaturated", "crosslinkMaxDiSaturated"),
            new InputParameter<bool>("crosslinkUseSeparateFasta", "crosslinkUseSeparateFasta"),
            new InputParameter<string[]>("crosslinkCleaveModifications", "crosslinkCleaveModifications"),
            new InputParameter<FastaFileInfo[]>("crosslinkFastaFiles", "crosslinkFastaFiles", new FastaFileInfo[]{}),
            new InputParameter<string>("crosslinkMode", "crosslinkMode", "PeptidesWithCleavedLinker"),
        };

        /// <summary>
        /// Writes the enum member's exact name; an undefined enum value throws.
        /// </summary>
        private static string CrosslinkModeToString(CrosslinkMode b)
        {
            switch (b)
            {
                case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
                    return "PeptidesWithModXPeptidesWithMod";
                case CrosslinkMode.PeptidesWithModXIdentifiedProteins:
                    return "PeptidesWithModXIdentifiedProteins";
                case CrosslinkMode.PeptidesWithModXAllProteins:
                    return "PeptidesWithModXAllProteins";
                case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                    return "IdentifiedProteinsXIdentifiedProteins";
                case CrosslinkMode.IdentifiedProteinsXAllProteins:
                    return "IdentifiedProteinsXAllProteins";
                case CrosslinkMode.AllProteinsXAllProteins:
                    return "AllProteinsXAllProteins";
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Compares after ToLower, so any casing matches: "AllProteinsXallProteins" gives
        /// AllProteinsXAllProteins. An unknown string silently gives
        /// PeptidesWithModXPeptidesWithMod, and a null string throws on the ToLower call.
        /// </summary>
        internal static CrosslinkMode StringToCrosslinkMode(string b)
        {
            switch (b.ToLower())
            {
                case "peptideswithmodxpeptideswithmod":
                    return CrosslinkMode.PeptidesWithModXPeptidesWithMod;
                case "peptideswithmodxidentifiedproteins":
                    return CrosslinkMode.PeptidesWithModXIdentifiedProteins;
                case "peptideswithmodxallproteins":
                    return CrosslinkMode.PeptidesWithModXAllProteins;
                case "identifiedproteinsxidentifiedproteins":
                    return CrosslinkMode.IdentifiedProteinsXIdentifiedProteins;
                case "identifiedproteinsxallproteins":
                    return CrosslinkMode.IdentifiedProteinsXAllProteins;
                case "allproteinsxallproteins":
                    return CrosslinkMode.AllProteinsXAllProteins;
                default:
                    return CrosslinkMode.PeptidesWithModXPeptidesWithMod;
            }
        }

        /// <summary>
        /// Flattens the groups in order: lighter nominal-mass groups come first, and within a group
        /// names run in ascending DeltaMass.
        /// </summary>
        public string[] GetNeucodeLabelsConsecutive()
        {
            return ArrayUtils.Concat(GetNeucodeLabels());
        }

        /// <summary>
        /// Groups NeuCode labels by DeltaMass rounded to an integer (Math.Round's default rounds
        /// halves to even), sorts the groups by that key, and sorts names inside each group by
        /// exact DeltaMass. With deltas 8.050, 4.025 and 8.014, the keys 8, 4 and 8 give [[4.025
        /// label], [8.014 label, 8.050 label]].
        /// </summary>
        public string[][] GetNeucodeLabels()
        {
            Dictionary<int, List<Modification>> dict = new Dictionary<int, List<Modification>>();

            foreach (string neucodeLabel in this.neucodeLabels)
            {
                Modification mod = Tables.Modifications[neucodeLabel];
                int massKey = (int)Math.Round(mod.DeltaMass);
                if (!dict.ContainsKey(massKey))
                {
                    dict.Add(massKey, new List<Modification>());
                }
                dict[massKey].Add(mod);
            }

            // The dictionary's key order is not defined, so the sort makes group i the i-th
            // lightest nominal mass; GetLabels and GetSpecialMods rely on that index.
            int[] keys = dict.Keys.ToArray();
            Array.Sort(keys);

            string[][] neucodeLabels = new string[keys.Length][];
            for (int i = 0; i < neucodeLabels.Length; i++)
            {
                List<Modification> mods = dict[keys[i]];
                double[] masses = new double[mods.Count];
                for (int j = 0; j < masses.Length; j++)
                {
                    masses[j] = mods[j].DeltaMass;
                }
                // ArrayUtils.Order supplies the index order that sorts the masses, and the names
                // are read out in that order.
                int[] order = ArrayUtils.Order(masses);
                string[] n = new string[order.Length];
                for (int j = 0; j < n.Length; j++)
                {
                    n[j] = mods[order[j]].Name;
                }
                neucodeLabels[i] = n;
            }

            return neucodeLabels;
        }

        /// <summary>
        /// In NeuCode runs each mass group collapses into one synthetic label
        /// "Mass:&lt;aa&gt;:&lt;average delta&gt;:&lt;group index&gt;"; otherwise labelMods is
        /// split on ';'.
        /// </summary>
        public string[][] GetLabels()
        {
            string[][] labels;
        
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode))
            {
                string[][] labels0 = GetNeucodeLabels();
                string[][] labels1 = new string[labels0.Length][];
                for (int i = 0; i < labels0.Length; i++)
                {
                    // Reduce keeps the middle one or two names of the group, so the averaged mass
                    // comes from those and not from the whole group. A group of 4 averages its 2nd
                    // and 3rd labels.
                    string[] reducedLabels = Reduce(labels0[i]);
                    // The residue comes from the first reduced label's first site, so all labels
                    // in a group are assumed to share that residue.
                    char aa = Tables.Modifications[reducedLabels[0]].GetAaAt(0);
                    double mass = CalcAvMass(reducedLabels);
                    string mod = "Mass:" + aa + ":" + mass + ":" + (i);
                    labels1[i] = new[] { mod };
    }
                return labels1;
            }
         
            // Throws if labelMods is null in a non-NeuCode run.
            labels = new string[labelMods.Length][];
            for (int i = 0; i < labels.Length; i++)
            {
                // The length check matters because "".Split(';') returns one empty string, which
                // would be looked up as a modification name; an unlabeled state must give an empty
                // array.
                labels[i] = labelMods[i].Length > 0 ? labelMods[i].Split(';') : new string[0];
            }
            return labels;
        }

        /// <summary>
        /// Same branching and naming as GetLabels, but builds label objects. In NeuCode runs the
        /// composition is the averaged formula from GetAvComp, and the name string is identical to
        /// the one GetLabels produces for the same group.
        /// </summary>
        public LabelModification[][] GetLmods()
        {
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode))
            {
                string[][] labels0 = GetNeucodeLabels();
                LabelModification[][] lMods = new LabelModification[labels0.Length][];
                for (int i = 0; i < lMods.Length; i++)
                {
                    string[] reducedLabels = Reduce(labels0[i]);
                    char aa = Tables.Modifications[reducedLabels[0]].GetAaAt(0);
                    string formula = GetAvComp(reducedLabels);
                    double mass = CalcAvMass(reducedLabels);
                    string mod = "Mass:" + aa + ":" + mass + ":" + i;
                    lMods[i] = new LabelModification[] { new AminoAcidLabel(mod, formula, aa) };
                }
                return lMods;
            }
            LabelModification[][] labels = new LabelModification[labelMods.Length][];
            for (int i = 0; i < labels.Length; i++)
            {
                string[] split = labelMods[i].Length > 0 ? labelMods[i].Split(';') : new string[0];
                labels[i] = GetLmods(split);
            }
            return labels;
        }

        /// <summary>
        /// The label modifications of the given label names: internal mods become amino-acid
        /// labels and terminal mods become terminal labels.
        /// </summary>
        public static LabelModification[] GetLmods(string[] split)
        {
            // The output is parallel to split: labels[j] belongs to split[j].
            LabelModification[] labels = new LabelModification[split.Length];
            for (int j = 0; j < labels.Length; j++)
            {
                Modification mod = Tables.Modifications[split[j]];
                // Any modification that is not internal goes to the terminal branch; which
                // terminus is decided by passing IsNterminal on.
                if (mod.IsInternal)
                {
                    labels[j] = new AminoAcidLabel(mod.Name, mod.GetFormula(), mod.GetAaAt(0));
                }
                else
                {
                    labels[j] = new TerminalLabel(mod.Name, mod.GetFormula(), mod.IsNterminal);
                }
            }
            return labels;
        }

        /// <summary>
        /// Keeps variable modifications that are internal and list at least one site residue, in
        /// their configured order.
        /// </summary>
        public Modification[] GetInternalModifications()
        {
            List<Modification> l = new List<Modification>();
            foreach (string s in variableModifications)
            {
                Modification mod = Tables.Modifications[s];
                // AaCount of zero or less excludes the mod even when IsInternal is true, since it
                // has no residue to attach to.
                if (mod.AaCount <= 0 || !mod.IsInternal)
                {
                    continue;
                }
                l.Add(mod);
            }
            return l.ToArray();
        }

        /// <summary>
        /// This and GetCtermStepModifications filter variableModifications by the matching step
        /// flag, keeping the configured order.
        /// </summary>
        public Modification[] GetNtermStepModifications()
        {
            List<Modification> l = new List<Modification>();
            foreach (string s in variableModifications)
            {
                Modification mod = Tables.Modifications[s];
                if (!mod.IsNterminalStep)
                {
                    continue;
                }
                l.Add(mod);
            }
            return l.ToArray();
        }

        public Modification[] GetCtermStepModifications()
        {
            List<Modification> l = new List<Modification>();
            foreach (string s in variableModifications)
            {
                Modification mod = Tables.Modifications[s];
                if (!mod.IsCterminalStep)
                {
                    continue;
                }
                l.Add(mod);
            }
            return l.ToArray();
        }

        /// <summary>
        /// The residue letters of GetLabeledAAs, in that method's order.
        /// </summary>
        public char[] GetCharLabeledAAs()
        {
            AminoAcid[] laas = GetLabeledAAs();
            char[] res = new char[laas.Length];
            for (int i = 0; i < laas.Length; i++)
            {
                res[i] = laas[i].Letter;
            }
            return res;
        }

        /// <summary>
        /// Scans label states 0 to multiplicity-1 using the multiplicity field, not the
        /// Multiplicity property, so a field larger than the number of label states makes the index
        /// throw.
        /// </summary>
        private AminoAcid[] GetLabeledAAs()
        {
            HashSet<AminoAcid> specificityAas = new HashSet<AminoAcid>();
            for (int j = 0; j < multiplicity; j++)
            {
                // GetLabels() is rebuilt on every pass of the outer loop; the result stays the
                // same as long as the fields do not change meanwhile.
                foreach (string s in GetLabels()[j])
                {
                    AminoAcid aa = LabelModification.GetAminoAcidFromLabel(s);
                    if (specificityAas.Contains(aa))
                    {
                        continue;
                    }
                    specificityAas.Add(aa);
                }
            }
            // The HashSet removes duplicates, but its order is not defined, so callers get no
            // particular residue order.
            return specificityAas.ToArray();
        }

        public AminoAcid[] GetAllAas()
        {
            return MolUtil.CalcAllAas(GetLabels());
        }

        /// <summary>
        /// Builds one Modification2 per label name of state ind. GetLabels() is called on every
        /// access, so each element recomputes the full label table.
        /// </summary>
        public Modification2[] GetModificationsByLabels(int ind)
        {
            Modification2[] mods = new Modification2[GetLabels()[ind].Length];
            for (int i = 0; i < GetLabels()[ind].Length; i++)
            {
                mods[i] = new Modification2(GetLabels()[ind][i]);
            }
            return mods;
        }

        /// <summary>
        /// Assembles search-engine settings. The first search is a narrowed version of the main
        /// one: it uses restricted variable modifications, optional first-search enzymes,
        /// first-search FASTA files, at most 2 modifications per peptide, firstSearchTol, 60 peaks,
        /// a mass cap of 4000, and no decoys, variation, multi-modifications or additional
        /// modifications.
        /// </summary>
        public AndromedaParams GetSearchEngineParams(bool firstSearch, MaxQuantParams mqpar)
        {
            string[] variableModifications = this.variableModifications;
            if (firstSearch)
            {
                // The test reads the main-search enzymeMode even when useEnzymeFirstSearch later
                // swaps in enzymeModeFirstSearch. If that mode is not Specific, the first search
                // gets no variable modifications at all, whatever
                // useVariableModificationsFirstSearch says.
                if (this.enzymeMode != BaseLibS.Mol.EnzymeMode.Specific)
                {
                    variableModifications = new string[0];
                }
                else if (useVariableModificationsFirstSearch)
                {
                    variableModifications = variableModificationsFirstSearch;
                }
            }
            string[] enzymes = this.enzymes;
            EnzymeMode enzymeMode = this.enzymeMode;
            // Enzymes and enzyme mode are swapped together, so the first search never mixes
            // main-search enzymes with the first-search mode.
            if (firstSearch && useEnzymeFirstSearch)
            {
                enzymes = enzymesFirstSearch;
                enzymeMode = enzymeModeFirstSearch;
            }

            FastaFileInfo[] fastaFiles = mqpar.FastaFiles;
            FastaFileInfo[] fastaFilesProteogenomics = mqpar.FastaFilesProteogenomics;
            if (firstSearch)
            {
                fastaFiles = mqpar.FastaFilesFirstSearch;
                // Proteogenomic FASTA files are left out of the first search completely.
                fastaFilesProteogenomics = new FastaFileInfo[0];
            }

            int maxNmods = this.maxNmods;
            if (firstSearch)
            {
                // Caps the count but never raises it: 5 becomes 2, while 1 stays 1.
                maxNmods = Math.Min(2, maxNmods);
            }

            // Holds mainSearchTol or firstSearchTol; its unit follows ms2ToleranceInPpm, whatever
            // the variable name says.
            double ms2ToleranceInDa = mainSearchTol;
            if (firstSearch)
            {
                ms2ToleranceInDa = firstSearchTol;
            }

            bool ms2ToleranceInPpm = searchTolInPpm;
            // Runs after the first-search choice, so NeuCode runs use 100 ppm in both searches
            // regardless of the configured tolerances and unit.
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode))
            {
                ms2ToleranceInDa = 100;
                ms2ToleranceInPpm = true;
            }

            int numPeaks = mqpar.mainSearchMaxCombinations;
            if (firstSearch)
            {
                numPeaks = 60;
            }

            // A configured maximum of 4600 becomes 4000 in the first search; 3000 stays 3000.
            double maxPeptideMass = mqpar.maxPeptideMass;
            if (firstSearch)
            {
                maxPeptideMass = Math.Min(4000, maxPeptideMass);
            }

            // Both searches use the same fixed modifications. In reporter-ion runs this goes
            // through GetIsobaricLabels, so invalid isobaric labels throw here.
            string[] fixedModifications = GetSearchFixedModifications();

            DecoyMode decoyMode = mqpar.DecoyMode;
            if (firstSearch)
            {
                decoyMode = DecoyMode.None;
            }

            VariationMode variationMode = mqpar.variationMode;
            if (firstSearch)
            {
                variationMode = VariationMode.None;
            }
            // Arguments are positional, so their order must match the AndromedaParams constructor
            // exactly.
            return new AndromedaParams(
                enzymes,
                enzymeMode,
                mqpar.independentEnzymes,
                maxMissedCleavages,
                variableModifications,
                firstSearch ? new string[0] : MultiModifications,
                fixedModifications,
                fastaFiles,
                fastaFilesProteogenomics,
                decoyMode,
                mqpar.includeContamiants,
                mqpar.SpecialAas,
                ms2ToleranceInDa, 
                ms2ToleranceInPpm,
                numPeaks, 
                hasAdditionalVariableModifications && !firstSearch,
                firstSearch ? new string[0][] : additionalVariableModifications,
                firstSearch ? new string[0][] : additionalVariableModificationProteins,
                maxPeptideMass,
                maxNmods,
                mqpar.minPeptideLengthForUnspecificSearch,
                mqpar.maxPeptideLengthForUnspecificSearch,
                maxCharge, variationMode,
                mqpar.variationParseRule,
                mqpar.disableMd5,
                crossLinker,
                mqpar.andromedaCacheSize,
                mqpar.connected,
                mqpar.connectedScore0,
                mqpar.connectedScore1,
                mqpar.connectedScore2,
                mqpar.cacheBinInds,
                mqpar.etdIncludeB,
                mqpar.intensityPredictionsFile
            );
        }

        /// <summary>
        /// True for any run type that is a ReporterIon; for timsDda it depends on
        /// timsIsobaricLabels; every other type gives false.
        /// </summary>
        public bool IsReporterIon()
        {
            if (lcmsRunType is ReporterIon)
            {
                return true;
            }
            if (Equals(lcmsRunType, LcmsRunTypes.timsDda))
            {
                return timsIsobaricLabels;
            }
            return false;
        }

        /// <summary>
        /// Only NeuCode runs get entries. Group i maps to key 65535 - i - 1, so groups 0 and 1 get
        /// 65534 and 65533. The value wraps group i's single synthetic label from GetLabels.
        /// </summary>
        public Dictionary<ushort, Modification2> GetSpecialMods()
        {
            Dictionary<ushort, Modification2> specialMods = new Dictionary<ushort, Modification2>();
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode))
            {
                string[][] labels = GetLabels();
                for (int i = 0; i < labels.Length; i++)
                {
                    ushort key = (ushort) (65535 - i - 1);
                    specialMods.Add(key, new Modification2(labels[i][0]));
                }
            }
            return specialMods;
        }

        /// <summary>
        /// Indexes internal variable modifications by residue. A mod with sites S, T and Y appears
        /// under each of the three keys, and lists follow the order of variableModifications.
        /// </summary>
        public Dictionary<char, Modification[]> GetInternalVariableModifications()
        {
            Dictionary<char, List<Modification>> dict = new Dictionary<char, List<Modification>>();
            foreach (Modification mod in GetInternalModifications())
            {
                for (int j = 0; j < mod.AaCount; j++)
                {
                    char aa = mod.GetAaAt(j);
                    if (!dict.ContainsKey(aa))
                    {
                        dict.Add(aa, new List<Modification>());
                    }
                    dict[aa].Add(mod);
                }
            }
            // Copies into arrays so callers get fixed-size values instead of the working lists.
            Dictionary<char, Modification[]> dict2 = new Dictionary<char, Modification[]>();
            foreach (KeyValuePair<char, List<Modification>> pair in dict)
            {
                dict2.Add(pair.Key, pair.Value.ToArray());
            }
            return dict2;
        }

        /// <summary>
        /// Mirrors the non-NeuCode path of GetLabels: each state's names are joined with ';', so a
        /// round trip keeps the names only if none of them contains ';'.
        /// </summary>
        public void SetLabels(string[][] val)
        {
            labelMods = new string[val.Length];
            for (int i = 0; i < labelMods.Length; i++)
            {
                labelMods[i] = StringUtils.Concat(";", val[i]);
            }
        }

        /// <summary>
        /// Maps each site residue of every fixed modification to that modification's DeltaMass.
        /// </summary>
        public Dictionary<char, double> GetFixedModificationMasses()
        {
            Dictionary<char, double> massDict = new Dictionary<char, double>();
            foreach (string name in fixedModifications)
            {
                Modification mod = Tables.Modifications[name];
                double mass = mod.DeltaMass;
                for (int k = 0; k < mod.AaCount; k++)
                {
                    // Dictionary.Add throws ArgumentException if two fixed modifications, or one
                    // listed twice, target the same residue.
                    massDict.Add(mod.GetAaAt(k), mass);
                }
            }
            return massDict;
        }

        /// <summary>
        /// Returns the distinct reporter masses with one proton added, or null if GetIsobaricLabels
        /// throws for any reason.
        /// </summary>
        public double[] GetIsobaricLabelMasses()
        {
            try
            {
                double[] allMasses;
                string[] allSpecificities;
                Modification[][] representativeMods;
                double[,] correction;
                GetIsobaricLabels(out allMasses, out allSpecificities, out representativeMods, out correction);
                return allMasses;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the isobaric labels and arranges them in a grid, with rows as distinct
        /// reporter masses and columns as distinct specificities. As outputs it gives the
        /// proton-shifted reporter masses, the sorted specificities, one representative row per
        /// distinct delta-mass pattern, and the reporter correction matrix.
        /// </summary>
        public Modification[,] GetIsobaricLabels(out double[] allMasses, out string[] allSpecificities, out Modification[][] representativeMods, out double[,] correction)
        {
            Modification[] labels = Tables.ToModifications(isobaricLabels);
            string[] specificities = new string[labels.Length];
            double[] masses = new double[labels.Length];
            for (int j = 0; j < labels.Length; j++)
            {
                Modification label = labels[j];
                // A label must be positioned anywhere, at any N-terminus or at any C-terminus; any
                // other position rejects the whole set.
                if (label.Position != ModificationPosition.anywhere && label.Position != ModificationPosition.anyNterm && label.Position != ModificationPosition.anyCterm)
                {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                // Exactly one site with exactly one diagnostic peak is required, because
                // GetReporterMass and GetSpecificity read only Sites[0] and its first diagnostic
                // entry.
                if (label.Sites.Length != 1)
                {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                ModificationSite reporterSignature = label.Sites[0];
                if (reporterSignature.diagnostic_collection.Length != 1)
                {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                specificities[j] = GetSpecificity(label);
                // A null neutral-loss collection and an empty one are both accepted; any loss
                // entry rejects the label.
                if (reporterSignature.neutralloss_collection != null && reporterSignature.neutralloss_collection.Length != 0)
                {
                    throw new Exception("Illegal isobaric label: " + label.Name);
                }
                masses[j] = GetReporterMass(label);
            }
            allSpecificities = ArrayUtils.UniqueValues(specificities);
            allMasses = ArrayUtils.UniqueValues(masses);
            if (allMasses.Length == 0)
            {
                throw new Exception("No reporter masses have been selected.");
            }
            // The grid must be complete. Six reporter masses on two specificities, for example K
            // and -N, need exactly 12 labels. A duplicated cell with another one missing passes
            // this count, but the null check below catches it.
            if (allSpecificities.Length * allMasses.Length != labels.Length)
            {
                throw new Exception("Illegal isobaric labels.");
            }
            // Column order is the ordinal sort of specificities, so "-C" and "-N" come before
            // residue letters, because '-' sorts below letters.
            Modification[,] labels2 = new Modification[allMasses.Length, allSpecificities.Length];
            foreach (Modification label in labels)
            {
                string specificity = GetSpecificity(label);
                double mass = GetReporterMass(label);
                // BinarySearch finds each cell because UniqueValues returns sorted arrays (strings
                // ordinally, as searched here). Both lookups use the values read from each label above.
                int i = Array.BinarySearch(allMasses, mass);
                int j = Array.BinarySearch(allSpecificities, specificity, StringComparer.Ordinal);
                labels2[i, j] = label;
            }
            // The outer loop walks columns and the inner loop walks rows. Every cell must be
            // filled, and every label in a column must have a DeltaMass within 0.1 of row 0's: for
            // example 229.163 and 229.169 pass, while 229.16 and 230.17 fail.
            for (int i = 0; i < labels2.GetLength(1); i++)
            {
                for (int j = 0; j < labels2.GetLength(0); j++)
                {
                    if (labels2[j, i] == null)
                    {
                        throw new Exception("Illegal isobaric labels.");
                    }
                    if (j > 0)
                    {
                        if (Math.Abs(labels2[j, i].DeltaMass - labels2[0, i].DeltaMass) > 0.1)
                        {
                            throw new Exception("Illegal isobaric labels.");
                        }
                    }
                }
            }
            // The proton is added only after the grid is built, because the BinarySearch calls
            // above look up the raw diagnostic masses; shifting first would leave them unmatched.
            for (int i = 0; i < allMasses.Length; i++)
            {
                allMasses[i] += Molecule.massProton;
            }
            int[] nominalMasses = new int[allMasses.Length];
            for (int i = 0; i < nominalMasses.Length; i++)
            {
                // Truncation toward zero gives the nominal mass, for example 126.13 gives 126.
                // GetCorrection uses these nominal values to find neighbors 1 or 2 units away.
                nominalMasses[i] = (int) allMasses[i];
            }
            char[] nc = GetNc(labels2);
            representativeMods = CalcModificationBlocks(labels2);
            // The correction style for the whole set is taken from the label in cell [0, 0].
            correction = GetCorrection(labels2, nominalMasses, nc, labels2[0, 0].ReporterCorrectionType);
            return labels2;
        }

        /// <summary>
        /// Gives each row a letter for the correction matrix. If every row's column-0 name ends in
        /// C or N (case-insensitive), that last letter is used; otherwise every row gets 'C', so
        /// all rows can be neighbors.
        /// </summary>
        private static char[] GetNc(Modification[,] mods)
        {
            bool isNcMod = CalcIsNcMod(mods);
            char[] nc = new char[mods.GetLength(0)];
            for (int i = 0; i < nc.Length; i++)
            {
                if (isNcMod)
                {
                    string name = mods[i, 0].Name.ToUpper();
                    nc[i] = name[name.Length - 1];
                }
                else
                {
                    nc[i] = 'C';
                }
            }
            return nc;
        }

        /// <summary>
        /// A single row whose name ends in neither letter makes the result false; the grid always
        /// has at least one row, since an empty mass list throws earlier.
        /// </summary>
        private static bool CalcIsNcMod(Modification[,] mods)
        {
            for (int i = 0; i < mods.GetLength(0); i++)
            {
                string name = mods[i, 0].Name.ToUpper();
                if (!name.EndsWith("C") && !name.EndsWith("N"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Column i spreads label i's signal. The four impurity values are percentages divided by
        /// 100 and are placed in the rows of the labels 2 and 1 nominal units below and above label
        /// i that share its letter. The diagonal is the remaining fraction. A shift with no
        /// matching neighbor leaves its fraction out of the matrix.
        /// </summary>
        private static double[,] GetCorrection(Modification[,] mods, int[] nominalMasses, char[] nc, bool tmtLike)
        {
            int numLabels = mods.GetLength(0);
            double[,] correction = new double[numLabels, numLabels];
            for (int i = 0; i < numLabels; i++)
            {
                Modification mod = mods[i, 0];
                double cs1 = mod.ReporterCorrectionM2 / 100.0;
                double cs2 = mod.ReporterCorrectionM1 / 100.0;
                double cs4 = mod.ReporterCorrectionP1 / 100.0;
                double cs5 = mod.ReporterCorrectionP2 / 100.0;
                double x;
                // With M1 = 5 and P1 = 8, the TMT-like branch divides everything by 1.13, giving a
                // diagonal of 0.885, 0.0442 and 0.0708, which together sum to 1. The other branch
                // keeps 0.05 and 0.08 and sets the diagonal to 0.87.
                if (tmtLike)
                {
                    x = 1.0;
                    double sum = cs1 + cs2 + cs4 + cs5 + x;
                    x /= sum;
                    cs1 /= sum;
                    cs2 /= sum;
                    cs4 /= sum;
                    cs5 /= sum;
                }
                else
                {
                    x = 1.0 - cs1 - cs2 - cs4 - cs5;
                }
                // Nominal masses [126, 127, 127, 128] with letters C, N, C, N: for row 0 the +1
                // lookup finds indices 1 and 2, and GetCorrectIndex picks 2 because its letter
                // matches.
                int[] inds = ArrayUtils.IndicesOf(nominalMasses, nominalMasses[i] - 2);
                if (inds.Length > 0)
                {
                    int ind = GetCorrectIndex(inds, nc, nc[i]);
                    if (ind >= 0)
                    {
                        correction[ind, i] = cs1;
                    }
                }
                inds = ArrayUtils.IndicesOf(nominalMasses, nominalMasses[i] - 1);
                if (inds.Length > 0)
                {
                    int ind = GetCorrectIndex(inds, nc, nc[i]);
                    if (ind >= 0)
                    {
                        correction[ind, i] = cs2;
                    }
                }
                inds = ArrayUtils.IndicesOf(nominalMasses, nominalMasses[i] + 1);
                if (inds.Length > 0)
                {
                    int ind = GetCorrectIndex(inds, nc, nc[i]);
                    if (ind >= 0)
                    {
                        correction[ind, i] = cs4;
                    }
                }
                inds = ArrayUtils.IndicesOf(nominalMasses, nominalMasses[i] + 2);
                if (inds.Length > 0)
                {
                    int ind = GetCorrectIndex(inds, nc, nc[i]);
                    if (ind >= 0)
                    {
                        correction[ind, i] = cs5;
                    }
                }
                // Written last, so the diagonal always holds x even if a neighbor lookup returned
                // i itself.
                correction[i, i] = x;
            }
            return correction;
        }

        /// <summary>
        /// Returns the first candidate whose letter matches c, in the order of inds, or -1 so that
        /// the caller skips the entry.
        /// </summary>
        private static int GetCorrectIndex(int[] inds, char[] nc, char c)
        {
            foreach (int ind in inds)
            {
                if (nc[ind] == c)
                {
                    return ind;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds rows whose labels show the same delta-mass pattern across all specificities. Each
        /// cell's DeltaMass is replaced by its rank among the column's unique values, and the ranks
        /// are packed into one decimal code per row. The first row for each code is kept, and the
        /// kept rows are ordered by column-0 DeltaMass.
        /// </summary>
        private static Modification[][] CalcModificationBlocks(Modification[,] mods)
        {
            int[,] indsTmp = new int[mods.GetLength(0), mods.GetLength(1)];
            for (int k = 0; k < mods.GetLength(1); k++)
            {
                double[] deltaMasses = new double[mods.GetLength(0)];
                for (int j = 0; j < mods.GetLength(0); j++)
                {
                    deltaMasses[j] = mods[j, k].DeltaMass;
                }
                double[] uncommonMassDifferences = ArrayUtils.UniqueValues(deltaMasses);
                for (int i = 0; i < mods.GetLength(0); i++)
                {
                    indsTmp[i, k] = Array.BinarySearch(uncommonMassDifferences, deltaMasses[i]);
                }
            }
            int[] inds1 = new int[mods.GetLength(0)];
            for (int i = 0; i < mods.GetLength(0); i++)
            {
                for (int k = 0; k < mods.GetLength(1); k++)
                {
                    // With two columns, rank pairs (0,0), (0,0) and (1,1) give codes 0, 0 and 11,
                    // so rows 0 and 2 become the representatives.
                    inds1[i] += (int) Math.Pow(10, k) * indsTmp[i, k];
                }
            }
            int[] uci = ArrayUtils.UniqueValues(inds1);
            int[] inds2 = new int[mods.GetLength(0)];
            for (int i = 0; i < inds2.Length; i++)
            {
                inds2[i] = Array.BinarySearch(uci, inds1[i]);
            }
            // The HashSet keeps only the first row index for each distinct code, so later rows
            // with the same pattern are dropped.
            HashSet<int> hs = new HashSet<int>();
            List<int> l = new List<int>();
            for (int k = 0; k < inds2.Length; k++)
            {
                if (hs.Contains(inds2[k]))
                {
                    continue;
                }
                hs.Add(inds2[k]);
                l.Add(k);
            }
            double[] dms = new double[l.Count];
            for (int m = 0; m < dms.Length; m++)
            {
                dms[m] = mods[l[m], 0].DeltaMass;
            }
            // After reordering, element 0 has the smallest column-0 DeltaMass;
            // GetLightestReporterMods returns that row.
            int[] order = ArrayUtils.Order(dms);
            l = ArrayUtils.SubList(l, order);
            Modification[][] representativeMods = new Modification[l.Count][];
            for (int i = 0; i < l.Count; i++)
            {
                representativeMods[i] = new Modification[mods.GetLength(1)];
                for (int j = 0; j < mods.GetLength(1); j++)
                {
                    representativeMods[i][j] = mods[l[i], j];
                }
            }
            return representativeMods;
        }

        /// <summary>
        /// Safe to index at 0 only because GetIsobaricLabels has already checked for exactly one
        /// site and one diagnostic peak.
        /// </summary>
        private static double GetReporterMass(Modification label)
        {
            ModificationSite reporterSignature = label.Sites[0];
            return reporterSignature.diagnostic_collection[0].Mass;
        }

        /// <summary>
        /// Terminal labels give "-N" or "-C", and any other label gives its site residue as a
        /// one-character string, for example "K". These strings are the column keys of the grid.
        /// </summary>
        private static string GetSpecificity(Modification label)
        {
            switch (label.Position)
            {
                case ModificationPosition.anyNterm:
                    return "-N";
                case ModificationPosition.anyCterm:
                    return "-C";
                default:
                    ModificationSite reporterSignature = label.Sites[0];
                    return "" + reporterSignature.Aa;
            }
        }

        /// <summary>
        /// The representative row with the smallest column-0 delta mass, one modification per
        /// specificity; invalid isobaric labels throw through GetIsobaricLabels.
        /// </summary>
        public Modification[] GetLightestReporterMods()
        {
            Modification[][] representativeMods;
            double[] masses;
            string[] specificities;
            double[,] correction;
            GetIsobaricLabels(out masses, out specificities, out representativeMods, out correction);
            return representativeMods[0];
        }

        /// <summary>
        /// The fixed modifications the search uses: in reporter-ion runs with the lightest isobaric
        /// labels added.
        /// </summary>
        public string[] GetSearchFixedModifications()
        {
            // The configured fixed modifications come first and the reporter modifications follow;
            // exceptions from GetIsobaricLabels propagate to the caller.
            return IsReporterIon() ? ArrayUtils.Concat(fixedModifications, Modification.ToStrings(GetLightestReporterMods())) : fixedModifications;
        }

        /// <summary>
        /// True when any variable or multi modification has a site on a residue that some label of
        /// any state also targets; label states are taken from GetLabels, so NeuCode runs check
        /// their synthetic labels.
        /// </summary>
        public bool LabelsAndVarModsOverlap() 
        {
            HashSet<char> labeledAas = new HashSet<char>();
            foreach (string[] mods in GetLabels())
            {
                foreach (string mod in mods)
                {
                    Modification m = Tables.Modifications[mod];
                    for (int i = 0; i < m.AaCount; i++)
                    {
                        labeledAas.Add(m.GetAaAt(i));
                    }
                }
            }
            foreach (string mod in variableModifications)
            {
                Modification m = Tables.Modifications[mod];
                for (int i = 0; i < m.AaCount; i++)
                {
                    if (labeledAas.Contains(m.GetAaAt(i)))
                    {
                        return true;
                    }
                }
            }
            // MultiModifications already removes names that are also variable modifications, so
            // this loop adds only the extra ones.
            foreach (string mod in MultiModifications)
            {
                Modification m = Tables.Modifications[mod];
                for (int i = 0; i < m.AaCount; i++)
                {
                    if (labeledAas.Contains(m.GetAaAt(i)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
 
        /// <summary>
        /// A single label returns its own formula. Two labels are averaged atom by atom: the
        /// compositions are summed, an odd Cx or Hx count is evened by trading one such atom for
        /// its plain form while trading one N for Nx, and every count is halved. Any count still
        /// odd throws.
        /// </summary>
        private static string GetAvComp(string[] lab)
        {
            if (lab.Length == 1)
            {
                Modification m = Tables.Modifications[lab[0]];
                return m.GetFormula();
            }
            else
            {
                Modification m0 = Tables.Modifications[lab[0]];
                Modification m1 = Tables.Modifications[lab[1]];
                string formula0 = m0.GetFormula();
                string formula1 = m1.GetFormula();
                Molecule mol0 = new Molecule(formula0);
                Molecule mol1 = new Molecule(formula1);
                Molecule mol = Molecule.Sum(mol0, mol1);
                if (mol.CountAtoms("Cx") % 2 == 1)
                {
                    // For summed counts Cx 7, C 1, N 3, Nx 1 with everything else even, this step
                    // gives Cx 6, C 2, N 2, Nx 2, and halving then gives Cx 3, C 1, N 1, Nx 1.
                    mol = Molecule.Sum(mol, new Molecule("NxN-1Cx-1C"));
                }
                if (mol.CountAtoms("Hx") % 2 == 1)
                {
                    mol = Molecule.Sum(mol, new Molecule("NxN-1Hx-1H"));
                }
                for (int j = 0; j < mol.AtomCount.Length; j++)
                {
                    if (mol.AtomCount[j] % 2 == 1)
                    {
                        throw new Exception("Cannot apply NeuCode labels.");
                    }
                    mol.AtomCount[j] /= 2;
                }
                return mol.GetEmpiricalFormula();
            }
        }

        /// <summary>
        /// Keeps the middle of a sorted group: for length 4 the elements at 1 and 2, for length 3
        /// the element at 1, for length 1 the element at 0. Groups from GetNeucodeLabels always
        /// have at least one entry.
        /// </summary>
        private static string[] Reduce(string[] labels)
        {
            if (labels.Length % 2 == 0)
            {
                return new string[] { labels[(labels.Length) / 2 - 1], labels[(labels.Length) / 2] };
            }
            return new string[] { labels[(labels.Length) / 2] };
        }

        /// <summary>
        /// The plain mean of DeltaMass over the names: 8.0142 and 8.0502 give 8.0322. Callers pass
        /// the one or two names from Reduce, never an empty list.
        /// </summary>
        private static double CalcAvMass(IList<string> mods)
        {
            double res = 0;
            foreach (string s in mods)
            {
                Modification m = Tables.Modifications[s];
                res += m.DeltaMass;
            }
            res /= mods.Count;
            return res;
        }
    }
}
