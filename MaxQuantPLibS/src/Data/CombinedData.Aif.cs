/*
 * Keeps, for the all-ion fragmentation evidence, its positions in the full evidence order, and
 * maps an AIF-only index to the general evidence accessor. The position list is built lazily and
 * is rebuilt only when evidenceToModpep holds a different array object than at the last build.
 */
using System.Collections.Generic;
using MsLib.Data.Evidence;

namespace MaxQuantPLibS.Data
{
    /// <summary>
    /// The evidence from all-ion fragmentation identifications (IAifEvidence), in evidence order.
    /// </summary>
    public partial class CombinedData
    {
        private int[] aifEvidenceIndices;
        /// <summary>
        /// The evidenceToModpep array seen at the last build. The two are compared by reference, so
        /// changes to elements inside the same array do not trigger a rebuild.
        /// </summary>
        private int[] aifEvidenceIndicesOf;

        private int[] AifEvidenceIndices
        {
            get
            {
                int n = EvidenceCount;
                if (aifEvidenceIndices == null || aifEvidenceIndicesOf != evidenceToModpep)
                {
                    List<int> inds = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        if (GetEvidenceAt(i) is IAifEvidence)
                        {
                            inds.Add(i);
                        }
                    }
                    aifEvidenceIndices = inds.ToArray();
                    aifEvidenceIndicesOf = evidenceToModpep;
                }
                return aifEvidenceIndices;
            }
        }

        public int AifEvidenceCount => AifEvidenceIndices.Length;

        public AbstractEvidence GetAifEvidenceAt(int index)
        {
            // Valid indices run from 0 to AifEvidenceCount - 1. For example, if evidence 1 and 4
            // are the only AIF ones, index 1 returns evidence 4.
            return GetEvidenceAt(AifEvidenceIndices[index]);
        }
    }
}
