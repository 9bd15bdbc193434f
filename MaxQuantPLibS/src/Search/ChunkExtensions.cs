using System.Collections.Generic;

namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// Splitting the result files of a search among a fixed number of reading tasks.
    /// </summary>
    public static class ChunkExtensions
    {
        /// <summary>
        /// Exactly n consecutive chunks of the list whose sizes differ by at most one (the first
        /// ones are larger); chunks are empty when the list has fewer than n elements.
        /// </summary>
        public static T[][] Split<T>(this IList<T> x, int n)
        {
            T[][] result = new T[n][];
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                int size = x.Count / n + (i < x.Count % n ? 1 : 0);
                result[i] = new T[size];
                for (int j = 0; j < size; j++)
                {
                    result[i][j] = x[start + j];
                }
                start += size;
            }
            return result;
        }
    }
}
