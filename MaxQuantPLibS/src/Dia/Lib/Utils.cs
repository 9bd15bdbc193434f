/*
 * Graph and matching helpers for the DIA search. Nodes gives one indexed node list,
 * OverlappingProfiles and Edges connect nodes whose elution profiles overlap, and CreateAdjacency
 * turns index pairs into neighbour sets for the clique and path searches. The remaining methods
 * pick the best-scored groups that share no node and match sorted value lists within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaxQuantPLibS.Dia.Data;
using MaxQuantPLibS.Dia.Search;

namespace MaxQuantPLibS.Dia.Lib
{
    public static class Utils
    {
        public static IEnumerable<IDiaNode> Nodes(this DiaData data)
        {
            return data.SingleMsmsPeaks.Concat<IDiaNode>(data.Tags);
        }

        /// <summary>
        /// Edges between the nodes in the node array. 
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        public static IEnumerable<(int source, int target, double cosine)> Edges(
            this IList<IDiaNode> nodes)
        {
            // Each overlapping pair comes once with the later index as source, paired with its
            // DiaNodeUtils.Cosine.
            foreach (var (i, j) in OverlappingProfiles(nodes))
            {
                var nodeI = nodes[i];
                var nodeJ = nodes[j];
                var cosine = DiaNodeUtils.Cosine(nodeI, nodeJ);
                yield return (i, j, cosine);
            }
        }

        /// <summary>
        /// Indices of nodes with overlapping elution profiles
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        public static IEnumerable<(int source, int target)> OverlappingProfiles(
            IList<IDiaNode> nodes)
        {
            // Sweeps the nodes in list order, keeping those whose profile end lies after the
            // current start. Nodes must be sorted by ascending MinInd, because an entry is dropped
            // for good once a node starts at or past its end. Example: starts 10, 14 and 15 with
            // length 5 give an end of 15 for the first node, so (1,0) is yielded, but the node at
            // 15 pairs only with index 1.
            var endTimes =
                new List<(int index, int endTime, IDiaNode sourceNode)>();

            for (var i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                var currentTime = node.MinInd;
                endTimes = endTimes.Where(entry => entry.endTime > currentTime)
                    .ToList();
                foreach (var other in endTimes)
                {
                    yield return (source: i, target: other.index);
                }

                var endTime = currentTime + node.Profile.Length;
                endTimes.Add((index: i, endTime: endTime, sourceNode: node));
            }
        }

        /// <summary>
        /// Repeated edges collapse in the sets. In directed mode only sources become keys, which
        /// FindPaths relies on to find path ends.
        /// </summary>
        public static Dictionary<int, HashSet<int>> CreateAdjacency(
            IEnumerable<(int source, int target)> edges, bool directed = false)
        {
            var adjacency = new Dictionary<int, HashSet<int>>();

            foreach (var edge in edges)
            {
                var (source, target) = edge;
                AddOrCreate(adjacency, source, target);
                if (!directed)
                {
                    AddOrCreate(adjacency, target, source);
                }
            }

            return adjacency;
        }

        private static void AddOrCreate(
            Dictionary<int, HashSet<int>> adjacency,
            int source, int target)
        {
            if (adjacency.TryGetValue(source, out var nextNodes))
            {
                nextNodes.Add(target);
            }
            else
            {
                adjacency[source] = new HashSet<int> {target};
            }
        }

        /// <summary>
        /// Every node must be a key of adjacency, or the indexer throws.
        /// </summary>
        public static IEnumerable<int> Neighbors(
            Dictionary<int, HashSet<int>> adjacency,
            IEnumerable<int> nodes)
        {
            return nodes.SelectMany(node => adjacency[node]).Distinct();
        }

        /// <summary>
        /// matches[i] is offered to topMatches[i], so the two arrays must have the same length.
        /// </summary>
        public static void UpdateTopMatches<TScore>(TScore[] matches,
            Func<TScore, double> getMatchScore, TopN<TScore>[] topMatches)
        {
            if (matches.Length != topMatches.Length)
                throw new ArgumentException(
                    $"{nameof(matches)} and {nameof(topMatches)} have to be of same length.");

            for (var im = 0; im < matches.Length; im++)
            {
                var match = matches[im];
                var score = getMatchScore(match);

                // The negated comparison skips NaN scores as well as zero and negative ones.
                if (!(score > 0))
                {
                    continue;
                }

                // ref makes Add act on the array element itself rather than on a copy, in case
                // TopN is a struct.
                ref var topMatch = ref topMatches[im];
                topMatch.Add(score, match);
            }
        }

        /// <summary>
        /// Greedy: an entry is kept only if none of its key nodes belongs to an entry kept earlier,
        /// so input order decides. Example: keys [1,2], [2,3] and [4] keep the first and third
        /// entries.
        /// </summary>
        public static IEnumerable<TEntry>
            NonOverlapping<TEntry, TNode>(this IEnumerable<TEntry> entries,
                Func<TEntry, TNode[]> key)
        {
            var visited = new HashSet<TNode>();
            foreach (var entry in entries)
            {
                var entryKey = key(entry);
                if (entryKey.Any(visited.Contains))
                {
                    continue;
                }

                foreach (var node in entryKey)
                {
                    visited.Add(node);
                }

                yield return entry;
            }
        }

        public static IEnumerable<(int cliqueIndex, T match)>
            BestMatchesForNonOverlappingCliques<T>(IList<int[]> cliques,
                T[] matches, Func<T, double> matchScore)
        {
            // matches[i] scores cliques[i]. Taking cliques from the highest score down and
            // skipping any that shares a vertex with one already taken gives a vertex-disjoint
            // set.
            var scoredCliques = OrderByDescending(matches, matchScore);

            return NonOverlapping(scoredCliques, clique => cliques[clique.index])
                .Select(clique => (clique.index, clique.element));
        }

        public static IEnumerable<(int index, T element)> OrderByDescending<T>(
            T[] element, Func<T, double> elementScore)
        {
            var indices = Enumerable.Range(0, element.Length).ToArray();
            var scores = element.Select(elementScore).ToArray();
            // Array.Sort orders the scores ascending and moves the indices with them, so reversing
            // gives descending order. The sort is not stable, so ties come in no fixed order.
            Array.Sort(scores, indices);

            var result = Enumerable.Reverse(indices).Select(index =>
                (index, element: element[index]));

            return result;
        }

        /// <summary>
        /// Splits an array of pairs into two parallel arrays of the same length.
        /// </summary>
        public static (T1[], T2[]) UnZip<T1, T2>(
            this (T1, T2)[] spectrum)
        {
            var t1 = new T1[spectrum.Length];
            var t2 = new T2[spectrum.Length];
            for (var i = 0; i < spectrum.Length; i++)
            {
                var (q, intensity) = spectrum[i];
                t1[i] = q;
                t2[i] = intensity;
            }

            return (t1, t2);
        }

        public static (T1[], T2[], T3[]) UnZip<T1, T2, T3>(
            this (T1, T2, T3)[] spectrum)
        {
            var t1 = new T1[spectrum.Length];
            var t2 = new T2[spectrum.Length];
            var t3 = new T3[spectrum.Length];
            for (var i = 0; i < spectrum.Length; i++)
            {
                var (q, intensity, psmId) = spectrum[i];
                t1[i] = q;
                t2[i] = intensity;
                t3[i] = psmId;
            }

            return (t1, t2, t3);
        }

        /// <summary>
        /// Yields the indices of toMatch values that lie strictly within getTolerance of some
        /// reference value. Both sequences must be ascending, and reference is read only once.
        /// Example: toMatch [100.0, 100.5, 200] against reference [100.02, 150] with tolerance 0.05
        /// yields only 0.
        /// </summary>
        public static IEnumerable<int> MatchSorted(double[] toMatch,
            IEnumerable<double> reference, Func<double, double> getTolerance)
        {
            using var referenceEnum =
                reference.GetEnumerator();
            if (!referenceEnum.MoveNext())
            {
                yield break;
            }

            var referenceExhausted = false;
            var match = 0;
            for (; match < toMatch.Length; match++)
            {
                var candidate = toMatch[match];
                var tolerance = getTolerance(candidate);

                while (!referenceExhausted)
                {
                    var current = referenceEnum.Current;
                    var difference = candidate - current;
                    // A match does not consume the reference value, so that value can also match
                    // later candidates.
                    if (Math.Abs(difference) < tolerance)
                    {
                        yield return match;
                        break;
                    }

                    // The reference is already above the candidate, so the loop moves on to the
                    // next candidate.
                    if (difference < 0)
                    {
                        break;
                    }

                    // The reference lies below the candidate by at least the tolerance, so it
                    // cannot match any later candidate. Once the reference runs out, no further
                    // candidates are checked.
                    referenceExhausted = !referenceEnum.MoveNext();
                }
            }
        }
    }
}
