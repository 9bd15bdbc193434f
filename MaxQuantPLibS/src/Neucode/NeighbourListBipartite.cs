using System;
using System.Collections.Generic;

namespace MaxQuantPLibS.Neucode {
    /// <summary>
    /// Links between the nodes of two sets (left and right, each numbered on its own). The
    /// clusters are the connected components of the bipartite graph; only nodes with at least
    /// one link belong to a cluster.
    /// </summary>
    public class NeighbourListBipartite {
        private readonly Dictionary<int, List<int>> leftToRight = new Dictionary<int, List<int>>();
        private readonly Dictionary<int, List<int>> rightToLeft = new Dictionary<int, List<int>>();

        public void Add(int left, int right) {
            if (!leftToRight.TryGetValue(left, out List<int> rights)) {
                rights = new List<int>();
                leftToRight.Add(left, rights);
            }
            if (!rightToLeft.TryGetValue(right, out List<int> lefts)) {
                lefts = new List<int>();
                rightToLeft.Add(right, lefts);
            }
            if (!rights.Contains(right)) {
                rights.Add(right);
                lefts.Add(left);
            }
        }

        /// <summary>
        /// One entry per connected component, ordered by the smallest left index of each; within
        /// a component both index lists are ascending.
        /// </summary>
        public void GetAllClusters(out int[][] leftClusters, out int[][] rightClusters) {
            List<int[]> lc = new List<int[]>();
            List<int[]> rc = new List<int[]>();
            HashSet<int> visitedLeft = new HashSet<int>();
            HashSet<int> visitedRight = new HashSet<int>();
            List<int> starts = new List<int>(leftToRight.Keys);
            starts.Sort();
            foreach (int start in starts) {
                if (visitedLeft.Contains(start)) {
                    continue;
                }
                List<int> lefts = new List<int>();
                List<int> rights = new List<int>();
                Stack<int> todo = new Stack<int>();
                todo.Push(start);
                visitedLeft.Add(start);
                while (todo.Count > 0) {
                    int l = todo.Pop();
                    lefts.Add(l);
                    foreach (int r in leftToRight[l]) {
                        if (!visitedRight.Add(r)) {
                            continue;
                        }
                        rights.Add(r);
                        foreach (int l2 in rightToLeft[r]) {
                            if (visitedLeft.Add(l2)) {
                                todo.Push(l2);
                            }
                        }
                    }
                }
                lefts.Sort();
                rights.Sort();
                lc.Add(lefts.ToArray());
                rc.Add(rights.ToArray());
            }
            leftClusters = lc.ToArray();
            rightClusters = rc.ToArray();
        }
    }
}
