/*
 * Reads and writes BGZF data, which is a run of separately gzip-compressed blocks. Each block has
 * an 18-byte header whose byte 16 holds the block's total size minus one, and its last 4 bytes
 * give the decompressed length. BgzfStream inflates one block at a time into a buffer that Read
 * and ReadByte serve from. In write mode it fills that buffer and has Compress turn it into one or
 * more blocks on the base stream. Its Offset pairs the compressed start of the current block
 * (Coffset) with the position inside the block's decompressed bytes (Uoffset), and every read,
 * write and seek keeps the two in step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Debug = System.Diagnostics.Debug;
using TimeSpan = System.TimeSpan;

// ReSharper disable once CheckNamespace
namespace Utils.Parser.Bgzf
{
    /// <summary>
    /// Holds a thread count that reads back as at least 1: a stored 0 or negative value, whether
    /// from the constructor or the setter, yields 1.
    /// </summary>
    public class NumThreads
    {
        private int _threads;

        public int Threads
        {
            get => (_threads < 1) ? 1 : _threads;
            set => _threads = value;
        }

        public NumThreads(int threads)
        {
            _threads = threads;
        }
    }

    public class Container
    {
        // ReSharper disable once InconsistentNaming
        public byte[][] CmpArray { get; }

        // ReSharper disable once InconsistentNaming
        public byte[][] DecmpArray { get; }

        // ReSharper disable once InconsistentNaming
        public Block[] CmpBlocks { get; }

        // ReSharper disable once InconsistentNaming
        public Block[] DecmpBlocks { get; }


        /// <summary>
        /// Allocates every slot up front: maxBlocks compressed and maxBlocks decompressed buffers
        /// of maxBytes each, plus one Block per slot, so no slot is null. Memory is 2 × maxBlocks ×
        /// maxBytes bytes; for example, 16 blocks of 65536 bytes take 2 MiB.
        /// </summary>
        public Container(int maxBlocks, int maxBytes)
        {
            CmpArray = new byte[maxBlocks][];
            DecmpArray = new byte[maxBlocks][];
            CmpBlocks = new Block[maxBlocks];
            DecmpBlocks = new Block[maxBlocks];
            for (var i = 0; i < maxBlocks; i++)
            {
                CmpArray[i] = new byte[maxBytes];
                DecmpArray[i] = new byte[maxBytes];
                CmpBlocks[i] = new Block();
                DecmpBlocks[i] = new Block();
            }
            MaxBlock = maxBlocks;
            CurrentBlock = 0;
        }

        public int CurrentBlock;
        public int MaxBlock;
        public int CurrentByte;
    }

    public class Block
    {
        public long Offset { get; }
        public int To { get; set; }

        public Block(long offset, int to)
        {
            Offset = offset;
            To = to;
        }

        public Block()
        {
            Offset = 0L;
            To = 0;
        }
    }

    public class Container1
    {
        public byte[] CmpArray;
        public Block1[] CmpBlocks;
        public UnCompressedBlocks UnCompressedBlocks;

        public Container1(byte[] compressArray, Block1[] blocks,
            UnCompressedBlocks unCompressedBlocks)
        {
            CmpArray = compressArray;
            CmpBlocks = blocks;
            UnCompressedBlocks = unCompressedBlocks;
        }
    }

    // ReSharper disable once InconsistentNaming
    public struct Block1
    {
        public readonly int Start;
        public readonly int End;
        public readonly long Offset;
        public readonly int DecmpLen;
        public readonly int Length;

        /// <summary>
        /// Length is fixed here as End − Start, for example Start 10 and End 250 give 240; it is
        /// negative if End is below Start.
        /// </summary>
        public Block1(
            int start,
            int end,
            long offset,
            int decmpLen)
        {
            Start = start;
            End = end;
            Offset = offset;
            DecmpLen = decmpLen;
            Length = End - Start;
        }
    }

    // ReSharper disable once InconsistentNaming
    public struct UnCompressedBlocks
    {
        public byte[][] UnCompressArray;
        public Block1[] Blocks;
        public int RowFrom;
        public int CurColumn;
        public int BlockCount;
        public int BlockCountMax;

        /// <summary>
        /// CurColumn and BlockCount always start at zero; only the arrays, RowFrom and the maximum
        /// come from the caller.
        /// </summary>
        public UnCompressedBlocks(
            byte[][] unCompressArray,
            Block1[] blocks,
            int rowFrom,
            int blockCountMax)
        {
            UnCompressArray = unCompressArray;
            Blocks = blocks;
            RowFrom = rowFrom;
            CurColumn = 0;
            BlockCount = 0;
            BlockCountMax = blockCountMax;
        }
    }

    // ReSharper disable once InconsistentNaming
    public struct UnCompressingObject
    {
        public readonly byte[] CompressArray;
        public readonly int Start;
        public readonly int Count;
        public readonly byte[] DeCompressArray;
        public readonly int Length;
        public readonly System.Threading.ManualResetEventSlim Setter;

        /// <summary>
        /// The ref parameters only pass the arrays in: the struct keeps the array references, so
        /// the buffers are shared with the caller, not copied.
        /// </summary>
        public UnCompressingObject(
            ref byte[] compressArray,
            int start,
            int count,
            ref byte[] deCompressArray,
            int len,
            System.Threading.ManualResetEventSlim setter)
        {
            CompressArray = compressArray;
            Start = start;
            Count = count;
            DeCompressArray = deCompressArray;
            Length = len;
            Setter = setter;
        }
    }

    public class BgzfStream : Stream
    {
        private Stream _baseStream;
        private readonly CompressionLevel _compressionLevel;
        private readonly CompressionMode _compressionMode;
        private readonly bool _leaveOpen;
        private readonly byte[] _cmpBuffer;
        private readonly byte[] _dcmpBuffer;
        /// <summary>
        /// When reading, _count is the number of valid decompressed bytes of the loaded block;
        /// _count0 is that block's compressed size, or 0 when none is loaded, and is added to
        /// Coffset before the next block is read.
        /// </summary>
        private int _count;
        private long _count0;
        private Offset _offset = new Offset(0, 0);

        /// <summary>
        /// In decompress mode on a seekable, readable stream, the magic bytes and end marker are
        /// checked first and the stream is rewound to 0. A non-positive bufferSize falls back to
        /// 65536.
        /// </summary>
        public BgzfStream(Stream stream, CompressionMode mode,
            CompressionLevel level = CompressionLevel.Optimal, bool leaveOpen = false,
            int bufferSize = 65536)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            if (stream.CanSeek && stream.CanRead && mode == CompressionMode.Decompress && !IsGzip(stream))
                throw new ArgumentException("Wrong BGZF format.");

            _baseStream = stream;
            _leaveOpen = leaveOpen;
            _compressionMode = mode;
            _compressionLevel = level;
            if (bufferSize <= 0)
                bufferSize = 65536;
            _dcmpBuffer = new byte[bufferSize];
            // The compressed buffer has 100 spare bytes because gzip output of incompressible
            // input can exceed the input, and Compress writes through a MemoryStream that cannot
            // grow past the array. Decompress also rejects any block longer than this buffer.
            _cmpBuffer = new byte[bufferSize + 100];
        }

        #region utility

        // for reading
        public bool IsGzip(Stream baseStream)
        {
            var flag = new byte[MagicSet.Gzip.Length];
            baseStream.Read(flag, 0, MagicSet.Gzip.Length);
            return MagicSet.Gzip.SequenceEqual(flag) && IsCorrectEof(baseStream);
        }

        /// <summary>
        /// Compares the last BgzfEof.Length bytes of the stream with the end marker and rewinds to
        /// the start; the stream must be seekable.
        /// </summary>
        private static bool IsCorrectEof(Stream baseStream)
        {
            baseStream.Seek(-MagicSet.BgzfEof.Length, SeekOrigin.End);
            var b = new byte[MagicSet.BgzfEof.Length];
            baseStream.Read(b, 0, MagicSet.BgzfEof.Length);
            baseStream.Seek(0, SeekOrigin.Begin);
            return MagicSet.BgzfEof.SequenceEqual(b);
        }

        #endregion

        #region Read

        /// <summary>
        /// Serves from the buffer while bytes remain; otherwise it loads the next block. Each pass
        /// first adds the previous block's compressed size to Coffset, so Coffset always names the
        /// start of the block in the buffer. Blocks whose compressed size equals the end-marker
        /// length are skipped. At end of input Decompress returns 0 with _count 0, and -1 is
        /// returned.
        /// </summary>
        public override int ReadByte()
        {
            if (!CanRead) return -1;
            if (_count != _offset.Uoffset) return _dcmpBuffer[_offset.Uoffset++];

            _offset.Uoffset = 0;
            long r;
            do
            {
                _offset.Coffset += _count0;
                _count0 = r = Decompress(_baseStream, _cmpBuffer, _dcmpBuffer, out _count);
            } while (r == MagicSet.BgzfEof.Length);
            return _count == 0 ? -1 : _dcmpBuffer[_offset.Uoffset++];
        }

        /// <summary>
        /// Returns 0 when offset is past the buffer or the stream is not in read mode, and trims
        /// count so the copy never runs past the buffer end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (offset >= buffer.Length || !CanRead) return 0;
            if (buffer.Length < offset + count)
                count = buffer.Length - offset;

            return ReadImpl(buffer, offset, count);
        }

        /// <summary>
        /// Copies what the current block still holds, loads the next block the same way ReadByte
        /// does, and recurses for the rest. For example, with 100 bytes left and count 250 it
        /// copies 100, loads a block and asks for 150 more. The total falls short only when the
        /// input ends.
        /// </summary>
        private int ReadImpl(byte[] buffer, int offset, int count)
        {
            var avail = _count - _offset.Uoffset;
            if (count <= avail)
            {
                Array.Copy(_dcmpBuffer, _offset.Uoffset, buffer, offset, count);
                _offset.Uoffset += count;
                return count;
            }

            Array.Copy(_dcmpBuffer, _offset.Uoffset, buffer, offset, avail);
            _offset.Uoffset = 0;
            long r;
            do
            {
                _offset.Coffset += _count0;
                _count0 = r = Decompress(_baseStream, _cmpBuffer, _dcmpBuffer, out _count);
            } while (r == MagicSet.BgzfEof.Length);
            return avail + ((_count == 0) ? 0 : ReadImpl(buffer, offset + avail, count - avail));
        }

        /// <summary>
        /// Reads until count bytes are in or the stream ends, since one Read of a GZipStream may
        /// return fewer bytes than a block holds. Returns the number of bytes read.
        /// </summary>
        internal static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int n, read = 0;
            while (read < count && (n = stream.Read(buffer, offset + read, count - read)) > 0)
                read += n;
            return read;
        }

        /// <summary>
        /// Reads one whole block into cmp and inflates it into dcmp, returning the block's
        /// compressed size, or 0 if the header or body is cut short. The size field stores size
        /// minus one, so a field of 0x1234 means a 0x1235-byte block. The block's last 4 bytes cap
        /// how much ReadFully pulls out, and length receives what was actually produced.
        /// </summary>
        private static long Decompress(Stream bs, byte[] cmp, byte[] dcmp, out int length)
        {
            length = 0;
            if (bs == null) throw new ObjectDisposedException("_baseStream");
            if (bs.Read(cmp, 0, 18) != 18)
                return 0;
            var rl = BitConverter.ToUInt16(cmp, 16) + 1;
            // Rejects a size too small to hold the header or too large for the compressed buffer.
            if (rl < 18 || rl > cmp.Length)
                throw new InvalidDataException("Wrong BGZF block size.");
            if (bs.Read(cmp, 18, rl - 18) != rl - 18)
                return 0;
            var isize = BitConverter.ToInt32(cmp, rl - 4);
            // Rejects a stated decompressed length that would overrun dcmp.
            if (isize < 0 || isize > dcmp.Length)
                throw new InvalidDataException("Wrong BGZF block size.");
            using (var ms = new MemoryStream(cmp, 0, rl, false))
            using (var gs = new GZipStream(ms, CompressionMode.Decompress))
                length = ReadFully(gs, dcmp, 0, isize);


            return rl;
        }

        #endregion

        #region Write

        /// <summary>
        /// Compresses the buffer only once it is full and one more byte arrives, so a full buffer
        /// can stay uncompressed until the next write, Flush or Dispose.
        /// </summary>
        public override void WriteByte(byte value)
        {
            if (!CanWrite) return;
            if (_dcmpBuffer.Length == _offset.Uoffset)
            {
                _offset.Coffset += Compress(_baseStream, _cmpBuffer, _dcmpBuffer, _compressionLevel,
                    _dcmpBuffer.Length);
                _offset.Uoffset = 0;
            }
            _dcmpBuffer[_offset.Uoffset++] = value;
        }

        /// <summary>
        /// Fills the rest of the buffer, compresses it, then keeps compressing whole buffers while
        /// at least a full buffer's worth remains, and leaves the remainder at the front of the
        /// buffer. For example, with a 65536-byte buffer, Uoffset 60000 and count 10000, 5536 bytes
        /// complete one block and the other 4464 bytes become the new Uoffset.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (offset >= buffer.Length || !CanWrite) return;
            if (buffer.Length < offset + count) count = buffer.Length - offset;

            int avail = _dcmpBuffer.Length - _offset.Uoffset, write = 0;
            var start = offset;
            if (count > avail)
            {
                while (true)
                {
                    write += avail;
                    Array.Copy(buffer, offset, _dcmpBuffer, _offset.Uoffset, avail);
                    _offset.Coffset += Compress(_baseStream, _cmpBuffer, _dcmpBuffer, _compressionLevel,
                        _dcmpBuffer.Length);
                    _offset.Uoffset = 0;
                    // Equality also takes this branch, so an exact multiple of the buffer is
                    // compressed whole and ends with Uoffset 0.
                    if (count - write - _dcmpBuffer.Length >= 0)
                    {
                        avail = _dcmpBuffer.Length;
                        offset = start + write;
                    }
                    else
                    {
                        _offset.Uoffset = (ushort)(count - write);
                        Array.Copy(buffer, start + write, _dcmpBuffer, 0, _offset.Uoffset);
                        break;
                    }
                }
            }
            else
            {
                Array.Copy(buffer, offset, _dcmpBuffer, _offset.Uoffset, count);
                _offset.Uoffset += count;
            }
        }

        /// <summary>
        /// Gzips the first until bytes of dcmp into cmp and writes them as one block: a 16-byte
        /// header prefix taken from MagicSet.BgzfEof, the 2-byte size field, then the gzip output
        /// without its first 10 bytes (the basic gzip header). The block is thus 18 + length − 10 =
        /// length + 8 bytes. The size field stores one less than that, and length + 8 is returned
        /// so callers advance Coffset by exactly the bytes written.
        /// </summary>
        private static long Compress(Stream bs, byte[] cmp, byte[] dcmp, CompressionLevel cl, int until)
        {
            if (until <= 0) return 0;
            if (until > dcmp.Length) until = dcmp.Length;
            long length;
            // leaveOpen keeps ms usable after the GZipStream is disposed, and that disposal
            // flushes the gzip trailer, so ms.Position is the full gzip length.
            using (var ms = new MemoryStream(cmp))
            {
                using (var gs = new GZipStream(ms, cl, true))
                    gs.Write(dcmp, 0, until);
                length = ms.Position;
            }

            // A block too large for the 16-bit size field is split in half, with each half
            // compressed on its own, recursively; for example, 65537 bytes split into 32768 and
            // 32769. The second half is first moved to the front of dcmp, so dcmp's contents are
            // overwritten.
            if (length + 7 > 65535)
            {
                length = Compress(bs, cmp, dcmp, cl, until / 2);
                Array.Copy(dcmp, until / 2, dcmp, 0, (until + 1) / 2);
                return length + Compress(bs, cmp, dcmp, cl, (until + 1) / 2);
            }

            bs.Write(MagicSet.BgzfEof, 0, 16);
            bs.Write(BitConverter.GetBytes(length + 7), 0, 2);
            bs.Write(cmp, 10, (int)(length - 10));

            return length + 8;
        }

        #endregion

        #region Property

        /// <summary>
        /// Returns the live Offset object, so changing its fields changes the stream's position
        /// state; assigning seeks instead.
        /// </summary>
        public Offset Offset
        {
            get => _offset;
            set
            {
                Seek(value);
            }
        }

        /// <summary>
        /// Position is the compressed offset of the current block, not a count of decompressed
        /// bytes; setting it seeks to the start of that block.
        /// </summary>
        public override long Position
        {
            get => _offset.Coffset;
            set
            {
                Seek(new Offset(value, 0));
            }
        }

        public override bool CanRead => _baseStream != null && _compressionMode == CompressionMode.Decompress;

        public override bool CanSeek => CanRead && _baseStream.CanSeek;

        public override bool CanWrite => _baseStream != null && _compressionMode == CompressionMode.Compress;

        /// <summary>
        /// Length is the compressed length of the base stream.
        /// </summary>
        public override long Length => _baseStream.Length;

        #endregion

        /// <summary>
        /// On explicit disposal in write mode, any buffered bytes become a last block, followed by
        /// the end marker. The base stream is closed unless leaveOpen was set. The reference is
        /// cleared in every case, which makes CanRead, CanWrite and CanSeek false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposing) return;
                if (CanWrite)
                {
                    if (_offset.Uoffset != 0)
                        Compress(_baseStream, _cmpBuffer, _dcmpBuffer, _compressionLevel, _offset.Uoffset);
                    _baseStream.Write(MagicSet.BgzfEof, 0, MagicSet.BgzfEof.Length);
                }
                if (!_leaveOpen) _baseStream?.Dispose();
            }
            finally
            {
                _baseStream = null;
            }
        }

        /// <summary>
        /// Writes the buffered bytes as a block now, even if the block is not full; with nothing
        /// buffered, Compress writes nothing and returns 0.
        /// </summary>
        public override void Flush()
        {
            if (!CanWrite) return;
            _offset.Coffset += Compress(_baseStream, _cmpBuffer, _dcmpBuffer, _compressionLevel, _offset.Uoffset);
            _offset.Uoffset = 0;
            _count = 0;
        }

        #region Seek

        /// <summary>
        /// offset is in compressed bytes and must land on a block start, because Seek(Offset)
        /// parses a block header there. The result is the compressed position of the loaded block,
        /// or 0 when seeking is not possible.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (!CanSeek) return 0;
            var target = origin == SeekOrigin.Begin ? offset
                : origin == SeekOrigin.Current ? _offset.Coffset + offset
                : _baseStream.Length + offset;
            return Seek(new Offset(target, 0)).Coffset;
        }

        /// <summary>
        /// Reloads only when the target block differs from the loaded one or no block is loaded
        /// yet. It then places Uoffset inside the block, capped at the block's decompressed length.
        /// A base seek that lands elsewhere throws IOException.
        /// </summary>
        public Offset Seek(Offset offset)
        {
            if (!CanRead) return _offset;
            if (offset.Coffset != _offset.Coffset || _count0 == 0)
            {
                _offset.Coffset = offset.Coffset;
                if (_baseStream.Seek(offset.Coffset, SeekOrigin.Begin) != offset.Coffset)
                    throw new IOException();
                _count0 = Decompress(_baseStream, _cmpBuffer, _dcmpBuffer, out _count);
            }
            _offset.Uoffset = offset.Uoffset > _count ? _count : offset.Uoffset;
            return _offset;
        }

        #endregion

        public override void SetLength(long value) => throw new NotSupportedException();

        #region GC

        /// <summary>
        /// Walks every block from the start without inflating. After the 18-byte header it skips
        /// size − 21 bytes (the block is size + 1 bytes, 18 are already read and 4 are left),
        /// landing on the trailing decompressed length, which it sums. blockCount counts every
        /// block it passes.
        /// </summary>
        public static void GetDecompressedLength(Stream s, out int blockCount, out long decmpSize)
        {
            decmpSize = 0;
            blockCount = 0;
            var seekoffset = new byte[18];
            s.Seek(0, SeekOrigin.Begin);
            while (s.Position < s.Length)
            {
                blockCount++;
                s.Read(seekoffset, 0, 18);
                s.Seek(BitConverter.ToUInt16(seekoffset, 16) - 21, SeekOrigin.Current);
                s.Read(seekoffset, 0, 4);
                decmpSize += BitConverter.ToUInt32(seekoffset, 0);
            }
        }
        #endregion
    }
}
