namespace MsLib.Data.ModPep {
    public partial class ModifiedPeptideSet {
        /// <summary>
        /// Turns the given (already merged) temporary files into the data files of this set.
        /// </summary>
        public void Finish(int nCores, string infoFolder, string[] tmpFileNames) {
            Finish(nCores, infoFolder, false, tmpFileNames);
        }
    }
}
