/*
 * Pairs a Database value with a settable string Id.
 */
namespace Utils.Parsing.Reactome.Misc {
    public interface IDbIdItem {
        Database Db { get; set; }
        string Id { get; set; }
    }
}
