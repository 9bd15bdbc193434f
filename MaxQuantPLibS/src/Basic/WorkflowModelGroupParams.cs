/*
 * Builds the parameter tree for one parameter group and converts it to and from a GroupParams
 * object. GetGroupParameters creates a new tree with a 'Type' run-type choice and then digestion,
 * modification, optional crosslink, label-free, instrument, first-search and misc. groups.
 * GetGroupParams walks that tree, mostly calling SetValueFromControl on each level before reading
 * it. SetGroupParamsInGui writes a stored GroupParams back into such a tree and ends with
 * UpdateControlsFromValue. Both directions find values by exact parameter names and by choice
 * indices that must match the order of the Values arrays built here.
 */
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Neucode;
using System;
using System.Collections.Generic;
using BaseLibS.Ms;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Lfq;
using MsLib.Instrument;
using MsLib.Search;
using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;

namespace MaxQuantPLibS.Basic
{
    /// <summary>
    /// Keeps no per-tree state: the only field is the build-type flag below. Each method works only
    /// on the Parameters, GroupParams or MaxQuantParams passed to it, so one tree can be read or
    /// filled without affecting another.
    /// </summary>
    public static class WorkflowModelGroupParams
    {
        /// <summary>
        /// True only in the Special build type. It is evaluated once, when the class is
        /// initialised, and is used only to set Visible on the multi-modification switch and on its
        /// nested list. It does not decide whether those parameters exist, so their getters and
        /// setters run in every build.
        /// </summary>
        private static readonly bool hasMultiModifications = Utils.BuildType.versionType == Utils.VersionType.Special;
        /// <summary>
        /// Returns a new tree on each call; nothing is cached here. The names given to parameters
        /// in this method are the keys that every getter and setter below looks up. A rename must
        /// be made in both places, or the lookups will no longer reach the value.
        /// </summary>
        public static Parameters GetGroupParameters()
        {
            // One array backs the variable, fixed, multi, first-search and additional modification
            // choices. Every selected index in those choices therefore refers to a position in
            // this array, and the getters turn the selections back into names through StringValue.
            string[] allMods = Tables.GetNonlabelModifications();
            int[] selectedVarMods = WorkflowModelGlobalParams.GetSelectedVarMods(allMods);
            int[] multiMods = GetSelectedMultiMods(allMods);
            // Only Carbamidomethyl (C) is preselected as a fixed modification. Its index is looked
            // up in the same allMods array that the choice below displays.
            int[] selectedFixedMods = WorkflowModelGlobalParams.GetSelectIndices(allMods,
                "Carbamidomethyl (C)");

            Parameters p;
            // The enzyme list and the default index computed from it seed every enzyme choice in
            // the tree: the specific and the three semispecific digestion options, and again in
            // the first-search digestion choice.
            string[] enzymes = Tables.GetEnzymes();
            // The argument is compared with each lowercased enzyme name. If no entry matches,
            // index 0 is preselected instead (see GetSelectedEnzyme).
            int enzymeSelect = GetSelectedEnzyme(enzymes, "trypsin/p");

            // These two labels line up with the first two entries of lfqChoiceParams. Index 0
            // ('None') gets an empty sub-parameter set and index 1 ('LFQ') gets the settings that
            // the LFQ getters and setters read and write.
            string[] lfqChoiceValues = { "None", "LFQ" };
            List<Parameters> lfqChoiceParams = new List<Parameters>();
            // The empty set for 'None' leaves nothing under the LFQ choice to read while LFQ is
            // off. For that case each LFQ detail getter returns a hard-coded default instead of
            // looking up a sub-parameter.
            lfqChoiceParams.Add(new Parameters());
            // The names in this set ('LFQ min. ratio count', 'Fast LFQ', 'Skip normalization',
            // 'Restrict features') are looked up by string in GetLfq... and SetLfq.... The
            // ratio-count default of 2 is also the value GetLfqMinRatioCount returns when LFQ is
            // off.
            lfqChoiceParams.Add(new Parameters(
                new IntParam("LFQ min. ratio count", 2) { Help = "This is the minimum number " +
                                                                 "of peptides that has to be available in pair-wise comparisons between two samples for a " +
                                                                 "protein. If less peptides are available, the ratio between these two samples for a protein" +
                                                                 " is not used for the determination of the LFQ intensities. This does not necessarily mean" +
                                                                 " that the LFQ intensities for these two samples are not calculated, since they might be " +
                                                                 "infered from  other pair-wise sample comparisons." },
                GetFastLfqParameter(),
                new BoolParam("Skip normalization"),
                GetRestrictFeatureParameter()
            ));
            // Outside Release builds a third sub-parameter set is appended. It repeats the LFQ
            // settings and adds a 'Use normalized ratios' switch that starts true. lfqChoiceValues
            // still has two labels, and GetLfqMode maps only indices 0 and 1.
            if (Utils.BuildType.versionType != Utils.VersionType.Release)
                lfqChoiceParams.Add(new Parameters(new IntParam("LFQ min. ratio count", 2) { Help = "This is the minimum number " +
                                                                                 "of peptides that has to be available in pair-wise comparisons between two samples for a " +
                                                                                 "protein. If less peptides are available, the ratio between these two samples for a protein" +
                                                                                 " is not used for the determination of the LFQ intensities. This does not necessarily mean" +
                                                                                 " that the LFQ intensities for these two samples are not calculated, since they might be " +
                                                                                 "infered from  other pair-wise sample comparisons." },
                                                            GetFastLfqParameter(),
                                                            new BoolParam("Skip normalization"),
                                                            GetRestrictFeatureParameter(),
                                                            new BoolParam("Use normalized ratios") {Value=true}));

            // 'Type' is the first group. GetLcmsRunType uses its choice index directly as an index
            // into LcmsRunTypes.allTypes. All multiplicity, label, neuCode, reporter-ion and TIMS
            // sub-parameters read or written in this file sit under this one choice.
            p = new Parameters(new Parameter[] {
                new SingleChoiceWithSubParams("Type") {
                    // The displayed names and the allTypes array used by GetLcmsRunType and
                    // SetLcmsRunType are relied on to share one order: index i in the control must
                    // be allTypes[i].
                    Values = MaxQuantPLibS.Data.RunTypes.LcmsRunTypes.GetNames(),
                    SubParams = MaxQuantPLibS.Data.RunTypes.LcmsRunTypes.GetParameters(),
                    Help = "The type of LC-MS run. " +
                           "Select 'Standard' for label free and MS1 labeled samples. "+
                           "For conventional isobaric labeling samples, select 'Reporter ion MS2', " +
                           "In case the isobaric labeling reporters should be read from MS3 spectra, " +
                           "please select 'Reporter ion MS3'.",
                    ParamNameWidth = 141, TotalWidth = 735
                }},"Type"
            );
            // The digestion choice index is decoded by GetEnzymeMode and encoded by SetEnzymeMode,
            // and the Enzyme and missed-cleavage lookups go through its sub-parameters.
            p.AddParameterGroup(new Parameter[] {
                new SingleChoiceWithSubParams("Digestion mode") {
                    // This order fixes the index mapping: 0 Specific, 1 to 3 the semispecific
                    // variants, 4 Unspecific, 5 No digestion. Only index 0 gets CreateEnzymeParam
                    // with 'Max. missed cleavages'. Indices 1 to 3 get the enzyme list alone, and
                    // 4 and 5 get empty sets. That is why GetMaxMissedCleavages returns 0 above
                    // index 0 and GetEnzymes returns an empty array for 4 and 5.
                    Values = new[]{"Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific", "Unspecific", "No digestion"},
                    SubParams = new[]{CreateEnzymeParam(enzymes, enzymeSelect),CreateEnzymeParamSemi(enzymes, enzymeSelect),
                            CreateEnzymeParamSemi(enzymes, enzymeSelect),CreateEnzymeParamSemi(enzymes, enzymeSelect), new Parameters(), new Parameters() },
                    Help = "'Unspecific' means that no cleavage rule is applied but instead all peptides up to a maximal length are considered.",
                    ParamNameWidth = 120, TotalWidth = 731
                }}, "Digestion", false);
            // Variable, fixed, multi and additional modification choices all take their values
            // from allMods. Their getters return selected names split from StringValue on ';'
            // rather than indices, and the setters write names joined with ';'.
            p.AddParameterGroup(new Parameter[] {
                new MultiChoiceParam("Variable modifications", selectedVarMods) { Values = allMods, Help = "Specify here only truly variable modifications. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels." },
                new MultiChoiceParam("Fixed modifications", selectedFixedMods) { Values = allMods, Help="Specify here the fixed modifications. They will always be attached to any occurence of the respective amino acid."},
                new IntParam("Max. number of modifications per peptide", 5){Help="The maximal number of variable modifications that are offered to each peptide during the Andromeda search."},
                new BoolWithSubParams("Use multi modification", false) {
                    SubParamsTrue =
                        new Parameters(new MultiChoiceParam("Multi modifications", multiMods)
                                        { Values = allMods,
                                          Help = "This is a special type of variable modification that is not applied to peptides" +
                                                 " with exhaustive combinatorics. Each peptide can have only one of these modifications.",
                                          Visible = hasMultiModifications
                                        }),
                    Help = "This is a special type of variable modification that is not applied to peptides" +
                           " with exhaustive combinatorics. Each peptide can have only one of these modifications.",
                    ParamNameWidth = 120, TotalWidth = 731,
                    Visible = hasMultiModifications
                },
                new BoolWithSubParams("Additional var mods for special proteins") {
                    SubParamsTrue = new Parameters(
                        new MultiChoiceParam("Additional variable modifications", new int[] {}) {
                            // Starts with nothing selected. GetGroupParams reads this list and the
                            // 'Special proteins' names only while the surrounding switch is on.
                            // The switch itself is hidden in Release builds but still exists in
                            // the tree, so its getters and setters run in every build.
                            Values = allMods
                        },
                        new MultiStringParam("Special proteins")),
                    ParamNameWidth = 165,
                    TotalWidth = 731,
                    Visible = (Utils.BuildType.versionType != Utils.VersionType.Release)
                }},"Modifications", false);

            // The crosslink group is added only in the Special build. GetGroupParams and
            // SetGroupParamsInGui make the same check before touching any crosslink name, because
            // in other builds these parameters are absent from the tree.
            if (Utils.BuildType.versionType == Utils.VersionType.Special)
            {
                // Crosslinker names for the 'Linker' choice. GetCrossLinker returns the selected
                // name through StringValue rather than the index, and SetGroupParamsInGui restores
                // it the same way.
                var bv = Tables.GetCrossLinkers();
                // In the 'Mode' choice below, the first three options carry a 'Cleaved linker
                // modifications' choice and the last three carry empty sets. GetCrossLinkerMode
                // and SetCrossLinkingMode map indices 0 to 5 onto CrosslinkMode in the listed
                // order. 'Min. matches', the four link limits and the two minimum lengths are read
                // back by name in GetGroupParams.
                p.AddParameterGroup(new Parameter[] {
                    new BoolParam("Crosslink search") {
                        Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Select this option to turn crosslinking search on."},
                    new SingleChoiceParam("Linker") { Values = bv, Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Select the type of a crosslinker of interest. Make sure that your crosslinker is already configured."},
                    new SingleChoiceWithSubParams("Mode") {
                        Values = new[]{"Peptides with mod X peptides with mod", "Peptides with mod X identified proteins", "Peptides with mod X all proteins",
                            "Identified proteins X identified proteins", "Identified proteins X all proteins", "All proteins X all proteins"},
                        SubParams = new[]{ new Parameters(GetCrosslinkVarModParam()),
                            new Parameters(GetCrosslinkVarModParam()),new Parameters(GetCrosslinkVarModParam()),
                            new Parameters(), new Parameters(), new Parameters() },
                        Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Select the option on how to prepare the search space to identify crosslinked peptides.",
                        ParamNameWidth = 173, TotalWidth = 800 },
                    new BoolWithSubParams("Separate fasta files") {
                        Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        SubParamsTrue = new Parameters(new FastaFilesParam("Crosslink fasta files")  {
                            Visible = Utils.BuildType.versionType == Utils.VersionType.Special, HasVariationData = Utils.BuildType.versionType != Utils.VersionType.Release,
                            HasModifications = Utils.BuildType.versionType == Utils.VersionType.Special}),
                        ParamNameWidth = 173, TotalWidth = 800},
                    new IntParam("Min. length of a peptide sequence", 6) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Provide the minimum length for a shorter peptide for the identification."},
                    new IntParam("Min. length for a paired-peptide sequence", 6) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Provide the minimum length for a paired peptide for the identification."},
                    new BoolParam("Only intra protein") { Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Select this option if you are interested for only intra-protein crosslinks." },
                    new IntParam("Max. mono-peptide unsaturated links", 1) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special },
                    new IntParam("Max. mono-peptide saturated links", 1) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special },
                    new IntParam("Max. di-peptide unsaturated links", 2) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special },
                    new IntParam("Max. di-peptide saturated links", 2) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special },
                    new IntParam("Min. matches", 2) { Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        Help = "Provide the minimum number of matched fragment ions required from each peptide." },
                    new BoolWithSubParams("Interaction network") {
                        Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                        SubParamsTrue = new Parameters(new MultiFileParam("Interaction network files") { Filter = "Interaction file (*.txt)|*.txt", Visible = Utils.BuildType.versionType == Utils.VersionType.Special}),
                        ParamNameWidth = 173, TotalWidth = 800}},
                    "Crosslinks", false);
            }


