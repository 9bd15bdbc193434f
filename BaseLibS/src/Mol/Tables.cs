/*
 * Keeps the process-wide modification, protease and cross-linker tables in static properties; the
 * static constructor fills them through Reload, and each later Reload replaces them as a whole.
 * Reload gives each modification its position in ModificationList as Index, and the peptide
 * classes refer to modifications by that ushort, so a reload that reorders the list changes what
 * stored indices mean. Name lookups go through ModificationTable, which also resolves mass-label
 * names outside the list. Separate lock-guarded dictionaries remember the fasta parse rules of
 * each file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    // The tables of modifications, proteases and cross-linkers: the saved configuration tables
    // where there are any, else the built-in ones. Compositions are deltas in the element
    // notation of ChemElements; masses follow from them.
    public static class Tables {
        private const ModificationPosition anywhere = ModificationPosition.anywhere;
        private const ModificationPosition anyNterm = ModificationPosition.anyNterm;
        private const ModificationPosition anyCterm = ModificationPosition.anyCterm;
        private const ModificationPosition proteinNterm = ModificationPosition.proteinNterm;
        private const ModificationPosition proteinCterm = ModificationPosition.proteinCterm;

        /// <summary>
        /// One shared object per loss, reused by every site that carries it.
        /// </summary>
        private static readonly NeutralLoss phosphoLoss = new NeutralLoss("H3PO4", "p", "H(3) O(4) P");
        private static readonly NeutralLoss oxidationLoss = new NeutralLoss("CH4SO", "ox", "C H(4) O S");

        /// <summary>
        /// Position i holds the modification whose Index is i; PeptideModificationState and
        /// PeptideModificationCounts index into it directly.
        /// </summary>
        public static Modification[] ModificationList { get; private set; }
        public static ModificationTable Modifications { get; private set; }
        public static Dictionary<string, Modification> IsobaricLabelModifications { get; private set; }
        public static Dictionary<string, Enzyme> Enzymes { get; private set; }
        public static Dictionary<string, CrossLinker> CrossLinkers { get; private set; }

        /// <summary>
        /// Runs once before first use, so every property is filled before any caller reads it.
        /// </summary>
        static Tables() {
            Reload();
        }

        // Takes each table from its saved file in the configuration folder (SearchTableFiles)
        // where there is one, else from the built-in definitions. Called again when the
        // configuration tab saves a table.
        public static void Reload() {
            // A missing file makes Read return null, and ?? then falls back to the built-in list;
            // a file with a header but no rows gives an empty table instead.
            Modification[] mods = SearchTableFiles.Read(SearchTableFiles.modifications)
                ?.Select(SearchTableFiles.ToModification).ToArray() ?? CreateModifications();
            // Indices are assigned after loading, from array order, so the row order of a saved
            // table fixes them.
            for (int i = 0; i < mods.Length; i++) {
                mods[i].Index = (ushort)i;
            }
            Enzyme[] enzymes = SearchTableFiles.Read(SearchTableFiles.proteases)
                ?.Select(SearchTableFiles.ToEnzyme).ToArray() ?? CreateEnzymes();
            CrossLinker[] crossLinkers = SearchTableFiles.Read(SearchTableFiles.crosslinks)
                ?.Select(SearchTableFiles.ToCrossLinker).ToArray() ?? CreateCrossLinkers();
            ModificationList = mods;
            // Modifications, isobaric labels, enzymes and cross-linkers are each keyed by name
            // through ByName; the isobaric subset holds the same objects as ModificationList.
            Modifications = new ModificationTable(ByName(mods, m => m.Name));
            IsobaricLabelModifications = ByName(mods.Where(m => m.ModificationType == ModificationType.IsobaricLabel),
                m => m.Name);
            Enzymes = ByName(enzymes, e => e.Name);
            CrossLinkers = ByName(crossLinkers, c => c.Name);
        }

        // A name saved twice keeps its last entry.
        private static Dictionary<string, T> ByName<T>(IEnumerable<T> items, Func<T, string> name) {
            Dictionary<string, T> result = new Dictionary<string, T>();
            foreach (T item in items) {
                result[name(item)] = item;
            }
            return result;
        }

        private static Enzyme[] CreateEnzymes() {
            // The arguments after the description are the cleave-after, not-before, cleave-before
            // and not-after residues, as SearchTableFiles.ToRow names them; e.g. Trypsin cuts
            // after K or R unless P follows.
            return new[] {
                new Enzyme("Trypsin/P", "C-terminal to K and R", "KR", "", "", ""),
                new Enzyme("Trypsin", "C-terminal to K and R, not before P", "KR", "P", "", ""),
                new Enzyme("LysC/P", "C-terminal to K", "K", "", "", ""),
                new Enzyme("LysC", "C-terminal to K, not before P", "K", "P", "", ""),
                new Enzyme("LysN", "N-terminal to K", "", "", "K", ""),
                new Enzyme("ArgC", "C-terminal to R, not before P", "R", "P", "", ""),
                new Enzyme("AspC", "C-terminal to D", "D", "", "", ""),
                new Enzyme("AspN", "N-terminal to D", "", "", "D", ""),
                new Enzyme("GluC", "C-terminal to E", "E", "", "", ""),
                new Enzyme("GluN", "N-terminal to E", "", "", "E", ""),
                new Enzyme("Chymotrypsin", "C-terminal to F, Y, W and L, not before P", "FYWL", "P", "", ""),
                new Enzyme("Chymotrypsin+", "C-terminal to F, Y, W, L and M", "FYWLM", "", "", ""),
                new Enzyme("CNBr", "C-terminal to M", "M", "", "", ""),
                new Enzyme("Pepsin", "C-terminal to F and L", "FL", "", "", ""),
            };
        }

        private static CrossLinker[] CreateCrossLinkers() {
            // The arguments are the name, then for each of the two ends its specificity and its
            // protein N- and C-terminal flags, then the linked, saturated and unsaturated
            // compositions, and, for the cleavable linkers only, the short and long cleaved
            // compositions.
            return new[] {
                new CrossLinker("DSS", "KSTY", true, false, "KSTY", true, false, "C(8) H(10) O(2)", "C(8) H(10) O(2)",
                    "C(8) H(12) O(3)"),
                new CrossLinker("BS3", "KSTY", true, false, "KSTY", true, false, "C(8) H(10) O(2)", "C(8) H(10) O(2)",
                    "C(8) H(12) O(3)"),
                new CrossLinker("DSSO", "KSTY", true, false, "KSTY", true, false, "C(6) H(6) O(3) S", "C(6) H(6) O(3) S",
                    "C(6) H(8) O(4) S", "C(3) H(2) O", "C(3) H(4) O(2) S"),
                new CrossLinker("DSBU", "KSTY", true, false, "KSTY", true, false, "C(9) H(14) N(2) O(3)",
                    "C(9) H(14) N(2) O(3)", "C(9) H(16) N(2) O(4)", "C(4) H(7) N O", "C(5) H(5) N O(2)"),
                new CrossLinker("PhoX", "K", true, false, "K", true, false, "C(8) H(3) O(5) P", "C(8) H(3) O(5) P",
                    "C(8) H(5) O(6) P"),
            };
        }

        // The built-in modifications.
        private static Modification[] CreateModifications() {
            // The order here fixes the Index of each built-in modification, so entries appended at
            // the end leave earlier indices unchanged.
            List<Modification> list = new List<Modification> {
                new Modification("Acetyl (Protein N-term)", "C(2) H(2) O", proteinNterm, "-"),
                new Modification("Acetyl (K)", "C(2) H(2) O", anywhere, "K"),
                new Modification("Acetyl (N-term)", "C(2) H(2) O", anyNterm, "-"),
                new Modification("Oxidation (M)", "O", anywhere, ModificationType.Standard,
                    new ModificationSite('M', new[] {oxidationLoss}, new DiagnosticPeak[0])),
                new Modification("Carbamidomethyl (C)", "C(2) H(3) N O", anywhere, "C"),
                new Modification("Propionamide (C)", "C(3) H(5) N O", anywhere, "C"),
                new Modification("Nethylmaleimide (C)", "C(6) H(7) N O(2)", anywhere, "C"),
                new Modification("Phospho (STY)", "H O(3) P", anywhere, ModificationType.Standard,
                    new ModificationSite('S', new[] {phosphoLoss}, new DiagnosticPeak[0]),
                    new ModificationSite('T', new[] {phosphoLoss}, new DiagnosticPeak[0]),
                    new ModificationSite('Y', new NeutralLoss[0],
                        new[] {new DiagnosticPeak("Phosphotyrosine immonium", "pY", "C(8) H(10) N O(4) P")})),
                new Modification("Phospho (ST)", "H O(3) P", anywhere, ModificationType.Standard,
                    new ModificationSite('S', new[] {phosphoLoss}, new DiagnosticPeak[0]),
                    new ModificationSite('T', new[] {phosphoLoss}, new DiagnosticPeak[0])),
                new Modification("Deamidation (NQ)", "H(-1) N(-1) O", anywhere, "NQ"),
                new Modification("Deamidation (N)", "H(-1) N(-1) O", anywhere, "N"),
                new Modification("Gln->pyro-Glu", "H(-3) N(-1)", anyNterm, "Q"),
                new Modification("Glu->pyro-Glu", "H(-2) O(-1)", anyNterm, "E"),
                new Modification("Amidated (Protein C-term)", "H N O(-1)", proteinCterm, "-"),
                new Modification("Amidated (C-term)", "H N O(-1)", anyCterm, "-"),
                new Modification("Methyl (KR)", "C H(2)", anywhere, "KR"),
                new Modification("Methyl (E)", "C H(2)", anywhere, "E"),
                new Modification("Dimethyl (KR)", "C(2) H(4)", anywhere, "KR"),
                new Modification("Dimethyl (K)", "C(2) H(4)", anywhere, "K"),
                new Modification("Trimethyl (K)", "C(3) H(6)", anywhere, "K"),
                new Modification("GlyGly (K)", "C(4) H(6) N(2) O(2)", anywhere, "K"),
                new Modification("Carbamyl (N-term)", "C H N O", anyNterm, "-"),
                new Modification("Carbamyl (K)", "C H N O", anywhere, "K"),
                new Modification("Hydroxyproline", "O", anywhere, "P"),
                new Modification("Formyl (N-term)", "C O", anyNterm, "-"),
                new Modification("Succinyl (K)", "C(4) H(4) O(3)", anywhere, "K"),
                new Modification("Crotonyl (K)", "C(4) H(4) O", anywhere, "K"),
                new Modification("Malonyl (K)", "C(3) H(2) O(3)", anywhere, "K"),
                new Modification("Citrullination", "H(-1) N(-1) O", anywhere, "R"),
                new Modification("Nitro (Y)", "H(-1) N O(2)", anywhere, "Y"),
                new Modification("Sulfo (STY)", "O(3) S", anywhere, "STY"),
                new Modification("HexNAc (ST)", "C(8) H(13) N O(5)", anywhere, "ST"),
                new Modification("Hex(1)HexNAc(1) (ST)", "C(14) H(23) N O(10)", anywhere, "ST"),
                new Modification("Cys->Dha", "H(-2) S(-1)", anywhere, "C"),
                new Modification("Met-loss (Protein N-term)", "C(-5) H(-9) N(-1) O(-1) S(-1)", proteinNterm, "M"),
                new Modification("Met-loss+Acetyl (Protein N-term)", "C(-3) H(-7) N(-1) S(-1)", proteinNterm, "M"),

                // SILAC and dimethyl labels.
                new Modification("Arg6", "Cx(6) C(-6)", anywhere, "R", ModificationType.Label),
                new Modification("Arg10", "Cx(6) Nx(4) C(-6) N(-4)", anywhere, "R", ModificationType.Label),
                new Modification("Lys4", "Hx(4) H(-4)", anywhere, "K", ModificationType.Label),
                new Modification("Lys6", "Cx(6) C(-6)", anywhere, "K", ModificationType.Label),
                new Modification("Lys8", "Cx(6) Nx(2) C(-6) N(-2)", anywhere, "K", ModificationType.Label),
                new Modification("Leu7", "Cx(6) Nx C(-6) N(-1)", anywhere, "L", ModificationType.Label),
                new Modification("DimethLys0", "C(2) H(4)", anywhere, "K", ModificationType.Label),
                new Modification("DimethNter0", "C(2) H(4)", anyNterm, "-", ModificationType.Label),
                new Modification("DimethLys4", "C(2) Hx(4)", anywhere, "K", ModificationType.Label),
                new Modification("DimethNter4", "C(2) Hx(4)", anyNterm, "-", ModificationType.Label),
                new Modification("DimethLys8", "Cx(2) Hx(6) H(-2)", anywhere, "K", ModificationType.Label),
                new Modification("DimethNter8", "Cx(2) Hx(6) H(-2)", anyNterm, "-", ModificationType.Label),

                // NeuCode lysines, named by their numbers of 13C, 2H, 15N and 18O atoms: those of one
                // nominal mass (+4, +8, +12) lie some mDa apart (K6020 and K0800 36 mDa).
                new Modification("K2020", "Cx(2) Nx(2) C(-2) N(-2)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K0400", "Hx(4) H(-4)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K6020", "Cx(6) Nx(2) C(-6) N(-2)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K5210", "Cx(5) Hx(2) Nx C(-5) H(-2) N(-1)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K3410", "Cx(3) Hx(4) Nx C(-3) H(-4) N(-1)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K4400", "Cx(4) Hx(4) C(-4) H(-4)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K0800", "Hx(8) H(-8)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K6420", "Cx(6) Hx(4) Nx(2) C(-6) H(-4) N(-2)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K1920", "Cx Hx(9) Nx(2) C(-1) H(-9) N(-2)", anywhere, "K", ModificationType.NeuCodeLabel),
                new Modification("K3900", "Cx(3) Hx(9) C(-3) H(-9)", anywhere, "K", ModificationType.NeuCodeLabel),

                // Fragments of MS-cleavable cross-linkers left on a peptide.
                new Modification("DSSO-alkene (K)", "C(3) H(2) O", anywhere, "K", ModificationType.CleavedCrosslink),
                new Modification("DSSO-thiol (K)", "C(3) H(2) O S", anywhere, "K", ModificationType.CleavedCrosslink),
                new Modification("DSSO-sulfenic (K)", "C(3) H(4) O(2) S", anywhere, "K", ModificationType.CleavedCrosslink),
                new Modification("DSBU-Bu (K)", "C(4) H(7) N O", anywhere, "K", ModificationType.CleavedCrosslink),
                new Modification("DSBU-BuUr (K)", "C(5) H(5) N O(2)", anywhere, "K", ModificationType.CleavedCrosslink),
            };
            // Isobaric labels: one modification per reporter channel and labelled site. The
            // reporter ion compositions are given without the charging proton.
            string[][] tmtReporters = {
                new[] {"126", "C(8) H(15) N"}, new[] {"127N", "C(8) H(15) Nx"}, new[] {"127C", "C(7) Cx H(15) N"},
                new[] {"128N", "C(7) Cx H(15) Nx"}, new[] {"128C", "C(6) Cx(2) H(15) N"}, new[] {"129N", "C(6) Cx(2) H(15) Nx"},
                new[] {"129C", "C(5) Cx(3) H(15) N"}, new[] {"130N", "C(5) Cx(3) H(15) Nx"}, new[] {"130C", "C(4) Cx(4) H(15) N"},
                new[] {"131N", "C(4) Cx(4) H(15) Nx"}, new[] {"131C", "C(3) Cx(5) H(15) N"}
            };
            // The shared delta for the six-, eight-, ten- and eleven-channel sets; the two-channel
            // and residue-specific sets have their own.
            const string tmt = "C(8) Cx(4) H(20) N Nx O(2)";
            // reporterKeys pick rows from the reporter table by key, and channelNames give the
            // labels used in names; e.g. key "127C" is named "127" in the two-channel set.
            AddIsobaric(list, "TMT2plex", "C(11) Cx H(20) N(2) O(2)", tmtReporters, new[] {"126", "127C"}, new[] {"126", "127"}, true);
            AddIsobaric(list, "TMT6plex", tmt, tmtReporters, new[] {"126", "127N", "128C", "129N", "130C", "131N"},
                new[] {"126", "127", "128", "129", "130", "131"}, true);
            AddIsobaric(list, "TMT8plex", tmt, tmtReporters, new[] {"126", "127N", "127C", "128C", "129N", "129C", "130C", "131N"},
                new[] {"126C", "127N", "127C", "128C", "129N", "129C", "130C", "131N"}, true);
            AddIsobaric(list, "TMT10plex", tmt, tmtReporters,
                new[] {"126", "127N", "127C", "128N", "128C", "129N", "129C", "130N", "130C", "131N"},
                new[] {"126C", "127N", "127C", "128N", "128C", "129N", "129C", "130N", "130C", "131N"}, true);
            // Only one channel is added under this label name.
            AddIsobaric(list, "TMT11plex", tmt, tmtReporters, new[] {"131C"}, new[] {"131C"}, true);
            // The residue argument "C" gives a single site, the residue's abbreviation, and no
            // N-terminal entries.
            AddIsobaric(list, "iodoTMT6plex", "C(12) Cx(4) H(28) N(3) Nx O(3)", tmtReporters,
                new[] {"126", "127N", "128C", "129N", "130C", "131N"}, new[] {"126", "127", "128", "129", "130", "131"}, true, "C");
            string[][] itraqReporters = {
                new[] {"113", "C(6) H(12) N(2)"}, new[] {"114", "C(5) Cx H(12) N(2)"}, new[] {"115", "C(5) Cx H(12) N Nx"},
                new[] {"116", "C(4) Cx(2) H(12) N Nx"}, new[] {"117", "C(3) Cx(3) H(12) N Nx"}, new[] {"118", "C(3) Cx(3) H(12) Nx(2)"},
                new[] {"119", "C(2) Cx(4) H(12) Nx(2)"}, new[] {"121", "Cx(6) H(12) Nx(2)"}
            };
            string[] itraq4 = {"114", "115", "116", "117"};
            // Passing false leaves ReporterCorrectionType off for every channel of these sets.
            AddIsobaric(list, "iTRAQ4plex", "C(4) Cx(3) H(12) N Nx O", itraqReporters, itraq4, itraq4, false);
            string[] itraq8 = {"113", "114", "115", "116", "117", "118", "119", "121"};
            AddIsobaric(list, "iTRAQ8plex", "C(7) Cx(7) H(24) N(3) Nx O(3)", itraqReporters, itraq8, itraq8, false);
            return list.ToArray();
        }

        // One modification per reporter channel and site ("Lys" and "Nter" unless a residue is
        // given, e.g. "C" for "Cys"), named <label>-<site><channel name>.
        private static void AddIsobaric(List<Modification> list, string name, string composition, string[][] reporters,
            string[] reporterKeys, string[] channelNames, bool tmtLike, string residue = null) {
            // Without a residue there are two sites, N-terminus and lysine, so the label gets
            // twice as many modifications as channels; e.g. six channels give 12.
            string[] sites = residue == null ? new[] {"Nter", "Lys"} : new[] {AminoAcids.FromLetter(residue[0]).Abbreviation};
            foreach (string site in sites) {
                for (int i = 0; i < reporterKeys.Length; i++) {
                    // First throws when a key is missing from the reporter table.
                    string formula = reporters.First(r => r[0] == reporterKeys[i])[1];
                    DiagnosticPeak reporter = new DiagnosticPeak(name + "-" + channelNames[i], channelNames[i], formula);
                    bool nter = site == "Nter";
                    // N-terminal entries use '-' as their site letter, lysine entries 'K', and
                    // residue entries the given letter.
                    char aa = nter ? '-' : residue?[0] ?? 'K';
                    // The name is the label name, a hyphen, then the site and channel name with no
                    // separator; e.g. site Nter and channel 126 end in "-Nter126".
                    list.Add(new Modification(name + "-" + site + channelNames[i], composition, nter ? anyNterm : anywhere,
                        ModificationType.IsobaricLabel,
                        new ModificationSite(aa, new NeutralLoss[0], new[] {reporter})) {
                        ReporterCorrectionType = tmtLike
                    });
                }
            }
        }

        public static Modification[] ToModifications(IEnumerable<string> names) {
            // An unknown name throws KeyNotFoundException from the table's indexer, except for
            // mass-label names; a null list gives an empty array.
            return names == null ? new Modification[0] : names.Select(n => Modifications[n]).ToArray();
        }

        public static Modification[] FromStrings(IEnumerable<string> names) {
            return ToModifications(names);
        }

        // The additional variable modification groups, flattened.
        public static Modification[] FromStrings(string[][] names) {
            return names == null ? new Modification[0] : names.SelectMany(ToModifications).ToArray();
        }

        public static ushort[] ToModificationIds(IEnumerable<Modification> mods) {
            // Reads each modification's Index, which Reload set to its list position.
            return mods.Select(m => m.Index).ToArray();
        }

        public static ushort[] ToModificationIds(IEnumerable<string> names) {
            return ToModifications(names).Select(m => m.Index).ToArray();
        }

        public static ushort[] FromStringsToInds(IEnumerable<string> names) {
            return ToModificationIds(names);
        }

        /// <summary>
        /// An extension method; an index outside ModificationList throws.
        /// </summary>
        public static Modification[] FromIndices(this IEnumerable<ushort> indices) {
            return indices == null ? new Modification[0] : indices.Select(i => ModificationList[i]).ToArray();
        }

        public static Enzyme[] ToEnzymes(this IEnumerable<string> names) {
            // Uses the plain Dictionary indexer, so an unknown enzyme name throws.
            return names == null ? new Enzyme[0] : names.Select(n => Enzymes[n]).ToArray();
        }

        public static string[] GetEnzymes() {
            return Enzymes.Keys.ToArray();
        }

        public static string[] GetCrossLinkers() {
            return CrossLinkers.Keys.ToArray();
        }

        private static string[] GetNames(Func<Modification, bool> filter) {
            return ModificationList.Where(filter).Select(m => m.Name).ToArray();
        }

        public static string[] GetLabelModifications() {
            return GetNames(m => m.ModificationType == ModificationType.Label);
        }

        public static string[] GetNeucodeModifications() {
            return GetNames(m => m.ModificationType == ModificationType.NeuCodeLabel);
        }

        public static string[] GetIsobaricLabelModifications() {
            return GetNames(m => m.ModificationType == ModificationType.IsobaricLabel);
        }

        public static string[] GetCleavedCrosslinkModifications() {
            return GetNames(m => m.ModificationType == ModificationType.CleavedCrosslink);
        }

        // Everything that can be chosen as a fixed or variable modification.
        public static string[] GetNonlabelModifications() {
            // Excludes anything whose IsLabel is set, and the cleaved cross-link fragments.
            return GetNames(m => !m.IsLabel && m.ModificationType != ModificationType.CleavedCrosslink);
        }

        // The identifier parse rules of the analysis' fasta files by path, as their FastaFileInfo
        // entries give them (jobs that know only the paths look them up here).
        private static readonly Dictionary<string, string> identifierParseRules = new Dictionary<string, string>();
        /// <summary>
        /// Kept beside the identifier rules under that dictionary's lock, and filled only by
        /// SetIdentifierParseRules.
        /// </summary>
        private static readonly Dictionary<string, string> descriptionParseRules = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> taxonomyParseRules = new Dictionary<string, string>();

        public static void SetIdentifierParseRules(IEnumerable<FastaFileInfo> fastaFiles) {
            // All three dictionaries are guarded by the identifier dictionary's lock, so each
            // file's three rules are stored together. A later call for the same path overwrites
            // them, and a null list changes nothing.
            lock (identifierParseRules) {
                foreach (FastaFileInfo f in fastaFiles ?? new FastaFileInfo[0]) {
                    identifierParseRules[f.fastaFilePath] = f.identifierParseRule;
                    descriptionParseRules[f.fastaFilePath] = f.descriptionParseRule;
                    taxonomyParseRules[f.fastaFilePath] = f.taxonomyParseRule;
                }
            }
        }

        // The file's description and taxonomy parse rules as set with its identifier rule; null
        // where none was set.
        public static string GetDescriptionParseRule(string fastaFile) {
            // Reads under the same lock as the setter, so it never sees a half-written dictionary;
            // an unknown path gives null.
            lock (identifierParseRules) {
                return descriptionParseRules.TryGetValue(fastaFile, out string r) ? r : null;
            }
        }

        public static string GetTaxonomyParseRule(string fastaFile) {
            lock (identifierParseRules) {
                return taxonomyParseRules.TryGetValue(fastaFile, out string r) ? r : null;
            }
        }

        // The rule that extracts the protein identifier from a fasta header line, one per file:
        // the file's own rule where one was set, else the header up to the first white space.
        public static string[] GetIdentifierParseRules(IEnumerable<string> fastaFiles) {
            lock (identifierParseRules) {
                // The lock is held while ToArray materializes the lookups, so they finish before
                // it is released; a null list gives an empty array.
                return fastaFiles == null ? new string[0] : fastaFiles.Select(f =>
                    identifierParseRules.TryGetValue(f, out string r) ? r : FastaFileInfo.defaultIdentifierParseRule).ToArray();
            }
        }
    }

    // The modifications by name. A NeuCode group's label of one mass group, "Mass:aa:mass:index"
    // (GroupParams.GetLabels), is a label of that mass on that residue outside the table; its
    // index counts down from 65534 (GroupParams.GetSpecialMods).
    public class ModificationTable : Dictionary<string, Modification> {
        /// <summary>
        /// Caches the modifications built from mass-label names, so each name yields the same
        /// object and index on every lookup; guarded by its own lock.
        /// </summary>
        private readonly Dictionary<string, Modification> massLabels = new Dictionary<string, Modification>();

        public ModificationTable(IDictionary<string, Modification> mods) : base(mods) { }

        /// <summary>
        /// Being declared with new, these members apply only when called through a
        /// ModificationTable reference. A name that is neither in the table nor a valid mass label
        /// falls through to the base indexer and throws.
        /// </summary>
        public new Modification this[string name] => TryGetValue(name, out Modification mod) ? mod : base[name];

        /// <summary>
        /// Goes through the hiding TryGetValue, so a valid mass-label name counts as present and is
        /// cached.
        /// </summary>
        public new bool ContainsKey(string name) => TryGetValue(name, out Modification _);

        public new bool TryGetValue(string name, out Modification mod) {
            mod = null;
            // A null name returns false; a name in the table returns true unless its stored value
            // is null.
            if (name == null || base.TryGetValue(name, out mod)) {
                return mod != null;
            }
            string[] w = name.Split(':');
            // The name needs exactly four colon-separated parts: "Mass", a one-letter residue, a
            // number and a ushort. For example, "Mass:K:8.0142:0" gives residue K, mass 8.0142 and
            // index 0.
            if (w.Length != 4 || w[0] != "Mass" || w[1].Length != 1 || !double.TryParse(w[2], out double mass) ||
                !ushort.TryParse(w[3], out ushort index)) {
                return false;
            }
            lock (massLabels) {
                if (!massLabels.TryGetValue(name, out mod)) {
                    // The new modification is an anywhere-position NeuCode label of the parsed
                    // mass on that residue, with Index 65534 minus the parsed index; e.g. index 0
                    // gives 65534 and index 1 gives 65533.
                    mod = new Modification(name, mass, ModificationPosition.anywhere, w[1], ModificationType.NeuCodeLabel) {
                        Index = (ushort)(65534 - index)
                    };
                    massLabels.Add(name, mod);
                }
            }
            return true;
        }
    }
}
