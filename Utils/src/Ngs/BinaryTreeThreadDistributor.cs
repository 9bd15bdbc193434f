using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Utils.Ngs
{
    /// <summary>
    /// Combines items pairwise along a binary tree: in each round, item i is combined with item
    /// i + step for every i that is a multiple of 2·step, step doubling from 1. The result of a
    /// combination is expected under the first item, so after the last round it is under
    /// items[0]. The combinations of one round run in parallel on up to nthreads threads.
    /// </summary>
    public class BinaryTreeThreadDistributor<T>
    {
        private readonly IList<T> items;
        private readonly Action<T, T> combine;
        private readonly int nthreads;

        public BinaryTreeThreadDistributor(IList<T> items, Action<T, T> combine, int nthreads)
        {
            this.items = items;
            this.combine = combine;
            this.nthreads = Math.Max(1, nthreads);
        }

        public void Start()
        {
            for (var step = 1; step < items.Count; step <<= 1)
            {
                var pairs = new List<int>();
                for (var i = 0; i + step < items.Count; i += step << 1) pairs.Add(i);
                var s = step;
                Parallel.ForEach(pairs, new ParallelOptions { MaxDegreeOfParallelism = nthreads },
                    i => combine(items[i], items[i + s]));
            }
        }
    }
}
