/*
 * Abstract base for LC-MS run types. Each subclass supplies a Name and its own parameter tree
 * through GetParameters, and equality and hashing both go through Name alone, so two instances
 * with the same Name compare equal and hash alike. The static helpers build shared parameter
 * pieces for subclasses. CreateMultiplicityParam produces a multiplicity choice whose selected
 * option brings up a matching label sub-form, and CreateMaxLabeledAasParam supplies a fresh limit
 * field for those sub-forms. CreateIsobaricParam builds a multi-choice list of isobaric label
 * modifications with preset buttons.
 */
using BaseLibS.Param;
using BaseLibS.Mol;
using System;
using System.Linq;

namespace MaxQuantPLibS.Data.RunTypes
{
    [Serializable]
    public abstract class LcmsRunType
    {
        /// <summary>
        /// Returns the parameter tree for this run type; the subclasses shown build a new object on
        /// each call.
        /// </summary>
        public abstract Parameters GetParameters();

        /// <summary>
        /// Key for equality and hashing. Two run-type classes sharing a Name would be treated as
        /// the same type, including by the Equals checks that pick MS2 or MS3 reporter handling.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Shared help text placed on every Ms1LabelParam built by CreateMultiplicityParam.
        /// </summary>
        private const string labelsHelpText =
             "Specify here the MS1 labels used for each channel.";

        /// <summary>
        /// Compares Name only, not the runtime type or any other state.
        /// </summary>
        protected bool Equals(LcmsRunType other)
        {
            return Name.Equals(other.Name);
        }

        /// <summary>
        /// Hashes Name so that instances equal under Equals also share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// A null or non-LcmsRunType argument fails the is test and yields false before any cast.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is LcmsRunType)) return false;
            return Equals((LcmsRunType) obj);
        }

        /// <summary>
        /// Builds a fresh multi-choice over all isobaric label modification names, sorted, with
        /// nothing selected at first.
        /// </summary>
        protected internal static MultiChoiceParam CreateIsobaricParam()
        {
            // ToArray copies the keys into a new array, so sorting it leaves the table's keys
            // untouched.
            var cn = Tables.IsobaricLabelModifications.Keys.ToArray();
            Array.Sort(cn);
            var param = new MultiChoiceParam("Isobaric labels")
            {
                Value = new int[0],
                Values = cn,
                Help =
                    "Each reporter ion gets a separate modification here. " +
                    "Also different amino acid specificities get separate modifications. " +
                    "As an example for 10plex TMT twenty modifications need to be specified, ten for lysine and ten for the N-terminus. " +
                    "For specifying any of the standard reporter combinations just press one of the buttons to obtain the correponding pre-configuration of labels."
            };
            // Each preset pairs a button name with the label names it stands for, listing both the
            // N-terminus and the lysine form as the help text describes; 4plex iTRAQ has 4 Nter
            // plus 4 Lys entries, 8 in all.
            param.AddDefaultSelector("4plex iTRAQ", new[]
            {
                "iTRAQ4plex-Nter114", "iTRAQ4plex-Nter115", "iTRAQ4plex-Nter116", "iTRAQ4plex-Nter117",
                "iTRAQ4plex-Lys114", "iTRAQ4plex-Lys115", "iTRAQ4plex-Lys116", "iTRAQ4plex-Lys117"
            });
            param.AddDefaultSelector("8plex iTRAQ", new[]
            {
                "iTRAQ8plex-Nter113", "iTRAQ8plex-Nter114", "iTRAQ8plex-Nter115", "iTRAQ8plex-Nter116",
                "iTRAQ8plex-Nter117", "iTRAQ8plex-Nter118", "iTRAQ8plex-Nter119", "iTRAQ8plex-Nter121",
                "iTRAQ8plex-Lys113", "iTRAQ8plex-Lys114", "iTRAQ8plex-Lys115", "iTRAQ8plex-Lys116",
                "iTRAQ8plex-Lys117", "iTRAQ8plex-Lys118", "iTRAQ8plex-Lys119", "iTRAQ8plex-Lys121"
            });
            param.AddDefaultSelector("2plex TMT", new[]
            {
                "TMT2plex-Nter126", "TMT2plex-Nter127", "TMT2plex-Lys126", "TMT2plex-Lys127"
            });
            param.AddDefaultSelector("6plex TMT", new[]
            {
                "TMT6plex-Nter126", "TMT6plex-Nter127", "TMT6plex-Nter128", "TMT6plex-Nter129", "TMT6plex-Nter130",
                "TMT6plex-Nter131",
                "TMT6plex-Lys126", "TMT6plex-Lys127", "TMT6plex-Lys128", "TMT6plex-Lys129", "TMT6plex-Lys130",
                "TMT6plex-Lys131"
            });
            param.AddDefaultSelector("8plex TMT", new[]
            {
                "TMT8plex-Nter126C", "TMT8plex-Nter127N", "TMT8plex-Nter127C", "TMT8plex-Nter128C", "TMT8plex-Nter129N",
                "TMT8plex-Nter129C", "TMT8plex-Nter130C", "TMT8plex-Nter131N",
                "TMT8plex-Lys126C", "TMT8plex-Lys127N", "TMT8plex-Lys127C", "TMT8plex-Lys128C", "TMT8plex-Lys129N",
                "TMT8plex-Lys129C", "TMT8plex-Lys130C", "TMT8plex-Lys131N"
            });
            param.AddDefaultSelector("10plex TMT", new[]
            {
                "TMT10plex-Nter126C", "TMT10plex-Nter127N", "TMT10plex-Nter127C", "TMT10plex-Nter128N",
                "TMT10plex-Nter128C", "TMT10plex-Nter129N", "TMT10plex-Nter129C",
                "TMT10plex-Nter130N", "TMT10plex-Nter130C", "TMT10plex-Nter131N",
                "TMT10plex-Lys126C", "TMT10plex-Lys127N", "TMT10plex-Lys127C", "TMT10plex-Lys128N",
                "TMT10plex-Lys128C", "TMT10plex-Lys129N", "TMT10plex-Lys129C",
                "TMT10plex-Lys130N", "TMT10plex-Lys130C", "TMT10plex-Lys131N"
            });
            // The 11plex preset reuses the twenty 10plex names and adds one TMT11plex name each
            // for Nter and Lys, 22 entries in all.
            param.AddDefaultSelector("11plex TMT", new[]
            {
                "TMT10plex-Nter126C", "TMT10plex-Nter127N", "TMT10plex-Nter127C", "TMT10plex-Nter128N",
                "TMT10plex-Nter128C", "TMT10plex-Nter129N", "TMT10plex-Nter129C",
                "TMT10plex-Nter130N", "TMT10plex-Nter130C", "TMT10plex-Nter131N", "TMT11plex-Nter131C",
                "TMT10plex-Lys126C", "TMT10plex-Lys127N", "TMT10plex-Lys127C", "TMT10plex-Lys128N",
                "TMT10plex-Lys128C", "TMT10plex-Lys129N", "TMT10plex-Lys129C",
                "TMT10plex-Lys130N", "TMT10plex-Lys130C", "TMT10plex-Lys131N", "TMT11plex-Lys131C"
            });
            // This preset lists only cysteine forms, six names, with no Nter or Lys entries.
            param.AddDefaultSelector("iodo6plexTMT", new[]
            {
                "iodoTMT6plex-Cys126", "iodoTMT6plex-Cys127", "iodoTMT6plex-Cys128", "iodoTMT6plex-Cys129",
                "iodoTMT6plex-Cys130", "iodoTMT6plex-Cys131"
            });
            return param;
        }

