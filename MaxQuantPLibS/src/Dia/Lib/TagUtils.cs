/*
 * Helpers for sequence tags. They build a residue mass table with fixed modifications added,
 * enumerate every letter path through a directed graph whose edges carry letters, and pick the
 * longest path touching each profile.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace MaxQuantPLibS.Dia.Lib
{
    public static class TagUtils
    {
        public static (char aa, double mass)[]
            AminoAcidsMassesWithFixedModifications(
                IEnumerable<AminoAcid> aminoAcids,
                Dictionary<char, double> fixedModificationMasses)
        {
            // The dictionary is keyed by mass, so if two letters end up with the same mass, the
            // one later in aminoAcids replaces the earlier one. For example, a residue of mass m
            // with a fixed modification of d is listed at m + d.
            var dictionary = new Dictionary<double, char>();
            foreach (var aa in aminoAcids)
            {
                var mass = aa.MonoIsotopicMass;
                if (fixedModificationMasses.ContainsKey(aa.Letter))
                {
                    mass += fixedModificationMasses[aa.Letter];
                }

                dictionary[mass] = aa.Letter;
            }

            return dictionary.Select(kv => (kv.Value, kv.Key)).ToArray();
        }

        public static IEnumerable<(int[] vertices, string sequence)> FindPaths(
            Dictionary<(int source, int target), char> letters)
        {
            // A directed adjacency has keys only for vertices with outgoing edges, so a vertex
            // missing from adj is the end of a path.
            var adj = Utils.CreateAdjacency(letters.Keys, true);

            var reverseEdges = letters.Keys.Select(edge =>
                (source: edge.target, target: edge.source));
            var reverseAdj =
                Utils.CreateAdjacency(reverseEdges, true);

            // Paths start at vertices that have outgoing edges but no incoming ones.
            var startNodes = adj.Keys.Except(reverseAdj.Keys).ToArray();

            // Example: edges (1,2)='A', (2,3)='B' and (2,4)='C' give start 1 and yield ([1,2,3],
            // "AB") and ([1,2,4], "AC").
            return startNodes.SelectMany(StartRecursive);

            IEnumerable<(int[] vertices, string sequence)> StartRecursive(int current)
            {
                return UpRecursive(current,
                    new List<(List<int> nodes, List<char> letters)>
                    {
                        (new List<int> {current}, new List<char>())
                    });
            }

            // tags always holds exactly the one path built from the start to current. Each
            // outgoing edge copies its lists, so sibling branches never share them.
            IEnumerable<(int[] vertices, string sequence)>
                UpRecursive(int current,
                    List<(List<int> nodes, List<char> letters)> tags)
            {
                if (!adj.TryGetValue(current, out var nextNodes))
                {
                    return tags.Select(tag => (tag.nodes.ToArray(),
                        new string(tag.letters.ToArray())));
                }

                return nextNodes.SelectMany(next =>
                {
                    var letter = letters[(current, next)];
                    var tagsForNext = tags.Select(tag =>
                        {
                            var tagLetters = tag.letters.ToList();
                            tagLetters.Add(letter);
                            var nodes = tag.nodes.ToList();
                            nodes.Add(next);
                            return (nodes: nodes, letters: tagLetters);
                        }).ToList();

                    return UpRecursive(next, tagsForNext);
                });
            }
        }

        /// <summary>
        /// Finds, for each profile index, the index of the longest path containing it; node values
        /// must lie in 0..numberOfProfiles-1. Ties keep the earliest path, and profiles in no path
        /// get -1. Example: paths [[0,1],[1,2]] with 3 profiles yield 0, 0, 1.
        /// </summary>
        public static IEnumerable<int> LongestPathPerProfile(int[][] paths,
            int numberOfProfiles)
        {
            var longest = new (int pathIndex, int length)[numberOfProfiles];

            for (var ip = 0; ip < paths.Length; ip++)
            {
                var nodes = paths[ip];
                var length = nodes.Length;
                foreach (var profile in nodes)
                {
                    ref var l = ref longest[profile];
                    if (length > l.length)
                    {
                        l.pathIndex = ip;
                        l.length = length;
                    }
                }
            }

            var result =
                longest.Select(entry => entry.length > 0 ? entry.pathIndex : -1);

            return result;
        }
    }
}
