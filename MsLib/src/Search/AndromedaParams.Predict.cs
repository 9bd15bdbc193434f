using System.Linq;
using BaseLibS.Mol;
using MsLib.Decoy;

namespace MsLib.Search
{
    public partial class AndromedaParams
    {
        /// <summary>
        /// Files with predicted fragment intensities (see AndromedaAnalysis.IntensityPredictionModel);
        /// empty for none.
        /// </summary>
        public string[] IntensityPredictionsFile { get; set; } = new string[0];

        /// <summary>
        /// The parameters of a parameter group: as the full constructor without all-ion
        /// fragmentation, label modifications and empirical correction, with the FASTA files
        /// given by their descriptions (their paths are used), numPeaks the maximal number of
        /// modification combinations tried per peptide, and the files of intensity predictions.
        /// </summary>
        public AndromedaParams(string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, string[] varMods, string[] multiMods, string[] fixedMods,
            FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyMode decoyMode, bool includeContaminants,
            string specialAas, double searchTol, bool searchTolInPpm, int numPeaks, bool hasAddtlVarMods,
            string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods,
            int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int maxCharge, VariationMode variationMode,
            string variationParseRule, bool disableMd5, string crosslink, int cacheSize, bool connected,
            double connectedScore0, double connectedScore1, double connectedScore2, bool cacheBinInds, bool etdIncludeB,
            string[] intensityPredictionsFile)
            : this(enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, varMods, multiMods, fixedMods,
                false, new string[0][], Paths(fastaFiles), Paths(fastaFilesPg), decoyMode, includeContaminants,
                specialAas, searchTol, searchTolInPpm, numPeaks, hasAddtlVarMods, addtlVarMods, addtlVarModProteins,
                maxPeptideMass, maxNmods, false, minPepLenNoEnzyme, maxPepLenNoEnzyme, maxCharge, variationMode,
                variationParseRule, disableMd5, crosslink, cacheSize, connected, (float) connectedScore0,
                (float) connectedScore1, (float) connectedScore2, cacheBinInds, etdIncludeB)
        {
            IntensityPredictionsFile = intensityPredictionsFile ?? new string[0];
        }

        private static string[] Paths(FastaFileInfo[] files) =>
            files == null ? new string[0] : files.Select(f => f.fastaFilePath).ToArray();
    }
}
