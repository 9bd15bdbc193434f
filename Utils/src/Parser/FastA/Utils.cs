/*
 * Uppercases a name and drops a leading CHR when more follows, so chr1 becomes 1.
 */
namespace Utils.Parser.FastA
{
    public static class Utils
    {
        public static string ParseName(string name)
        {
            name = name.ToUpper();
            return name.Length > 3 && name.Substring(0, 3) == "CHR" ? name.Substring(3) : name;
        }
    }
}
