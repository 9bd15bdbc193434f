/*
 * Enumerates two index formats, Bai and Tabix, with values 0 and 1.
 */
namespace Utils.Parsing.Bgzf {
    public enum IndexFormatFlag {
        Bai,
        Tabix
    }
}
