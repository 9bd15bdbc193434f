/*
 * Defines the selectable LC-MS run types as singletons and the registry that lists them, finds
 * them by name and collects their parameter sets. Each run type subclass supplies a display name
 * and builds a fresh Parameters object describing its own settings. The subclasses reuse helpers
 * from LcmsRunType for label multiplicity and isobaric labels. The build type controls which run
 * types are registered and which parameters or presets appear. Lite builds register four extra
 * types and extra NeuCode presets, and mq104 builds hide some reporter-ion options.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Param;
using Utils;

namespace MaxQuantPLibS.Data.RunTypes
{
    public static class LcmsRunTypes
    {
        public const bool hasLibrary = true;
        public static readonly LcmsRunType standard = new Standard();
        public static readonly LcmsRunType quantificationOnly = new QuantificationOnly();
        public static readonly LcmsRunType reporterIonMs2 = new ReporterIonMs2();
        public static readonly LcmsRunType reporterIonMs3 = new ReporterIonMs3();
        public static readonly LcmsRunType quantificationOnlyNoCalib = new QuantificationOnlyNoCalib();
        public static readonly LcmsRunType timsDda = new TimsDda();
        public static readonly LcmsRunType neuCode = new NeuCode();
        public static readonly LcmsRunType boxCar = new BoxCar();
        public static readonly LcmsRunType ltq = new Ltq();
        public static readonly LcmsRunType diaLibrary = new DiaLibrary();
        public static readonly LcmsRunType diaNoLibrary = new DiaNoLibrary();
        /// <summary>
        /// allTypes must stay declared after the instance fields. Static fields initialize in text
        /// order, so moving it up would fill the array with nulls.
        /// </summary>
        public static readonly LcmsRunType[] allTypes = InitTypes();

        private static LcmsRunType[] InitTypes()
        {
            // The order of this list is the order of allTypes, and so of GetNames and
            // GetParameters. These six entries are registered in every build.
            var allTypes = new List<LcmsRunType> { standard, reporterIonMs2, reporterIonMs3, neuCode, boxCar, timsDda };
            // The lite build also registers the two DIA types, Quantification only and LTQ, so
            // GetTypeFromName finds them only there.
            if (BuildType.versionType == VersionType.lite)
            {
                allTypes.Add(diaLibrary);
                allTypes.Add(diaNoLibrary);
                allTypes.Add(quantificationOnly);
                allTypes.Add(ltq);
            }
            // Quantification only no calib is appended last in every build.
            allTypes.Add(quantificationOnlyNoCalib);
            return allTypes.ToArray();
        }

        /// <summary>
        /// Trims name and matches it against the registered types without regard to case, returning
        /// the first match; null, blank or unknown names give null. For example " tims-dda "
        /// becomes "tims-dda" and matches TIMS-DDA, while "LTQ" gives null outside the lite build.
        /// </summary>
        public static LcmsRunType GetTypeFromName(string name)
        {
            if (name == null)
            {
                return null;
            }
            name = name.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (var runType in allTypes)
            {
                if (runType.Name.ToLower().Equals(name.ToLower()))
                {
                    return runType;
                }
            }
            return null;
        }

        public static List<string> GetNames()
        {
            var result = new List<string>();
            foreach (var runType in allTypes)
            {
                result.Add(runType.Name);
            }
            return result;
        }

        /// <summary>
        /// Builds a new Parameters object for each type, one entry per allTypes element in the same
        /// order as GetNames, so the two lists can be paired by index.
        /// </summary>
        public static List<Parameters> GetParameters()
        {
            var result = new List<Parameters>();
            foreach (var runType in allTypes)
            {
                result.Add(runType.GetParameters());
            }
            return result;
        }
    }

    /// <summary>
    /// NeuCode run type; its label list offers presets that preselect lysine labels by channel
    /// count.
    /// </summary>
    [Serializable]
    public class NeuCode : LcmsRunType
    {
        public override string Name => "NeuCode";

        public override Parameters GetParameters()
        {
            var mcParam = new MultiChoiceParam("Labels") { Values = Tables.GetNeucodeModifications() };
            mcParam.AddDefaultSelector("2Plex", new[] { "K2020", "K0400" });
            mcParam.AddDefaultSelector("2Plex*", new[] { "K6020", "K0800" });
            mcParam.AddDefaultSelector("3Plex", new[] { "K6020", "K3410", "K0800" });
            // Lite builds add 5-, 7- and 9-plex presets on top of the three presets that are
            // always offered.
            if (BuildType.versionType == VersionType.lite)
            {
                mcParam.AddDefaultSelector("5Plex", new[] { "K2020", "K0400", "K6020", "K3410", "K0800" });
                mcParam.AddDefaultSelector("7Plex", new[] { "K2020", "K0400", "K6020", "K3410", "K0800", "K6420", "K3900" });
                mcParam.AddDefaultSelector("9Plex", new[] { "K2020", "K0400", "K6020", "K5210", "K4400", "K0800", "K6420", "K1920", "K3900" });
            }
            // Seven fixed slots: labels, max labeled amino acids, channel mass tolerance, two
            // smoothing settings, low-res data, and how channel intensities are combined.
            var parameters = new Parameter[7];
            parameters[0] = mcParam;
            parameters[1] = CreateMaxLabeledAasParam();
            parameters[2] = new DoubleParam("Max. mass deviation [ppm]", 3) { Help = "Mass tolerance required for the detection of signals in each NeuCode channel." };
            parameters[3] = new DoubleParam("Smoothing", 4) { Help = "" };
            parameters[4] = new BoolParam("Smoothing in mDa", true) { Help = "" };
            parameters[5] = new BoolParam("Calculate low res data", true) { Help = "" };
            parameters[6] = new SingleChoiceParam("Intensity mode") { Values = new[] { "MaxMax", "Max", "Sum" }, Help = "Determines the way the intensities are calculated in each NeuCode channel." };
            return new Parameters(parameters);
        }
    }

    [Serializable]
    public class QuantificationOnly : LcmsRunType
    {
        public override string Name => "Quantification only";

        public override Parameters GetParameters()
        {
            // Uses the same multiplicity parameters as Standard and LTQ, built from the label
            // modification table.
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }
    }

    [Serializable]
    public class QuantificationOnlyNoCalib : LcmsRunType
    {
        public override string Name => "Quantification only no calib";

        public override Parameters GetParameters()
        {
            // Takes no settings and returns an empty parameter set.
            return new Parameters();
        }
    }

    /// <summary>
    /// Common base for the MS2 and MS3 reporter-ion types; it adds no members of its own.
    /// </summary>
    [Serializable]
    public abstract class ReporterIon : LcmsRunType
    {
    }

    [Serializable]
    public class ReporterIonMs2 : ReporterIon
    {
        public override string Name => "Reporter ion MS2";

        public override Parameters GetParameters()
        {
            var parameters = new Parameter[6];
            parameters[0] = CreateIsobaricParam();
            const double reporterMassTol = 0.003;
            parameters[1] = new DoubleParam("Reporter mass tol. [Da]", reporterMassTol) { Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value." };
            // Precursor intensity fraction filter, off by default. The min. PIF sub-parameter,
            // defaulting to 0.75, belongs to the checked state.
            parameters[2] = new BoolWithSubParams("Filter by PIF", false)
            {
                Help = "If checked, quantifications will be filtered by their precursor intensity fraction to avoid using peptides that clearly suffer from co-fragmentation with other peptide species.",
                SubParamsTrue = new Parameters(new DoubleParam("Min. reporter PIF", 0.75) { Help = "MS/MS spectra with a lower value for the PIF (precursor intensity fraction) will be discarded for isobaric label quantification." }),
                ParamNameWidth = 100,
                TotalWidth = 610
            };
            // Both ratio thresholds below default to 0.
            parameters[3] = new DoubleParam("Min. base peak ratio", 0) { Help = "If the precursor intensity divided by the base peak intensity in the same MS spectrum is lower than the specified value, the MS/MS spectrum will be discarded." };
            parameters[4] = new DoubleParam("Min. reporter fraction", 0) { Help = "If the intensity contribution of the reporter ions to the whole spectrum is less than this value the MS/MS spectrum is discarded for quantification." };

            // Mode defaults to Direct (index 0) and is hidden in the mq104 build.
            var modeParam = new SingleChoiceParam("Mode", 0) { Values = new[] { "Direct", "Charged loss", "Neutral loss", "Neutral loss x2" }, Visible = BuildType.versionType != VersionType.mq104 };
            parameters[5] = modeParam;

            var parameterList = new List<Parameter>(parameters);

            return new Parameters(parameterList);
        }
    }

    [Serializable]
    public class ReporterIonMs3 : ReporterIon
    {
        public override string Name => "Reporter ion MS3";

        public override Parameters GetParameters()
        {
            // MS3 reporter runs take only the isobaric labels and the reporter mass tolerance.
            var parameters = new Parameter[2];
            parameters[0] = CreateIsobaricParam();
            const double reporterMassTol = 0.003;
            parameters[1] = new DoubleParam("Reporter mass tol. [Da]", reporterMassTol) { Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value." };
            return new Parameters(parameters);
        }
    }

    [Serializable]
    public class Ltq : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }

        public override string Name => "LTQ";
    }

    [Serializable]
    public class Standard : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            return CreateMultiplicityParam(Tables.GetLabelModifications());
        }

        public override string Name => "Standard";
    }

    [Serializable]
    public class TimsDda : LcmsRunType
    {
        public override Parameters GetParameters()
        {
            // Seven slots: six TIMS processing settings with their defaults, then an optional
            // reporter-ion group.
            var parameters = new Parameter[7];
            parameters[0] = new IntParam("TIMS half width", 4);
            parameters[1] = new IntParam("TIMS step", 3);
            parameters[2] = new DoubleParam("TIMS resolution", 32000);
            parameters[3] = new DoubleParam("TIMS min ms/ms intensity", 1.5);
            parameters[4] = new BoolParam("TIMS remove precursor", true);
            parameters[5] = new BoolParam("TIMS collapse ms/ms", true);

            // The reporter-ion settings sit in the sub-parameters of the checked state and use a
            // 0.005 Da tolerance, wider than the 0.003 Da default of the MS2 and MS3 types. The
            // group is hidden in the mq104 build.
            var reporterParam = new BoolWithSubParams("Reporter ions") { SubParamsTrue = new Parameters(new Parameter[] { CreateIsobaricParam(), new DoubleParam("Reporter mass tol. [Da]", 0.005) { Help = "This is the tolerance in Da that is used to match reporter ions in the spectrum to the theoretical mass value." } }), ParamNameWidth = 74, TotalWidth = 594, Visible = (BuildType.versionType != VersionType.mq104) };
            parameters[6] = reporterParam;
            return new Parameters(parameters);
        }

        public override string Name => "TIMS-DDA";
    }
}
