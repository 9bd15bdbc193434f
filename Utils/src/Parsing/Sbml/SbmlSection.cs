/*
 * Enumerates document sections, starting with None = 0. Values are implicit, so adding a member
 * anywhere but the end renumbers the later ones.
 */
namespace Utils.Parsing.Sbml {
    public enum SbmlSection {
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
}
