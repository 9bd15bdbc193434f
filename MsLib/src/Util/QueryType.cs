/*
 * Names three query targets (multiplet, isotope, peak), with default values 0, 1 and 2.
 */
namespace MsLib.Util
{
    public enum QueryType
    {
        Multiplet,
        Isotope,
        Peak
    }
}
