/*
 * Overloads on PeptideListController that accept FastaFileInfo arrays and pass them on as path
 * arrays built by FastaFileInfo.ToPaths. The two GetProteinSet overloads differ only by the
 * temporary-folder arguments and pass their other arguments through as given. GetPeptideSet also
 * turns the CalculationType into a bool for the controller.
 */
using BaseLibS.Mol;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;
using BaseLibS.Util;

namespace MaxQuantPLibS.Basic {
    /// <summary>
    /// Protein sets from the fasta files of a parameter file: the controller reads the files by
    /// path.
    /// </summary>
    public static class PeptideListControllerExtensions {
        public static ProteinSet GetProteinSet(this PeptideListController c, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5) {
            // The main and the protein-group fasta lists are converted the same way.
            return c.GetProteinSet(FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg), decoyStrategy,
                includeContaminants, disableMd5);
        }

        public static ProteinSet GetProteinSet(this PeptideListController c, FastaFileInfo[] fastaFiles,
            FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string tmpFolder,
            bool keepInTmpFolder, bool disableMd5) {
            return c.GetProteinSet(FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg), decoyStrategy,
                includeContaminants, tmpFolder, keepInTmpFolder, disableMd5);
        }

        /// <summary>
        /// The peptide set of the fasta files; its build runs as separate processes when the
        /// calculation type says so.
        /// </summary>
        public static PeptideSet GetPeptideSet(this PeptideListController c, string searchFolder,
            FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores,
            string infoFolder, CalculationType calculationType, bool dotNetCore, VariationMode variationMode,
            string variationParseRule, bool disableMd5) {
            // The flag is true only for CalculationType.ExternalProcess; any other calculation
            // type passes false.
            return c.GetPeptideSet(searchFolder, FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg),
                decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages,
                fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder,
                calculationType == CalculationType.ExternalProcess, variationMode, variationParseRule, disableMd5);
        }
    }
}
