/*
 * Declares a single settable Organism string.
 */
namespace Utils.Parsing.Reactome.Misc {
    public interface IOrganismItem {
        string Organism { get; set; }
    }
}
