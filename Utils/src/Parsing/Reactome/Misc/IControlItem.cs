/*
 * Declares Controller and Controlled strings and a ReactionControlType, all settable.
 */
using Utils.Mol;

namespace Utils.Parsing.Reactome.Misc {
    public interface IControlItem {
        string Controller { get; set; }
        string Controlled { get; set; }
        ReactionControlType ControlType { get; set; }
    }
}
