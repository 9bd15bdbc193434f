/*
 * Enumerates arc kinds from Production to Callout. Values are implicit, so their order fixes their
 * numbers.
 */
namespace Utils.Parsing.Sbgn {
    public enum ArcType {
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
