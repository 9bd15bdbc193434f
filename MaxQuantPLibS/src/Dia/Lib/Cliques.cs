/*
 * Lists the maximal cliques of an undirected graph using a pivoting Bron–Kerbosch search. The
 * search runs as a loop over an explicit stack of saved levels instead of recursing. The edge
 * overload builds a symmetric adjacency and passes it to the dictionary overload. That overload
 * yields each clique lazily as a new array, borrowing its working sets from a Pool and returning
 * them when a branch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Dia.Lib
{
    public static class Cliques
    {
        /// <summary>
        /// Cliques of a graph.
        /// 
        /// Implementation of the worst case Bron-Kerbosch algorithm with pivoting.
        /// </summary>
        public static IEnumerable<int[]> FindCliques(this IEnumerable<(int source, int target)> edges)
        {
            var adj = Utils.CreateAdjacency(edges);
            foreach (var clique in FindCliques(adj))
            {
                yield return clique;
            }
        }

        public static IEnumerable<int[]> FindCliques(Dictionary<int, HashSet<int>> adj)
        {
            if (!adj.Any())
            {
                yield break;
            }

            // Q is the clique being built. Its last slot is a -1 placeholder that each chosen
            // vertex overwrites; a slot is added on each descent and removed when a level runs
            // out.
            var Q = new List<int> {-1};
            var subg = new HashSet<int>(adj.Keys);
            // subg holds the vertices adjacent to all of Q (every vertex at the root), and cand is
            // the part of subg not yet expanded at this level.
            var cand = new HashSet<int>(subg);

            var u = HighestDegree(subg, cand, adj);
            // Only candidates outside the pivot's neighbourhood are expanded, because every
            // maximal clique here contains u or some vertex not adjacent to u.
            var extU = new HashSet<int>(cand.Except(adj[u]));
            var stack = new Stack<(HashSet<int> subg,
                HashSet<int> cand, HashSet<int> extU)>();

            var pool = new Pool<HashSet<int>>(
                () => new HashSet<int>(),
                (set) =>
                {
                    set.Clear();
                    set.TrimExcess();
                });

            while (true)
            {
                if (extU.Any())
                {
                    var q = extU.First();

                    extU.Remove(q);
                    cand.Remove(q);
                    Q[Q.Count - 1] = q;

                    var adjQ = adj[q];
                    var subgQ = pool.Get();
                    subgQ.UnionWith(subg.Intersect(adjQ));
                    // No vertex is adjacent to all of Q, so Q cannot grow and is maximal. ToArray
                    // copies it because Q keeps changing afterwards.
                    if (!subgQ.Any())
                    {
                        yield return Q.ToArray();
                        pool.Free(subgQ);
                    }
                    else
                    {
                        var candQ = pool.Get();
                        candQ.UnionWith(cand.Intersect(adjQ));
                        // A non-empty subgQ with an empty candQ means Q can only grow through
                        // vertices already expanded, whose cliques were reported earlier, so this
                        // branch is dropped.
                        if (candQ.Any())
                        {
                            stack.Push((subg, cand, extU));
                            Q.Add(-1);
                            subg = subgQ;
                            cand = candQ;

                            u = HighestDegree(subg, cand, adj);
                            extU = pool.Get();
                            var adjU = adj[u];
                            foreach (var t in cand.Where(t => !adjU.Contains(t)))
                            {
                                extU.Add(t);
                            }
                        }
                        else
                        {
                            pool.Free(candQ);
                            pool.Free(subgQ);
                        }
                    }

                    continue;
                }

                Q.RemoveAt(Q.Count - 1);

                if (stack.Any())
                {
                    // Only the child level's pooled sets are freed here. The root sets are never
                    // freed, because the loop ends once the stack is empty.
                    pool.Free(subg);
                    pool.Free(cand);
                    pool.Free(extU);

                    (subg, cand, extU) = stack.Pop();
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Walks the smaller set and probes the larger one, yielding lazily in the smaller set's
        /// order; when the counts are equal it walks b.
        /// </summary>
        public static IEnumerable<int> Intersect(this HashSet<int> a, HashSet<int> b)
        {
            if (b.Count > a.Count)
            {
                foreach (var index in a)
                {
                    if (b.Contains(index))
                    {
                        yield return index;
                    }
                }
            }
            else
            {
                foreach (var index in b)
                {
                    if (a.Contains(index))
                    {
                        yield return index;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first vertex of subg with the most neighbours in cand, or subg's first
        /// vertex if none has any. subg must be non-empty, which both callers ensure.
        /// </summary>
        private static int HighestDegree(HashSet<int> subg, HashSet<int> cand,
            Dictionary<int, HashSet<int>> adj)
        {
            var maxValue = 0;
            var maxIndex = subg.First();

            foreach (int v in subg)
            {
                var adjV = adj[v];
                var current = 0;
                foreach (var j in adjV)
                {
                    if (cand.Contains(j))
                    {
                        ++current;
                    }
                }

                if (current <= maxValue)
                {
                    continue;
                }

                maxIndex = v;
                maxValue = current;
            }

            return maxIndex;
        }
    }
}
