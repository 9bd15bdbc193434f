/*
 * Delegate that takes one EmblEntry and returns nothing.
 */
namespace Utils.Parsing.Misc {
    public delegate void HandleEmblEntry(EmblEntry entry);
}
