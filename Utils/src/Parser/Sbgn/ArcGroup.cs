namespace Utils.Parser.Sbgn
{
    /// <summary>
    /// ArcGroup is the object to model SBGN arc groups. It is not used.
    /// </summary>
    public class ArcGroup
    {
    }
}