            // The choice value is 0 for 'None' and 1 for 'LFQ'. Each LFQ detail getter checks for
            // 0 first and then returns its fixed default, so the stored GroupParams always holds a
            // complete set of LFQ numbers.
            p.AddParameterGroup(new Parameter[] {
                new SingleChoiceWithSubParams("Label-free quantification"){
                    Values = lfqChoiceValues,
                    SubParams = lfqChoiceParams,
                    Help = "Apply the algorithm for label free protein quantification. " +
                           "The use of an experimental design so specify which LC-MS runs or groups of LC-MS runs correspond "+
                           "to the different samples is obligatory " +
                           "here. The output of the label free algorithm can be found in the proteinGroups table in the columns " +
                           "starting with 'LFQ Intensity'.",
                    ParamNameWidth = 173, TotalWidth = 726
                }},"Label-free quantification", false);
            // Instrument names here and the instrument objects in GetInstrumentType both come from
            // MsInstruments with the same non-Release flag, so index i of the control and index i
            // of GetAllInstruments name the same instrument. The peak-detection, tolerance, unit
            // and calibration values read by the instrument getters live in the sub-parameters
            // from CreateInstrumentSubParams.
            p.AddParameterGroup(new Parameter[] {
                new SingleChoiceWithSubParams("Instrument type")
                {
                    Visible = true,
                    Values     = MsInstruments.GetAllInstrumentsString(Utils.BuildType.versionType != Utils.VersionType.Release),
                    SubParams  = MaxQuantUtils.CreateInstrumentSubParams(),
                    Help= "Type of instrument the data was generated on. Some internal parameters, e.g. in peak detection are set to optimal values"
                        + " based on the machine type. Currently Thermo Fisher Orbitrap and FT like instruments are supported,"
                        + "as well as ToF instruments like Bruker Impact HD and AB Sciex TripleTOF 5600."
                        + " Usually there is no need for the user to adjust the sub-parameters.",
                    ParamNameWidth = 173, TotalWidth = 726
                }},"Instrument", false);
            // Both first-search switches start off. While off, GetEnzymeModeFirstSearch returns
            // Specific and the first-search enzyme and modification getters return empty arrays.
            // The nested digestion choice lists five options, without 'No digestion', in the same
            // order as the main one. Only index 0 has 'Max. missed cleavages', and index 4 has no
            // enzyme list.
            p.AddParameterGroup(new Parameter[] {
                new BoolWithSubParams("Separate variable modifications for first search") {
                    // Preselects the same variable modifications as the main search, so turning
                    // the switch on starts from the main-search selection rather than from
                    // nothing.
                    SubParamsTrue = new Parameters(new MultiChoiceParam("Variable modifications for first search",selectedVarMods) {Values =allMods, Help = "Specify here only truly variable modifications to be used in the first search. Do not specify label modifications here, neither ms1 level labels, like SILAC, nor isobaric labels."}),
                    Help = "In case that many variable modifications are selected for the main search which may slow it down, one can specify here if the first search should be done only with a subset of modifications.",
                    ParamNameWidth = 192, TotalWidth = 731
                },
                new BoolWithSubParams("Separate enzyme for first search") {
                    SubParamsTrue = new Parameters(
                        new SingleChoiceWithSubParams("Digestion mode") {
                            Values = new[]{"Specific", "Semispecific free N-terminus", "Semispecific free C-terminus", "Semispecific", "Unspecific"} ,
                            SubParams = new[]{CreateEnzymeParam(enzymes, enzymeSelect),CreateEnzymeParamSemi(enzymes, enzymeSelect),
                                CreateEnzymeParamSemi(enzymes, enzymeSelect),CreateEnzymeParamSemi(enzymes, enzymeSelect), new Parameters() },
                            Help = "'Unspecific' means that no cleavage rule " +
                                   "is applied but instead all peptides to a maximal lengths are considered.",
                                ParamNameWidth = 75, TotalWidth = 590}),
                    Help = "Check in case a different enzyme definition should be used during the first search which is only used for" +
                           " mass recalibration. It is recommended to use this option in case you are searching with unspecific cleavage rule." +
                           " In that case it is usually good enough to do the first search with an appropriate protease, e.g. trypsin.",
                    ParamNameWidth = 140, TotalWidth = 731
                }},"First search", false);
            // 'Match type' indices 0 to 3 are decoded by GetMatchType and encoded by ToIndex. The
            // time and m/z limits start as NaN and are visible only in the Special build;
            // GetGroupParams copies just the two time limits. 'Match from file' nests a library
            // path and three tolerances, which its getters read only while the switch is on.
            p.AddParameterGroup(new Parameter[] {
                new BoolParam("Re-quantify",false){ Help = "Check the 'Re-quantify' box if a ratio should be calculated for those isotopic " +
                                                           "patterns which were not assembled into labeling pairs or triplets. The peak shapes " +
                                                           "of the identified isotope pattern will be translated to the location in the m/z " +
                                                           "retention time plane, where its missing partner(s) are expected and intensities will " +
                                                           "be integrated over these regions. This is particularly helpful for quantifying " +
                                                           "proteins with very high ratios." },
                new SingleChoiceParam ("Match type") {
                    Values = new[]{"Match from and to","Match from","Match to","No matching"}},
                new DoubleParam("Min. time",Double.NaN)
                {
                    Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                    Help = "Spectra with a smaller retention time will be discarded. In units of minutes."
                },
                new DoubleParam("Max. time",Double.NaN)
                {
                    Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                    Help = "Spectra with a larger retention time will be discarded. In units of minutes."
                },
                new DoubleParam("Min. m/z",Double.NaN){
                    Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                    Help = "Portions of spectra with a smaller m/z will be discarded. In units of Da/e."
                },
                new DoubleParam("Max. m/z",Double.NaN){
                    Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                    Help = "Portions of spectra with a larger m/z will be discarded. In units of Da/e."
                },
                new BoolWithSubParams("Match from file")
                {
                    SubParamsTrue = new Parameters(
                        new FileParam("Library file") ,
                        new DoubleParam("Mass tolerance [ppm]",20),
                        new DoubleParam("Time tolerance [min]",1),
                        new DoubleParam("Time tolerance for label [min]",2)),
                    ParamNameWidth = 170, TotalWidth = 731,
                    Visible = true
                }}
            ,"Misc.", true);
            // The caller owns the returned tree. GetGroupParams reads from it and
            // SetGroupParamsInGui fills it, both by the names assigned above.
            return p;
        }

        /// <summary>
        /// A new choice is built for each of the three crosslink modes that use it, so each mode
        /// owns its own parameter object and control.
        /// </summary>
        private static Parameter GetCrosslinkVarModParam()
        {
            return new SingleChoiceParam("Cleaved linker modifications") { Values = Tables.GetCleavedCrosslinkModifications() };
        }

        /// <summary>
        /// Fast LFQ starts on, with neighbour counts of 3 and 6. These are the same numbers
        /// GetLfqMinNumberOfNeighbors and GetLfqAverageNumberOfNeighbors return when LFQ or Fast
        /// LFQ is off, so the stored values do not change when the switch is turned on with its
        /// defaults. Each call returns a new object because every LFQ sub-parameter set embeds one.
        /// </summary>
        private static Parameter GetFastLfqParameter()
        {
            var p = new BoolWithSubParams("Fast LFQ", true)
            {
                Help = "If checked, the high-speed version of MaxLFQ is used as described in the paper. " +
                       "This is recommended when applying LFQ to a large number of samples (different names in the 'Experiment' column). " +
                       "If the number of samples is below 10 the original MaxLFQ normalization algorithm is used.",
                SubParamsTrue = new Parameters(
                    new IntParam("LFQ min. number of neighbors", 3)
                    {
                        Help =
                            "This parameter is used in the fast LFQ mode to define the network to normalize the samples."
                    },
                    new IntParam("LFQ average number of neighbors", 6)
                    {
                        Help =
                            "This parameter is used in the fast LFQ mode to define the network to normalize the samples."
                    })
            };
            p.TotalWidth = 550;
            return p;
        }

        /// <summary>
        /// 'Restrict features' starts off and is visible only in the Special build. While it is
        /// off, GetLfqMaxFeatures returns 100000, not the 1000 shown as the nested default.
        /// SetGroupParamsInGui never writes this switch, so the stored maximum is restored only
        /// when the switch is already on.
        /// </summary>
        private static Parameter GetRestrictFeatureParameter()
        {
            var p = new BoolWithSubParams("Restrict features", false)
            {
                Help = "If checked, the number of features in each pairwise comparison will be restricted to the value given below.",
                Visible = Utils.BuildType.versionType == Utils.VersionType.Special,
                SubParamsTrue = new Parameters(
                    new IntParam("LFQ max. number of features", 1000)
                    {
                        Help = "This parameter is used in the fast LFQ mode to define the maximal number of features used in each pairwise comparison.",
                        Visible = Utils.BuildType.versionType == Utils.VersionType.Special
                    }),
            };
            return p;
        }

        /// <summary>
        /// Enzyme sub-parameters for specific digestion: a multi-choice that preselects the single
        /// default index, plus 'Max. missed cleavages' starting at 2. A new Parameters is returned
        /// on each call so each digestion option owns separate controls.
        /// </summary>
        private static Parameters CreateEnzymeParam(IList<string> enzymes, int enzymeSelect)
        {
            return new Parameters(
                                new MultiChoiceParam("Enzyme", new[] { enzymeSelect }) {
                                    Values = enzymes,
                                    Help =
                                        "The enzymes used for generating the in silico peptides for the Andromeda search. " +
                                        "If you want to define your own cleavage rules " +
                                    "you can do that with the program AndromedaConfig.exe."},
                                new IntParam("Max. missed cleavages", 2) {
                                    Help =
                                        "The number of missed cleavages that are maximally tolerated in the in-silico digestion of the protein sequences."});
        }
        /// <summary>
        /// The same enzyme choice without the missed-cleavage entry. It is used for the three
        /// semispecific options, which is why the missed-cleavage getter and setter act only on
        /// digestion index 0.
        /// </summary>
        private static Parameters CreateEnzymeParamSemi(IList<string> enzymes, int enzymeSelect)
        {
            return new Parameters(
                                new MultiChoiceParam("Enzyme", new[] { enzymeSelect }) {Values = enzymes,
                                Help =
                                    "The enzymes used for generating the in silico peptides for the Andromeda search. " +
                                    "If you want to define your own cleavage rules " +
                                    "you can do that with the program AndromedaConfig.exe."}
                            );
        }

