/*
 * Declares three members for checking and getting temporary folder paths.
 */
namespace MaxQuantPLibS.Basic {
    public interface ITempFolderProvider {
        bool HasTempFolder();
        string GetMainTempFolder();
        string GetNextTempFolder();
    }
}
