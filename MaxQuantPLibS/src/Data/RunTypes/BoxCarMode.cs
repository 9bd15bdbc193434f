/*
 * Enumerates three plain modes, All, Boxcar and Full, with no members.
 */
namespace MaxQuantPLibS.Data.RunTypes {
    public enum BoxCarMode {
        All,
        Boxcar,
        Full
    }
}