        /// <summary>
        /// Fills a new GroupParams from a tree built by GetGroupParameters. Many helpers re-read
        /// the run type through GetLcmsRunType, so 'Type' is refreshed from its control repeatedly.
        /// Crosslink fields are assigned only in the Special build and otherwise keep whatever
        /// GroupParams starts with. Labels come last because their count depends on the
        /// multiplicity stored first.
        /// </summary>
        public static GroupParams GetGroupParams(Parameters parameters)
        {
            GroupParams groupParams = new GroupParams();
            // Must be set before labelArr is sized at the end. For reporter-ion,
            // quantification-only, timsDda, neuCode and DIA run types it is 1; otherwise it is the
            // 'Multiplicity' index plus one.
            groupParams.multiplicity = GetMultiplicity(parameters);
            groupParams.lcmsRunType = GetLcmsRunType(parameters);
            groupParams.maxLabeledAa = GetMaxLabeledAas(parameters);
            groupParams.neucodeMaxPpm = GetNeucodeMaxPpm(parameters);
            groupParams.neucodeResolution = GetNeucodeResolution(parameters);
            groupParams.neucodeResolutionInMda = GetNeucodeResolutionInMda(parameters);
            groupParams.neucodeInSilicoLowRes = GetNeucodeInSilicoLowRes(parameters);
            groupParams.maxNmods = parameters.GetParam<int>("Max. number of modifications per peptide").Value2;
            groupParams.maxCharge = GetMaxCharge(parameters);
            // The enzyme mode is decoded from the digestion index. The enzyme list on the next
            // line and maxMissedCleavages below are empty or 0 for the modes whose sub-parameters
            // lack them.
            groupParams.enzymeMode = GetEnzymeMode(parameters);
            groupParams.neucodeIntensityMode = GetNeucodeIntensityMode(parameters);
            groupParams.enzymes = GetEnzymes(parameters);
            groupParams.msInstrument = GetInstrumentType(parameters);
            // When this switch is off, the first-search enzyme mode below is Specific and the
            // first-search enzyme list is empty, whatever the hidden nested choice holds.
            groupParams.useEnzymeFirstSearch = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search").Value2;
            groupParams.enzymeModeFirstSearch = GetEnzymeModeFirstSearch(parameters);
            groupParams.enzymesFirstSearch = GetEnzymesFirstSearch(parameters);
            groupParams.maxMissedCleavages = GetMaxMissedCleavages(parameters);
            // With 'Match from file' off, libraryFile is an empty string and the three match
            // tolerances are 0. The nested sub-parameters are not read in that case.
            groupParams.matchLibraryFromFile = parameters.GetParamWithSubParams<bool>("Match from file").Value2;
            groupParams.libraryFile = GetLibraryFile(parameters);
            groupParams.matchLibraryMassTolPpm = GetMatchLibraryMassTolPpm(parameters);
            groupParams.matchLibraryTimeTolMin = GetMatchLibraryTimeTolMin(parameters);
            groupParams.matchLabelTimeTolMin = GetMatchLabelTimeTolMin(parameters);
            groupParams.fixedModifications = GetFixedModifications(parameters);
            groupParams.variableModifications = GetVariableModifications(parameters);
            // The switch and the list are read separately. GetMultiModifications consults the
            // switch itself and returns an empty array when it is off.
            groupParams.useMultiModification = GetUseMultiModification(parameters);
            groupParams.multiModifications = GetMultiModifications(parameters);
            // lfqMode decides nothing else here. Each LFQ value further down repeats the None
            // check itself and falls back to its own default.
            groupParams.lfqMode = GetLfqMode(parameters);
            groupParams.variableModificationsFirstSearch = GetFirstSearchVariableModifications(parameters);
            groupParams.useVariableModificationsFirstSearch = parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search").Value2;
            // The switch is stored separately from the two lists that follow. Each list is a
            // jagged array with one row when the switch is on and no rows when it is off.
            groupParams.hasAdditionalVariableModifications
                = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins").Value2;
            groupParams.additionalVariableModifications = GetAdditionalVariableModifications(parameters);
            groupParams.additionalVariableModificationProteins =  GetAdditionalModificationsProteinList(parameters);
            groupParams.doMassFiltering = GetIndividualPeptideMassTolerances(parameters);
            groupParams.firstSearchTol = GetFirstSearchTol(parameters);
            groupParams.mainSearchTol = GetMainSearchTol(parameters);
            // The unit getters turn a unit choice into a bool: index 0 means ppm (true), and any
            // other index gives false. SetInstrumentSpecificParameters reverses this by writing 0
            // or 1.
            groupParams.searchTolInPpm = GetSearchTolInPpm(parameters);
            groupParams.isotopeMatchTol = GetIsotopeMatchTol(parameters);
            groupParams.isotopeMatchTolInPpm = GetIsotopeMatchTolInPpm(parameters);
            groupParams.cutPeaks = GetCutPeaks(parameters);
            groupParams.gapScans = GetGapScans(parameters);
            groupParams.reQuantify = parameters.GetParam<bool>("Re-quantify").Value2;
            groupParams.centroidMatchTol = GetCentroidMatchTol(parameters);
            groupParams.centroidMatchTolInPpm = GetCentroidMatchTolInPpm(parameters);
            groupParams.centroidHalfWidth = GetCentroidHalfWidth(parameters);
            groupParams.centroidHalfWidthInPpm = GetCentroidHalfWidthInPpm(parameters);
            groupParams.valleyFactor = GetValleyFactor(parameters);
            groupParams.isotopeValleyFactor = GetIsotopeValleyFactor(parameters);
            groupParams.isotopeTimeCorrelation = GetIsotopeTimeCorrelation(parameters);
            groupParams.theorIsotopeCorrelation = GetTheorIsotopeCorrelation(parameters);
            groupParams.recalibrationInPpm = GetRecalibrationInPpm(parameters);
            groupParams.checkMassDeficit = GetCheckMassDeficit(parameters);
            groupParams.advancedPeakSplitting = GetAdvancedPeakSplitting(parameters);
            groupParams.minScoreForCalibration = GetMinScoreForCalibration(parameters);
            groupParams.intensityThreshold = GetIntensityThreshold(parameters);
            // The six LFQ values below fall back to 3 neighbours minimum, 6 on average, 100000
            // features, skip normalization false, fast LFQ true and a ratio count of 2 when LFQ is
            // None or the governing sub-switch is off.
            groupParams.lfqMinEdgesPerNode = GetLfqMinNumberOfNeighbors(parameters);
            groupParams.lfqSkipNorm = GetLfqSkipNorm(parameters);
            groupParams.lfqAvEdgesPerNode = GetLfqAverageNumberOfNeighbors(parameters);
            groupParams.lfqMaxFeatures = GetLfqMaxFeatures(parameters);
            groupParams.fastLfq = GetFastLfq(parameters);
            groupParams.lfqMinRatioCount = GetLfqMinRatioCount(parameters);
            groupParams.minPeakLen = GetMinPeakLength(parameters);
            groupParams.intensityDependentCalibration = GetIntensityDependentCalibration(parameters);
            groupParams.useMs1Centroids = GetuseMs1Centroids(parameters);
            groupParams.useMs2Centroids = GetuseMs2Centroids(parameters);
            // Only the time limits are copied. The 'Min. m/z' and 'Max. m/z' parameters created in
            // the Misc. group are not read in this method.
            groupParams.minTime = parameters.GetParam<double>("Min. time").Value2;
            groupParams.maxTime = parameters.GetParam<double>("Max. time").Value2;
            groupParams.intensityDetermination = GetIntensityDetermination(parameters);
            // When the run type is not timsDda, the four numeric TIMS values are 0 and the two
            // TIMS switches are true, without any lookup under 'Type'.
            groupParams.timsHalfWidth = GetImsHalfWidth(parameters);
            groupParams.timsStep = GetImsStep(parameters);
            groupParams.timsResolution = GetImsResolution(parameters);
            groupParams.timsMinMsmsIntensity = GetImsMinMsmsIntensity(parameters);
            groupParams.timsRemovePrecursor = GetImsRemovePrecursor(parameters);
            groupParams.timsCollapseMsms = GetImsCollapseMsms(parameters);

            //GroupParamsCrosslink
            if (Utils.BuildType.versionType == Utils.VersionType.Special)
            {
                // Same Special-build check as in GetGroupParameters. The crosslink names looked up
                // here exist in the tree only in that build.
                groupParams.crosslinkSearch = parameters.GetParam<bool>("Crosslink search").Value2;
                groupParams.crossLinker = GetCrossLinker(parameters);
                groupParams.minMatchXl = parameters.GetParam<int>("Min. matches").Value2;
                groupParams.minPepLenXl = parameters.GetParam<int>("Min. length of a peptide sequence").Value2;
                groupParams.minPairedPepLenXl = parameters.GetParam<int>("Min. length for a paired-peptide sequence").Value2;
                groupParams.crosslinkOnlyIntraProtein = parameters.GetParam<bool>("Only intra protein").Value2;
                groupParams.crosslinkMaxMonoUnsaturated = parameters.GetParam<int>("Max. mono-peptide unsaturated links").Value2;
                groupParams.crosslinkMaxMonoSaturated = parameters.GetParam<int>("Max. mono-peptide saturated links").Value2;
                groupParams.crosslinkMaxDiUnsaturated = parameters.GetParam<int>("Max. di-peptide unsaturated links").Value2;
                groupParams.crosslinkMaxDiSaturated = parameters.GetParam<int>("Max. di-peptide saturated links").Value2;
                groupParams.CrosslinkMode = GetCrossLinkerMode(parameters);
                // Both separate-fasta helpers catch any exception from the lookup and fall back to
                // false and to an empty FastaFileInfo array.
                groupParams.crosslinkUseSeparateFasta = GetCrossLinkerUseSeparateFasta(parameters);
                groupParams.crosslinkFastaFiles = GetCrossLinkerFastaFiles(parameters);
            }
            // One call fills seven out fields. Its branch for timsDda, for the other reporter-ion
            // types and for everything else decides which fields hold readings and which hold NaN,
            // 0 or defaults.
            string[] isobaricLabels = GetIsobaricLabelModifications(parameters,
                out groupParams.reporterMassTolerance, out groupParams.filterPif, out groupParams.reporterPif,
                out groupParams.reporterFraction, out groupParams.reporterBasePeakRatio, out groupParams.timsIsobaricLabels,
                out groupParams.complementaryReporterType);
            groupParams.isobaricLabels = isobaricLabels;
            groupParams.neucodeLabels = GetNeucodeLabelModifications(parameters);
            // The stored match type is set through SetMatchType after converting the 0-to-3 choice
            // index with GetMatchType, which throws for any other index.
            groupParams.SetMatchType(GetMatchType(parameters.GetParam<int>("Match type").Value2));
            // One label row per channel. Multiplicity 3 allocates three rows, filled by
            // GetLabels(0), GetLabels(1) and GetLabels(2). For the run types that force
            // multiplicity 1, the single row is an empty array.
            string[][] labelArr = new string[groupParams.multiplicity][];
            for (int i = 0; i < groupParams.multiplicity; i++)
            {
                labelArr[i] = GetLabels(i, parameters);
            }
            // All channels are handed over at once after the loop, so GroupParams receives the
            // complete jagged array rather than one row at a time.
            groupParams.SetLabels(labelArr);
            return groupParams;
        }

        /// <summary>
        /// Uses the 'Instrument type' index directly as a position in the instrument list built
        /// with the same non-Release flag as the control values. SetMsInstrument writes value.Index
        /// back, which relies on an instrument's Index equalling its position in this list.
        /// </summary>
        private static MsInstrument GetInstrumentType(Parameters parameters)
        {
            return MsInstruments.GetAllInstruments(Utils.BuildType.versionType != Utils.VersionType.Release)[
                parameters.GetParamWithSubParams<int>("Instrument type").Value2];
        }

        /// <summary>
        /// Called by many getters and by SetTimsSubparams. Each call refreshes 'Type' from its
        /// control and indexes allTypes with the result, so an index outside allTypes fails at the
        /// array access.
        /// </summary>
        private static LcmsRunType GetLcmsRunType(Parameters parameters)
        {
            var p = parameters.GetParamWithSubParams<int>("Type");
            p.SetValueFromControl();
            return MaxQuantPLibS.Data.RunTypes.LcmsRunTypes.allTypes[p.Value];
        }

