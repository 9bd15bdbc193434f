using BaseLibS.Mol;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// Protein sets from the fasta files of a parameter file: the controller reads the files by
    /// path.
    /// </summary>
    public static class PeptideListControllerExtensions {
        public static ProteinSet GetProteinSet(this PeptideListController c, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5) {
            return c.GetProteinSet(FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg), decoyStrategy,
                includeContaminants, disableMd5);
        }

        public static ProteinSet GetProteinSet(this PeptideListController c, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string tmpFolder,
            bool keepInTmpFolder, bool disableMd5) {
            return c.GetProteinSet(FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg), decoyStrategy,
                includeContaminants, tmpFolder, keepInTmpFolder, disableMd5);
        }
    }
}
