using System.Collections.Generic;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace MsLib.Data.Protein
{
    public partial class ProteinGroup
    {
        /// <summary>
        /// As ProteinGroup.Quant.cs: with restrictToFiles only the evidence of the given raw files
        /// (the files of one experiment in LFQ), without it the evidence of all files.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            IDictionary<int, IdentifiedPeptide> peptideMap, bool restrictToFiles)
        {
            return restrictToFiles
                ? GetMultipletEvidenceRestricted(combinedData, fileIndices, quantMode, useCounterparts,
                    restrictProteinQuantification, peptideMap)
                : GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification,
                    peptideMap);
        }
    }
}
