namespace Utils.Parsing.Misc
{
    /// <summary>
    /// One DSSP secondary-structure record, as passed to a HandleDsspEntry callback.
    /// </summary>
    public class DsspEntry
    {
    }
}
