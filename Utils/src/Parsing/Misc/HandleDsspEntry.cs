/*
 * Delegate that takes one DsspEntry and returns nothing.
 */
namespace Utils.Parsing.Misc {
    public delegate void HandleDsspEntry(DsspEntry entry);
}
