/*
 * Builds a tree of grouped, named settings and copies values between that tree and a
 * MaxQuantParams object in both directions. GetGlobalParameters creates the groups.
 * SetParametersInGui writes MaxQuantParams fields into each parameter's Value and ends with
 * UpdateControlsFromValue. UpdateParameters reads the tree, mostly through Value2, back into
 * MaxQuantParams. The display strings are the only link between the three: every lookup uses the
 * exact name given at creation, so renaming a parameter means changing each lookup too. Nested
 * options hang under a parent toggle or choice and are copied only when that parent is on, and
 * several choices depend on Utils.BuildType.versionType.
 */
using BaseLibS.Param;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Data.Protein;
using MsLib.Search;
using MaxQuantPLibS.Matching;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;

namespace MaxQuantPLibS.Basic
{
    public static class WorkflowModelGlobalParams
    {
        /// <summary>
        /// Creates a fresh parameter tree with default values in a fixed group order: Sequences,
        /// Identification, Advanced identification, Protein quantification, Label free
        /// quantification, Tables, Folder locations, AIF (pro builds only), one group per MS/MS
        /// analyzer, and finally Advanced. Most build-dependent options are created in every build
        /// and only hidden through Visible, so name lookups in the setters and getters find them
        /// whatever the build.
        /// </summary>
        public static Parameters GetGlobalParameters()
        {
            // The same modification names supply the choices of "Modifications used in protein
            // quantification" and of the mass difference search. An index in either multi-choice
            // is therefore a position in this array.
            string[] mods = Tables.GetNonlabelModifications();
            // Default selection for the quantification modifications: the positions in mods of
            // "Oxidation (M)" and then "Acetyl (Protein N-term)". If neither name occurs in mods,
            // the list is empty and nothing is preselected.
            int[] selMods = GetSelectedVarMods(mods);
            Parameters allparams = new Parameters();
            // Sequences group. HasVariationData is on for the fasta parameters in every build
            // except trial, and HasModifications only in pro, so the same code gives different
            // editors per build. Default bounds: peptides of at least 7 residues and at most 4600
            // Da, and unspecific or semi-specific searches keep lengths 8 to 25. "Variation mode"
            // comes from GetMutationModeParam, whose choice list also depends on the build.
            allparams.AddParameterGroup(new Parameter[] {
                new FastaFilesParam("Fasta files")
                    {Help = "Protein sequences that are digested in silico and that are then used in the andromeda search.",
                    HasVariationData = (Utils.BuildType.versionType != Utils.VersionType.trial), HasModifications = (Utils.BuildType.versionType == Utils.VersionType.pro)},
                new BoolParam("Include contaminants", true)
                    {Help = "When checked protein sequences from a contaminant list are automatically added to the list of proteins for the in-silico digestion. The sequences of contaminant proteins can be found in the file conf/contaminants.fasta in the folder containing the MaxQuant executables."},
                new IntParam("Min. peptide length", 7)
                    {Help = "Set here the minimal peptide length. Peptides shorter than this value will not be reported nor be considered during protein identification and quantification. Short peptides are usually not unique in the protein database and therefore not statistically informative."},
                new DoubleParam("Max. peptide mass [Da]", 4600)
                    {Help = "Peptides that are heavier than this mass will be discarded in the Andromeda search."},
                new IntParam("Min. peptide length for unspecific search", 8)
                    {Help = "During unspecific searches peptides that have fewer amino acids than this value will be discarded. This applies also to semi-specific (e.g. semi tryptic) searches."},
                new IntParam("Max. peptide length for unspecific search", 25)
                    {Help = "During unspecific searches peptides that have more amino acids than this value will be discarded. This applies also to semi-specific (e.g. semi tryptic) searches."},
                GetMutationModeParam(),
                new FastaFilesParam("Proteogenomics fasta files")
                    {Help = "", Visible = Utils.BuildType.versionType != Utils.VersionType.trial,
                    HasVariationData = (Utils.BuildType.versionType != Utils.VersionType.trial), HasModifications = (Utils.BuildType.versionType == Utils.VersionType.pro)},
            }, "Sequences", true);
            // Identification group. The FDR values are fractions, so 0.01 means 1%. The crosslink,
            // monolink and looplink thresholds are created in every build and shown only in pro,
            // and UpdateParameters reads them in every build. "Split protein groups by taxonomy
            // ID" starts at index 7 of TaxonomyRanks.mainRankStrings. GetTaxonomyLevel and
            // SetTaxonomyLevel translate between that index and the rank string.
            allparams.AddParameterGroup(new Parameter[] {
                new DoubleParam("PSM FDR", 0.01)
                    {Help = "Specify here the desired false discovery rate at the peptide spectrum match level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."},
                new DoubleParam("Protein FDR", 0.01)
                    {Help = "Specify here the desired false discovery rate at the protein level. It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."},
                new DoubleParam("Site decoy fraction", 0.01)
                    {Help = "A filtering for a specified fraction of decoy hits can also be applied on the level of modification site tables."},
                new IntParam("Min. peptides", 1)
                    {Help = "The minimum number of total peptides a protein group should have to be considered as identified and reported in the final table."},
                new IntParam("Min. razor + unique peptides", 1)
                    {Help = "The minimum number of razor + unique peptides a protein group should have to be considered as identified and reported in the final table."},
                new IntParam("Min. unique peptides")
                    {Help = "The minimum number of unique peptides a protein group should have to be considered as identified and reported in the final table."},
                new DoubleParam("Min. score for unmodified peptides")
                    {Help = "Minimum Andromeda score for accepting an MS/MS identification for ummodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR."},
                new DoubleParam("Min. score for modified peptides", 40)
                    {Help = "Minimum Andromeda score for accepting an MS/MS identification for modified peptides. The default value is 40. This filtering is in addition to imposing the desired FDR on PSMs."},
                new DoubleParam("Min. delta score for unmodified peptides")
                    {Help = "Minimum Andromeda delta score for accepting an MS/MS identification for unmodified peptides. The recommended value is 0, corresponding to no additional filtering in addition to imposing the desired FDR."},
                new DoubleParam("Min. delta score for modified peptides", 6)
                    {Help = "Minimum Andromeda delta score for accepting an MS/MS identification for modified peptides. The recommended value is 6. This filtering is in addition to imposing the desired FDR on PSMs."},
                new IntParam("Main search max. combinations", 200),
                new BoolParam("Base FDR calculations on delta score", false)
                    {Help = "If checked, all FDR calculations will use the delta score as input. The delta score is the score difference between the highest scoring PSM and the next best scoring PSM with a different amino acid sequence."},
                new BoolParam("Razor protein FDR", true)
                    {Help = "If true, every peptide will be used only once in the protein identification process, in a razor peptide fashion."},
                new BoolWithSubParams("Split protein groups by taxonomy ID", false)
                    {Help = "If checked, protein groups are forced to contain each only proteins with the same taxonomy id. 'Invalid' taxonomy identifiers are treated as a separate ID. Taxonomy IDs are specified through the database configuration in the 'Andromeda configuration tab." ,
                    SubParamsTrue = new Parameters( new SingleChoiceParam("Level", 7){Values = TaxonomyRanks.mainRankStrings}), Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("XPSM FDR-Intra protein", 0.01)
                    {Visible = Utils.BuildType.versionType == Utils.VersionType.pro,  Help = "Specify here the desired false discovery rate at the crosslinked peptides-to-spectrum match level, for intra protein crosslinks.It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."},
                new DoubleParam("XPSM FDR-Inter protein", 0.05)
                    {Visible = Utils.BuildType.versionType == Utils.VersionType.pro,  Help = "Specify here the desired false discovery rate at the crosslinked peptides-to-spectrum match level, for inter protein crosslinks.It is determined by the target-decoy approach. A value of 0.05 stands for 5% FDR."},
                new DoubleParam("PSM FDR-Monolink", 0.01)
                    {Visible = Utils.BuildType.versionType == Utils.VersionType.pro, Help = "Specify here the desired false discovery rate at the monolinked peptides-to-spectrum match level.It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."},
                new DoubleParam("PSM FDR-Looplink", 0.01)
                    {Visible = Utils.BuildType.versionType == Utils.VersionType.pro, Help = "Specify here the desired false discovery rate at the looplinked peptides-to-spectrum match level.It is determined by the target-decoy approach. A value of 0.01 stands for 1% FDR."}
            }, "Identification", true);
            // Holds the single sub-parameter of "De-novo sequencing", used as its SubParamsTrue.
            // Its default of true is the same value GetDeNovoVarMods returns when de novo
            // sequencing is off.
            var idlist = new List<Parameter>();
            idlist.Add(new BoolParam("Include variable modifications", true){ Visible = Utils.BuildType.versionType != Utils.VersionType.trial });
            // Advanced identification group. The options of Match between runs and of Dependent
            // peptides are SubParamsTrue sets, so they are reached only through the parent toggle,
            // and the matching helpers below test that toggle first. Dependent peptides nests
            // three levels deep: the toggle, then "Dependent peptide match between runs", then
            // "Restrict fraction difference" with its integer "Fraction difference" (default 1).
            allparams.AddParameterGroup(new Parameter[] {
                new BoolParam("Second peptides", true)
                    {Help = "If checked MaxQuant will try to identify co-fragmented peptides in all MS/MS spectra as described in the Andromeda paper."},
                new BoolWithSubParams("Match between runs") {
                    Help = "Identifications are transferred to non-sequenced or non-identified MS features in other LC-MS runs.",
                    SubParamsTrue = new Parameters( new Parameter[] {
                        new DoubleParam("Match time window [min]", 0.7)
                            {Help = "The time window that is used in 'Match between runs' for the transfer of identifications."},
                        new DoubleParam("Alignment time window [min]", 20)
                            {Help = "The time window that is used in retention time alignment to search for the best alignment function."},
                        new BoolParam("Match unidentified features")
                            {Help = "Also unidentified peptide features will be matched between runs. Their expression profiles over multiple samples are written into the table called 'matchedFeatures.txt'."},
                        new BoolParam("Match between runs FDR"){Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    }),
                    ParamNameWidth = 145, TotalWidth = 731
                },
                new BoolWithSubParams("Dependent peptides") {
                    Help = "Unbiased search for modified peptides that are derived from an already identified peptide.",
                    SubParamsTrue = new Parameters(new Parameter [] {
                        new DoubleParam("FDR", 0.01)
                            {Help = "False discovery rate for dependent peptides."},
                        new DoubleParam("Mass bin size [Da]", 0.0065)
                            {Help = "Mass tolerance which is used to combine two modifications as being equal."},
                        new BoolWithSubParams("Dependent peptide match between runs", false)
                            {Visible = Utils.BuildType.versionType == Utils.VersionType.pro, SubParamsFalse = new Parameters(),
                            SubParamsTrue = new Parameters( new Parameter[] {
                                new BoolParam("Only within experiment"),
                                new BoolParam("Only within parameter group"),
                                new BoolWithSubParams("Restrict fraction difference")
                                    {SubParamsTrue = new Parameters( new IntParam("Fraction difference", 1))}
                            })}
                    }),
                    ParamNameWidth = 145, TotalWidth = 731
                    },
                new BoolWithSubParams("De-novo sequencing") { Visible = Utils.BuildType.versionType != Utils.VersionType.trial,
                    SubParamsTrue = new Parameters(idlist) }
            }, "Advanced identification", true);
            // Protein quantification group. "Peptides for quantification" stores an index: 0 All,
            // 1 Unique + razor (the default), 2 Unique. GetQuantMode and SetQuantMode map these to
            // QuantMode.AllPeptides, DistinctPeptides and UniquePeptides. Under "Use only
            // unmodified peptides and...", the modification list starts with selMods checked.
            // "Discard unmodified counterpart peptides" is stored inverted as
            // MaxQuantParams.useCounterparts.
            allparams.AddParameterGroup(new Parameter[] {
                new IntParam("Label min. ratio count", 2)
                    {Help = "Select here the minimum ratio count for label-based protein quantification. For a protein with a lower number of quantified labeled peptide pairs/triplets no ratio will be reported. "+
                    "In case an experimental design is used this criterion is applied to each experiment separately."},
                new SingleChoiceParam("Peptides for quantification")
                    {Values = new [] {"All", "Unique + razor", "Unique"}, Value=1, Help = "Specify how the protein ratios will be calculated. When 'Use all peptides' is selected, the quantification is done on all peptides. With 'Use unique peptides', only the peptides unique for that specific protein group are used for quantification. The 'use unique and razor peptides' mode calculates protein ratios from unique and razor peptides. Razor peptides are non-unique peptides assigned to the protein group with the most other peptides (Occam's razor principle)."},
                new BoolWithSubParams("Use only unmodified peptides and...", true)
                    {Help = "Indicate here which kind of peptides should be used for protein quantification. If unchecked, all peptides are used irrespective of their modification state, If checked, all unmodified peptides are used plus those peptides that have only the modifications specified in the field below.", ParamNameWidth = 210, TotalWidth = 731,
                    SubParamsTrue = new Parameters(new Parameter[] {
                        new MultiChoiceParam("Modifications used in protein quantification"){Value = selMods, Values = mods, Help = "Peptides containing only these modifications will be used for the quantification of proteins in addition to unmodified peptides. This includes ratio and intensity calculations including iBAQ."},
                        new BoolParam("Discard unmodified counterpart peptides"){Value = true, Help = "If selected, also unmodified peptides will be discarded for which a modified counterpart has been identified with a modification that is not specified in the field above."},
                    })},
                new BoolParam("Advanced ratio estimation", true),
                new BoolWithSubParams("Custom protein quantification")
                    {ParamNameWidth = 210, TotalWidth = 731, Visible = Utils.BuildType.versionType != Utils.VersionType.trial,
                    SubParamsTrue = new Parameters(new FileParam("File"))},
            }, "Protein quantification", true);
            // Label free quantification group. The only sub-parameter of iBAQ is "Log fit"
            // (default true). GetIbaqLogFit looks it up with FindParameter before reading it and
            // returns false when it is absent. "AVALON" is created in every build but shown only
            // in pro.
            allparams.AddParameterGroup(new Parameter[] {
                new BoolParam("Separate LFQ in parameter groups", false)
                    {Help = "The MaxLFQ algorithm will be applied independently to samples in different parameter groups."},
                new BoolParam("Stabilize large LFQ ratios", true)
                    {Help = "Large protein ratios will get an admixture of the total protein intensity ratio as described in the MaxLFQ paper."},
                new BoolParam("Require MS/MS for LFQ comparisons", true)
                    {Help = "If selected it is required for each pair-wise peptide intensity comparison that at least one of the two peptides has been identified by MS/MS."},
                new BoolWithSubParams("iBAQ", false)
                    { Help = "Simple method for calculating absolute protein abundances. These are normalized in order to be proportional to copy number and not to protein mass.",
                    SubParamsTrue = new Parameters(new[] {new BoolParam("Log fit", true) }), ParamNameWidth = 100, TotalWidth = 731},
                new BoolParam("Advanced site intensities", true),
                new BoolParam("AVALON") {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
            }, "Label free quantification", true);
            // Tables group: one flag per output table, each copied one-to-one to a write* field of
            // MaxQuantParams by SetParametersInGui and by UpdateParameters. Every flag defaults to
            // on except mzTab, which is also hidden outside pro builds.
            allparams.AddParameterGroup(new Parameter[] {
                new BoolParam("Write msScans table", true)
                    {Help = ""},
                new BoolParam("Write msmsScans table", true)
                    {Help = ""},
                new BoolParam("Write ms3Scans table", true)
                    {Help = ""},
                new BoolParam("Write allPeptides table", true)
                    {Help = ""},
                new BoolParam("Write mzRange table", true)
                    {Help = ""},
                new BoolParam("Write mzTab", false)
                    {Help = "", Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Write pasefMsmsScans table", true)
                    {Help = ""},
                new BoolParam("Write accumulatedPasefMsmsScans table", true)
                    {Help = ""},
                new BoolParam("Verbose table column headers")
                    {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
            }, "Tables", true);

            // Folder locations group. The three paths are copied as plain strings to tempFolder,
            // fixedCombinedFolder and fixedSearchFolder, with no checking in this class.
            allparams.AddParameterGroup(new Parameter[] {
                new FolderParam("Temporary folder")
                    {Help = "The purpose of the 'temporary folder' option is to speed up parts of the computational workflow that are limited by the read and write speed. Specify here a place on a fast disk where temporary files should be stored by MaxQuant as they are needed for the calculations and automatically deleted again. This should ideally be either on a fast RAID or SSD."},
                new FolderParam("Combined folder location")
                    {Help = "Ususally the 'combined' folder is created in of the folder in which the raw files are located. This default behaviourcan be overridden by specifying a combined folder location here."},
                new FolderParam("Fixed andromeda index folder")
                    {Help = "The index files for the Andromeda search are by default generated in a folder named 'search' within the 'combined' folder. If you specify a folder here then it will be used for storing these indices. This can be used to generate index files only once and share them between multiple projects."},
            }, "Folder locations", true);

            // Unlike other pro-only options, which exist hidden in every build, the AIF group is
            // added only in pro builds. No setter or getter in this class reads or writes its ten
            // values.
            if (Utils.BuildType.versionType == Utils.VersionType.pro)
            {
                allparams.AddParameterGroup(new Parameter[] {
                    new DoubleParam("Time correlation", 0.47)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new IntParam("Peaks per 100 Da", 20)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new IntParam("SIL weight", 4)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new IntParam("ISO weight", 2)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new DoubleParam("MS/MS tolerance [ppm]", 10)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new DoubleParam("Low mass cutoff", 0)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new BoolParam("Iterative", true)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new BoolParam("Second pass", true)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new DoubleParam("Threshold FDR", 0.01)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                    new DoubleParam("First pass time correlation", 0.8)
                        {Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                }, "AIF", true);
            }            
            // Adds one group per analyzer, in the order of MsmsMassAnalyzer.AllMassAnalyzers.
            // Defaults come from the analyzer's *Default properties, so each analyzer starts with
            // its own tolerances and flags.
            foreach (MsmsMassAnalyzer massAnalyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                // Each name is the analyzer name plus a fixed suffix; for an analyzer named X the
                // match tolerance is "X MS/MS match tolerance". GetMsmsParams and SetMsmsParams
                // rebuild exactly these strings, so the suffixes must match in all three places.
                // Unit choices are indices into {"Da", "ppm"}: a true InPpm default selects 1 and
                // a false one selects 0.
                allparams.AddParameterGroup(new Parameter[] {
                    new DoubleParam(massAnalyzer.Name + " MS/MS match tolerance", massAnalyzer.MatchToleranceDefault)
                        {Help = "Mass window that is used for matching peaks to theoretical ion series."},
                    new SingleChoiceParam(massAnalyzer.Name + " MS/MS match tolerance unit", massAnalyzer.MatchToleranceInPpmDefault ? 1 : 0)
                        {Values = new string[] {"Da", "ppm"}, Help = "Mass unit associated with the tolerance."},
                    new DoubleParam(massAnalyzer.Name + " MS/MS de novo tolerance", massAnalyzer.DeNovoToleranceDefault)
                        {Help = "Mass window that is used for matching successive de novo peaks."},
                    new SingleChoiceParam(massAnalyzer.Name + " MS/MS de novo tolerance unit", massAnalyzer.DeNovoToleranceInPpmDefault ? 1 : 0)
                        {Values = new string[] {"Da", "ppm"}, Help = "Mass unit associated with the tolerance."},
                    new DoubleParam(massAnalyzer.Name + " MS/MS deisotoping tolerance", massAnalyzer.DeisotopeToleranceDefault)
                        {Help = "Mass window that is used for matching isotopic peaks."},
                    new SingleChoiceParam(massAnalyzer.Name + " MS/MS deisotoping tolerance unit", massAnalyzer.DeisotopeToleranceInPpmDefault ? 1 : 0)
                        {Values = new string[] {"Da", "ppm"}, Help = "Mass unit associated with the tolerance."},
                    new IntParam(massAnalyzer.Name + " top peaks per Da interval", massAnalyzer.TopxDefault)
                        {Help = "Maximal number of peaks used for scoring per 100 Da m/z window. Smaller numbers will be checked as well automatically."},
                    new DoubleParam(massAnalyzer.Name + " top x mass window [Da]", massAnalyzer.TopxIntervalDefault)
                        {Help = "Mass window size that is used for the counting of peaks per mass interval in MS/MS spectra as preparation for the Andromeda search."},
                    new BoolParam(massAnalyzer.Name + " de-isotoping", massAnalyzer.DeisotopeDefault)
                        {Help = "Isotope patterns will be detected prior to scoring. Successfully detected isotope patterns will be removed from the MS/MS spectra and will be added as singly charged monoisotopes."},
                    new BoolParam(massAnalyzer.Name + " higher charges", massAnalyzer.HigherChargesDefault)
                        {Help = "Charge 2 fragments will be scored in addition to singly charged fragments."},
                    new BoolParam(massAnalyzer.Name + " water loss", massAnalyzer.WaterDefault)
                        {Help = "Check for water losses for fragments containing characteristc amino acids as described in the Andromeda paper."},
                    new BoolParam(massAnalyzer.Name + " ammonia loss", massAnalyzer.AmmoniaDefault)
                        {Help = "Check for ammonia losses for fragments containing characteristc amino acids as described in the Andromeda paper."},
                    new BoolParam(massAnalyzer.Name + " dependent losses", massAnalyzer.DependentLossesDefault)
                        {Help = "If true, losses will only be scored if their parent peak is found."},
                    new BoolParam(massAnalyzer.Name + " recalibration", massAnalyzer.RecalibrationDefault),
                }, "MS/MS - " + massAnalyzer.Name, true);
            }

            // Decoy mode choices. UpdateParameters maps the selected index through the fixed array
            // {"revert", "randomize", "reward"}, so this list must stay in the order Revert,
            // Randomize, Reward. Trial builds offer only the first two, giving indices 0 and 1.
            List<string> decoyModes = new List<string> { "Revert", "Randomize" };
            if (Utils.BuildType.versionType != Utils.VersionType.trial)
            {
                decoyModes.Add("Reward");
            }

            // Advanced group, a mix of options shown in every build, in non-trial builds, or only
            // in pro. The mass difference search offers the same mods array as protein
            // quantification but with nothing preselected. "Andromeda cache size" defaults to 350
            // * 1000 = 350000. "Composition prediction" stores 0 None, 1 Train or 2 Predict,
            // translated by CompositionPredictionToIndex and IndexToCompositionPrediction.
            allparams.AddParameterGroup(new Parameter[] {
                new BoolParam("Calculate peak properties")
                    {Help = "If checked, several quantities characterizing peaks and isotope patterns are calculated. This may lead to a substantial increase in computation time."},
                new SingleChoiceParam("Decoy mode")
                    {Values = decoyModes.ToArray(), Help = "The decoy sequences can be generated by reversing or randomizing the original protein sequences. Reversing is recommended."},
                 new SingleChoiceParam("Use for occupancies")
                    {Values = new [] { "Normalized ratios", "Non-normalized ratios" }, Help = "Specify here whether the normalized or the unnormalized ratios should be used for the calculation of labeling based site occupancies."},

                new BoolParam("Epsilon score for mutations", true)
                    {Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Evaluate variant peptides separately", true)
                    {Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Evaluate proteogenomic peptides separately", true)
                    {Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolWithSubParams("Mass difference search")
                    {ParamNameWidth = 100, TotalWidth = 731, Visible = Utils.BuildType.versionType != Utils.VersionType.trial,
                    SubParamsTrue = new Parameters(new Parameter[]{ new MultiChoiceParam("Modifications"){Values = mods, Help = "Modifications to look for."}}),
                    Help = "Looks for unidentified MS1 features that could be modified pepides of an identified base peptide only based on the mass difference. There is no statistical significance or FDR involved in this procedure. Results will be shown in the 'allPeptides.txt' table."},
                new BoolParam("RT shift")
                    {Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Connect MS/MS"){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new SingleChoiceParam("Composition prediction"){Values = new string[]{"None", "Train", "Predict"},
                    Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Show centroid mass differences"){
                    Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Show isotope mass differences"){
                    Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new FastaFilesParam("Separate fasta file for first search")
                {
                    Help = "In cases that an exceedingly large protein sequence database is used, one can specify here a smaller protein set that is solely used in the first search whose results are only used for mass recalibration.",
                    HasVariationData = (Utils.BuildType.versionType != Utils.VersionType.trial), HasModifications = (Utils.BuildType.versionType == Utils.VersionType.pro)},
                new BoolParam("Disable MD5")
                    {Help = "By default MaxQuant calculates an MD5 checksum on the fasta files to find out if they were edited since the indices for the Andromeda search were generated. For very large fasta files the calculation of the checksum can take very long. Hence it is advisable to disable the MD5 calculation for large (e.g. multi species, proteogenomic) fasta files."},
                new IntParam("Max mods in site table", 3)
                    {Help = "Maximal number of modifications for which a separate ratio or intensity column is created in the site tables."},
                new IntParam("Andromeda cache size", 350 * 1000),
                new BoolParam("Cache bin inds", true){Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Stack peaks"){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Use series reporters") {Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("MS2 precursor mass shift"){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("Complementary ion ppm", 20){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Connected andromeda score"){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("Connected score0", 0.8){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("Connected score1", 0.9){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new DoubleParam("Connected score2", 1.0){Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("ETD include b"){Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Independent enzymes"){Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new BoolParam("Use .NET Core"){Help = "Mystery parameter.", Visible = Utils.BuildType.versionType != Utils.VersionType.trial},
                new BoolParam("Isotope calculations"){Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new FileParam("Write peptide candidates for spectra"){Help = "Upload file that contains raw file and scan number information for which the top n possible peptides are written out as tab delimited file.", Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
                new MultiFileParam("Import intensity predictions"){Help = "Upload tab delimited file that contains predicted intensities for specific spectra.", Visible = Utils.BuildType.versionType == Utils.VersionType.pro},
            }, "Advanced", true);

            // The returned tree holds every parameter that SetParametersInGui and UpdateParameters
            // look up by name.
            return allparams;
        }

        /// <summary>
        /// Copies a MaxQuantParams into the parameter tree. Plain values go straight into Value.
        /// Options that need translation or sit under a parent toggle go through the Set* helpers
        /// below, which test the parent's Value, so the parent has to be assigned first: iBAQ
        /// before SetIbaqLogFit, Match between runs before its four setters, and De-novo sequencing
        /// before SetDeNovoVarMods. Throws when the decoy mode, an enum value or the MS/MS settings
        /// cannot be mapped.
        /// </summary>
        public static void SetParametersInGui(Parameters param, MaxQuantParams mqpar)
        {
            // Top-level toggles are assigned first because several helper calls further down write
            // sub-parameters only when the toggle's Value is already true.
            param.GetParamWithSubParams<bool>("Match between runs").Value = mqpar.matchBetweenRuns;
            param.GetParam<bool>("Base FDR calculations on delta score").Value = mqpar.useDeltaScore;
            param.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID").Value = mqpar.splitProteinGroupsByTaxonomy;
            param.GetParam<bool>("Separate LFQ in parameter groups").Value = mqpar.separateLfq;
            param.GetParam<bool>("Stabilize large LFQ ratios").Value = mqpar.lfqStabilizeLargeRatios;
            param.GetParam<bool>("Require MS/MS for LFQ comparisons").Value = mqpar.lfqRequireMsms;
            param.GetParamWithSubParams<bool>("iBAQ").Value = mqpar.ibaq;
            param.GetParam<bool>("Independent enzymes").Value = mqpar.independentEnzymes;
            param.GetParam<bool>("AVALON").Value = mqpar.avalon;

            // Depends on iBAQ having been set a few lines above. With iBAQ off, the stored log-fit
            // flag is not written and "Log fit" keeps its default.
            SetIbaqLogFit(mqpar.ibaqLogFit, param);
            // Sets the Dependent peptides toggle itself as well as its nested options, so no
            // separate assignment of that toggle comes before this call.
            SetDependentPeptides(param, mqpar);
            param.GetParamWithSubParams<bool>("De-novo sequencing").Value = mqpar.deNovoSequencing;
            // Writes "Include variable modifications" only when the De-novo sequencing toggle, set
            // on the line above, is on.
            SetDeNovoVarMods(mqpar.deNovoVarMods, param);
            param.GetParamWithSubParams<bool>("Mass difference search").Value = mqpar.massDifferenceSearch;
            param.GetParam<bool>("Isotope calculations").Value = mqpar.isotopeCalc;
            // These helpers read the Match between runs toggle assigned at the start of this
            // method. With it off, the time windows, unidentified-feature matching and MBR FDR
            // keep their defaults.
            SetMatchingTimeWindow(mqpar.matchingTimeWindow, param);
            SetMatchUnidentifiedFeatures(mqpar.matchUnidentifiedFeatures, param);
            SetAlignmentTimeWindow(mqpar.alignmentTimeWindow, param);
            // Depends on "Mass difference search" having been set above. The mod names are stored
            // in the multi-choice's ';'-separated string form.
            SetMassDifferenceMods(mqpar.massDifferenceMods, param);
            SetMatchBetweenRunsFdr(mqpar.matchBetweenRunsFdr, param);
            param.GetParam<string>("Fixed andromeda index folder").Value = mqpar.fixedSearchFolder;
            // Adapt turns each FastaFileInfo into one string row. UpdateParameters converts the
            // rows back with the opposite overload.
            param.GetParam<string[][]>("Fasta files").Value = Adapt(mqpar.fastaFiles);
            param.GetParam<string[][]>("Proteogenomics fasta files").Value = Adapt(mqpar.fastaFilesProteogenomics);
            param.GetParam<string[][]>("Separate fasta file for first search").Value = Adapt(mqpar.fastaFilesFirstSearch);
            // Turns the decoy mode string into a choice index. A null or unknown string throws.
            SetRandomize(mqpar.decoyMode, param);
            param.GetParam<bool>("Include contaminants").Value = mqpar.includeContamiants;
            param.GetParam<bool>("Advanced site intensities").Value = mqpar.advancedSiteIntensities;
            param.GetParam<bool>("Write msScans table").Value = mqpar.writeMsScansTable;
            param.GetParam<bool>("Write msmsScans table").Value = mqpar.writeMsmsScansTable;
            param.GetParam<bool>("Write pasefMsmsScans table").Value = mqpar.writePasefMsmsScansTable;
            param.GetParam<bool>("Write accumulatedPasefMsmsScans table").Value = mqpar.writeAccumulatedPasefMsmsScansTable;
            param.GetParam<bool>("Write ms3Scans table").Value = mqpar.writeMs3ScansTable;
            param.GetParam<bool>("Write allPeptides table").Value = mqpar.writeAllPeptidesTable;
            param.GetParam<bool>("Write mzRange table").Value = mqpar.writeMzRangeTable;
            param.GetParam<bool>("Write mzTab").Value = mqpar.writeMzTab;
            param.GetParam<string>("Temporary folder").Value = mqpar.tempFolder;
            param.GetParam<string>("Combined folder location").Value = mqpar.fixedCombinedFolder;
            param.GetParam<bool>("Calculate peak properties").Value = mqpar.calcPeakProperties;
            param.GetParam<bool>("Use .NET Core").Value = mqpar.useDotNetCore;
            param.GetParam<int>("Main search max. combinations").Value = mqpar.mainSearchMaxCombinations;
            param.GetParam<bool>("Advanced ratio estimation").Value = mqpar.advancedRatios;
            param.GetParam<bool>("RT shift").Value = mqpar.rtShift;
            param.GetParam<double>("PSM FDR").Value = mqpar.peptideFdr;
            param.GetParam<double>("XPSM FDR-Intra protein").Value = mqpar.xPsmFdrIntraProtein;
            param.GetParam<double>("XPSM FDR-Inter protein").Value = mqpar.xPsmFdrInterProtein;
            param.GetParam<double>("PSM FDR-Monolink").Value = mqpar.psmFdrMonolink;
            param.GetParam<double>("PSM FDR-Looplink").Value = mqpar.psmFdrLooplink;
            param.GetParam<double>("Protein FDR").Value = mqpar.proteinFdr;
            param.GetParam<double>("Site decoy fraction").Value = mqpar.siteFdr;
            param.GetParam<bool>("Evaluate variant peptides separately").Value = mqpar.mutatedPeptidesSeparately;
            param.GetParam<bool>("Evaluate proteogenomic peptides separately").Value = mqpar.proteogenomicPeptidesSeparately;
            param.GetParam<bool>("Epsilon score for mutations").Value = mqpar.epsilonMutationScore;
            param.GetParam<double>("Min. score for unmodified peptides").Value = mqpar.minScoreUnmodifiedPeptides;
            param.GetParam<double>("Min. delta score for unmodified peptides").Value = mqpar.minDeltaScoreUnmodifiedPeptides;
            param.GetParam<double>("Min. delta score for modified peptides").Value = mqpar.minDeltaScoreModifiedPeptides;
            param.GetParam<double>("Min. score for modified peptides").Value = mqpar.minScoreModifiedPeptides;
            param.GetParam<bool>("Second peptides").Value = mqpar.secondPeptide;
            param.GetParam<int>("Min. peptide length").Value = mqpar.minPepLen;
            param.GetParam<int>("Min. peptides").Value = mqpar.minPeptides;
            param.GetParam<int>("Min. unique peptides").Value = mqpar.minUniquePeptides;
            param.GetParam<int>("Min. razor + unique peptides").Value = mqpar.minRazorPeptides;
            param.GetParam<int>("Label min. ratio count").Value = mqpar.minRatioCount;
            // SetQuantMode throws for a QuantMode outside its three cases.
            // SetUseNormRatiosForOccupancy stores true as 0 and false as 1.
            SetQuantMode(mqpar.quantMode, param);
            SetUseNormRatiosForOccupancy(mqpar.useNormRatiosForOccupancy, param);
            // Selects the variation mode index and, for known mutations, whether a subset parse
            // rule is defined.
            SetMutationMode(mqpar.variationMode, mqpar.variationParseRule, param);
            SetUseCounterparts(mqpar.useCounterparts, param);
            // SetRestrictMods on the next line writes the modification list only when this toggle
            // is on, so the toggle must be assigned before it.
            param.GetParamWithSubParams<bool>("Use only unmodified peptides and...").Value = mqpar.restrictProteinQuantification;
            SetRestrictMods(mqpar.restrictMods, param);
            param.GetParamWithSubParams<bool>("Custom protein quantification").Value = mqpar.customProteinQuantification;
            // Writes the custom quantification file only when the toggle on the line above is on.
            SetCustomQuantificationFile(mqpar.customProteinQuantificationFile, param);
            // Stores the rank string through the Level choice, and only when taxonomy splitting,
            // set near the top of this method, is on.
            SetTaxonomyLevel(mqpar.taxonomyLevel, param);
            // Throws unless msmsParams has exactly one entry per MS/MS analyzer.
            SetMsmsParams(mqpar.msmsParams, param);
            param.GetParam<double>("Max. peptide mass [Da]").Value = mqpar.maxPeptideMass;
            param.GetParam<int>("Min. peptide length for unspecific search").Value = mqpar.minPeptideLengthForUnspecificSearch;
            param.GetParam<int>("Max. peptide length for unspecific search").Value = mqpar.maxPeptideLengthForUnspecificSearch;
            param.GetParam<bool>("Razor protein FDR").Value = mqpar.razorProteinFdr;
            param.GetParam<bool>("Connect MS/MS").Value = mqpar.msmsConnection;
            param.GetParam<bool>("Verbose table column headers").Value = mqpar.verboseColumnHeaders;
            // Throws for a CompositionPredictionMode other than None, Train or Predict.
            param.GetParam<int>("Composition prediction").Value = CompositionPredictionToIndex(mqpar.compositionPrediction);
            param.GetParam<bool>("Show centroid mass differences").Value = mqpar.showCentroidMassDifferences;
            param.GetParam<bool>("Show isotope mass differences").Value = mqpar.showIsotopeMassDifferences;
            param.GetParam<bool>("Disable MD5").Value = mqpar.disableMd5;
            param.GetParam<bool>("Connected andromeda score").Value = mqpar.connected;
            param.GetParam<bool>("ETD include b").Value = mqpar.etdIncludeB;
            param.GetParam<bool>("Stack peaks").Value = mqpar.stackPeaks;
            param.GetParam<bool>("Use series reporters").Value = mqpar.useSeriesReporters;
            param.GetParam<double>("MS2 precursor mass shift").Value = mqpar.ms2PrecursorShift;
            param.GetParam<double>("Complementary ion ppm").Value = mqpar.complementaryIonPpm;
            param.GetParam<bool>("Cache bin inds").Value = mqpar.cacheBinInds;
            param.GetParam<double>("Connected score0").Value = mqpar.connectedScore0;
            param.GetParam<double>("Connected score1").Value = mqpar.connectedScore1;
            param.GetParam<double>("Connected score2").Value = mqpar.connectedScore2;
            param.GetParam<int>("Max mods in site table").Value = mqpar.nModColumns;
            param.GetParam<int>("Andromeda cache size").Value = mqpar.andromedaCacheSize;
            // The two file parameters are copied only in pro builds, the same guard
            // UpdateParameters uses.
            if (Utils.BuildType.versionType == Utils.VersionType.pro)
            {
                param.GetParam<string>("Write peptide candidates for spectra").Value = mqpar.writePeptidesForSpectrumFile;
                param.GetParam<string[]>("Import intensity predictions").Value = mqpar.intensityPredictionsFile;
            }
            // Called once, after every Value assignment, including those made inside the helpers.
            param.UpdateControlsFromValue();
        }

        /// <summary>
        /// Writes the dependent-peptide options level by level. At each level the toggle's Value is
        /// assigned and UpdateControlFromValue is called before GetSubParameters is used. A deeper
        /// level is visited only when the toggle at the current level is on. When
        /// mqpar.dependentPeptides is false, none of the nested FDR, mass bin or between-runs
        /// options are written.
        /// </summary>
        private static void SetDependentPeptides(Parameters param, MaxQuantParams mqpar)
        {
            var dpp = param.GetParamWithSubParams<bool>("Dependent peptides");
            dpp.Value = mqpar.dependentPeptides;
            dpp.UpdateControlFromValue();
            if (mqpar.dependentPeptides)
            {
                var subparams = dpp.GetSubParameters();
                subparams.GetParam<double>("FDR").Value = mqpar.dependentPeptideFdr;
                subparams.GetParam<double>("Mass bin size [Da]").Value = mqpar.dependentPeptideMassBin;
                // UpdateControlsFromValue runs on the sub-parameter set holding the FDR and mass
                // bin values before the code descends to the between-runs toggle.
                subparams.UpdateControlsFromValue();
                var dbr = subparams.GetParamWithSubParams<bool>("Dependent peptide match between runs");
                dbr.Value = mqpar.dependentPeptidesBetweenRuns;
                dbr.UpdateControlFromValue();
                // dbr.Value was just set from mqpar.dependentPeptidesBetweenRuns, so this tests
                // the stored flag.
                if (dbr.Value)
                {
                    var subsubparams = dbr.GetSubParameters();
                    subsubparams.GetParam<bool>("Only within experiment").Value = mqpar.dependentPeptidesWithinExperiment;
                    subsubparams.GetParam<bool>("Only within parameter group").Value = mqpar.dependentPeptidesWithinParameterGroup;
                    subsubparams.UpdateControlsFromValue();
                    var restrictfr = subsubparams.GetParamWithSubParams<bool>("Restrict fraction difference");
                    restrictfr.Value = mqpar.dependentPeptidesRestrictFractions;
                    restrictfr.UpdateControlFromValue();
                    // The fraction difference is copied only when restriction is requested.
                    // Otherwise the sub-parameter keeps its default of 1.
                    if (mqpar.dependentPeptidesRestrictFractions)
                    {
                        restrictfr.GetSubParameters().GetParam<int>("Fraction difference").Value = mqpar.dependentPeptidesFractionDifference;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dependent-peptide options back with the same three-level walk as
        /// SetDependentPeptides, using Value rather than Value2. When a parent toggle is off, the
        /// mqpar fields for the levels below it are left unchanged and keep whatever mqpar held
        /// before.
        /// </summary>
        private static void GetDependentPeptides(MaxQuantParams mqpar, Parameters param)
        {
            var dpp = param.GetParamWithSubParams<bool>("Dependent peptides");
            mqpar.dependentPeptides = dpp.Value;
            if (mqpar.dependentPeptides)
            {
                var subparams = dpp.GetSubParameters();
                mqpar.dependentPeptideFdr = subparams.GetParam<double>("FDR").Value;
                mqpar.dependentPeptideMassBin = subparams.GetParam<double>("Mass bin size [Da]").Value;
                var dbr = subparams.GetParamWithSubParams<bool>("Dependent peptide match between runs");
                mqpar.dependentPeptidesBetweenRuns= dbr.Value;
                if (dbr.Value)
                {
                    var subsubparams = dbr.GetSubParameters();
                    mqpar.dependentPeptidesWithinExperiment = subsubparams.GetParam<bool>("Only within experiment").Value;
                    mqpar.dependentPeptidesWithinParameterGroup = subsubparams.GetParam<bool>("Only within parameter group").Value;
                    var restrictfr = subsubparams.GetParamWithSubParams<bool>("Restrict fraction difference");
                    mqpar.dependentPeptidesRestrictFractions = restrictfr.Value;
                    if (mqpar.dependentPeptidesRestrictFractions)
                    {
                        mqpar.dependentPeptidesFractionDifference = restrictfr.GetSubParameters().GetParam<int>("Fraction difference").Value;
                    }
                }
            }
        }

        /// <summary>
        /// Converts FastaFileInfo entries to string rows one-to-one, keeping order and length; an
        /// empty array gives an empty array. FastaFileInfo.ToStringArray defines the layout of each
        /// row.
        /// </summary>
        internal static string[][] Adapt(FastaFileInfo[] mqparFastaFiles)
        {
            var result = new string[mqparFastaFiles.Length][];
            for (int i=0; i < result.Length; i++) result[i] = mqparFastaFiles[i].ToStringArray();
            return result;
        }
        /// <summary>
        /// Inverse of the overload above: each string row is passed to the FastaFileInfo
        /// constructor, so a row must have the layout that constructor accepts.
        /// </summary>
        internal static FastaFileInfo[] Adapt(string[][] mqparFastaFiles)
        {
            var result = new FastaFileInfo[mqparFastaFiles.Length];
            for (int i = 0; i < result.Length; i++) result[i] = new FastaFileInfo(mqparFastaFiles[i]);
            return result;
        }

        /// <summary>
        /// Copies the parameter tree into a MaxQuantParams, the reverse of SetParametersInGui.
        /// Simple values are read through Value2. Nested or translated values go through the Get*
        /// helpers, several of which return a fixed default (0, false, empty, "Species" or true)
        /// when their parent toggle is off. The three fasta lists are sorted after they are
        /// assigned, so the stored order does not follow the order of rows in the tree.
        /// </summary>
        public static void UpdateParameters(Parameters param, MaxQuantParams mqpar)
        {
            mqpar.fixedSearchFolder = param.GetParam<string>("Fixed andromeda index folder").Value2;
            mqpar.fastaFiles = Adapt(param.GetParam<string[][]>("Fasta files").Value2);
            mqpar.fastaFilesProteogenomics = Adapt(param.GetParam<string[][]>("Proteogenomics fasta files").Value2);
            mqpar.fastaFilesFirstSearch = Adapt(param.GetParam<string[][]>("Separate fasta file for first search").Value2);
            // Indexes a fixed name list: 0 gives "revert", 1 "randomize", 2 "reward". The choice
            // list built in GetGlobalParameters has the same names in the same order, and
            // SetRandomize maps the lowercased string back to that index.
            mqpar.decoyMode = (new[] { "revert", "randomize", "reward" })[param.GetParam<int>("Decoy mode").Value2];
            mqpar.includeContamiants = param.GetParam<bool>("Include contaminants").Value2;
            mqpar.tempFolder = param.GetParam<string>("Temporary folder").Value2;
            mqpar.fixedCombinedFolder = param.GetParam<string>("Combined folder location").Value2;
            // Builds one FragmentSpectrumSettings per analyzer, keyed by analyzer name.
            mqpar.msmsParams = GetMsmsParams(param);
            mqpar.epsilonMutationScore = param.GetParam<bool>("Epsilon score for mutations").Value2;
            mqpar.mutatedPeptidesSeparately = param.GetParam<bool>("Evaluate variant peptides separately").Value2;
            mqpar.proteogenomicPeptidesSeparately = param.GetParam<bool>("Evaluate proteogenomic peptides separately").Value2;
            mqpar.minScoreUnmodifiedPeptides = param.GetParam<double>("Min. score for unmodified peptides").Value2;
            mqpar.minDeltaScoreUnmodifiedPeptides = param.GetParam<double>("Min. delta score for unmodified peptides").Value2;
            mqpar.minScoreModifiedPeptides = param.GetParam<double>("Min. score for modified peptides").Value2;
            mqpar.minDeltaScoreModifiedPeptides = param.GetParam<double>("Min. delta score for modified peptides").Value2;
            mqpar.secondPeptide = param.GetParam<bool>("Second peptides").Value2;
            mqpar.matchBetweenRuns = param.GetParamWithSubParams<bool>("Match between runs").Value2;
            mqpar.useDeltaScore = param.GetParam<bool>("Base FDR calculations on delta score").Value2;
            mqpar.splitProteinGroupsByTaxonomy = param.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID").Value2;
            mqpar.dependentPeptides = param.GetParamWithSubParams<bool>("Dependent peptides").Value2;
            mqpar.separateLfq = param.GetParam<bool>("Separate LFQ in parameter groups").Value2;
            mqpar.lfqStabilizeLargeRatios = param.GetParam<bool>("Stabilize large LFQ ratios").Value2;
            mqpar.lfqRequireMsms = param.GetParam<bool>("Require MS/MS for LFQ comparisons").Value2;
            mqpar.ibaq = param.GetParamWithSubParams<bool>("iBAQ").Value2;
            mqpar.independentEnzymes = param.GetParam<bool>("Independent enzymes").Value2;

            mqpar.avalon = param.GetParam<bool>("AVALON").Value2;
            mqpar.ibaqLogFit = GetIbaqLogFit(param);
            // Fills the nested dependent-peptide fields. Levels below a switched-off toggle are
            // not touched.
            GetDependentPeptides(mqpar, param);
            mqpar.deNovoSequencing = param.GetParamWithSubParams<bool>("De-novo sequencing").Value2;
            mqpar.deNovoVarMods = GetDeNovoVarMods(param);
            mqpar.massDifferenceSearch = param.GetParamWithSubParams<bool>("Mass difference search").Value2;
            mqpar.isotopeCalc = param.GetParam<bool>("Isotope calculations").Value2;
            mqpar.minPepLen = param.GetParam<int>("Min. peptide length").Value2;
            mqpar.peptideFdr = param.GetParam<double>("PSM FDR").Value2;
            mqpar.xPsmFdrIntraProtein = param.GetParam<double>("XPSM FDR-Intra protein").Value2;
            mqpar.xPsmFdrInterProtein = param.GetParam<double>("XPSM FDR-Inter protein").Value2;
            mqpar.psmFdrMonolink = param.GetParam<double>("PSM FDR-Monolink").Value2;
            mqpar.psmFdrLooplink= param.GetParam<double>("PSM FDR-Looplink").Value2;
            mqpar.proteinFdr = param.GetParam<double>("Protein FDR").Value2;
            mqpar.siteFdr = param.GetParam<double>("Site decoy fraction").Value2;
            // Choice 0 ("Normalized ratios") gives true and choice 1 gives false.
            // SetUseNormRatiosForOccupancy maps the other way.
            mqpar.useNormRatiosForOccupancy = param.GetParam<int>("Use for occupancies").Value2 == 0;
            // The out argument writes the parse rule directly into mqpar.variationParseRule. It is
            // "" for every mode except known mutations with a defined subset.
            mqpar.variationMode = GetMutationMode(param, out mqpar.variationParseRule);
            mqpar.minPeptides = param.GetParam<int>("Min. peptides").Value2;
            mqpar.minUniquePeptides = param.GetParam<int>("Min. unique peptides").Value2;
            mqpar.minRazorPeptides = param.GetParam<int>("Min. razor + unique peptides").Value2;
            // useCounterparts is the inverse of the "Discard unmodified counterpart peptides"
            // checkbox, and false when quantification is not restricted.
            mqpar.useCounterparts = GetUseCounterparts(param);
            mqpar.minRatioCount = param.GetParam<int>("Label min. ratio count").Value2;
            mqpar.restrictProteinQuantification = param.GetParamWithSubParams<bool>("Use only unmodified peptides and...").Value2;
            mqpar.restrictMods = GetRestrictMods(param);
            mqpar.customProteinQuantification = param.GetParamWithSubParams<bool>("Custom protein quantification").Value2;
            mqpar.customProteinQuantificationFile = GetCustomQuantificationFile(param);
            mqpar.matchingTimeWindow = GetMatchingTimeWindow(param);
            mqpar.matchUnidentifiedFeatures = GetMatchUnidentifiedFeatures(param);
            mqpar.alignmentTimeWindow = GetAlignmentTimeWindow(param);
            mqpar.quantMode = GetQuantMode(param);
            mqpar.massDifferenceMods = GetMassDifferenceMods(param);
            mqpar.calcPeakProperties = param.GetParam<bool>("Calculate peak properties").Value2;
            mqpar.useDotNetCore = param.GetParam<bool>("Use .NET Core").Value2;
            mqpar.mainSearchMaxCombinations = param.GetParam<int>("Main search max. combinations").Value2;
            mqpar.advancedSiteIntensities = param.GetParam<bool>("Advanced site intensities").Value2;
            mqpar.writeMsScansTable = param.GetParam<bool>("Write msScans table").Value2;
            mqpar.writeMsmsScansTable = param.GetParam<bool>("Write msmsScans table").Value2;
            mqpar.writePasefMsmsScansTable = param.GetParam<bool>("Write pasefMsmsScans table").Value2;
            mqpar.writeAccumulatedPasefMsmsScansTable = param.GetParam<bool>("Write accumulatedPasefMsmsScans table").Value2;
            mqpar.writeMs3ScansTable = param.GetParam<bool>("Write ms3Scans table").Value2;
            mqpar.writeAllPeptidesTable = param.GetParam<bool>("Write allPeptides table").Value2;
            mqpar.writeMzRangeTable = param.GetParam<bool>("Write mzRange table").Value2;
            mqpar.writeMzTab = param.GetParam<bool>("Write mzTab").Value2;
            mqpar.advancedRatios = param.GetParam<bool>("Advanced ratio estimation").Value2;
            mqpar.rtShift = param.GetParam<bool>("RT shift").Value2;
            mqpar.matchBetweenRunsFdr = GetMatchBetweenRunsFdr(param);
            // Sorts in place with FastaFileInfo's default comparison, so the order of the rows in
            // the tree is not kept.
            Array.Sort(mqpar.fastaFiles);
            Array.Sort(mqpar.fastaFilesProteogenomics);
            Array.Sort(mqpar.fastaFilesFirstSearch);
            mqpar.maxPeptideMass = param.GetParam<double>("Max. peptide mass [Da]").Value2;
            mqpar.minPeptideLengthForUnspecificSearch = param.GetParam<int>("Min. peptide length for unspecific search").Value2;
            mqpar.maxPeptideLengthForUnspecificSearch = param.GetParam<int>("Max. peptide length for unspecific search").Value2;
            mqpar.razorProteinFdr = param.GetParam<bool>("Razor protein FDR").Value2;
            mqpar.msmsConnection = param.GetParam<bool>("Connect MS/MS").Value2;
            mqpar.verboseColumnHeaders = param.GetParam<bool>("Verbose table column headers").Value2;
            // Index 0, 1 or 2 maps to None, Train or Predict; any other index throws.
            mqpar.compositionPrediction = IndexToCompositionPrediction(param.GetParam<int>("Composition prediction").Value2);
            mqpar.showCentroidMassDifferences = param.GetParam<bool>("Show centroid mass differences").Value2;
            mqpar.showIsotopeMassDifferences = param.GetParam<bool>("Show isotope mass differences").Value2;
            mqpar.disableMd5 = param.GetParam<bool>("Disable MD5").Value2;
            mqpar.connected = param.GetParam<bool>("Connected andromeda score").Value2;
            mqpar.etdIncludeB = param.GetParam<bool>("ETD include b").Value2;
            mqpar.stackPeaks = param.GetParam<bool>("Stack peaks").Value2;
            mqpar.useSeriesReporters = param.GetParam<bool>("Use series reporters").Value2;
            mqpar.ms2PrecursorShift = param.GetParam<double>("MS2 precursor mass shift").Value2;
            mqpar.complementaryIonPpm = param.GetParam<double>("Complementary ion ppm").Value2;
            mqpar.cacheBinInds = param.GetParam<bool>("Cache bin inds").Value2;
            mqpar.connectedScore0 = param.GetParam<double>("Connected score0").Value2;
            mqpar.connectedScore1 = param.GetParam<double>("Connected score1").Value2;
            mqpar.connectedScore2 = param.GetParam<double>("Connected score2").Value2;
            mqpar.nModColumns = param.GetParam<int>("Max mods in site table").Value2;
            mqpar.andromedaCacheSize = param.GetParam<int>("Andromeda cache size").Value2;
            mqpar.taxonomyLevel = GetTaxonomyLevel(param);
            // The pro-only file parameters are read only in pro builds, so in other builds these
            // fields keep their previous values.
            if (Utils.BuildType.versionType == Utils.VersionType.pro)
            {
                mqpar.writePeptidesForSpectrumFile = param.GetParam<string>("Write peptide candidates for spectra").Value2;
                mqpar.intensityPredictionsFile = param.GetParam<string[]>("Import intensity predictions").Value2;
                // Sorts the array taken from Value2 in place with the default string comparer.
                Array.Sort(mqpar.intensityPredictionsFile);
            }
        }

        /// <summary>
        /// Returns true only when protein quantification is restricted to selected modifications
        /// and "Discard unmodified counterpart peptides" is unchecked. Returns false when the
        /// restriction toggle is off. For example, restriction on with discard checked gives false,
        /// and restriction on with discard unchecked gives true. SetValueFromControl is called on
        /// each parameter before its Value is read.
        /// </summary>
        private static bool GetUseCounterparts(Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Use only unmodified peptides and...");
            param.SetValueFromControl();
            if (param.Value)
            {
                var disable = param.GetSubParameters().GetParam<bool>("Discard unmodified counterpart peptides");
                disable.SetValueFromControl();
                return !disable.Value;
            }
            return false;
        }

        /// <summary>
        /// Reads the group of each entry in MsmsMassAnalyzer.AllMassAnalyzers and packs it into a
        /// FragmentSpectrumSettings. The parameter names must match those built in
        /// GetGlobalParameters and written by SetMsmsParams.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> GetMsmsParams(Parameters parameters)
        {
            var result = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (MsmsMassAnalyzer massAnalyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                // Constructor argument order: name, top peaks, top-x window, then the match, de
                // novo and deisotoping tolerances, each followed by its unit flag, then the four
                // boolean options and recalibration. A unit index of 1 ("ppm") becomes true and 0
                // ("Da") becomes false.
                var settings = new FragmentSpectrumSettings(massAnalyzer.Name,
                                      parameters.GetParam<int>(massAnalyzer.Name + " top peaks per Da interval").Value2,
                                                                parameters.GetParam<double>(massAnalyzer.Name + " top x mass window [Da]").Value2,
                                                                                         parameters.GetParam<double>(massAnalyzer.Name + " MS/MS match tolerance").Value2,
                                                                                         parameters.GetParam<int>(massAnalyzer.Name + " MS/MS match tolerance unit").Value2 == 1,
                                                                                         parameters.GetParam<double>(massAnalyzer.Name + " MS/MS de novo tolerance").Value2,
                                                                                         parameters.GetParam<int>(massAnalyzer.Name + " MS/MS de novo tolerance unit").Value2 == 1,
                                                                                         parameters.GetParam<double>(massAnalyzer.Name + " MS/MS deisotoping tolerance").Value2,
                                                                                         parameters.GetParam<int>(massAnalyzer.Name + " MS/MS deisotoping tolerance unit").Value2 == 1,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " de-isotoping").Value2,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " higher charges").Value2,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " water loss").Value2,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " ammonia loss").Value2,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " dependent losses").Value2,
                                                                                         parameters.GetParam<bool>(massAnalyzer.Name + " recalibration").Value2);
                // Dictionary.Add throws ArgumentException if two analyzers share a name.
                result.Add(massAnalyzer.Name, settings);
            }
            return result;
        }

        /// <summary>
        /// Returns the "Include variable modifications" checkbox when de novo sequencing is on, and
        /// true when it is off. With the feature off, the stored value is therefore always true.
        /// </summary>
        private static bool GetDeNovoVarMods(Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("De-novo sequencing");
            subparam.SetValueFromControl();
            if (subparam.Value)
            {
                var varmods = subparam.GetSubParameters().GetParam<bool>("Include variable modifications");
                varmods.SetValueFromControl();
                return varmods.Value;
            }
            return true;
        }

        /// <summary>
        /// Returns the selected modification names when the mass difference search is on, else an
        /// empty array.
        /// </summary>
        private static string[] GetMassDifferenceMods(Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Mass difference search");
            if (subparam.Value2)
            {
                var varmods = subparam.GetSubParameters().GetParam<int[]>("Modifications");
                varmods.SetValueFromControl();
                // The multi-choice's StringValue is split on ';' with empty entries dropped, so an
                // empty string gives an empty array. For example, a string of the form "Oxidation
                // (M);Acetyl (Protein N-term)" gives two names.
                return varmods.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// Returns the match time window in minutes when match between runs is on, and 0 otherwise.
        /// </summary>
        private static double GetMatchingTimeWindow(Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value2)
            {
                var match = subparam.GetSubParameters().GetParam<double>("Match time window [min]");
                return match.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Reads "Match unidentified features" from the match between runs options, and returns
        /// false when that toggle is off.
        /// </summary>
        private static bool GetMatchUnidentifiedFeatures(Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value2)
            {
                var match = subparam.GetSubParameters().GetParam<bool>("Match unidentified features");
                return match.Value2;
            }
            return false;
        }

        /// <summary>
        /// Same pattern as GetMatchingTimeWindow, for the alignment window: its value in minutes
        /// when match between runs is on, 0 otherwise.
        /// </summary>
        private static double GetAlignmentTimeWindow(Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value2)
            {
                var match = subparam.GetSubParameters().GetParam<double>("Alignment time window [min]");
                return match.Value2;
            }
            return 0;
        }

        /// <summary>
        /// Maps the "Peptides for quantification" index to QuantMode: 0 AllPeptides, 1
        /// DistinctPeptides ("Unique + razor"), 2 UniquePeptides. The choice list has exactly three
        /// values, so the default branch covers only indices outside that list. SetQuantMode is the
        /// inverse.
        /// </summary>
        private static QuantMode GetQuantMode(Parameters parameters)
        {
            var quantMode = parameters.GetParam<int>("Peptides for quantification");
            switch (quantMode.Value2)
            {
                case 0:
                    return QuantMode.AllPeptides;
                case 1:
                    return QuantMode.DistinctPeptides;
                case 2:
                    return QuantMode.UniquePeptides;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// Returns the iBAQ "Log fit" checkbox when the sub-parameter set returned for iBAQ
        /// contains it, and false otherwise. The iBAQ toggle's value is taken from its control
        /// first but is not tested; the FindParameter check decides instead.
        /// </summary>
        private static bool GetIbaqLogFit(Parameters parameters)
        {
            var ibaq = parameters.GetParamWithSubParams<bool>("iBAQ");
            ibaq.SetValueFromControl();
            if (ibaq.GetSubParameters().FindParameter("Log fit") != null)
            {
                var ibaqLogFit = ibaq.GetSubParameters().GetParam<bool>("Log fit");
                return ibaqLogFit.Value2;
            }
            return false;
        }

        /// <summary>
        /// Returns the "Match between runs FDR" checkbox when match between runs is on, else false.
        /// Both values are taken from their controls first.
        /// </summary>
        private static bool GetMatchBetweenRunsFdr(Parameters parameters)
        {
            var subparams = parameters.GetParamWithSubParams<bool>("Match between runs");
            subparams.SetValueFromControl();
            if (subparams.Value)
            {
                var matchBetweenRunsFdr = subparams.GetSubParameters().GetParam<bool>("Match between runs FDR");
                matchBetweenRunsFdr.SetValueFromControl();
                return matchBetweenRunsFdr.Value;
            }
            return false;
        }

        /// <summary>
        /// Returns the chosen taxonomy rank as a string from TaxonomyRanks.mainRankStrings, or
        /// "Species" when splitting by taxonomy is off. The selected index is used directly as a
        /// position in the same array that supplies the choice values.
        /// </summary>
        private static string GetTaxonomyLevel(Parameters parameters)
        {
            var subparams = parameters.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID");
            subparams.SetValueFromControl();
            if (subparams.Value)
            {
                var level = subparams.GetSubParameters().GetParam<int>("Level");
                level.SetValueFromControl();
                return TaxonomyRanks.mainRankStrings[level.Value];
            }
            return "Species";
        }

        /// <summary>
        /// Returns the names of the modifications allowed in protein quantification when the
        /// restriction toggle is on, else an empty array. It parses with the same semicolon split
        /// as GetMassDifferenceMods, and SetRestrictMods writes that form.
        /// </summary>
        private static string[] GetRestrictMods(Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Use only unmodified peptides and...");
            param.SetValueFromControl();
            if (param.Value)
            {
                var restrMods = param.GetSubParameters().GetParam<int[]>("Modifications used in protein quantification");
                restrMods.SetValueFromControl();
                return restrMods.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// Returns the custom protein quantification file path when that option is on, else an
        /// empty string.
        /// </summary>
        private static string GetCustomQuantificationFile(Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Custom protein quantification");
            param.SetValueFromControl();
            if (param.Value)
            {
                var restrMods = param.GetSubParameters().GetParam<string>("File");
                restrMods.SetValueFromControl();
                return restrMods.Value;
            }
            return "";
        }

        /// <summary>
        /// Inverse of CompositionPredictionToIndex. The choice list holds None, Train and Predict
        /// at these positions.
        /// </summary>
        private static CompositionPredictionMode IndexToCompositionPrediction(int ind)
        {
            switch (ind)
            {
                case 0:
                    return CompositionPredictionMode.None;
                case 1:
                    return CompositionPredictionMode.Train;
                case 2:
                    return CompositionPredictionMode.Predict;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Maps the "Variation mode" index to VariationMode and fills parseRule: 0 is None, 1 is
        /// known mutations read from the fasta file, 2 is all codon changes. Index 2 exists only in
        /// pro builds, where GetMutationModeParam adds "Codons". Only mode 1 looks at the "Define
        /// subset" sub-parameter. Every other branch sets parseRule to "", so the out parameter is
        /// always assigned.
        /// </summary>
        private static VariationMode GetMutationMode(Parameters param, out string parseRule)
        {
            VariationMode mode;
            var varMode = param.GetParamWithSubParams<int>("Variation mode");
            switch (varMode.Value2)
            {
                case 0:
                    mode = VariationMode.None;
                    parseRule = "";
                    break;
                case 1:
                    mode = VariationMode.KnownMutations;
                    varMode.SetValueFromControl();
                    var subparams = varMode.GetSubParameters();
                    var subsetParam = subparams.GetParamWithSubParams<bool>("Define subset");
                    // With no subset defined the rule is "". Otherwise the subset's parse rule
                    // string is returned as entered.
                    if (!subsetParam.Value2) parseRule = ""; else
                    {
                        subsetParam.SetValueFromControl();
                        parseRule = subsetParam.GetSubParameters().GetParam<string>("Subset parse rule").Value2;
                    }
                    break;
                case 2:
                    mode = VariationMode.AllCodonChanges;
                    parseRule = "";
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            return mode;
        }

        /// <summary>
        /// Passes the names with ";" to StringUtils.Concat and stores the result as the
        /// multi-choice's StringValue, the form GetRestrictMods splits on ';'. Nothing is written
        /// unless the restriction toggle's Value is already true.
        /// </summary>
        private static void SetRestrictMods(string[] value, Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Use only unmodified peptides and...");
            if (param.Value)
            {
                var restrMods = param.GetSubParameters().GetParam<int[]>("Modifications used in protein quantification");
                restrMods.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Stores the negation, so useCounterparts true unchecks "Discard unmodified counterpart
        /// peptides". Written only when the restriction toggle's Value is already true.
        /// </summary>
        private static void SetUseCounterparts(bool value, Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Use only unmodified peptides and...");
            if (param.Value)
            {
                var ifMods = param.GetSubParameters().GetParam<bool>("Discard unmodified counterpart peptides");
                ifMods.Value = !value;
            }
        }

        /// <summary>
        /// Writes the file path only when custom protein quantification is on.
        /// </summary>
        private static void SetCustomQuantificationFile(string value, Parameters parameters)
        {
            var param = parameters.GetParamWithSubParams<bool>("Custom protein quantification");
            if (param.Value)
            {
                var ifMods = param.GetSubParameters().GetParam<string>("File");
                ifMods.Value = value;
            }
        }

        /// <summary>
        /// true (normalized ratios) selects choice 0 and false selects 1.
        /// </summary>
        private static void SetUseNormRatiosForOccupancy(bool value, Parameters parameters)
        {
            var param = parameters.GetParam<int>("Use for occupancies");
            param.Value = value ? 0 : 1;
        }

        /// <summary>
        /// Inverse of GetMutationMode. For KnownMutations, a non-empty parseRule switches "Define
        /// subset" on and stores the rule. A null or "" rule switches it off, and GetMutationMode
        /// then returns "". AllCodonChanges selects index 2, the "Codons" choice added only in pro
        /// builds.
        /// </summary>
        private static void SetMutationMode(VariationMode value, string parseRule, Parameters parameters)
        {
            var varMode = parameters.GetParamWithSubParams<int>("Variation mode");
            switch (value)
            {
                case VariationMode.None:
                    varMode.Value = 0;
                    break;
                case VariationMode.KnownMutations:
                    varMode.Value = 1;
                    var subparams = varMode.GetSubParameters();
                    var subset = !string.IsNullOrEmpty(parseRule);
                    var subsetParam = subparams.GetParamWithSubParams<bool>("Define subset");
                    subsetParam.Value = subset;
                    if (subset)
                    {
                        subsetParam.GetSubParameters().GetParam<string>("Subset parse rule").Value = parseRule;
                    }
                    break;
                case VariationMode.AllCodonChanges:
                    varMode.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Inverse of GetQuantMode: AllPeptides 0, DistinctPeptides 1, UniquePeptides 2.
        /// </summary>
        private static void SetQuantMode(QuantMode value, Parameters parameters)
        {
            var quantMode = parameters.GetParam<int>("Peptides for quantification");
            switch (value)
            {
                case QuantMode.AllPeptides:
                    quantMode.Value = 0;
                    break;
                case QuantMode.DistinctPeptides:
                    quantMode.Value = 1;
                    break;
                case QuantMode.UniquePeptides:
                    quantMode.Value = 2;
                    break;
                default:
                    throw new Exception("Impossible.");
            }
        }

        /// <summary>
        /// Writes each analyzer's FragmentSpectrumSettings into that analyzer's group, the reverse
        /// of GetMsmsParams. Unit flags become choice indices: true (ppm) gives 1 and false (Da)
        /// gives 0.
        /// </summary>
        private static void SetMsmsParams(IDictionary<string, FragmentSpectrumSettings> msmsParams, Parameters parameters)
        {
            // The dictionary must hold exactly as many entries as there are analyzers, and an
            // empty one fails this test too. For example, three analyzers with two entries throws
            // here before anything is written.
            if(msmsParams.Count==0 || !(msmsParams.Count == MsmsMassAnalyzer.AllMassAnalyzers.Length))
            {
                throw new Exception("Cannot set MS/MS properties for any analyzer.");
            }
            foreach (MsmsMassAnalyzer massAnalyzer in MsmsMassAnalyzer.AllMassAnalyzers)
            {
                // With the counts equal and distinct analyzer names, requiring each analyzer name
                // as a key means the keys are exactly the analyzer names. A missing name throws,
                // and analyzers handled earlier in the loop have already been written by then.
                if (!msmsParams.ContainsKey(massAnalyzer.Name))
                {
                    throw new Exception(String.Format("Can not set MS/MS properties for {0} analyzer.", massAnalyzer.Name));
                }
                var settings = msmsParams[massAnalyzer.Name];
                parameters.GetParam<double>(massAnalyzer.Name + " MS/MS match tolerance").Value = settings.MatchTolerance;
                parameters.GetParam<double>(massAnalyzer.Name + " MS/MS de novo tolerance").Value = settings.DeNovoTolerance;
                parameters.GetParam<double>(massAnalyzer.Name + " MS/MS deisotoping tolerance").Value = settings.DeisotopeTolerance;
                parameters.GetParam<int>(massAnalyzer.Name + " MS/MS match tolerance unit").Value = settings.MatchToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(massAnalyzer.Name + " MS/MS de novo tolerance unit").Value = settings.DeNovoToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(massAnalyzer.Name + " MS/MS deisotoping tolerance unit").Value = settings.DeisotopeToleranceInPpm ? 1 : 0;
                parameters.GetParam<int>(massAnalyzer.Name + " top peaks per Da interval").Value = settings.Topx;
                parameters.GetParam<double>(massAnalyzer.Name + " top x mass window [Da]").Value = settings.TopxInterval;
                parameters.GetParam<bool>(massAnalyzer.Name + " de-isotoping").Value = settings.Deisotope;
                parameters.GetParam<bool>(massAnalyzer.Name + " higher charges").Value = settings.HigherCharges;
                parameters.GetParam<bool>(massAnalyzer.Name + " water loss").Value = settings.IncludeWater;
                parameters.GetParam<bool>(massAnalyzer.Name + " ammonia loss").Value = settings.IncludeAmmonia;
                parameters.GetParam<bool>(massAnalyzer.Name + " dependent losses").Value = settings.DependentLosses;
                parameters.GetParam<bool>(massAnalyzer.Name + " recalibration").Value = settings.Recalibration;
            }
        }

        /// <summary>
        /// Maps a decoy mode string to its choice index without regard to case, through ToLower:
        /// "Revert" or "revert" gives 0, "randomize" 1, "reward" 2. Null throws with the
        /// parameter's name in the message, and any other string throws.
        /// </summary>
        private static void SetRandomize(string value, Parameters parameters)
        {
            var param = parameters.GetParam<int>("Decoy mode");
            if (value == null) throw new Exception(String.Format("Parameter {0} was not set properly", param.Name));
            switch (value.ToLower())
            {
                case "revert":
                    param.Value = 0;
                    break;
                case "randomize":
                    param.Value = 1;
                    break;
                case "reward":
                    param.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes the mass difference modification names only when "Mass difference search" is on,
        /// in the ';' form that GetMassDifferenceMods splits.
        /// </summary>
        private static void SetMassDifferenceMods(string[] value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Mass difference search");
            if (subparam.Value)
            {
                var varmods = subparam.GetSubParameters().GetParam<int[]>("Modifications");
                varmods.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Writes "Include variable modifications" only when de novo sequencing is on. Otherwise
        /// the checkbox keeps its default of true.
        /// </summary>
        private static void SetDeNovoVarMods(bool value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("De-novo sequencing");
            if (subparam.Value)
            {
                var varmods = subparam.GetSubParameters().GetParam<bool>("Include variable modifications");
                varmods.Value = value;
            }
        }

        /// <summary>
        /// Writes the "Log fit" checkbox only when iBAQ is on.
        /// </summary>
        private static void SetIbaqLogFit(bool value, Parameters parameters)
        {
            var ibaq = parameters.GetParamWithSubParams<bool>("iBAQ");
            if (ibaq.Value)
            {
                var ibaqLogFit = ibaq.GetSubParameters().GetParam<bool>("Log fit");
                ibaqLogFit.Value = value;
            }
        }

        /// <summary>
        /// This setter and the three after it share one rule: the value is written only when the
        /// Match between runs Value is true. Otherwise the sub-parameter keeps its default: a 0.7
        /// min match window, a 20 min alignment window, or an unchecked flag.
        /// </summary>
        private static void SetMatchingTimeWindow(double value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value)
            {
                var match = subparam.GetSubParameters().GetParam<double>("Match time window [min]");
                match.Value = value;
            }
        }

        private static void SetMatchUnidentifiedFeatures(bool value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value)
            {
                var match = subparam.GetSubParameters().GetParam<bool>("Match unidentified features");
                match.Value = value;
            }
        }

        private static void SetAlignmentTimeWindow(double value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value)
            {
                var match = subparam.GetSubParameters().GetParam<double>("Alignment time window [min]");
                match.Value = value;
            }
        }

        private static void SetMatchBetweenRunsFdr(bool value, Parameters parameters)
        {
            var subparam = parameters.GetParamWithSubParams<bool>("Match between runs");
            if (subparam.Value)
            {
                var match = subparam.GetSubParameters().GetParam<bool>("Match between runs FDR");
                match.Value = value;
            }
        }

        /// <summary>
        /// Stores the rank name through the Level choice's StringValue, and only when taxonomy
        /// splitting is on. GetTaxonomyLevel reads the index back and returns mainRankStrings at
        /// that index.
        /// </summary>
        private static void SetTaxonomyLevel(string value, Parameters parameters)
        {
            var subparams = parameters.GetParamWithSubParams<bool>("Split protein groups by taxonomy ID");
            if (subparams.Value)
            {
                var level = subparams.GetSubParameters().GetParam<int>("Level");
                level.StringValue = value;
            }
        }

        /// <summary>
        /// Inverse of IndexToCompositionPrediction: None 0, Train 1, Predict 2.
        /// </summary>
        private static int CompositionPredictionToIndex(CompositionPredictionMode mode)
        {
            switch (mode)
            {
                case CompositionPredictionMode.None:
                    return 0;
                case CompositionPredictionMode.Train:
                    return 1;
                case CompositionPredictionMode.Predict:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Builds the "Variation mode" choice, keeping its Values and SubParams lists the same
        /// length with one sub-parameter set per choice. Only "Read from fasta file" has options: a
        /// "Define subset" toggle holding a parse-rule string. Pro builds add a third choice,
        /// "Codons", with an empty set.
        /// </summary>
        private static Parameter GetMutationModeParam()
        {
            var values = new List<string> { "None", "Read from fasta file"};
            var subparam = new List<Parameters> { new Parameters(), new Parameters(new BoolWithSubParams("Define subset")
                {SubParamsTrue = new Parameters(new StringParam("Subset parse rule"))}) };
            // values and subparam grow together, so choice i keeps sub-parameter set i.
            if (Utils.BuildType.versionType == Utils.VersionType.pro)
            {
                values.Add("Codons");
                subparam.Add(new Parameters());
            }
            var result = new SingleChoiceWithSubParams("Variation mode")
            { Values = values, SubParams = subparam, Visible = Utils.BuildType.versionType != Utils.VersionType.trial };
            return result;
        }

        /// <summary>
        /// Returns the positions in mods of the two default quantification modifications, with
        /// oxidation matches first. For example, mods = {"Acetyl (Protein N-term)", "Oxidation
        /// (M)"} gives {1, 0}. A name that appears twice adds two indices.
        /// </summary>
        public static int[] GetSelectedVarMods(string[] mods)
        {
            var inds = new List<int>();
            inds.AddRange(GetSelectIndices(mods, "Oxidation (M)"));
            inds.AddRange(GetSelectIndices(mods, "Acetyl (Protein N-term)"));
            return inds.ToArray();
        }

        /// <summary>
        /// Returns each index i where list[i] equals the search string exactly (ordinal,
        /// case-sensitive), in ascending order. No match gives an empty array. Entries of list must
        /// be non-null because Equals is called on them.
        /// </summary>
        public static int[] GetSelectIndices(string[] list, string strings)
        {
            // Any() over a string tests for at least one character, so an empty search string
            // returns an empty array without scanning the list.
            if (!strings.Any())
            {
                return new int[0];
            }
            var result = new List<int>();
            for (int i = 0; i < list.Length; i++)
            {
                string mod = list[i];
                if (mod.Equals(strings))
                {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

    }

}
