/*
 * Compares DIA nodes by the cosine similarity of their profiles and drops nodes by index. Each
 * profile is an array that starts at an integer index (MinInd for nodes). Profiles are laid onto
 * one zero-filled common axis, so profiles with different start positions and lengths can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace MaxQuantPLibS.Dia.Data
{
    public static class DiaNodeUtils
    {
        /// <summary>
        /// Calculates the cosine similarity between profiles
        /// </summary>
        public static double Cosine(IDiaNode nodeI, IDiaNode nodeJ)
        {
            return Cosine((nodeI.MinInd, nodeI.Profile), (nodeJ.MinInd, nodeJ.Profile));
        }

        public static double Cosine((int position, double[] profile) profile1, (int position, double[] profile) profile2)
        {
            // Early exit
            if (profile1.position + profile1.profile.Length < profile2.position ||
                profile2.position + profile2.profile.Length < profile1.position)
            {
                // Reached when one profile ends strictly before the other starts. A profile ending
                // exactly where the other begins, with position + Length equal to the other's
                // position, falls through to the full calculation with no shared index.
                return 0;
            }
            // Get start and end indices of the combined profiles
            var start = Math.Min(profile2.position, profile1.position) - 1;
            // start is one below the earlier start and end is the later exclusive end, so both
            // arrays carry a zero on each side. Example: profile1 at 5 with length 3 and profile2
            // at 7 with length 4 give start 4, end 11 and len 8; profile1 fills indices 1 to 3 and
            // profile2 fills indices 3 to 6.
            var end = Math.Max(profile2.position + profile2.profile.Length,
                profile1.position + profile1.profile.Length);
            var len = end - start + 1;

            // Populate the arrays
            var arrayX = new double[len];
            var arrayY = new double[len];
            for (var i = 0; i < profile2.profile.Length; i++)
            {
                arrayX[profile2.position + i - start] = profile2.profile[i];
            }
            for (var i = 0; i < profile1.profile.Length; i++)
            {
                arrayY[profile1.position + i - start] = profile1.profile[i];
            }

            // Calculate the cosine
            return ArrayUtils.Cosine(arrayX, arrayY);
        }

        /// <summary>
        /// Keeps the nodes whose index is absent from explainedNodes, in their original order;
        /// indices outside the array are ignored.
        /// </summary>
        public static IDiaNode[] RemoveExplainedNodes(IDiaNode[] nodes, IEnumerable<int> explainedNodes)
        {
            return Enumerable.Range(0, nodes.Length).Except(explainedNodes).Select(i => nodes[i]).ToArray();
        }
    }
}
