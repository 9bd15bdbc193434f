/*
 * Enumerates annotation qualifiers from None = 0 to UnknownQualifier, in declaration order.
 */
namespace Utils.Parsing.Sbml {
    public enum SbmlSpeciesAnnotationType {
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
        UnknownQualifier
    }
}
