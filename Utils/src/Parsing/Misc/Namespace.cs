/*
 * Enumerates three namespaces, with values 0 to 2 in declaration order.
 */
namespace Utils.Parsing.Misc {
    public enum Namespace {
        BiologicalProcess,
        MolecularFunction,
        CellularComponent
    }
}
