/*
 * Lists twelve controller kinds, four of activation and eight of inhibition, each group with a
 * plain member and an Unknown member.
 */
namespace Utils.Parser.Reactome.Misc
{
    /// <summary>
    /// How a controller acts on a reaction.
    /// </summary>
    public enum ReactionControlType
    {
        Activation,
        ActivationAllosteric,
        ActivationNonallosteric,
        ActivationUnknown,
        Inhibition,
        InhibitionAllosteric,
        InhibitionCompetitive,
        InhibitionIrreversible,
        InhibitionNoncompetitive,
        InhibitionOther,
        InhibitionUncompetitive,
        InhibitionUnknown
    }
}
