/*
 * Delegate that takes one PfamEntry and returns nothing.
 */
namespace Utils.Parsing.Misc {
    public delegate void HandlePfamEntry(PfamEntry entry);
}
