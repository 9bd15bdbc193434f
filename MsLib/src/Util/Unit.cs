/*
 * Holds only two values, Ppm as 0 and Dalton as 1; the other four names are aliases, so parsing
 * "Thomson" yields Dalton.
 */
namespace MsLib.Util
{
    public enum Unit
    {
        Ppm,
        Dalton,
        ppm = Ppm,
        PartsPerMillion = Ppm,
        Th = Dalton,
        Thomson = Dalton
    }
}
