/*
 * Declares a single settable Name string.
 */
namespace Utils.Parsing.Reactome.Misc {
    public interface INamedItem {
        string Name { get; set; }
    }
}
