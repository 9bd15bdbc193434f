using System;
using System.Diagnostics;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;
using MsLib.Util;

namespace MsLib.Data.Peptide {
    public partial class PeptideListController {
        /// <summary>
        /// GetData with the set builds run as separate processes when the calculation type says so.
        /// </summary>
        public void GetData(out ProteinSet proteinSet, out PeptideSet peptideSet, out ModifiedPeptideSet modPepSet,
            AndromedaParams sp, int nCores, string searchFolder, CalculationType calculationType, bool dotNetCore) {
            GetData(out proteinSet, out peptideSet, out modPepSet, sp, nCores, searchFolder,
                calculationType == CalculationType.ExternalProcess);
        }

        /// <summary>
        /// The digested peptides for a cross-link search: unlike GetPeptideSet, peptides down to
        /// minPepLenXl residues are kept also for specific digestion (short peptides can be linked
        /// to longer partners). Cached in a folder of its own, next to the ordinary peptide set.
        /// </summary>
        public PeptideSet GetPeptideSetXl(string searchFolder, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode,
            bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenXl, int maxPepLenNoEnzyme,
            string tmpFolder, int nCores, string infoFolder, CalculationType calculationType, bool dotNetCore,
            VariationMode variationMode, string variationParseRule, bool disableMd5) {
            string[] fasta = FastaFileInfo.ToPaths(fastaFiles);
            string[] fastaPg = FastaFileInfo.ToPaths(fastaFilesPg);
            int maxLen = enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : ushort.MaxValue;
            string peptidesPath = Encode(PeptideUtil.GetPeptideString(fasta, fastaPg, decoyStrategy, includeContaminants,
                enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenXl, maxLen, variationMode,
                variationParseRule, disableMd5) + "_xl" + minPepLenXl);
            bool external = calculationType == CalculationType.ExternalProcess;
            LockFile lockFile = new LockFile(peptidesPath);
            lockFile.Lock();
            try {
                try {
                    var packed = new PeptideSet(peptidesPath);
                    packed.Init();
                    return packed;
                } catch (Exception x1) {
                    Debug.WriteLine(x1);
                }
                var peptideSet = ProteinUtil.Digest(fasta, fastaPg, decoyStrategy, includeContaminants, enzymes, enzymeMode,
                    independentEnzymes, maxMissedCleavages, peptidesPath, minPepLenXl, maxLen, fixedMods, nCores, searchFolder,
                    infoFolder, external, variationMode, variationParseRule, disableMd5);
                peptideSet.Write();
                peptideSet.WriteStatistics();
                return peptideSet;
            } finally {
                lockFile.Release();
            }
        }
    }
}
