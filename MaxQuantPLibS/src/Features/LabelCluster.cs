/*
 * Groups label pairs, each linking two isotope indices under two label indices, into one cluster
 * that spans several labels, and decides whether a new pair or a second cluster agrees with it.
 * Pairs are kept in a lower-triangular table indexed by the higher and the lower label index,
 * alongside the set of every isotope index touched. A cluster starts from one pair or from merging
 * two clusters plus a joining pair. TryAdd, Fits and CheckIfFits check that the new pair's Index1
 * and Index2 agree with pairs already stored at the same labels before anything is added.
 * LinkCount, IsConnected and GetPairs summarise the filled table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaxQuantLibS.Data;

namespace MaxQuantPLibS.Features
{
    public class LabelCluster
    {
        /// <summary>
        /// Every isotope index from any pair placed in the cluster, including both merged clusters'
        /// sets; read by CollidesWith and exposed through IsotopeIndices.
        /// </summary>
        private readonly HashSet<int> isotopeIndices = new HashSet<int>();
        /// <summary>
        /// Taken from the founding or joining pair; a merge keeps the joining pair's counts, not
        /// those of either cluster.
        /// </summary>
        private readonly int[] labelCounts;

        /// <summary>
        /// Lower-triangular: row i has i lists, so pairs[i][j] exists only for j &lt; i and holds
        /// the pairs between label i and label j. With 3 labels the rows have 0, 1 and 2 lists.
        /// </summary>
        private readonly List<LabelPair>[][] pairs;

        /// <summary>
        /// Builds an empty table for nlabels labels and files the pair under
        /// [labelInd1][labelInd2], so labelInd2 must be below labelInd1, and labelInd1 below
        /// nlabels, or the index is out of range.
        /// </summary>
        public LabelCluster(LabelPair pair, int labelInd1, int labelInd2, int nlabels)
        {
            this.labelCounts = pair.LabelCounts;
            this.isotopeIndices.Add(pair.Index1);
            this.isotopeIndices.Add(pair.Index2);
            this.pairs = new List<LabelPair>[nlabels][];
            for (var i = 0; i < nlabels; i++)
            {
                this.pairs[i] = new List<LabelPair>[i];
                for (var j = 0; j < this.pairs[i].Length; j++)
                {
                    this.pairs[i][j] = new List<LabelPair>();
                }
            }
            this.pairs[labelInd1][labelInd2].Add(pair);
        }

        /// <summary>
        /// Merges two clusters joined by lp: the isotope sets are united, each cell gets lc1's
        /// pairs followed by lc2's, and lp is filed under [labelInd1][labelInd2]. The rows are
        /// copied up to lc1's row count, so lc2 and nlabels must cover at least that many rows.
        /// </summary>
        public LabelCluster(LabelCluster lc1, LabelCluster lc2, LabelPair lp, int labelInd1, int labelInd2, int nlabels)
        {
            this.labelCounts = lp.LabelCounts;
            this.isotopeIndices.Add(lp.Index1);
            this.isotopeIndices.Add(lp.Index2);
            foreach (var i in lc1.isotopeIndices)
            {
                this.isotopeIndices.Add(i);
            }
            foreach (var i in lc2.isotopeIndices)
            {
                this.isotopeIndices.Add(i);
            }
            this.pairs = new List<LabelPair>[nlabels][];
            for (var i = 0; i < lc1.pairs.Length; i++)
            {
                this.pairs[i] = new List<LabelPair>[i];
                for (var j = 0; j < this.pairs[i].Length; j++)
                {
                    this.pairs[i][j] = new List<LabelPair>();
                    this.pairs[i][j].AddRange(lc1.pairs[i][j]);
                    this.pairs[i][j].AddRange(lc2.pairs[i][j]);
                }
            }
            this.pairs[labelInd1][labelInd2].Add(lp);
        }

        public IList<int> LabelCounts => this.labelCounts;

        public IEnumerable<int> IsotopeIndices => this.isotopeIndices;

        /// <summary>
        /// Counts label pairs that hold at least one pair, not the pairs themselves: pairs in cells
        /// [1][0] and [2][1] give 2 however many each cell holds.
        /// </summary>
        public int LinkCount
        {
            get
            {
                var n = 0;
                foreach (var pairList in this.pairs)
                {
                    foreach (var list in pairList)
                    {
                        if (list.Count > 0)
                        {
                            n++;
                        }
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Depth-first walk from label 0 over ConnectionMatrix; true when every label is reached.
        /// With links [1][0] and [2][1] the walk visits 0, 1 and 2 and returns true; with only
        /// [2][1] label 0 is isolated and it returns false. A single-label cluster is always
        /// connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                var conMat = this.ConnectionMatrix;
                var stack = new Stack<int>();
                var visited = new HashSet<int>();
                stack.Push(0);
                while (stack.Count > 0)
                {
                    var curLabel = stack.Pop();
                    // A label can be pushed more than once before it is popped; adding it to the
                    // set again does nothing, so the count stays the number of distinct labels.
                    visited.Add(curLabel);
                    for (var i = 0; i < conMat.GetLength(0); i++)
                    {
                        if (conMat[i, curLabel])
                        {
                            if (!visited.Contains(i))
                            {
                                stack.Push(i);
                            }
                        }
                    }
                }
                return visited.Count == conMat.GetLength(0);
            }
        }

        /// <summary>
        /// Symmetric nlabels by nlabels matrix: both [i, j] and [j, i] are set for every non-empty
        /// cell, so IsConnected can follow a link from either end.
        /// </summary>
        private bool[,] ConnectionMatrix
        {
            get
            {
                var links = new bool[this.pairs.Length, this.pairs.Length];
                for (var i = 0; i < this.pairs.Length; i++)
                {
                    for (var j = 0; j < this.pairs[i].Length; j++)
                    {
                        if (this.pairs[i][j].Count > 0)
                        {
                            links[i, j] = true;
                            links[j, i] = true;
                        }
                    }
                }

                return links;
            }
        }

        /// <summary>
        /// Tries both orders because Fits treats its two clusters differently, taking the matching
        /// pairs from cluster1 at one label and from cluster2 at the other.
        /// </summary>
        public bool CheckIfFits(LabelCluster other, LabelPair lp, int labelInd1, int labelInd2)
        {
            return Fits(this, other, lp, labelInd1, labelInd2) || Fits(other, this, lp, labelInd1, labelInd2);
        }

        /// <summary>
        /// All four conditions must hold. headFits1 needs some pair in cluster1 with lower label
        /// labelInd2 whose Index1 equals lp.Index1, and tailFits1 needs every such pair in cluster2
        /// to share it, with none passing. headFits2 and tailFits2 do the same for Index2 in row
        /// labelInd1, with cluster2 supplying the match and cluster1 the check. So cluster1 needs a
        /// pair at labelInd2 and cluster2 one at labelInd1, or the result is false.
        /// </summary>
        public static bool Fits(LabelCluster cluster1, LabelCluster cluster2, LabelPair lp, int labelInd1, int labelInd2)
        {
            var headFits1 = false;
            for (var i = labelInd2 + 1; i < cluster1.pairs.Length; i++)
            {
                var lst = cluster1.pairs[i][labelInd2];
                foreach (var pair in lst)
                {
                    if (pair.Index1 == lp.Index1)
                    {
                        headFits1 = true;
                        // break leaves only the inner loop; the outer loop goes on, but nothing
                        // resets the flag.
                        break;
                    }
                }
            }
            var tailFits1 = true;
            for (var i = labelInd2 + 1; i < cluster2.pairs.Length; i++)
            {
                var lst = cluster2.pairs[i][labelInd2];
                foreach (var pair in lst)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        tailFits1 = false;
                        break;
                    }
                }
            }

            var headFits2 = false;
            for (var i = 0; i < labelInd1; i++)
            {
                var lst = cluster2.pairs[labelInd1][i];
                foreach (var pair in lst)
                {
                    if (pair.Index2 == lp.Index2)
                    {
                        headFits2 = true;
                        break;
                    }
                }
            }
            var tailFits2 = true;
            for (var i = 0; i < labelInd1; i++)
            {
                var lst = cluster1.pairs[labelInd1][i];
                foreach (var pair in lst)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        tailFits2 = false;
                        break;
                    }
                }
            }

            return headFits1 && tailFits1 && headFits2 && tailFits2;
        }

        /// <summary>
        /// Parameter order is reversed against the constructors: the pair is filed under
        /// [labelInd2][labelInd1], so here labelInd2 is the higher (row) label. It is added only
        /// when every pair stored with labelInd1 as lower label shares lp.Index1 and every pair in
        /// row labelInd2 shares lp.Index2. Empty cells pass, and on failure nothing changes.
        /// </summary>
        public bool TryAdd(LabelPair lp, int labelInd2, int labelInd1)
        {
            var tailFits = true;
            for (var i = labelInd1 + 1; i < this.pairs.Length; i++)
            {
                var lst = this.pairs[i][labelInd1];
                foreach (var pair in lst)
                {
                    if (pair.Index1 != lp.Index1)
                    {
                        tailFits = false;
                        break;
                    }
                }
            }
            var headFits = true;
            for (var i = 0; i < labelInd2; i++)
            {
                var lst = this.pairs[labelInd2][i];
                foreach (var pair in lst)
                {
                    if (pair.Index2 != lp.Index2)
                    {
                        headFits = false;
                        break;
                    }
                }
            }

            var fits = tailFits && headFits;
            if (!fits)
            {
                return false;
            }

            this.pairs[labelInd2][labelInd1].Add(lp);
            this.isotopeIndices.Add(lp.Index1);
            this.isotopeIndices.Add(lp.Index2);
            return true;
        }

        /// <summary>
        /// True as soon as any isotope index of this cluster is in the given set; an empty cluster
        /// or an empty set gives false.
        /// </summary>
        public bool CollidesWith(HashSet<int> isotopeClusters)
        {
            foreach (var isoInd in this.isotopeIndices)
            {
                if (isotopeClusters.Contains(isoInd))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the triangular shape but keeps only the first pair of each cell; empty cells stay
        /// null and further pairs in a cell are not returned.
        /// </summary>
        public LabelPair[][] GetPairs()
        {
            var outp = new LabelPair[this.pairs.Length][];
            for (var i = 0; i < this.pairs.Length; i++)
            {
                outp[i] = new LabelPair[i];
                for (var j = 0; j < outp[i].Length; j++)
                {
                    if (this.pairs[i][j].Count > 0)
                    {
                        outp[i][j] = this.pairs[i][j][0];
                    }
                }
            }
            return outp;
        }
    }
}
