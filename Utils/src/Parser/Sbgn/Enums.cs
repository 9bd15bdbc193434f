/*
 * Enumerates SBGN element kinds, glyph kinds and arc kinds, numbered by position from 0. None of
 * them has an Unknown member, so the defaults are Glyph, UnspecifiedEntity and Production.
 */
namespace Utils.Parser.Sbgn 
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum SbgnType 
	{
		Glyph,
		Arc,
		ArcGroup
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum GlyphType 
	{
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
		/// <summary>
		/// Value 30, while ArcType.Interaction shares the name but is 7, so a cast between the two
		/// enums does not map one onto the other.
		/// </summary>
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


	/// <summary>
	/// Level: a
	/// </summary>
	public enum ArcType 
	{
		Production,
		Consumption,
		Catalysis,
		Modulation,
		Stimulation,
		Inhibition,
		Assignment,
		Interaction,
		AsoluteInhibition,
		AbsoluteStimulation,
		PositiveInfluence,
		NegativeInfluence,
		UnknownInfluence,
		EquivalenceArc,
		NecessaryStimulation,
		LogicArc,
		Callout
	}
}
