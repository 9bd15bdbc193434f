/*
 * Lists the kinds of modification; Modification.IsLabel and IsStandardVarMod each group three of
 * them.
 */
namespace BaseLibS.Mol {
    public enum ModificationType : byte {
        Standard = 0,
        Label = 1,
        IsobaricLabel = 2,
        NeuCodeLabel = 3,
        Glycan = 4,
        AaSubstitution = 5,
        CleavedCrosslink = 6,
        NtermStep = 7,
        CtermStep = 8,
        SequenceBasedModifier = 9
    }
}
