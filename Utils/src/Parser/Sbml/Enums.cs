namespace Utils.Parser.Sbml
{
	/// <summary>
	/// Level: b
	/// </summary>
	public enum SbmlSection
	{
		/// <summary>
		/// None is 0, so a section that was never set reads as None.
		/// </summary>
		None,
		ListOfUnitDefinitions,
		ListOfCompartments,
		ListOfSpecies,
		ListOfReactions,
		ListOfParameters,
		ListOfEvents,
		ListOfRules,
		Toplevel,
		ListOfFunctionDefinitions,
		ListOfInitialAssignments,
		ListOfSpeciesTypes,
		ListOfQualitativeSpecies,
		ListOfTransitions,
		ListOfConstraints,
		ListOfFluxBounds,
		ListOfObjectives
	}


	/// <summary>
	/// Qualifier of the cvTerm connected to a species. Note, that we only create instances for qualifier that describe the species, 
	/// such as is or isEncodedBy, but not those referencing to a publication (isDescribedBy) or the exact sequence position
	/// in the database referenced (occursIn).
	/// See specification document section about cvTerms
	/// </summary>
	public enum SbmlSpeciesAnnotationType
	{
		None,
		Is,
		IsEncodedBy,
		HasPart,
		IsVersionOf,
		HasVersion,
		HasProperty,
		Encodes,
		IsDescribedBy,
		IsPartOf,
		IsHomologTo,
		VCellInfo,
		IsPropertyOf,
		OccursIn,
		/// <summary>
		/// UnknownQualifier is last and separate from None, which stays the 0 default for an unset
		/// qualifier.
		/// </summary>
		UnknownQualifier
	}
}
