/*
 * Declares two modes, None as 0 and Lfq as 1.
 */
namespace MaxQuantPLibS.Lfq {
    public enum LfqMode {
        None = 0,
        Lfq = 1
    }
}
