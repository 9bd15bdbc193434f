/*
 * Collects peptide sequences and retention times as training data for a retention-time regression.
 * The constructor fixes a column layout, with one column per amino acid and one per residue site
 * of each internal variable modification. Add turns each peptide into a row of counts in that
 * layout, and GetXData and GetYData return the matrix and targets in row order.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using Utils.Num.OldRegression;
#pragma warning disable 67

namespace MaxQuantPLibS.Aif {
    public class RtPredictDataCollector {
        internal readonly int count;
        /// <summary>
        /// Maps residue and modification index to a column. ushort.MaxValue is the unmodified
        /// residue, and an RtPredictData given this map and count reads the same layout.
        /// </summary>
        internal readonly Dictionary<char, Dictionary<ushort, int>> map = new Dictionary<char,Dictionary<ushort,int>>();
        private readonly List<int[]> data = new List<int[]>();
        private readonly List<double> rts = new List<double>();
        public RtPredictDataCollector(IEnumerable<string> varMods) {
            count = 0;
            foreach (char aa in AminoAcids.SingleLetterAas) {
                map.Add(aa, new Dictionary<ushort,int>());
                map[aa].Add(ushort.MaxValue, count);
                count++;
            }
            foreach (string s in varMods) {
                Modification mod = Tables.Modifications[s];
                // Terminal modifications get no column; only internal sites are counted.
                if(mod.IsInternal == false) continue;
                foreach (ModificationSite modSite in mod.Sites) {
                    // A repeated residue for the same modification makes Dictionary.Add throw an
                    // ArgumentException.
                    map[modSite.Aa].Add(mod.Index, count);
                    count++;
                }
            }
        }

        /// <summary>
        /// Each residue adds one to its column. For example, unmodified "AKA" puts 2 in A's column
        /// and 1 in K's, and the row is stored in step with its retention time.
        /// </summary>
        public void Add(string sequence, PeptideModificationState varMods, float retentionTime) {
            int[] countInRawData = new int[count];
            for (int i = 0; i < sequence.Length; i++) {
                char aa = sequence[i];
                ushort mod = varMods.GetModificationAt(i);
                int ind = map[aa][mod];
                countInRawData[ind]++;
            }
            data.Add(countInRawData);
            rts.Add(retentionTime);            
        }

        public double[,] GetXData() {
            // Rows follow the order of the Add calls and line up with GetYData; columns follow the
            // constructor's layout.
            double[,] res = new double[data.Count,count];
            for (int i = 0; i < res.GetLength(0); i++) {
                for (int j = 0; j < res.GetLength(1); j++) {
                    res[i,j] = data[i][j];
                }
            }            
            return res;
        }

        public double[] GetYData() {
            return rts.ToArray();
        }
    }
}
