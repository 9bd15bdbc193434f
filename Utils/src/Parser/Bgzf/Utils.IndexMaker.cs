/*
 * Collects one ReferenceIndexMaker per reference; FinishIndexMaking finishes each in list order,
 * so positions in the new IndexHandle's RefIndexes match those here, and it carries the
 * unplaced-read count across.
 */
using System.Collections.Generic;

namespace Utils.Parser.Bgzf
{
    public class IndexMaker
    {
        public ulong NumberUnplacedUnmappedReads;
        public readonly IList<ReferenceIndexMaker> RefIndexes = new List<ReferenceIndexMaker>();

        public IndexHandle FinishIndexMaking()
        {
            var indexHandle = new IndexHandle();

            foreach (var refIndex in RefIndexes)
            {
                indexHandle.RefIndexes.Add(refIndex.Finish());
            }
            indexHandle.NumberUnplacedUnmappedReads = NumberUnplacedUnmappedReads;
            return indexHandle;
        }
    }
}
