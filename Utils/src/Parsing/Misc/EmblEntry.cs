namespace Utils.Parsing.Misc
{
    /// <summary>
    /// One EMBL flat-file record, as passed to a HandleEmblEntry callback.
    /// </summary>
    public class EmblEntry
    {
    }
}
