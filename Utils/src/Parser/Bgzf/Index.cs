/*
 * Builds and holds the per-reference part of a BAM-style index: bins keyed by number, each with a
 * list of chunks given by start and end offsets, plus a linear index of offsets and mapped and
 * unmapped read counts. ReferenceIndexMaker collects this data while an index is built. Its Finish
 * fills gaps in the linear index, merges chunks and hands everything to a ReferenceIndex, which
 * can also write the summary pseudo-bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.Bgzf
{
    /// <summary>
    /// 仮のチャンク
    /// </summary>
    public class Chunk
    {
        public ulong Start;
        public ulong End;

        public Chunk(
            ulong stOffset,
            ulong endOffset)
        {
            Start = stOffset;
            End = endOffset;
        }
        public Chunk(ulong stOffset)
        {
            Start = stOffset;
            End = 0;
        }
    }

    /// <summary>
    /// 確定後のビン
    /// </summary>
    public struct Bin
    {
        public uint BinNumber;
        public System.Collections.Generic.List<Chunk> Chunks;
        /// <summary>
        /// Each Bin built this way gets its own empty chunk list; Bin is a struct, so copies of it
        /// share that list.
        /// </summary>
        public Bin(uint binNumber)
        {
            BinNumber = binNumber;
            Chunks = new List<Chunk>();
        }

        public Bin(uint binNumber, List<Chunk> chunks)
        {
            BinNumber = binNumber;
            Chunks = chunks;
        }
    }

    /// <summary>
    /// 確定後のリファレンス
    /// </summary>
    public class ReferenceIndex
    {
        public Dictionary<uint, Bin> Bins;
        public List<ulong> LinearIndex;
        public ulong MappedReadsCount;
        public ulong UnMappedReadsCount;
        public ulong FirstOffset;
        public ulong LastOffset;

        public ReferenceIndex()
        {
        }

        /// <summary>
        /// Takes over the maker's collections without copying. LinearIndex must already be a
        /// List&lt;ulong&gt;, which holds after Finish; otherwise the cast throws.
        /// </summary>
        public ReferenceIndex(ReferenceIndexMaker temp)
        {
            Bins = temp.Bins;
            LinearIndex = (List<ulong>)temp.LinearIndex;
            MappedReadsCount = temp.MappedReadsCount;
            UnMappedReadsCount = temp.UnMappedReadsCount;
            FirstOffset = temp.FirstOffset;
            LastOffset = temp.LastOffset;
        }

        /// <summary>
        /// Writes pseudo-bin 37450 with a chunk count of 2, followed by the four 64-bit summary
        /// values that fill those two 16-byte chunks; IndexBodyReader reads them back as one
        /// 32-byte block.
        /// </summary>
        public void WriteBin37450(BinaryWriter stream)
        {
            stream.Write(37450u);
            stream.Write(2);
            stream.Write(FirstOffset);
            stream.Write(LastOffset);
            stream.Write(MappedReadsCount);
            stream.Write(UnMappedReadsCount);
        }
    }

    /// <summary>
    /// 作成中のリファレンス
    /// </summary>
    public class ReferenceIndexMaker
    {
        public Dictionary<uint, Bin> Bins { get; private set; }
        public IList<ulong> LinearIndex;
        public ulong MappedReadsCount;
        public ulong UnMappedReadsCount;
        public ulong FirstOffset;
        public ulong LastOffset;

        private ulong[] _linearIndexArray;
        private uint _largestBinSeen;

        /// <summary>
        /// Sizes the working linear index as 4681 plus one slot per 16384 units of refSeqLength;
        /// for example, a length of 100000 gives 4681 + 6 = 4687 slots.
        /// </summary>
        public ReferenceIndexMaker(uint refSeqLength)
        {

            Bins = new Dictionary<uint, Bin>();
            _linearIndexArray = new ulong[4681 + (refSeqLength >> 14)];
            _largestBinSeen = 0;

            FirstOffset = ulong.MaxValue;
            LastOffset = 0;
        }

        public ReferenceIndex Finish()
        {
            // With no bins the linear index becomes empty. Otherwise it is cut to _largestBinSeen
            // + 1 entries, and each zero entry takes the nearest earlier nonzero value, or
            // FirstOffset before any; for example, [0, 5, 0, 9] with FirstOffset 3 becomes [3, 5,
            // 5, 9].
            if (Bins.Count == 0)
            {
                Array.Resize(ref _linearIndexArray, 0);
            }
            else
            {
                Array.Resize(ref _linearIndexArray, (int)_largestBinSeen + 1);

                var last = FirstOffset;
                for (var i = 0; i < _linearIndexArray.Length; i++)
                    if (_linearIndexArray[i] == 0) _linearIndexArray[i] = last;
                    else last = _linearIndexArray[i];
            }
            LinearIndex = _linearIndexArray.ToList();
            _linearIndexArray = null;

            // Each bin here is a struct copy, but Chunks and each Chunk are references, so the
            // edits reach the stored bins. Neighbouring chunks whose End values agree above the
            // low 16 bits are merged by extending the kept chunk's End; survivors move forward and
            // the surplus tail is removed. For example, Ends 0x10005, 0x10009 and 0x20001 leave
            // two chunks, ending at 0x10009 and 0x20001.
            foreach (var abin in Bins.Values)
            {
                var newSize = 0;
                var removals = 0;

                for (var i = 1; i < abin.Chunks.Count; i++)
                {
                    if (abin.Chunks[newSize].End >> 16 == abin.Chunks[i].End >> 16)
                    {
                        abin.Chunks[newSize].End = abin.Chunks[i].End;
                        removals++;
                    }
                    else
                    {
                        abin.Chunks[++newSize] = abin.Chunks[i];
                    }
                }
                while (removals-- != 0)
                {
                    abin.Chunks.RemoveAt(abin.Chunks.Count - 1);
                }
            }
            return new ReferenceIndex(this);
        }
    }
}