        /// <summary>
        /// Builds a single-choice Multiplicity parameter whose sub-parameter sets are indexed by
        /// the chosen option: option index k selects SubParams[k], which holds a label field with
        /// Multiplicity k+1. The labels argument becomes the selectable values of every label
        /// field.
        /// </summary>
        protected internal static Parameters CreateMultiplicityParam(string[] labels)
        {
            // Non-Standard builds offer multiplicities 1 to 6. Standard builds offer only 1 to 3,
            // so only the first three of the six sub-parameter sets can be chosen there.
            var options = global::Utils.BuildType.versionType != global::Utils.VersionType.Standard
                ? new[] { "1", "2", "3", "4", "5", "6" }
                : new[] { "1", "2", "3" };
            // Value 0 is the index of option "1", so a new parameter starts at multiplicity one,
            // which the help text equates with no labeling.
            var multiplicityParam = new SingleChoiceWithSubParams("Multiplicity")
            {
                Help =
                    "Specify here the number of MS1 labels that are quantified against each other. " +
                    "If no labeling is used set this value to 1. " +
                    "As an example, for the case of SILAC labeling with lys0/arg0 as light and lys8/arg10 as heavy proteins you have to select the value 2 here. " +
                    "Please specify in the boxes below the actual labeling that has been used.",
                ParamNameWidth = 90,
                TotalWidth = 585,
                Value = 0,
                Values = options,
                SubParams = new[]
                {
                    new Parameters(
                        new Ms1LabelParam("Labels", new[] {new int[0]})
                        {
                            // Multiplicity one has no Max. labeled AAs field, and its initial
                            // label value is a single empty selection for its one channel.
                            Multiplicity = 1,
                            Values = labels,
                            Help = labelsHelpText
                        }),
                    new Parameters(
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new[] {new int[0], new int[0]})
                        {
                            // From here on, each set starts with its own Max. labeled AAs field.
                            // The initial label value holds one empty selection per channel, two
                            // in this set.
                            Multiplicity = 2,
                            Values = labels,
                            Help = labelsHelpText
                        }),
                    new Parameters(
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new[] {new int[0], new int[0], new int[0]})
                        {
                            Multiplicity = 3,
                            Values = labels,
                            Help = labelsHelpText
                        }),
                    new Parameters(
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new[] {new int[0], new int[0], new int[0], new int[0]})
                        {
                            Multiplicity = 4,
                            Values = labels,
                            Help = labelsHelpText
                        }),
                    new Parameters(
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels", new[] {new int[0], new int[0], new int[0], new int[0], new int[0]})
                        {
                            Multiplicity = 5,
                            Values = labels,
                            Help = labelsHelpText
                        }),
                    new Parameters(
                        CreateMaxLabeledAasParam(),
                        new Ms1LabelParam("Labels",
                            new[] {new int[0], new int[0], new int[0], new int[0], new int[0], new int[0]})
                        {
                            // Six channels, so six empty selections, matching option "6" at index
                            // 5.
                            Multiplicity = 6,
                            Values = labels,
                            Help = labelsHelpText
                        })
                }
            };
            // Wrapped in a Parameters object so callers such as BoxCar.GetParameters can return it
            // directly.
            return new Parameters(multiplicityParam);
        }

        /// <summary>
        /// Returns a new IntParam with default 3 on every call, so each multiplicity sub-set holds
        /// its own instance rather than sharing one.
        /// </summary>
        protected static IntParam CreateMaxLabeledAasParam()
        {
            return new IntParam("Max. labeled AAs", 3)
            {
                Help =
                    "The maximal number of labeled amino acids that a peptide can have. If the peptide has more labeled amino acids than the number specified here, it will not be recognized as a pair or triplet."
            };
        }
    }
}
