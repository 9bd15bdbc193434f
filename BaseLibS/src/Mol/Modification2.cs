/*
 * Wraps one Modification, copying its name, index, mass, position, types and site residues into
 * its own members at construction. The remaining flags and Sites still read through to the wrapped
 * object. Because of the copy, a later change to the wrapped Modification's Index or
 * NewTerminusType is not seen here, whereas Sites and the Is* flags follow it.
 */
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
    // The search-time view of a Modification: the same data, copied once so that the search
    // loops read plain fields.
    public class Modification2 {
        public Modification Modification { get; }
        public string Name { get; }
        public ushort Index { get; }
        public double DeltaMass { get; }
        public ModificationPosition Position { get; }
        public ModificationType ModificationType { get; }
        public NewTerminusType NewTerminusType { get; }
        private readonly char[] aas;
        public bool HasNeutralLoss { get; }

        /// <summary>
        /// Looks the modification up by name in Tables.Modifications before wrapping it.
        /// </summary>
        public Modification2(string name) : this(Tables.Modifications[name]) { }

        public Modification2(Modification mod) {
            Modification = mod;
            Name = mod.Name;
            Index = mod.Index;
            DeltaMass = mod.DeltaMass;
            Position = mod.Position;
            ModificationType = mod.ModificationType;
            NewTerminusType = mod.NewTerminusType;
            aas = mod.Sites.Select(s => s.Aa).ToArray();
            HasNeutralLoss = mod.HasNeutralLoss;
        }

        public int AaCount => aas.Length;

        public char GetAaAt(int index) {
            return aas[index];
        }

        public bool HasAa(char aa) {
            // Applies the same wildcard rule as Modification.HasAa, tested against the copied
            // residues.
            return aas.Contains(aa) || aas.Contains('-');
        }

        public ModificationSite[] Sites => Modification.Sites;
        public bool IsInternal => Modification.IsInternal;
        public bool IsNterminal => Modification.IsNterminal;
        public bool IsCterminal => Modification.IsCterminal;
        public bool IsProteinTerminal => Modification.IsProteinTerminal;
        public bool IsIsotopicMod => Modification.IsIsotopicMod;
        public bool IsIsotopicLabel => Modification.IsIsotopicLabel;
        public bool IsPhosphorylation => Modification.IsPhosphorylation;
        public string GetFormula() => Modification.GetFormula();

        public static Modification2[] FromStrings(IEnumerable<string> names) {
            return Tables.ToModifications(names).Select(m => new Modification2(m)).ToArray();
        }

        public static double CalcMonoisotopicMass(string sequence, IEnumerable<Modification2> fixedMods,
            bool isProteinNterm, bool isProteinCterm) {
            // Unwraps each entry to its Modification, so the mass comes from
            // AminoAcids.CalcMonoisotopicMass.
            return AminoAcids.CalcMonoisotopicMass(sequence, fixedMods.Select(m => m.Modification), isProteinNterm,
                isProteinCterm);
        }

        public override string ToString() {
            return Name;
        }
    }
}
