namespace MsLib.Util
{
    /// <summary>
    /// Ppm is zero, so tolerances default to ppm unless set.
    /// </summary>
    public enum Unit
    {
        Ppm,
        Dalton
    }
}
