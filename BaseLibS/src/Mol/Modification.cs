/*
 * Holds one modification's name, composition, derived delta mass, allowed position, type and
 * sites, plus reporter correction settings that are set after construction. The two site-string
 * constructors chain to the main one. The main constructor computes DeltaMass from the composition
 * and decides IsIsotopicMod by folding isotope species onto their elements with
 * Molecule.GetUnlabeledVersion. The mass-only constructor passes an empty composition and then
 * overwrites DeltaMass. The Is* properties classify the modification from Position,
 * ModificationType or Name, and the static helpers turn modification lists into residue lookups or
 * name arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    // A modification as listed in Tables: name, elemental composition (delta to the unmodified
    // residue), position and the residues it sits on. Index is its position in
    // Tables.ModificationList.
    public class Modification {
        public string Name { get; }
        public string Description { get; set; }
        public ushort Index { get; set; }
        public string Composition { get; }
        public double DeltaMass { get; }
        public ModificationPosition Position { get; }
        public ModificationType ModificationType { get; }
        public ModificationSite[] Sites { get; }
        public NewTerminusType NewTerminusType { get; set; }
        // Isotope impurity corrections of a reporter channel in percent (-2, -1, +1, +2 Da).
        public double ReporterCorrectionM2 { get; set; }
        public double ReporterCorrectionM1 { get; set; }
        public double ReporterCorrectionP1 { get; set; }
        public double ReporterCorrectionP2 { get; set; }
        // True for TMT-like corrections (neighbours 1 Da apart across N/C channels).
        public bool ReporterCorrectionType { get; set; }

        public Modification(string name, string composition, ModificationPosition position, ModificationType type,
            params ModificationSite[] sites) {
            Name = name;
            // Description starts equal to the name and can be replaced later through its setter.
            Description = name;
            Composition = composition;
            DeltaMass = ChemElements.GetMassFromComposition(composition);
            Position = position;
            ModificationType = type;
            Sites = sites;
            // Example: a composition such as "C(-6) Cx(6)" folds Cx into C, leaving C at -6 + 6 =
            // 0, so the unlabeled molecule is empty and the modification counts as isotopic; an
            // empty composition is never isotopic.
            IsIsotopicMod = !string.IsNullOrEmpty(composition) && new Molecule(composition).GetUnlabeledVersion().IsEmpty;
        }

        public Modification(string name, string composition, ModificationPosition position, string aas,
            ModificationType type = ModificationType.Standard) : this(name, composition, position, type,
            aas.Select(c => new ModificationSite(c)).ToArray()) { }

        // A modification known by its mass alone (no composition).
        public Modification(string name, double deltaMass, ModificationPosition position, string aas, ModificationType type) :
            this(name, "", position, aas, type) {
            // Runs after the chained constructor and replaces the mass computed from the empty
            // composition; IsIsotopicMod stays false.
            DeltaMass = deltaMass;
        }

        public string GetFormula() {
            return Composition;
        }

        public Molecule GetMolecule() {
            return new Molecule(Composition);
        }

        public int AaCount => Sites.Length;

        public char GetAaAt(int index) {
            return Sites[index].Aa;
        }

        // '-' stands for any residue.
        public bool HasAa(char aa) {
            foreach (ModificationSite site in Sites) {
                if (site.Aa == aa || site.Aa == '-') {
                    return true;
                }
            }
            return false;
        }

        public ModificationSite GetSite(char aa) {
            // An exact residue match wins over the '-' wildcard site; with neither present the
            // result is null.
            return Sites.FirstOrDefault(s => s.Aa == aa) ?? Sites.FirstOrDefault(s => s.Aa == '-');
        }

        /// <summary>
        /// The eight positions split exactly into the internal, N-terminal and C-terminal groups;
        /// positions that only exclude a terminus still count as internal.
        /// </summary>
        public bool IsInternal => Position == ModificationPosition.anywhere || Position == ModificationPosition.notNterm ||
                                  Position == ModificationPosition.notCterm || Position == ModificationPosition.notTerm;

        public bool IsNterminal => Position == ModificationPosition.anyNterm || Position == ModificationPosition.proteinNterm;
        public bool IsCterminal => Position == ModificationPosition.anyCterm || Position == ModificationPosition.proteinCterm;
        public bool IsProteinTerminal => Position == ModificationPosition.proteinNterm || Position == ModificationPosition.proteinCterm;
        public bool IsNterminalStep => ModificationType == ModificationType.NtermStep;
        public bool IsCterminalStep => ModificationType == ModificationType.CtermStep;
        /// <summary>
        /// This is an ordinal prefix test on the name, so any modification whose name begins with
        /// "Phospho" matches, whatever its composition.
        /// </summary>
        public bool IsPhosphorylation => Name.StartsWith("Phospho", StringComparison.Ordinal);
        // A pure isotope swap (e.g. Arg10): the composition without isotope species is empty.
        public bool IsIsotopicMod { get; }
        public bool IsIsotopicLabel => IsIsotopicMod;
        public bool IsLabel => ModificationType == ModificationType.Label || ModificationType == ModificationType.NeuCodeLabel ||
                               ModificationType == ModificationType.IsobaricLabel;
        public bool HasNeutralLoss => Sites.Any(s => s.HasNeutralLoss);

        public static bool IsStandardVarMod(ModificationType type) {
            return type == ModificationType.Standard || type == ModificationType.AaSubstitution ||
                   type == ModificationType.Glycan;
        }

        // Residue to modification index for the internal modifications.
        public static Dictionary<char, ushort> ToDictionary(IEnumerable<Modification> mods) {
            Dictionary<char, ushort> result = new Dictionary<char, ushort>();
            foreach (Modification mod in mods) {
                // Terminal modifications are skipped, so a residue may carry a terminal and an
                // internal modification without a clash.
                if (!mod.IsInternal) {
                    continue;
                }
                for (int i = 0; i < mod.AaCount; i++) {
                    char aa = mod.GetAaAt(i);
                    // Example: two internal modifications that both list 'C' throw on the second;
                    // a '-' site is entered under the key '-' like any other residue.
                    if (result.ContainsKey(aa)) {
                        throw new Exception("There are two fixed modifications for amino acid " + aa + ".");
                    }
                    result.Add(aa, mod.Index);
                }
            }
            return result;
        }

        public static string[] ToStrings(IEnumerable<Modification> mods) {
            return mods.Select(m => m.Name).ToArray();
        }

        public override string ToString() {
            return Name;
        }
    }
}
