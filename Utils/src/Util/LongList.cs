/*
 * Element i is kept in block i >> 20 at slot i & (2^20 − 1). Add allocates a new block whenever
 * Count reaches a block boundary, and the indexer and the enumerator use the same split, so all
 * three stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Utils.Util
{
    /// <summary>
    /// Append-only list whose length may exceed int.MaxValue. Elements live in fixed-size
    /// blocks, so no single array grows beyond the block size.
    /// </summary>
    public class LongList<T> : IEnumerable<T>
    {
        private const int blockBits = 20;
        private const int blockSize = 1 << blockBits;
        private readonly List<T[]> blocks = new List<T[]>();

        public long Count { get; private set; }

        public void Add(T item)
        {
            // At Count 1,048,576 the mask gives 0, so a second block is added and the item goes
            // into its slot 0.
            var inBlock = (int)(Count & (blockSize - 1));
            if (inBlock == 0) blocks.Add(new T[blockSize]);
            blocks[blocks.Count - 1][inBlock] = item;
            Count++;
        }

        public T this[long index]
        {
            get
            {
                // Only indices below Count are valid, so the unfilled slots of the last block can
                // be neither read nor set.
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                return blocks[(int)(index >> blockBits)][index & (blockSize - 1)];
            }
            set
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                blocks[(int)(index >> blockBits)][index & (blockSize - 1)] = value;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (long i = 0; i < Count; i++)
                yield return blocks[(int)(i >> blockBits)][i & (blockSize - 1)];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
