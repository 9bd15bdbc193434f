namespace MsLib.Util
{
    /// <summary>
    /// Unknown is last, so it is not the zero default.
    /// </summary>
    public enum MsDataType
    {
        Peptides,
        Proteins,
        Metabolites,
        Unknown
    }
}