        /// <summary>
        /// Inverse of the int-to-enum switch in the Parameters overload below: Automatic 0,
        /// LowerBound 1, UpperBound 2, Apex 3. Any other enum value throws, so a new
        /// IntensityDetermination member must be added in both places.
        /// </summary>
        private static int GetIntensityDetermination(IntensityDetermination intensityDetermination)
        {
            switch (intensityDetermination)
            {
                case IntensityDetermination.Automatic:
                    return 0;
                case IntensityDetermination.LowerBound:
                    return 1;
                case IntensityDetermination.UpperBound:
                    return 2;
                case IntensityDetermination.Apex:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Inverse of GetMatchType: MatchToFromSecondPass 0, MatchToOnly 1, MatchFromOnly 2,
        /// MatchNone 3. The index is written to the 'Match type' choice, whose four Values fix the
        /// display order.
        /// </summary>
        private static int ToIndex(MatchType mt)
        {
            switch (mt)
            {
                case MatchType.MatchToFromSecondPass:
                    return 0;
                case MatchType.MatchToOnly:
                    return 1;
                case MatchType.MatchFromOnly:
                    return 2;
                case MatchType.MatchNone:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Copies group groupIndex of mqpar into a tree built by GetGroupParameters. A null groups
        /// array throws, and an index at or past the end returns without changing the tree. 'Type'
        /// is written first because most sub-parameter setters reach through it, and each switch or
        /// choice is written before the setters that fill its sub-parameters only while it is on.
        /// </summary>
        public static void SetGroupParamsInGui(int groupIndex, Parameters parameters, MaxQuantParams mqpar)
        {
            if (mqpar.groups == null)
                throw new Exception("Could not set Parameter Groups properly.");
            // An index beyond the configured groups is a silent no-op rather than an error, unlike
            // the null check above.
            if (groupIndex >= mqpar.groups.Length)
                return;
            GroupParams groupParams = mqpar.groups[groupIndex];

            // Written before everything else. SetMultiplicity, SetLabels, the neuCode setters,
            // SetIsobaricLabelModifications and SetTimsSubparams all look up names under the
            // currently selected 'Type' sub-parameters.
            SetLcmsRunType(groupParams.lcmsRunType, parameters);
            // The same five run-type exclusions make GetMultiplicity return 1 and GetLabels return
            // an empty array. Only the remaining types have a 'Multiplicity' choice and MS1 labels
            // to restore.
            if (!(groupParams.lcmsRunType is ReporterIon)
                && !groupParams.lcmsRunType.Equals(LcmsRunTypes.quantificationOnlyNoCalib)
                && !groupParams.lcmsRunType.Equals(LcmsRunTypes.timsDda)
                && !(groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
                && !(groupParams.lcmsRunType is DiaRunType))
            {
                SetMultiplicity(groupParams.multiplicity, groupParams.maxLabeledAa, parameters);
                SetLabels(groupParams.GetLabels(), parameters);
            }
            // neuCode keeps 'Max. labeled AAs', mass deviation, smoothing, low-res and
            // intensity-mode values directly under its 'Type' sub-parameters, so they are restored
            // only for that run type.
            if (groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
            {
                SetMaxLabeledAas(groupParams.maxLabeledAa, parameters);
                SetNeucodeMaxPpm(groupParams.neucodeMaxPpm, parameters);
                SetNeucodeResolution(groupParams.neucodeResolution, parameters);
                SetNeucodeResolutionInMda(groupParams.neucodeResolutionInMda, parameters);
                SetNeucodeInSilicoLowRes(groupParams.neucodeInSilicoLowRes, parameters);
                SetNeucodeIntensityMode(groupParams.neucodeIntensityMode, parameters);
            }
            SetFixedModifications(groupParams.fixedModifications, parameters);
            SetVariableModifications(groupParams.variableModifications, parameters);
            // Passes the switch and the list together. The list is written only when the stored
            // switch is true, after the switch itself has been set.
            SetMultiModifications(groupParams.useMultiModification, groupParams.multiModifications, parameters);
            // The mode is written before the detail setters below, which all reach into the LFQ
            // sub-parameters that exist only for the 'LFQ' index.
            SetLfqMode(groupParams.lfqMode, parameters);
            if (groupParams.lfqMode != LfqMode.None)
            {
                // SetFastLfq runs before the two neighbour setters, which return early unless
                // 'Fast LFQ' is on. Reordering these lines would drop the stored neighbour counts.
                SetFastLfq(groupParams.fastLfq, parameters);
                SetLfqAverageNumberOfNeighbors(groupParams.lfqAvEdgesPerNode, parameters);
                SetLfqMaxFeatures(groupParams.lfqMaxFeatures, parameters);
                SetLfqMinNumberOfNeighbors(groupParams.lfqMinEdgesPerNode, parameters);
                SetLfqSkipNorm(groupParams.lfqSkipNorm, parameters);
                SetLfqMinRatioCount(groupParams.lfqMinRatioCount, parameters);
            }
            // Reporter-ion label and filter settings exist only under the reporter-ion run types.
            // TIMS reporter labels are handled later by SetTimsSubparams.
            if (groupParams.lcmsRunType is ReporterIon)
            {
                SetIsobaricLabelModifications(groupParams.lcmsRunType, groupParams.isobaricLabels, groupParams.reporterMassTolerance,
                    groupParams.filterPif, groupParams.reporterPif, groupParams.reporterFraction,
                    groupParams.reporterBasePeakRatio, parameters, groupParams.complementaryReporterType);
            }
            if (groupParams.lcmsRunType.Equals(LcmsRunTypes.neuCode))
            {
                SetNeucodeLabelModifications(groupParams.neucodeLabels, parameters);
            }
            // The switch is set first so SetFirstSearchVariableModifications, which writes only
            // while the switch is on, sees the stored state.
            parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search").Value = groupParams.useVariableModificationsFirstSearch;
            SetFirstSearchVariableModifications(groupParams.variableModificationsFirstSearch, parameters);
            // Same ordering for the additional modifications: both list setters check this switch
            // before writing.
            parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins").Value = groupParams.hasAdditionalVariableModifications;
            SetAdditionalVariableModifications(groupParams.additionalVariableModifications,parameters);
            SetAdditionalModificationsProteinList(groupParams.additionalVariableModificationProteins, parameters);
            parameters.GetParam<int>("Max. number of modifications per peptide").Value = groupParams.maxNmods;
            // The digestion mode is written before SetEnzymes and, further down,
            // SetMaxMissedCleavages. The latter checks that the mode index is 0.
            SetEnzymeMode(groupParams.enzymeMode, parameters);
            // Unspecific and No digestion carry empty sub-parameter sets with no 'Enzyme' entry,
            // so the enzyme list is skipped for them.
            if (groupParams.enzymeMode != EnzymeMode.No_Digestion
                && groupParams.enzymeMode != EnzymeMode.Unspecific)
            {
                SetEnzymes(groupParams.enzymes, parameters);
            }
            // The nested first-search digestion mode and enzymes are written only when the stored
            // switch is true. Unspecific again has no enzyme list to write.
            parameters.GetParamWithSubParams<bool>("Separate enzyme for first search").Value = groupParams.useEnzymeFirstSearch;
            if (groupParams.useEnzymeFirstSearch)
            {
                SetEnzymeModeFirstSearch(groupParams.enzymeModeFirstSearch, parameters);
                if (groupParams.enzymeModeFirstSearch != EnzymeMode.Unspecific)
                {
                    SetEnzymesFirstSearch(groupParams.enzymesFirstSearch, parameters);
                }
            }
            // The instrument choice is set before the instrument-specific values, which are
            // written through the sub-parameters of this same choice.
            SetMsInstrument(groupParams.msInstrument, parameters);
            SetInstrumentSpecificParameters(groupParams, parameters);
            // Set before the four match-library setters below, because each writes only while this
            // switch is on.
            parameters.GetParamWithSubParams<bool>("Match from file").Value = groupParams.matchLibraryFromFile;
            SetMatchLibraryTimeTolMin(groupParams.matchLibraryTimeTolMin, parameters);
            SetMatchLabelTimeTolMin(groupParams.matchLabelTimeTolMin, parameters);
            SetMatchLibraryMassTolPpm(groupParams.matchLibraryMassTolPpm, parameters);
            SetMatchLibraryFile(groupParams.libraryFile, parameters);
            // Placed after SetEnzymeMode, because it writes only when the digestion index is 0
            // (Specific).
            SetMaxMissedCleavages(groupParams.maxMissedCleavages, parameters);
            parameters.GetParam<double>("Min. time").Value = groupParams.minTime;
            parameters.GetParam<double>("Max. time").Value = groupParams.maxTime;
            parameters.GetParam<bool>("Re-quantify").Value = groupParams.reQuantify;
            // Converts the stored match type back to the 0-to-3 index of the 'Match type' choice;
            // an unexpected value throws.
            parameters.GetParam<int>("Match type").Value = ToIndex(groupParams.GetMatchType());
            // Writes nothing unless the run type written above is timsDda.
            SetTimsSubparams(groupParams, parameters);

            if (Utils.BuildType.versionType == Utils.VersionType.Special)
            {
                parameters.GetParam<bool>("Crosslink search").Value = groupParams.crosslinkSearch;
                // The linker is restored by name through StringValue, mirroring GetCrossLinker,
                // which returns the selected name rather than its index.
                parameters.GetParam<int>("Linker").StringValue = groupParams.crossLinker;
                SetCrossLinkingMode(groupParams.CrosslinkMode, parameters);
                // The separate-fasta switch is set before the file list, and the list is written
                // only while the switch is on. Both helpers swallow any exception from their
                // lookups.
                SetCrossLinkerUseSeparateFasta(groupParams.crosslinkUseSeparateFasta, parameters);
                SetCrossLinkerFasta(groupParams.crosslinkFastaFiles, parameters);
                parameters.GetParam<int>("Min. matches").Value = groupParams.minMatchXl;
                parameters.GetParam<int>("Min. length of a peptide sequence").Value = groupParams.minPepLenXl;
                parameters.GetParam<int>("Min. length for a paired-peptide sequence").Value = groupParams.minPairedPepLenXl;
                parameters.GetParam<bool>("Only intra protein").Value = groupParams.crosslinkOnlyIntraProtein;
                parameters.GetParam<int>("Max. mono-peptide unsaturated links").Value = groupParams.crosslinkMaxMonoUnsaturated;
                parameters.GetParam<int>("Max. mono-peptide saturated links").Value = groupParams.crosslinkMaxMonoSaturated;
                parameters.GetParam<int>("Max. di-peptide unsaturated links").Value = groupParams.crosslinkMaxDiUnsaturated;
                parameters.GetParam<int>("Max. di-peptide saturated links").Value = groupParams.crosslinkMaxDiSaturated;
            }
            // Called once after every value is in place, so controls are refreshed from the final
            // values rather than from intermediate states.
            parameters.UpdateControlsFromValue();
        }

        /// <summary>
        /// Stored multiplicity counts channels from 1, while the control holds a zero-based index,
        /// so multiplicity 2 becomes index 1. 'Max. labeled AAs' is written only for an index above
        /// 0, matching GetMaxLabeledAas, which returns 0 for index 0.
        /// </summary>
        private static void SetMultiplicity(byte multiplicity, int maxLabeledAas, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            ParameterWithSubParams<int> pMul = pType.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            pMul.Value = multiplicity - 1;
            pMul.UpdateControlFromValue();
            if (pMul.Value != 0)
            {
                Parameter<int> pMla = pMul.GetSubParameters().GetParam<int>("Max. labeled AAs");
                pMla.Value = maxLabeledAas;
                pMla.UpdateControlFromValue();
            }
        }

        /// <summary>
        /// neuCode variant: here 'Max. labeled AAs' sits directly under the 'Type' sub-parameters
        /// instead of under 'Multiplicity'.
        /// </summary>
        private static void SetMaxLabeledAas(int maxLabeledAas, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<int> pMla = pType.GetSubParameters().GetParam<int>("Max. labeled AAs");
            pMla.Value = maxLabeledAas;
            pMla.UpdateControlFromValue();
        }

        /// <summary>
        /// Each neuCode setter writes one value under the 'Type' sub-parameters and refreshes that
        /// control. They run only for the neuCode run type, whose sub-parameter set holds these
        /// names.
        /// </summary>
        private static void SetNeucodeMaxPpm(double neucodeMaxPpm, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<double> pNcmppm = pType.GetSubParameters().GetParam<double>("Max. mass deviation [ppm]");
            pNcmppm.Value = neucodeMaxPpm;
            pNcmppm.UpdateControlFromValue();
        }

        /// <summary>
        /// neucodeResolution is kept in the parameter named 'Smoothing', and neucodeResolutionInMda
        /// (next method) in 'Smoothing in mDa'. The matching getters read the same names.
        /// </summary>
        private static void SetNeucodeResolution(double neucodeResolution, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<double> pRws = pType.GetSubParameters().GetParam<double>("Smoothing");
            pRws.Value = neucodeResolution;
            pRws.UpdateControlFromValue();
        }

        private static void SetNeucodeResolutionInMda(bool neucodeResolutionInMda, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<bool> pInMda = pType.GetSubParameters().GetParam<bool>("Smoothing in mDa");
            pInMda.Value = neucodeResolutionInMda;
            pInMda.UpdateControlFromValue();
        }

        /// <summary>
        /// Writes the 'Calculate low res data' switch, read back by GetNeucodeInSilicoLowRes.
        /// </summary>
        private static void SetNeucodeInSilicoLowRes(bool neucodeInSilicoLowRes, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<bool> pInMda = pType.GetSubParameters().GetParam<bool>("Calculate low res data");
            pInMda.Value = neucodeInSilicoLowRes;
            pInMda.UpdateControlFromValue();
        }

        /// <summary>
        /// Maps MaxElutionMaxIso to 0, MaxElution to 1 and TotalSum to 2, the inverse of
        /// GetNeucodeIntensityMode. Any other value throws before the control is updated.
        /// </summary>
        private static void SetNeucodeIntensityMode(NeucodeIntensityMode mode, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameter<int> pMode = pType.GetSubParameters().GetParam<int>("Intensity mode");
            switch (mode)
            {
                case NeucodeIntensityMode.MaxElutionMaxIso:
                    pMode.Value = 0;
                    break;
                case NeucodeIntensityMode.MaxElution:
                    pMode.Value = 1;
                    break;
                case NeucodeIntensityMode.TotalSum:
                    pMode.Value = 2;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            pMode.UpdateControlFromValue();
        }

        /// <summary>
        /// Casts the 'Labels' entry under 'Multiplicity' to Ms1LabelParam, as GetLabels does, and
        /// hands it the whole jagged array, one row per channel, in one call.
        /// </summary>
        private static void SetLabels(string[][] labels, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            ParameterWithSubParams<int> pMul = pType.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            Ms1LabelParam pLab = (Ms1LabelParam) pMul.GetSubParameters().GetParam("Labels");
            pLab.SetLabels(labels);
            pLab.UpdateControlFromValue();
        }

        /// <summary>
        /// Array.IndexOf compares with Equals and gives -1 when value is not in allTypes. The index
        /// is then pushed to the control at once, so later setters see the new type.
        /// </summary>
        private static void SetLcmsRunType(LcmsRunType value, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.Value = Array.IndexOf(MaxQuantPLibS.Data.RunTypes.LcmsRunTypes.allTypes, value);
            pType.UpdateControlFromValue();
        }

        /// <summary>
        /// The index order follows the crosslink 'Mode' values: 0 to 5 as listed there.
        /// GetCrossLinkerMode is the inverse, and any other value throws.
        /// </summary>
        private static void SetCrossLinkingMode(CrosslinkMode value, Parameters parameters)
        {
            var cm = parameters.GetParam<int>("Mode");
            switch (value)
            {
                case CrosslinkMode.PeptidesWithModXPeptidesWithMod:
                    cm.Value = 0;
                    break;
                case CrosslinkMode.PeptidesWithModXIdentifiedProteins:
                    cm.Value = 1;
                    break;
                case CrosslinkMode.PeptidesWithModXAllProteins:
                    cm.Value = 2;
                    break;
                case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                    cm.Value = 3;
                    break;
                case CrosslinkMode.IdentifiedProteinsXAllProteins:
                    cm.Value = 4;
                    break;
                case CrosslinkMode.AllProteinsXAllProteins:
                    cm.Value = 5;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Any exception from the lookup is caught and ignored, so the call does nothing when
        /// 'Separate fasta files' cannot be reached.
        /// </summary>
        private static void SetCrossLinkerUseSeparateFasta(bool value, Parameters parameters)
        {
            try
            {
                ParameterWithSubParams<bool> pditf = parameters.GetParamWithSubParams<bool>("Separate fasta files");
                pditf.Value = value;
            }catch(Exception)
            {

            }
        }

        /// <summary>
        /// Converts FastaFileInfo[] to the string[][] the file parameter holds through
        /// WorkflowModelGlobalParams.Adapt, the reverse of the conversion in
        /// GetCrossLinkerFastaFiles. Files are written only while the switch is on, and exceptions
        /// are swallowed.
        /// </summary>
        private static void SetCrossLinkerFasta(FastaFileInfo[] value, Parameters parameters)
        {
            try
            {
                ParameterWithSubParams<bool> pditf = parameters.GetParamWithSubParams<bool>("Separate fasta files");
                if (pditf.Value)
                {
                    Parameter<string[][]> pf = pditf.GetSubParameters().GetParam<string[][]>("Crosslink fasta files");
                    pf.Value = WorkflowModelGlobalParams.Adapt(value);
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Writes only the first row of value, and only while the switch is on.
        /// GetAdditionalVariableModifications produces at most one row, so that row carries the
        /// whole selection.
        /// </summary>
        private static void SetAdditionalVariableModifications(IList<string[]> value,  Parameters parameters)
        {
            ParameterWithSubParams<bool> pTr = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            if (pTr.Value)
            {
                Parameter<int[]> pEn = pTr.GetSubParameters().GetParam<int[]>("Additional variable modifications");
                pEn.StringValue = StringUtils.Concat(";", value[0]);
            }
        }

        /// <summary>
        /// Uses the same index mapping as SetEnzymeMode, applied to the 'Digestion mode' nested
        /// under the first-search switch. It does not refresh the control itself.
        /// </summary>
        private static void SetEnzymeModeFirstSearch(EnzymeMode value, Parameters parameters)
        {
            var pProt = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            ParameterWithSubParams<int> pType = pProt.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            switch (value)
            {
                case EnzymeMode.Specific:
                    pType.Value = 0;
                    break;
                case EnzymeMode.Semispecific_FreeNterm:
                    pType.Value = 1;
                    break;
                case EnzymeMode.Semispecific_FreeCterm:
                    pType.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    pType.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    pType.Value = 4;
                    break;
                case EnzymeMode.No_Digestion:
                    pType.Value = 5;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Joins the enzyme names with ';' into StringValue of the nested first-search choice.
        /// SetGroupParamsInGui calls it only when the first-search mode is not Unspecific.
        /// </summary>
        private static void SetEnzymesFirstSearch(string[] value, Parameters parameters)
        {
            var pProt = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            ParameterWithSubParams<int> pType = pProt.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            Parameter<int[]> pEn = pType.GetSubParameters().GetParam<int[]>("Enzyme");
            pEn.StringValue = StringUtils.Concat(";", value);
        }

        /// <summary>
        /// Writes the first row only when value has at least one row and the switch is on. An empty
        /// list leaves the 'Special proteins' names untouched.
        /// </summary>
        private static void SetAdditionalModificationsProteinList(IList<string[]> value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pType = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            if (pType.Value)
            {
                var p = pType.GetSubParameters().GetParam<string[]>("Special proteins");
                if (value.Count > 0)
                {
                    p.Value = value[0];
                }
            }
        }

        /// <summary>
        /// Like the other LFQ setters, it reaches into the sub-parameters of the LFQ choice and is
        /// called only when the stored mode is not None.
        /// </summary>
        private static void SetLfqMinRatioCount(int value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var p = pLfq.GetSubParameters().GetParam<int>("LFQ min. ratio count");
            p.Value = value;
        }

        /// <summary>
        /// Must run before SetLfqMinNumberOfNeighbors and SetLfqAverageNumberOfNeighbors, which
        /// read this switch to decide whether to write.
        /// </summary>
        private static void SetFastLfq(bool value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            ParameterWithSubParams<bool> pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            pfp.Value = value;
        }

        /// <summary>
        /// Returns early while 'Fast LFQ' is off, because the neighbour count is one of its
        /// sub-parameters.
        /// </summary>
        private static void SetLfqMinNumberOfNeighbors(int value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            ParameterWithSubParams<bool> pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            if (!pfp.Value)
                return;
            var p = pfp.GetSubParameters().GetParam<int>("LFQ min. number of neighbors");
            p.Value = value;
        }

        /// <summary>
        /// 'Skip normalization' sits directly under the LFQ choice, so no inner switch is
        /// consulted.
        /// </summary>
        private static void SetLfqSkipNorm(bool value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            var pLfqEdges = pLfq.GetSubParameters().GetParam<bool>("Skip normalization");
            pLfqEdges.Value = value;
        }

        /// <summary>
        /// Same guard as the minimum-neighbour setter: written only while 'Fast LFQ' is on.
        /// </summary>
        private static void SetLfqAverageNumberOfNeighbors(int value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            ParameterWithSubParams<bool> pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            if (!pfp.Value)
                return;
            var p = pfp.GetSubParameters().GetParam<int>("LFQ average number of neighbors");
            p.Value = value;
        }

        /// <summary>
        /// Writes only while 'Restrict features' is on. That switch is not set by
        /// SetGroupParamsInGui, so its current state in the tree decides.
        /// </summary>
        private static void SetLfqMaxFeatures(int value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            ParameterWithSubParams<bool> pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Restrict features");
            if (pfp.Value)
            {
                var p = pfp.GetSubParameters().GetParam<int>("LFQ max. number of features");
                p.Value = value;
            }
        }

        /// <summary>
        /// Maps None to 0 and Lfq to 1, matching lfqChoiceValues. Other values throw before the
        /// control is refreshed.
        /// </summary>
        private static void SetLfqMode(LfqMode value, Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            switch(value)
            {
                case LfqMode.None:
                    pLfq.Value = 0;
                    break;
                case LfqMode.Lfq:
                    pLfq.Value = 1;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            pLfq.UpdateControlFromValue();
        }

        /// <summary>
        /// Maps EnzymeMode onto the digestion indices 0 to 5 in the order of the 'Digestion mode'
        /// Values. GetEnzymeMode is the inverse, and any other value throws.
        /// </summary>
        private static void SetEnzymeMode(EnzymeMode value, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            switch (value)
            {
                case EnzymeMode.Specific:
                    pType.Value = 0;
                    break;
                case EnzymeMode.Semispecific_FreeNterm:
                    pType.Value = 1;
                    break;
                case EnzymeMode.Semispecific_FreeCterm:
                    pType.Value = 2;
                    break;
                case EnzymeMode.Semispecific:
                    pType.Value = 3;
                    break;
                case EnzymeMode.Unspecific:
                    pType.Value = 4;
                    break;
                case EnzymeMode.No_Digestion:
                    pType.Value = 5;
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            pType.UpdateControlFromValue();
        }

        /// <summary>
        /// Joins the names with ';' into StringValue of the 'Enzyme' choice under the selected
        /// digestion mode. That entry exists only for indices 0 to 3.
        /// </summary>
        private static void SetEnzymes(string[] value, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            Parameter<int[]> pEn = pType.GetSubParameters().GetParam<int[]>("Enzyme");
            pEn.StringValue = StringUtils.Concat(";", value);

        }

        /// <summary>
        /// The modification setters write names joined by ';', and the getters split them back. For
        /// example, {"Oxidation (M)", "Acetyl (K)"} becomes "Oxidation (M);Acetyl (K)".
        /// </summary>
        private static void SetVariableModifications(string[] value, Parameters parameters)
        {
            Parameter<int[]> pMod = parameters.GetParam<int[]>("Variable modifications");
            pMod.StringValue = StringUtils.Concat(";", value);
        }

        private static void SetFixedModifications(string[] value, Parameters parameters)
        {
            Parameter<int[]> pMod = parameters.GetParam<int[]>("Fixed modifications");
            pMod.StringValue = StringUtils.Concat(";", value);
        }

        /// <summary>
        /// The switch is always written, and the list only when b is true.
        /// </summary>
        private static void SetMultiModifications(bool b, string[] value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pum = parameters.GetParamWithSubParams<bool>("Use multi modification");
            pum.Value = b;
            if (b)
            {
                Parameter<int[]> pMod = pum.GetSubParameters().GetParam<int[]>("Multi modifications");
                pMod.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Labels and reporter mass tolerance are written for every reporter-ion type. The PIF
        /// filter, minimum reporter fraction, base peak ratio and complementary reporter 'Mode' are
        /// written only for reporterIonMs2, the same branch in which GetIsobaricLabelModifications
        /// reads them.
        /// </summary>
        private static void SetIsobaricLabelModifications(LcmsRunType type, string[] value,
            double reporterMassTolerance, bool filterPif, double reporterPif, double reporterFraction,
            double reporterBasePeakRatio, Parameters parameters, ComplementaryReporterType reporterType)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameters pSubType = pType.GetSubParameters();
            Parameter<int[]> pLab = pSubType.GetParam<int[]>("Isobaric labels");
            pLab.StringValue = StringUtils.Concat(";", value);
            pLab.UpdateControlFromValue();
            pSubType.GetParam<double>("Reporter mass tol. [Da]").Value = reporterMassTolerance;
            if (type.Equals(LcmsRunTypes.reporterIonMs2))
            {
                ParameterWithSubParams<bool> pPif = pSubType.GetParamWithSubParams<bool>("Filter by PIF");
                pPif.Value = filterPif;
                if (filterPif)
                {
                    // The minimum PIF is a sub-parameter of the filter switch, so it is written
                    // only when filterPif is true.
                    pPif.GetSubParameters().GetParam<double>("Min. reporter PIF").Value = reporterPif;
                }
                pSubType.GetParam<double>("Min. reporter fraction").Value = reporterFraction;
                pSubType.GetParam<double>("Min. base peak ratio").Value = reporterBasePeakRatio;
                pSubType.GetParam<int>("Mode").Value = ReporterTypeToIndex(reporterType);
            }
        }

        /// <summary>
        /// Inverse of IndexToReporterType: None 0, ChargedLoss 1, NeutralLoss 2, NeutralLoss2 3. It
        /// is public, unlike the other mappings, and any other value throws.
        /// </summary>
        public static int ReporterTypeToIndex(ComplementaryReporterType reporterType)
        {
            switch (reporterType)
            {
                case ComplementaryReporterType.None:
                    return 0;
                case ComplementaryReporterType.ChargedLoss:
                    return 1;
                case ComplementaryReporterType.NeutralLoss:
                    return 2;
                case ComplementaryReporterType.NeutralLoss2:
                    return 3;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// neuCode labels are a multi-choice named 'Labels' directly under 'Type', written as names
        /// joined with ';'.
        /// </summary>
        private static void SetNeucodeLabelModifications(string[] value, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameters pSubType = pType.GetSubParameters();
            Parameter<int[]> pLab = pSubType.GetParam<int[]>("Labels");
            pLab.StringValue = StringUtils.Concat(";", value);
            pLab.UpdateControlFromValue();
        }

        /// <summary>
        /// Writes the first-search modifications only while their switch is on. SetGroupParamsInGui
        /// sets the switch on the line before the call.
        /// </summary>
        private static void SetFirstSearchVariableModifications(string[] value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pvars = parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search");
            if (pvars.Value)
            {
                Parameter<int[]> pMod = pvars.GetSubParameters().GetParam<int[]>("Variable modifications for first search");
                pMod.StringValue = StringUtils.Concat(";", value);
            }
        }

        /// <summary>
        /// Only Specific (index 0) has a 'Max. missed cleavages' sub-parameter, so every other mode
        /// is skipped.
        /// </summary>
        private static void SetMaxMissedCleavages(int maxMissedCleavages, Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            if (pType.Value == 0)
            {
                Parameter<int> pP = pType.GetSubParameters().GetParam<int>("Max. missed cleavages");
                pP.Value = maxMissedCleavages;
            }
        }

        /// <summary>
        /// Returns unless the run type, read back after SetLcmsRunType wrote it, is timsDda. The
        /// TIMS reporter switch takes timsIsobaricLabels. Labels and tolerance under it reuse
        /// isobaricLabels and reporterMassTolerance, which the TIMS branch of
        /// GetIsobaricLabelModifications fills for this run type.
        /// </summary>
        private static void SetTimsSubparams(GroupParams groupParams, Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            Parameters pSubType = pType.GetSubParameters();
            pSubType.GetParam<int>("TIMS half width").Value = groupParams.timsHalfWidth;
            pSubType.GetParam<int>("TIMS step").Value = groupParams.timsStep;
            pSubType.GetParam<double>("TIMS resolution").Value = groupParams.timsResolution;
            pSubType.GetParam<double>("TIMS min ms/ms intensity").Value = groupParams.timsMinMsmsIntensity;
            pSubType.GetParam<bool>("TIMS remove precursor").Value = groupParams.timsRemovePrecursor;
            pSubType.GetParam<bool>("TIMS collapse ms/ms").Value = groupParams.timsCollapseMsms;
            ParameterWithSubParams<bool> pRep = pSubType.GetParamWithSubParams<bool>("Reporter ions");
            pRep.Value = groupParams.timsIsobaricLabels;
            if (!pRep.Value)
                return;
            Parameters pSubSub = pRep.GetSubParameters();
            Parameter<int[]> pLab = pSubSub.GetParam<int[]>("Isobaric labels");
            pLab.StringValue = StringUtils.Concat(";", groupParams.isobaricLabels);
            pLab.UpdateControlFromValue();
            pSubSub.GetParam<double>("Reporter mass tol. [Da]").Value = groupParams.reporterMassTolerance;
        }

        /// <summary>
        /// The four match-library setters each write one sub-parameter only while 'Match from file'
        /// is on. SetGroupParamsInGui sets that switch just before calling them.
        /// </summary>
        private static void SetMatchLibraryFile(string value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pMatchFromFile = parameters.GetParamWithSubParams<bool>("Match from file");
            if (pMatchFromFile.Value)
            {
                var p = pMatchFromFile.GetSubParameters().GetParam<string>("Library file");
                p.Value = value;
            }
        }

        private static void SetMatchLibraryMassTolPpm(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pMatchFromFile = parameters.GetParamWithSubParams<bool>("Match from file");
            if (pMatchFromFile.Value)
            {
                var p = pMatchFromFile.GetSubParameters().GetParam<double>("Mass tolerance [ppm]");
                p.Value = value;
            }
        }

        private static void SetMatchLibraryTimeTolMin(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pMatchFromFile = parameters.GetParamWithSubParams<bool>("Match from file");
            if (pMatchFromFile.Value)
            {
                var p = pMatchFromFile.GetSubParameters().GetParam<double>("Time tolerance [min]");
                p.Value = value;
            }
        }

        private static void SetMatchLabelTimeTolMin(double value, Parameters parameters)
        {
            ParameterWithSubParams<bool> pMatchFromFile = parameters.GetParamWithSubParams<bool>("Match from file");
            if (pMatchFromFile.Value)
            {
                var p = pMatchFromFile.GetSubParameters().GetParam<double>("Time tolerance for label [min]");
                p.Value = value;
            }
        }

        /// <summary>
        /// The instrument's Index is used as the choice index, the counterpart of the list position
        /// GetInstrumentType reads.
        /// </summary>
        private static void SetMsInstrument(MsInstrument value, Parameters param)
        {
            ParameterWithSubParams<int> pMsInstrumentType = param.GetParamWithSubParams<int>("Instrument type");
            pMsInstrumentType.Value = value.Index;
            pMsInstrumentType.UpdateControlFromValue();
        }

        /// <summary>
        /// Writes every instrument-specific value into the sub-parameters of the instrument choice.
        /// Each bool unit flag becomes index 0 for ppm and 1 otherwise, the inverse of the ...InPpm
        /// getters. Intensity determination goes through the enum-to-int switch above.
        /// </summary>
        private static void SetInstrumentSpecificParameters(GroupParams gp, Parameters param)
        {
            var pInstruParams = param.GetParamWithSubParams<int>("Instrument type");
            Parameters p = pInstruParams.GetSubParameters();

            p.GetParam<double>("First search peptide tolerance").Value = gp.firstSearchTol;
            p.GetParam<double>("Main search peptide tolerance").Value = gp.mainSearchTol;
            p.GetParam<int>("Peptide tolerance unit").Value = gp.searchTolInPpm ? 0 : 1;
            p.GetParam<int>("Min. peak length").Value = gp.minPeakLen;
            p.GetParam<bool>("Individual peptide mass tolerance").Value = gp.doMassFiltering;
            p.GetParam<double>("Isotope match tolerance").Value = gp.isotopeMatchTol;
            p.GetParam<double>("Centroid match tolerance").Value = gp.centroidMatchTol;
            p.GetParam<bool>("Cut peaks").Value = gp.cutPeaks;
            p.GetParam<int>("Gap scans").Value = gp.gapScans;
            p.GetParam<double>("Centroid half width").Value = gp.centroidHalfWidth;
            p.GetParam<double>("Time valley factor").Value = gp.valleyFactor;
            p.GetParam<double>("Isotope valley factor").Value = gp.isotopeValleyFactor;
            p.GetParam<double>("Isotope time correlation").Value = gp.isotopeTimeCorrelation;
            p.GetParam<double>("Theoretical isotope correlation").Value = gp.theorIsotopeCorrelation;
            p.GetParam<int>("Recalibration unit").Value = gp.recalibrationInPpm ? 0 : 1;
            p.GetParam<double>("Min score for recalibration").Value = gp.minScoreForCalibration;
            p.GetParam<bool>("Intensity dependent calibration").Value = gp.intensityDependentCalibration;
            p.GetParam<bool>("Advanced peak splitting").Value = gp.advancedPeakSplitting;
            p.GetParam<double>("Intensity threshold").Value = gp.intensityThreshold;
            p.GetParam<bool>("Use MS1 centroids").Value = gp.useMs1Centroids;
            p.GetParam<bool>("Use MS2 centroids").Value = gp.useMs2Centroids;
            p.GetParam<int>("Isotope match tolerance unit").Value = gp.isotopeMatchTolInPpm ? 0 : 1;
            p.GetParam<int>("Centroid match tolerance unit").Value = gp.centroidMatchTolInPpm ? 0 : 1;
            p.GetParam<int>("Centroid half width unit").Value = gp.centroidHalfWidthInPpm ? 0 : 1;
            p.GetParam<int>("Max. charge").Value = gp.maxCharge;
            p.GetParam<int>("Intensity determination").Value = GetIntensityDetermination(gp.intensityDetermination);
            p.GetParam<bool>("Check mass deficit").Value = gp.checkMassDeficit;

        }

        /// <summary>
        /// Returns 1 for the five run types without an MS1 multiplicity choice. Otherwise it
        /// returns the 'Multiplicity' index plus one, so index 0 gives 1 and index 2 gives 3.
        /// </summary>
        private static byte GetMultiplicity(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (type is ReporterIon || type.Equals(LcmsRunTypes.quantificationOnlyNoCalib)
                || type.Equals(LcmsRunTypes.timsDda) || type.Equals(LcmsRunTypes.neuCode) || type is DiaRunType)
                return 1;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            ParameterWithSubParams<int> pMul = pType.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            pMul.SetValueFromControl();
            return (byte) (pMul.Value + 1);
        }

        /// <summary>
        /// Returns the label names of channel ind, or an empty array for the excluded run types. It
        /// refreshes 'Type', 'Multiplicity' and the label parameter from their controls before
        /// asking the Ms1LabelParam for that channel.
        /// </summary>
        private static string[] GetLabels(int ind, Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (type is ReporterIon || type.Equals(LcmsRunTypes.quantificationOnlyNoCalib)
                || type.Equals(LcmsRunTypes.timsDda) || type.Equals(LcmsRunTypes.neuCode) || type is DiaRunType)
                return new string[0];
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            ParameterWithSubParams<int> pMul = pType.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            pMul.SetValueFromControl();
            Ms1LabelParam pLab = (Ms1LabelParam) pMul.GetSubParameters().GetParam("Labels");
            pLab.SetValueFromControl();
            return pLab.GetLabels(ind);
        }

        /// <summary>
        /// Only index 0 (Specific) owns 'Max. missed cleavages', so every other digestion mode
        /// yields 0.
        /// </summary>
        private static int GetMaxMissedCleavages(Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            pType.SetValueFromControl();
            if(pType.Value > 0)
                return 0; //no parameter defined for this case
            Parameter<int> pP = pType.GetSubParameters().GetParam<int>("Max. missed cleavages");
            pP.SetValueFromControl();
            return pP.Value;
        }

        /// <summary>
        /// With 'Match from file' off, this and the other match-library getters return 0, or an
        /// empty path, without reading sub-parameters.
        /// </summary>
        private static double GetMatchLibraryTimeTolMin(Parameters parameters)
        {
            var pMatchLib = parameters.GetParamWithSubParams<bool>("Match from file");
            pMatchLib.SetValueFromControl();
            if (!pMatchLib.Value)
                return 0;
            var p = pMatchLib.GetSubParameters().GetParam<double>("Time tolerance [min]");
            p.SetValueFromControl();
            return p.Value;
        }
        private static double GetMatchLabelTimeTolMin(Parameters parameters)
        {
            var pMatchLib = parameters.GetParamWithSubParams<bool>("Match from file");
            pMatchLib.SetValueFromControl();
            if (!pMatchLib.Value)
                return 0;
            var p = pMatchLib.GetSubParameters().GetParam<double>("Time tolerance for label [min]");
            p.SetValueFromControl();
            return p.Value;
        }

        private static double GetMatchLibraryMassTolPpm(Parameters parameters)
        {
            var pMatchLib = parameters.GetParamWithSubParams<bool>("Match from file");
            pMatchLib.SetValueFromControl();
            if (!pMatchLib.Value)
                return 0;
            var p = pMatchLib.GetSubParameters().GetParam<double>("Mass tolerance [ppm]");
            p.SetValueFromControl();
            return p.Value;
        }


        private static string GetLibraryFile(Parameters parameters)
        {
            var pMatchLib = parameters.GetParamWithSubParams<bool>("Match from file");
            pMatchLib.SetValueFromControl();
            if (!pMatchLib.Value)
                return "";
            var p = pMatchLib.GetSubParameters().GetParam<string>("Library file");
            p.SetValueFromControl();
            return p.Value;
        }

        /// <summary>
        /// Decodes the 'Match type' index: 0 MatchToFromSecondPass, 1 MatchToOnly, 2 MatchFromOnly,
        /// 3 MatchNone. Any other index throws.
        /// </summary>
        private static MatchType GetMatchType(int value)
        {
            switch (value)
            {
                case 0:
                    return MatchType.MatchToFromSecondPass;
                case 1:
                    return MatchType.MatchToOnly;
                case 2:
                    return MatchType.MatchFromOnly;
                case 3:
                    return MatchType.MatchNone;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The instrument getters from here to GetSearchTolInPpm share one pattern: refresh the
        /// instrument choice, then refresh and read one named value from its sub-parameters.
        /// </summary>
        private static int GetMaxCharge(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Max. charge");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetIntensityDependentCalibration(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Intensity dependent calibration");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetuseMs1Centroids(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Use MS1 centroids");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetuseMs2Centroids(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Use MS2 centroids");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Index 0 of 'Recalibration unit' means ppm, so any other index gives false.
        /// </summary>
        private static bool GetRecalibrationInPpm(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Recalibration unit");
            p.SetValueFromControl();
            return p.Value2 == 0;
        }

        private static bool GetCheckMassDeficit(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Check mass deficit");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetAdvancedPeakSplitting(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Advanced peak splitting");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetIntensityThreshold(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Intensity threshold");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetMinScoreForCalibration(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Min score for recalibration");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetTheorIsotopeCorrelation(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Theoretical isotope correlation");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetIsotopeTimeCorrelation(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Isotope time correlation");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetValleyFactor(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Time valley factor");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetIsotopeValleyFactor(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Isotope valley factor");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Index 0 of the centroid match tolerance unit means ppm, and other indices give false.
        /// </summary>
        private static bool GetCentroidMatchTolInPpm(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Centroid match tolerance unit");
            p.SetValueFromControl();
            return p.Value2 == 0;
        }

        private static double GetCentroidMatchTol(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Centroid match tolerance");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetCutPeaks(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Cut peaks");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetGapScans(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Gap scans");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Index 0 of the centroid half-width unit means ppm, and other indices give false.
        /// </summary>
        private static bool GetCentroidHalfWidthInPpm(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Centroid half width unit");
            p.SetValueFromControl();
            return p.Value2 == 0;
        }

        private static double GetCentroidHalfWidth(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Centroid half width");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Index 0 of the isotope match tolerance unit means ppm, and other indices give false.
        /// </summary>
        private static bool GetIsotopeMatchTolInPpm(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Isotope match tolerance unit");
            p.SetValueFromControl();
            return p.Value2 ==0;
        }

        private static double GetIsotopeMatchTol(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Isotope match tolerance");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetIndividualPeptideMassTolerances(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<bool>("Individual peptide mass tolerance");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetMinPeakLength(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Min. peak length");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetFirstSearchTol(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("First search peptide tolerance");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetMainSearchTol(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<double>("Main search peptide tolerance");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Index 0 of 'Peptide tolerance unit' means ppm. This single unit applies to both the
        /// first and the main search tolerances.
        /// </summary>
        private static bool GetSearchTolInPpm(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Peptide tolerance unit");
            p.SetValueFromControl();
            return p.Value2 == 0;
        }

        /// <summary>
        /// The TIMS getters return a fixed value unless the run type is timsDda, because only that
        /// run type carries these names under 'Type'. Here the fallback is 0.
        /// </summary>
        private static int GetImsHalfWidth(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<int>("TIMS half width");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static int GetImsStep(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<int>("TIMS step");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetImsResolution(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<double>("TIMS resolution");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static double GetImsMinMsmsIntensity(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<double>("TIMS min ms/ms intensity");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Unlike the numeric TIMS getters, this one and GetImsCollapseMsms fall back to true, not
        /// 0 or false, when the run type is not timsDda.
        /// </summary>
        private static bool GetImsRemovePrecursor(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return true;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<bool>("TIMS remove precursor");
            p.SetValueFromControl();
            return p.Value2;
        }

        private static bool GetImsCollapseMsms(Parameters parameters)
        {
            if (!Equals(GetLcmsRunType(parameters), LcmsRunTypes.timsDda))
                return true;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            var p = pSubType.GetParam<bool>("TIMS collapse ms/ms");
            p.SetValueFromControl();
            return p.Value2;
        }

        /// <summary>
        /// Decodes 'Intensity determination': 0 Automatic, 1 LowerBound, 2 UpperBound, 3 Apex. Any
        /// other index throws.
        /// </summary>
        private static BaseLibS.Ms.IntensityDetermination GetIntensityDetermination(Parameters parameters)
        {
            var pInstru = parameters.GetParamWithSubParams<int>("Instrument type");
            pInstru.SetValueFromControl();
            var p = pInstru.GetSubParameters().GetParam<int>("Intensity determination");
            p.SetValueFromControl();
            switch (p.Value2)
            {
                case 0:
                    return IntensityDetermination.Automatic;
                case 1:
                    return IntensityDetermination.LowerBound;
                case 2:
                    return IntensityDetermination.UpperBound;
                case 3:
                    return IntensityDetermination.Apex;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns the selected crosslinker name through StringValue. SetGroupParamsInGui restores
        /// it with the same property.
        /// </summary>
        private static string GetCrossLinker(Parameters parameters)
        {
            var p = parameters.GetParam<int>("Linker");
            p.SetValueFromControl();
            return p.StringValue;
        }

        /// <summary>
        /// Decodes the crosslink 'Mode' index 0 to 5 in the order of its Values. Any other index
        /// throws.
        /// </summary>
        private static CrosslinkMode GetCrossLinkerMode(Parameters parameters)
        {
            var k = parameters.GetParam<int>("Mode");
            k.SetValueFromControl();
            switch (k.Value)
            {
                case 0:
                    return CrosslinkMode.PeptidesWithModXPeptidesWithMod;
                case 1:
                    return CrosslinkMode.PeptidesWithModXIdentifiedProteins;
                case 2:
                    return CrosslinkMode.PeptidesWithModXAllProteins;
                case 3:
                    return CrosslinkMode.IdentifiedProteinsXIdentifiedProteins;
                case 4:
                    return CrosslinkMode.IdentifiedProteinsXAllProteins;
                case 5:
                    return CrosslinkMode.AllProteinsXAllProteins;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Any exception while reaching 'Separate fasta files' yields false, the same result as the
        /// switch being off.
        /// </summary>
        private static bool GetCrossLinkerUseSeparateFasta(Parameters param)
        {
            try
            {
                ParameterWithSubParams<bool> pditf = param.GetParamWithSubParams<bool>("Separate fasta files");
                pditf.SetValueFromControl();
                return pditf.Value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an empty array when the switch is off and also when any lookup or conversion
        /// throws. Otherwise the string[][] value is converted with Adapt.
        /// </summary>
        private static FastaFileInfo[] GetCrossLinkerFastaFiles(Parameters param)
        {
            try
            {
                ParameterWithSubParams<bool> pditf = param.GetParamWithSubParams<bool>("Separate fasta files");
                pditf.SetValueFromControl();
                if (pditf.Value)
                {
                    Parameter<string[][]> pf = pditf.GetSubParameters().GetParam<string[][]>("Crosslink fasta files");
                    pf.SetValueFromControl();
                    return WorkflowModelGlobalParams.Adapt(pf.Value);
                }
            }
            catch (Exception)
            {
                return new FastaFileInfo[0];
            }
            return new FastaFileInfo[0];
        }


        /// <summary>
        /// Four run types give 0, and neuCode reads 'Max. labeled AAs' directly under 'Type'. The
        /// rest read it under 'Multiplicity' and give 0 for index 0 (one channel), the case in
        /// which SetMultiplicity also skips it.
        /// </summary>
        private static int GetMaxLabeledAas(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (type is ReporterIon || type.Equals(LcmsRunTypes.quantificationOnlyNoCalib)
                || type.Equals(LcmsRunTypes.timsDda) || type is DiaRunType)
                return 0;
            if (type.Equals(LcmsRunTypes.neuCode))
            {
                ParameterWithSubParams<int> pTyp = parameters.GetParamWithSubParams<int>("Type");
                pTyp.SetValueFromControl();
                Parameter<int> pNmna = pTyp.GetSubParameters().GetParam<int>("Max. labeled AAs");
                return pNmna.Value2;
            }
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            ParameterWithSubParams<int> pMul = pType.GetSubParameters().GetParamWithSubParams<int>("Multiplicity");
            pMul.SetValueFromControl();
            if (pMul.Value == 0)
                return 0;
            Parameter<int> pP = pMul.GetSubParameters().GetParam<int>("Max. labeled AAs");
            return pP.Value2;
        }

        /// <summary>
        /// The neuCode getters return 0, false or MaxElutionMaxIso for any other run type, because
        /// their parameters exist only under the neuCode 'Type' option.
        /// </summary>
        private static double GetNeucodeMaxPpm(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameter<double> pNmppm = pType.GetSubParameters().GetParam<double>("Max. mass deviation [ppm]");
            return pNmppm.Value2;
        }

        /// <summary>
        /// Reads the parameter named 'Smoothing' into the value stored as neucodeResolution,
        /// matching SetNeucodeResolution.
        /// </summary>
        private static double GetNeucodeResolution(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return 0;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameter<double> pRws = pType.GetSubParameters().GetParam<double>("Smoothing");
            return pRws.Value2;
        }

        private static bool GetNeucodeResolutionInMda(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return false;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameter<bool> pInMda = pType.GetSubParameters().GetParam<bool>("Smoothing in mDa");
            return pInMda.Value2;
        }

        private static bool GetNeucodeInSilicoLowRes(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return false;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameter<bool> pInMda = pType.GetSubParameters().GetParam<bool>("Calculate low res data");
            return pInMda.Value2;
        }

        /// <summary>
        /// Decodes 'Intensity mode': 0 MaxElutionMaxIso, 1 MaxElution, 2 TotalSum. Any other index
        /// throws.
        /// </summary>
        private static NeucodeIntensityMode GetNeucodeIntensityMode(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return NeucodeIntensityMode.MaxElutionMaxIso;
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameter<int> pMode = pType.GetSubParameters().GetParam<int>("Intensity mode");
            switch (pMode.Value2)
            {
                case 0:
                    return NeucodeIntensityMode.MaxElutionMaxIso;
                case 1:
                    return NeucodeIntensityMode.MaxElution;
                case 2:
                    return NeucodeIntensityMode.TotalSum;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns a jagged array with exactly one row of names when the switch is on, or zero rows
        /// when it is off. SetAdditionalVariableModifications writes that single row back.
        /// </summary>
        private static string[][] GetAdditionalVariableModifications(Parameters parameters)
        {
            ParameterWithSubParams<bool> pTr = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            pTr.SetValueFromControl();
            if (pTr.Value)
            {
                Parameter<int[]> pEn = pTr.GetSubParameters().GetParam<int[]>("Additional variable modifications");
                pEn.SetValueFromControl();
                // RemoveEmptyEntries turns an empty selection string into an empty row rather than
                // a row holding one empty name.
                return new[] {pEn.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)};
            }
            return new string[0][];
        }

        /// <summary>
        /// Returns an empty array when the switch is off, which GroupParams pairs with
        /// useVariableModificationsFirstSearch set to false.
        /// </summary>
        private static string[] GetFirstSearchVariableModifications(Parameters parameters)
        {
            ParameterWithSubParams<bool> pvars = parameters.GetParamWithSubParams<bool>("Separate variable modifications for first search");
            pvars.SetValueFromControl();
            if (pvars.Value)
            {
                Parameter<int[]> pMod = pvars.GetSubParameters().GetParam<int[]>("Variable modifications for first search");
                pMod.SetValueFromControl();
                return pMod.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }

        /// <summary>
        /// neuCode labels are read as names split on ';'. Any other run type gives an empty array.
        /// </summary>
        private static string[] GetNeucodeLabelModifications(Parameters parameters)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            if (!type.Equals(LcmsRunTypes.neuCode))
                return new string[0];
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            Parameter<int[]> pLab = pSubType.GetParam<int[]>("Labels");
            pLab.SetValueFromControl();
            return pLab.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Three cases: timsDda reads labels and tolerance under its 'Reporter ions' switch,
        /// non-reporter types get NaN values and no labels, and reporter-ion types read under
        /// 'Type'. timsIsobaricLabels is true only when the timsDda switch is on.
        /// </summary>
        private static string[] GetIsobaricLabelModifications(Parameters parameters,
            out double reporterMassTolerance, out bool filterPif,
            out double reporterPif, out double reporterFraction, out double reporterBasePeakRatio,
            out bool timsIsobaricLabels, out ComplementaryReporterType reporterType)
        {
            LcmsRunType type = GetLcmsRunType(parameters);
            // Checked before the ReporterIon test so a TIMS run with reporter ions takes its
            // labels from the nested 'Reporter ions' switch.
            if (type.Equals(LcmsRunTypes.timsDda))
            {
                ParameterWithSubParams<int> pType2 = parameters.GetParamWithSubParams<int>("Type");
                pType2.SetValueFromControl();
                Parameters pSubType2 = pType2.GetSubParameters();
                ParameterWithSubParams<bool> pRepIons = pSubType2.GetParamWithSubParams<bool>("Reporter ions");
                pRepIons.SetValueFromControl();
                // With TIMS reporter ions off, the result is the same as for a run type without
                // reporter ions: NaN numbers, no filtering and no labels.
                if (!pRepIons.Value)
                {
                    reporterMassTolerance = double.NaN;
                    filterPif = false;
                    reporterPif = double.NaN;
                    reporterFraction = double.NaN;
                    reporterBasePeakRatio = double.NaN;
                    timsIsobaricLabels = false;
                    reporterType = ComplementaryReporterType.None;
                    return new string[0];
                }
                Parameter<int[]> pLab2 = pRepIons.GetSubParameters().GetParam<int[]>("Isobaric labels");
                pLab2.SetValueFromControl();
                string[] label = pLab2.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                Parameter<double> pRMT2 = pRepIons.GetSubParameters().GetParam<double>("Reporter mass tol. [Da]");
                pRMT2.SetValueFromControl();
                reporterMassTolerance = pRMT2.Value;
                // For TIMS only labels and mass tolerance are real readings. The PIF, fraction and
                // base peak values stay NaN and the complementary type stays None.
                filterPif = false;
                reporterPif = double.NaN;
                reporterFraction = double.NaN;
                reporterBasePeakRatio = double.NaN;
                timsIsobaricLabels = true;
                reporterType = ComplementaryReporterType.None;
                return label;
            }
            // Run types that are neither timsDda nor ReporterIon carry no reporter parameters at
            // all, so every out value gets its neutral default.
            if (!(type is ReporterIon))
            {
                reporterMassTolerance = double.NaN;
                filterPif = false;
                reporterPif = double.NaN;
                reporterFraction = double.NaN;
                reporterBasePeakRatio = double.NaN;
                timsIsobaricLabels = false;
                reporterType = ComplementaryReporterType.None;
                return new string[0];
            }
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Type");
            pType.SetValueFromControl();
            Parameters pSubType = pType.GetSubParameters();
            Parameter<int[]> pLab = pSubType.GetParam<int[]>("Isobaric labels");
            pLab.SetValueFromControl();
            string[] labels = pLab.StringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            Parameter<double> pRMT = pSubType.GetParam<double>("Reporter mass tol. [Da]");
            pRMT.SetValueFromControl();
            reporterMassTolerance = pRMT.Value;
            // The MS3 reporter type has no PIF, fraction, base peak or complementary mode
            // parameters. These fields become 0, not the NaN used for non-reporter types.
            if (type.Equals(LcmsRunTypes.reporterIonMs3))
            {
                filterPif = false;
                reporterPif = 0;
                reporterFraction = 0;
                reporterBasePeakRatio = 0;
                reporterType = ComplementaryReporterType.None;
            }
            else
            {
                // The MS2 branch reads the parameters that SetIsobaricLabelModifications writes
                // only for reporterIonMs2, so both directions cover the same names.
                var pPif = pSubType.GetParamWithSubParams<bool>("Filter by PIF");
                pPif.SetValueFromControl();
                filterPif = pPif.Value;
                // reporterPif stays 0 when the PIF filter is off, because 'Min. reporter PIF' is a
                // sub-parameter of that switch.
                reporterPif = 0;
                if (filterPif)
                {
                    var pRpif = pPif.GetSubParameters().GetParam<double>("Min. reporter PIF");
                    pRpif.SetValueFromControl();
                    reporterPif = pRpif.Value;
                }
                var pBPR = pSubType.GetParam<double>("Min. base peak ratio");
                pBPR.SetValueFromControl();
                reporterBasePeakRatio = pBPR.Value;
                var pMinRep = pSubType.GetParam<double>("Min. reporter fraction");
                pMinRep.SetValueFromControl();
                reporterFraction = pMinRep.Value;
                var repType = pSubType.GetParam<int>("Mode");
                repType.SetValueFromControl();
                reporterType = IndexToReporterType(repType.Value);
            }
            // Set false on both reporter-ion paths. True is produced only by the timsDda branch
            // above.
            timsIsobaricLabels = false;
            return labels;
        }

        /// <summary>
        /// Decodes the complementary reporter 'Mode' index: 0 None, 1 ChargedLoss, 2 NeutralLoss, 3
        /// NeutralLoss2. Any other index throws.
        /// </summary>
        private static ComplementaryReporterType IndexToReporterType(int value)
        {
            switch (value)
            {
                case 0:
                    return ComplementaryReporterType.None;
                case 1:
                    return ComplementaryReporterType.ChargedLoss;
                case 2:
                    return ComplementaryReporterType.NeutralLoss;
                case 3:
                    return ComplementaryReporterType.NeutralLoss2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns the selected names, split from StringValue. An empty selection gives an empty
        /// array.
        /// </summary>
        private static string[] GetVariableModifications(Parameters parameters)
        {
            Parameter<int[]> pMod = parameters.GetParam<int[]>("Variable modifications");
            pMod.SetValueFromControl();
            return pMod.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] GetFixedModifications(Parameters parameters)
        {
            Parameter<int[]> pMod = parameters.GetParam<int[]>("Fixed modifications");
            pMod.SetValueFromControl();
            return pMod.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Returns an empty array when the switch is off, so multiModifications never carries a
        /// list while useMultiModification is false.
        /// </summary>
        private static string[] GetMultiModifications(Parameters parameters)
        {
            ParameterWithSubParams<bool> pum = parameters.GetParamWithSubParams<bool>("Use multi modification");
            if (pum.Value)
            {
                Parameter<int[]> pMod = pum.GetSubParameters().GetParam<int[]>("Multi modifications");
                pMod.SetValueFromControl();
                return pMod.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
            }
            return new string[0];
        }
        /// <summary>
        /// Only the switch value is needed, so the plain Parameter&lt;bool&gt; accessor is used
        /// instead of the sub-parameter one.
        /// </summary>
        private static bool GetUseMultiModification(Parameters parameters)
        {
            Parameter<bool> pum = parameters.GetParam<bool>("Use multi modification");
            pum.SetValueFromControl();
            return pum.Value;
        }

        /// <summary>
        /// Decodes the LFQ choice: 0 None, 1 Lfq. Any other index throws.
        /// </summary>
        private static LfqMode GetLfqMode(Parameters parameters)
        {
            var pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            pLfq.SetValueFromControl();
            switch (pLfq.Value)
            {
                case 0:
                    return LfqMode.None;
                case 1:
                    return LfqMode.Lfq;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// With LFQ off, normalization is reported as not skipped.
        /// </summary>
        private static bool GetLfqSkipNorm(Parameters parameters)
        {
            ParameterWithSubParams<int> pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            pLfq.SetValueFromControl();
            if (pLfq.Value == 0)
            {
                return false;
            }
            var pSkipNorm = pLfq.GetSubParameters().GetParam<bool>("Skip normalization");
            return pSkipNorm.Value2;
        }

        /// <summary>
        /// Falls back to 3 when LFQ or Fast LFQ is off, the same number as the nested parameter's
        /// default.
        /// </summary>
        private static int GetLfqMinNumberOfNeighbors(Parameters parameters)
        {
            var pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            pLfq.SetValueFromControl();
            if (pLfq.Value == 0)
                return 3;
            var pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            pfp.SetValueFromControl();
            if (!pfp.Value)
                return 3;
            var p = pfp.GetSubParameters().GetParam<int>("LFQ min. number of neighbors");
            return p.Value2;
        }

        /// <summary>
        /// Falls back to 6 when LFQ or Fast LFQ is off, matching the nested default.
        /// </summary>
        private static int GetLfqAverageNumberOfNeighbors(Parameters parameters)
        {
            var pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            pLfq.SetValueFromControl();
            if (pLfq.Value == 0)
                return 6;
            var pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            pfp.SetValueFromControl();
            if (!pfp.Value)
                return 6;
            var p = pfp.GetSubParameters().GetParam<int>("LFQ average number of neighbors");
            return p.Value2;
        }

        /// <summary>
        /// Falls back to 100000 when LFQ or 'Restrict features' is off; the nested parameter's own
        /// default is 1000.
        /// </summary>
        private static int GetLfqMaxFeatures(Parameters parameters)
        {
            var pLfq = parameters.GetParamWithSubParams<int>("Label-free quantification");
            pLfq.SetValueFromControl();
            if (pLfq.Value == 0)
                return 100000;
            var pfp = pLfq.GetSubParameters().GetParamWithSubParams<bool>("Restrict features");
            pfp.SetValueFromControl();
            if (!pfp.Value)
                return 100000;
            var p = pfp.GetSubParameters().GetParam<int>("LFQ max. number of features");
            return p.Value2;
        }

        /// <summary>
        /// Reports fast LFQ as on when LFQ itself is None, the same as the switch's default.
        /// </summary>
        private static bool GetFastLfq(Parameters parameters)
        {
            var lfqGroup = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqGroup.SetValueFromControl();
            if (lfqGroup.Value == 0)
                return true;
            var lfqChoice = lfqGroup.GetSubParameters().GetParamWithSubParams<bool>("Fast LFQ");
            return lfqChoice.Value2;
        }

        /// <summary>
        /// Falls back to 2 when LFQ is None, the default of the nested ratio-count parameter.
        /// </summary>
        private static int GetLfqMinRatioCount(Parameters parameters)
        {
            var lfqGroup = parameters.GetParamWithSubParams<int>("Label-free quantification");
            lfqGroup.SetValueFromControl();
            if (lfqGroup.Value == 0)
                return 2;
            var minRatioCount = lfqGroup.GetSubParameters().GetParam<int>("LFQ min. ratio count");
            return minRatioCount.Value2;
        }

        /// <summary>
        /// Returns Specific when the first-search switch is off. Otherwise it decodes the nested
        /// digestion index with the same 0-to-5 mapping as GetEnzymeMode.
        /// </summary>
        private static EnzymeMode GetEnzymeModeFirstSearch(Parameters parameters)
        {
            var fs = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            fs.SetValueFromControl();
            if (!fs.Value)
                return EnzymeMode.Specific;
            ParameterWithSubParams<int> pType = fs.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            pType.SetValueFromControl();
            switch (pType.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.Semispecific_FreeNterm;
                case 2:
                    return EnzymeMode.Semispecific_FreeCterm;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                case 5:
                    return EnzymeMode.No_Digestion;
                default:
                    throw new Exception("Never get here");
            }
        }



        /// <summary>
        /// An index of 4 or more has no 'Enzyme' entry in the nested choice, so an empty array is
        /// returned, as it is when the switch is off.
        /// </summary>
        private static string[] GetEnzymesFirstSearch(Parameters parameters)
        {
            var fs = parameters.GetParamWithSubParams<bool>("Separate enzyme for first search");
            fs.SetValueFromControl();
            if (!fs.Value)
                return new string[0];
            ParameterWithSubParams<int> pType = fs.GetSubParameters().GetParamWithSubParams<int>("Digestion mode");
            pType.SetValueFromControl();
            if (pType.Value >= 4)
                return new string[0];
            Parameter<int[]> pEn = pType.GetSubParameters().GetParam<int[]>("Enzyme");
            pEn.SetValueFromControl();
            return pEn.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Indices 4 (Unspecific) and 5 (No digestion) have empty sub-parameter sets, so an empty
        /// enzyme array is returned for them.
        /// </summary>
        private static string[] GetEnzymes(Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            pType.SetValueFromControl();
            if (pType.Value >= 4)
                return new string[0];
            Parameter<int[]> pEn = pType.GetSubParameters().GetParam<int[]>("Enzyme");
            pEn.SetValueFromControl();
            return pEn.StringValue.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Decodes the main digestion index: 0 Specific, 1 Semispecific_FreeNterm, 2
        /// Semispecific_FreeCterm, 3 Semispecific, 4 Unspecific, 5 No_Digestion. Any other index
        /// throws.
        /// </summary>
        private static EnzymeMode GetEnzymeMode(Parameters parameters)
        {
            ParameterWithSubParams<int> pType = parameters.GetParamWithSubParams<int>("Digestion mode");
            pType.SetValueFromControl();
            switch (pType.Value)
            {
                case 0:
                    return EnzymeMode.Specific;
                case 1:
                    return EnzymeMode.Semispecific_FreeNterm;
                case 2:
                    return EnzymeMode.Semispecific_FreeCterm;
                case 3:
                    return EnzymeMode.Semispecific;
                case 4:
                    return EnzymeMode.Unspecific;
                case 5:
                    return EnzymeMode.No_Digestion;
                default:
                    throw new Exception("Never get here");
            }
        }

        /// <summary>
        /// Wraps the 'Special proteins' names in a single row when the switch is on, or returns
        /// zero rows when it is off. This mirrors GetAdditionalVariableModifications, so the two
        /// jagged arrays line up row for row.
        /// </summary>
        private static string[][] GetAdditionalModificationsProteinList(Parameters parameters)
        {
            ParameterWithSubParams<bool> pType = parameters.GetParamWithSubParams<bool>("Additional var mods for special proteins");
            pType.SetValueFromControl();
            if (pType.Value)
            {
                var p = pType.GetSubParameters().GetParam<string[]>("Special proteins");
                p.SetValueFromControl();
                return new[] { p.Value };
            }
            return new string[0][];
        }

        /// <summary>
        /// Collects the indices in mods of nine named modifications to preselect the
        /// multi-modification list. The indices are appended in call order and duplicates are not
        /// removed.
        /// </summary>
        public static int[] GetSelectedMultiMods(string[] mods)
        {
            List<int> selectedIdx = new List<int>();
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Deamidation (NQ)"));
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Carbamyl (N-term)"));
            selectedIdx.AddRange(
                WorkflowModelGlobalParams.GetSelectIndices(mods, "Glu->pyro-Glu"));
            selectedIdx.AddRange(
                WorkflowModelGlobalParams.GetSelectIndices(mods, "Gln->pyro-Glu"));
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Delta:H(2)C(2) (N-term)"));
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Amidated (Protein C-term)"));
            selectedIdx.AddRange(
                WorkflowModelGlobalParams.GetSelectIndices(mods, "Acetyl (K)"));
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Methyl (KR)"));
            selectedIdx.AddRange(WorkflowModelGlobalParams.GetSelectIndices(mods, "Dimethyl (K)"));
            return selectedIdx.ToArray();
        }

        /// <summary>
        /// Lowercases each list entry but not the argument, so the argument must already be
        /// lowercase to match. For example, an entry "Trypsin/P" becomes "trypsin/p" and matches.
        /// It returns the first matching index, or 0 when nothing matches or the list is empty.
        /// </summary>
        internal static int GetSelectedEnzyme(IList<string> enzymes, string trypsinP)
        {
            for (int i = 0; i < enzymes.Count; i++)
                if (enzymes[i].ToLower().Equals(trypsinP))
                    return i;
            return 0;
        }
    }
}
