using System.Collections.Generic;
using System.Linq;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// An undirected graph on integer nodes, built edge by edge, whose connected components
    /// (clusters) are taken out one by one. A node without edges belongs to no cluster.
    /// </summary>
    public class NeighbourList {
        private readonly Dictionary<int, HashSet<int>> neighbours = new Dictionary<int, HashSet<int>>();

        /// <summary>Links i and j (in both directions); adding a link twice changes nothing.</summary>
        public void Add(int i, int j) {
            GetOrAdd(i).Add(j);
            GetOrAdd(j).Add(i);
        }

        private HashSet<int> GetOrAdd(int i) {
            if (!neighbours.TryGetValue(i, out HashSet<int> set)) {
                set = new HashSet<int>();
                neighbours.Add(i, set);
            }
            return set;
        }

        /// <summary>The nodes that still have links, in ascending order.</summary>
        public int[] Nodes => neighbours.Keys.OrderBy(k => k).ToArray();

        /// <summary>True when node i has no links left (none added, or its cluster was taken out).</summary>
        public bool IsEmptyAt(int i) {
            return !neighbours.ContainsKey(i);
        }

        /// <summary>
        /// Takes out the cluster that contains node i and returns its nodes in ascending order;
        /// afterwards all of them are empty.
        /// </summary>
        public int[] GetClusterAt(int i) {
            if (!neighbours.ContainsKey(i)) {
                return new int[0];
            }
            List<int> result = new List<int>();
            Stack<int> todo = new Stack<int>();
            todo.Push(i);
            HashSet<int> seen = new HashSet<int> { i };
            while (todo.Count > 0) {
                int k = todo.Pop();
                result.Add(k);
                if (!neighbours.TryGetValue(k, out HashSet<int> next)) {
                    continue;
                }
                foreach (int n in next) {
                    if (seen.Add(n)) {
                        todo.Push(n);
                    }
                }
                neighbours.Remove(k);
            }
            result.Sort();
            return result.ToArray();
        }

        /// <summary>Takes out all clusters, ordered by their smallest node.</summary>
        public int[][] GetAllClusters() {
            List<int[]> result = new List<int[]>();
            foreach (int i in neighbours.Keys.OrderBy(k => k).ToArray()) {
                if (!IsEmptyAt(i)) {
                    result.Add(GetClusterAt(i));
                }
            }
            return result.ToArray();
        }
    }
}
