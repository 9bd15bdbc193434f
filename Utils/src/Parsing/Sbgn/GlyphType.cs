/*
 * Enumerates glyph kinds, starting with UnspecifiedEntity = 0. Every member takes an implicit
 * value in declaration order, so inserting or reordering members changes the numbers of all later
 * members. Any stored or compared integer forms would then shift.
 */
namespace Utils.Parsing.Sbgn {
    public enum GlyphType {
        UnspecifiedEntity,
        SimpleChemical,
        Macromolecule,
        NucleicAcidFeature,
        SimpleChemicalMultimer,
        MacromoleculeMultimer,
        NucleicAcidFeatureMultimer,
        Complex,
        ComplexMultimer,
        SourceAndSink,
        Perturbation,
        BiologicalActivity,
        PerturbingAgent,
        Compartment,
        Submap,
        Tag,
        Terminal,
        Process,
        OmittedProcess,
        UncertainProcess,
        Association,
        Dissociation,
        Phenotype,
        And,
        Or,
        Not,
        StateVariable,
        UnitOfInformation,
        Entity,
        Outcome,
        Interaction,
        InfluenceTarget,
        Annotation,
        VariableValue,
        ImplicitXor,
        Delay,
        Existence,
        Location,
        Cardinality,
        Observable
    }
}
