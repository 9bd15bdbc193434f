/*
 * Declares a single settable ShortName string.
 */
namespace Utils.Parsing.Reactome.Misc {
    public interface IShortNamedItem {
        string ShortName { get; set; }
    }
}
