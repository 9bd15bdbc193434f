/*
 * Loads a BAI or Tabix index from _readStream into RefIndexes and RefName2Id, and writes
 * RefIndexes back out in BAI layout. BaiOrTabix picks the reader from the first four bytes, and
 * both readers then share IndexBodyReader. For each reference, IndexBodyReader reads the bins with
 * their chunks, the 37450 summary pseudo-bin and the linear index; after all references it reads
 * an optional trailing unplaced-read count. CheckCount tests each count against the bytes left in
 * the stream before it is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils.Parser.Bgzf
{
    /// <summary>
    /// PublicなProp,Field
    /// </summary>
    public partial class IndexHandle
    {
        /// <summary>
        /// Always rewinds first and leaves the stream just past the 4 bytes compared, which is
        /// where BaiReader and TabixReader continue.
        /// </summary>
        private static bool IsIt(Stream stream, byte[] magicArray)
        {
            stream.Seek(0, SeekOrigin.Begin);
            var getMagic = new byte[4];
            stream.Read(getMagic, 0, 4);
            return getMagic.SequenceEqual(magicArray);
        }

        public ulong NumberUnplacedUnmappedReads;

        public IList<ReferenceIndex> RefIndexes { get; }
        internal Dictionary<string, int> RefName2Id { get; }

        private const int MaxBins = 37450;
        private readonly Stream _readStream;
        private readonly byte[] _buffer = new byte[32];
        /// <summary>
        /// Maps the Tabix format code to a name; any code missing here makes TabixReader throw.
        /// </summary>
        private static readonly Dictionary<int, string> FormatDict = new Dictionary<int, string>()
        {
            {0,"GFF"},
            {1,"SAM"},
            {2,"VCF"},
            {16,"BED"},
            {0x10000,"BED"},
        };
    }

    /// <summary>
    /// Utilities\Reader
    /// </summary>
    public partial class IndexHandle
    {
        public IndexHandle()
        {
            RefName2Id = new Dictionary<string, int>();
            RefIndexes = new List<ReferenceIndex>();
        }

        private void BaiOrTabix()
        {
            if (IsIt(_readStream, MagicSet.Bai))
            {
                BaiReader();
            }
            else if (IsIt(_readStream, MagicSet.Tabix))
            {
                TabixReader();
            }
            else
            {
                throw new FormatException("Invalid index File");
            }
        }

        private void BaiReader()
        {
            _readStream.Read(_buffer, 0, 4);

            IndexBodyReader(BitConverter.ToInt32(_buffer, 0));
        }

        /// <summary>
        /// The 32-byte header after the magic holds the reference count at byte 0, the format code
        /// at byte 4 and the byte length of the name block at byte 28.
        /// </summary>
        private void TabixReader()
        {
            _readStream.Read(_buffer, 0, 32);

            var numberRefSeqs = BitConverter.ToInt32(_buffer, 0);
            if (!FormatDict.TryGetValue(BitConverter.ToInt32(_buffer, 4), out var format))
            {
                throw new Exception("Tabix: Invalid format");
            }

            var seqNameLength = BitConverter.ToInt32(_buffer, 28);
            CheckCount(seqNameLength, 1);
            var read = new byte[seqNameLength];
            _readStream.Read(read, 0, seqNameLength);

            //リファレンスの名前の配列を作成
            var names = Encoding.UTF8.GetString(read).Split('\0');
            // Names are NUL-separated, and each name's id is its position in the split, with empty
            // entries skipped; for example, "chr1\0chr2\0" gives chr1→0 and chr2→1. A repeated
            // name makes Add throw.
            for (var i = 0; i < names.Count(); i++)
            {
                if (names[i] != "")
                {
                    RefName2Id.Add(names[i], i);
                }
            }

            IndexBodyReader(numberRefSeqs);
        }


        /// <summary>
        /// Rejects a negative count, or one whose items at minItemSize bytes each could not fit in
        /// what remains; for example, 1000 bins at 8 bytes need 8000 bytes left. The long cast
        /// keeps the product from overflowing.
        /// </summary>
        private void CheckCount(int count, int minItemSize)
        {
            if (count < 0 || (long)count * minItemSize > _readStream.Length - _readStream.Position)
                throw new FormatException("Invalid index File");
        }

        private void IndexBodyReader(int numberRefSeqs)
        {
            CheckCount(numberRefSeqs, 8);
            // リファレンスごとの操作
            for (var i = 0; i < numberRefSeqs; i++)
            {
                RefIndexes.Add(new ReferenceIndex());

                _readStream.Read(_buffer, 0, 4);
                var n_bin = BitConverter.ToInt32(_buffer, 0);
                CheckCount(n_bin, 8);

                for (var j = 0; j < n_bin; j++)
                {
                    _readStream.Read(_buffer, 0, 8);
                    //ビン番号,チャンクの数を取得

                    var bin = new Bin(BitConverter.ToUInt32(_buffer, 0));
                    var nextFilePoint = BitConverter.ToInt32(_buffer, 4);

                    // Ordinary bins carry nextFilePoint chunks of 16 bytes each. Bin 37450 instead
                    // carries four 64-bit summary values in 32 bytes, and any higher number stops
                    // the read.
                    if (bin.BinNumber < MaxBins)
                    {
                        CheckCount(nextFilePoint, 16);

                        //チャンク群の値を取得
                        for (var k = 0; k < nextFilePoint; k++)
                        {
                            _readStream.Read(_buffer, 0, 16);
                            var chunkStart = BitConverter.ToUInt64(_buffer, 0);
                            var chunkEnd = BitConverter.ToUInt64(_buffer, 8);

                            bin.Chunks.Add(new Chunk(chunkStart, chunkEnd));
                        }

                        //辞書形式で保存
                        RefIndexes.Last().Bins.Add(bin.BinNumber, bin);
                    }
                    else if (bin.BinNumber == MaxBins)
                    {

                        //bin番号が37450のとき
                        _readStream.Read(_buffer, 0, 32);
                        RefIndexes.Last().FirstOffset = BitConverter.ToUInt64(_buffer, 0);
                        RefIndexes.Last().LastOffset = BitConverter.ToUInt64(_buffer, 8);
                        RefIndexes.Last().MappedReadsCount = BitConverter.ToUInt64(_buffer, 16);
                        RefIndexes.Last().UnMappedReadsCount = BitConverter.ToUInt64(_buffer, 24);
                    }
                    else
                    {
                        throw new Exception(
                            "BAM Index is incorrectly formatted. Bin number specified is higher than the maximum allowed.");
                    }
                }
                //線形インデックス数取得
                _readStream.Read(_buffer, 0, 4);
                var n_intv = BitConverter.ToInt32(_buffer, 0);
                CheckCount(n_intv, 8);

                //線形インデックス数だけ繰り返し読み込む
                for (var j = 0; j < n_intv; j++)
                {
                    //リニアインデックスリストに追加
                    _readStream.Read(_buffer, 0, 8);
                    RefIndexes.Last().LinearIndex.Add(BitConverter.ToUInt64(_buffer, 0));
                }
            }

            //読み込みでbaiインデックスの場合
            if (_readStream.Position == _readStream.Length) return;
            // The unplaced-unmapped count is read only when bytes remain; otherwise the field
            // keeps its current value.
            _readStream.Read(_buffer, 0, 8);
            NumberUnplacedUnmappedReads = BitConverter.ToUInt64(_buffer, 0);
        }
    }

    /// <summary>
    /// Utilities\Writer
    /// </summary>
    public partial class IndexHandle
    {

        /// <summary>
        /// Disposing the BinaryWriter at the end also closes streamIndex. A reference with bins
        /// declares one more bin than it stores, because WriteBin37450 appends the summary
        /// pseudo-bin after the real bins, which are written in ascending bin order.
        /// </summary>
        public void WriteBai(Stream streamIndex)
        {
            using (var bw = new BinaryWriter(streamIndex))
            {
                bw.Write(MagicSet.Bai);
                bw.Write(RefIndexes.Count);

                foreach (var refIndex in RefIndexes)
                {

                    if (refIndex.Bins.Count == 0)
                    {
                        bw.Write(0);  //n_bins
                    }
                    else
                    {
                        bw.Write(refIndex.Bins.Count + 1); //n_bins

                        foreach (var key in refIndex.Bins.Keys.OrderBy(x => x))
                        {
                            bw.Write(refIndex.Bins[key].BinNumber);    //bin[unit32_t]
                            bw.Write(refIndex.Bins[key].Chunks.Count); //n_chunk

                            //チャンク
                            foreach (var c in refIndex.Bins[key].Chunks)
                            {
                                bw.Write(c.Start); //chunk_beg
                                bw.Write(c.End);   //chunk_end
                            }
                        }
                        refIndex.WriteBin37450(bw);
                    }

                    //線型インデックス
                    bw.Write(refIndex.LinearIndex.Count);
                    foreach (var l in refIndex.LinearIndex)
                    {
                        bw.Write(l);        // Uint64
                    }
                }
                bw.Write(NumberUnplacedUnmappedReads);
            }
        }
    }
}
