/*
 * Reads and writes BGZF files, where each gzip member stores its total size in a header field at
 * offset 16, through two Stream classes. BgzfStreamSeq reads a batch of blocks into a Container,
 * inflates them with tasks that split block indices by stride, and serves bytes until the batch
 * runs out. Its writes fill decompressed buffers, which are compressed and appended once all are
 * full or on Flush. BgzfStream1 is read-only: it loads fixed-size chunks of compressed bytes,
 * lists their complete blocks, carries an incomplete trailing block into the next chunk and
 * inflates blocks into reusable column buffers that Read walks in order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BaseLibS.Num;

// ReSharper disable PossibleNullReferenceException

namespace Utils.Parser.Bgzf {
	/// <summary>
	/// Thread-safe version of Bgzf
	/// </summary>
	public class BgzfStreamSeq : Stream {
		public readonly FileStream BaseStream;

		internal readonly NumThreads Threads;

		#region Filestream properties
		public string FileName { get { return BaseStream.Name; } }
		public override bool CanRead { get { return BaseStream.CanRead; } }
		public override bool CanSeek { get { return BaseStream.CanSeek; } }
		public override bool CanWrite { get { return BaseStream.CanWrite; } }
		public override long Length { get { return BaseStream.Length; } }
		public override long Position {
			// Gives the file offset of the compressed block holding the read cursor, not a
			// decompressed position; the setter reparses from a file offset through Seek.
			get { return _container.CmpBlocks[_container.CurrentBlock].Offset; }
			set { Seek(value, SeekOrigin.Begin); }
		}
		#endregion Filestream properties

		/// <summary>
		/// The container data
		/// </summary>
		private readonly Container _container;
		/// <summary>
		/// size of cmpArray
		/// </summary>
		private int MaxChunk { get; }
		/// <summary>
		/// size of block
		/// </summary>
		private int MaxBlockSize { get; }

		/// <summary>
		/// Both sizes are raised to at least 65537. The container holds MaxChunk / MaxBlockSize
		/// blocks, which is 33554432 / 65537 = 511 with the defaults, and MaxChunk is also the
		/// FileStream buffer size. A readable file is decoded at once so the first Read finds a
		/// batch.
		/// </summary>
		public BgzfStreamSeq(string file, FileMode fm, FileAccess fa, FileShare fs, int maxBlockSize = 65537, int maxChunk = 33554432, NumThreads threads = null) {
			MaxChunk = maxChunk < 65537 ? 65537 : maxChunk;
			MaxBlockSize = maxBlockSize < 65537 ? 65537 : maxBlockSize;
			BaseStream = new FileStream(file, fm, fa, fs, MaxChunk);
			Threads = threads ?? new NumThreads(1);
			_container = new Container(MaxChunk / MaxBlockSize, MaxBlockSize);

			if (BaseStream.CanRead) Decompress(BaseStream, _container, Threads.Threads);
		}

		/// <summary>
		/// Returns count bytes even if the file ends first; the unfilled tail stays zero and the
		/// short count is not reported.
		/// </summary>
		public byte[] Read(int count) {
			byte[] same = new byte[count];
			ReadImpl(same, 0, count, _container, BaseStream, Threads.Threads);
			return same;
		}

		public override int Read(byte[] buffer, int offset, int count) {
			return _container.MaxBlock == 0 ? 0 : ReadImpl(buffer, offset, count, _container, BaseStream, Threads.Threads);
		}

		/// <summary>
		/// Copies from the current block at CurrentByte, taking whole blocks and refilling the
		/// batch when it is used up. With 100-byte blocks, CurrentByte 90 and count 150: 10 bytes
		/// finish the block, 150 - 10 - 100 ≥ 0 so the next block is copied whole, then 40 bytes
		/// come from the third and CurrentByte becomes 40. If the file ends mid-request, the number
		/// of bytes copied so far is returned.
		/// </summary>
		private static int ReadImpl(byte[] buffer, int offset, int count, Container container, FileStream baseStream, int threads) {
			var diff = container.DecmpBlocks[container.CurrentBlock].To - container.CurrentByte;
			if (count > diff) {
				var rv = 0;
				while (true) {
					rv += diff;
					Array.Copy(container.DecmpArray[container.CurrentBlock], container.CurrentByte, buffer, offset + rv - diff, diff);
					if (++container.CurrentBlock == container.MaxBlock) {
						Decompress(baseStream, container, threads);
						if (container.MaxBlock == 0) {
							return rv;
						}
					}
					if (count - rv - container.DecmpBlocks[container.CurrentBlock].To >= 0) {
						diff = container.DecmpBlocks[container.CurrentBlock].To;
						container.CurrentByte = 0;
					} else {
						Array.Copy(container.DecmpArray[container.CurrentBlock], 0, buffer, offset + rv, count - rv);
						container.CurrentByte = count - rv;
						break;
					}
				} 
			} else {
				Array.Copy(container.DecmpArray[container.CurrentBlock], container.CurrentByte, buffer, offset, count);
				container.CurrentByte += count;
			}
			return count;
		}

		/// <summary>
		/// Reads up to CmpBlocks.Length blocks in file order. The 18-byte header comes first
		/// because its 16-bit field at offset 16 holds the block size minus one, for example 1007
		/// for a 1008-byte block, and that tells how much more to read. A final 28-byte block is
		/// the empty end-of-file marker and is dropped. Task i then inflates blocks i, i + threads,
		/// and so on.
		/// </summary>
		private static void Decompress(Stream s, Container c, int threads) {
			c.CurrentBlock = 0;
			c.CurrentByte = 0;
			c.MaxBlock = 0;
			while (c.MaxBlock < c.CmpBlocks.Length && (s.Read(c.CmpArray[c.MaxBlock], 0, 18)) > 0) {
				c.CmpBlocks[c.MaxBlock] = new Block(s.Position - 18, BitConverter.ToUInt16(c.CmpArray[c.MaxBlock], 16) + 1);
				s.Read(c.CmpArray[c.MaxBlock], 18, c.CmpBlocks[c.MaxBlock].To - 18);
				++c.MaxBlock;
			}
			if (c.MaxBlock == 0) return;
			if (c.CmpBlocks[c.MaxBlock - 1].To == 28) {
				--(c.MaxBlock);
			}
			var tasks = new Task[threads];
			for (var i = 0; i < threads; ++i) {
				var indexCopy = i;
				tasks[i] = Task.Factory.StartNew(() => {
					for (int j = indexCopy; j < c.MaxBlock; j += threads)
						c.DecmpBlocks[j].To = DecompressImpl(c.CmpArray[j], 0, c.DecmpArray[j], 0, c.CmpBlocks[j].To);
				});
			}
			Task.WaitAll(tasks);
		}

		private static int DecompressImpl(byte[] cmpSource, int cmpSourceStart, byte[] decmpDestination, int decmpDestinationStart, int cmpSourceCount) {
			using (var ms = new MemoryStream(cmpSource, cmpSourceStart, cmpSourceCount, false))
			using (var gzs = new GZipStream(ms, CompressionMode.Decompress))
				return BgzfStream.ReadFully(gzs, decmpDestination, decmpDestinationStart, decmpDestination.Length);
		}

		/// <summary>
		/// Compresses the blocks below CurrentBlock in parallel with the same stride split. Each
		/// decompressed length is zeroed so its buffer refills from empty, and the blocks are then
		/// written in index order so the file keeps the order of the data.
		/// </summary>
		private static void Compress(Stream s, Container c, NumThreads threads) {
			var tasks = new Task[threads.Threads];
			for (var i = 0; i < threads.Threads; ++i) {
				var indexCopy = i;
				tasks[i] = Task.Factory.StartNew(() => {
					for (int j = indexCopy; j < c.CurrentBlock; j += threads.Threads) {
						c.CmpBlocks[j].To = CompressImpl(c.DecmpArray[j], 0, c.CmpArray[j], 0, c.DecmpBlocks[j].To);
						c.DecmpBlocks[j].To = 0;
					}
				});
			}
			Task.WaitAll(tasks);
			for (int i = 0; i < c.CurrentBlock; ++i) {
				s.Write(c.CmpArray[i], 0, c.CmpBlocks[i].To);
			}
		}

		/// <summary>
		/// Keeps the GZipStream output after its first 10 bytes, placed at offset 18. For a
		/// 1000-byte gzip result the block is 18 + 990 = 1008 bytes, 1008 is returned and the size
		/// field holds 1007. Bytes before offset 16 are not written here and keep whatever the
		/// array held.
		/// </summary>
		private static int CompressImpl(byte[] decmpSource, int decmpSourceStart, byte[] cmpDestination, int cmpDestinationStart, int decmpSourceCount) {
			int rv;
			using (var ms = new MemoryStream()) {
				using (var gzs = new GZipStream(ms, CompressionLevel.Fastest, false))
					gzs.Write(decmpSource, decmpSourceStart, decmpSourceCount);
				var res = ms.ToArray();
				// why plus 7:
				//2bytes SI1 +2byte SLEN + 2byte XLEN + 1 byte XFL = 7 bytes then plus datablock
				// Part 1: Write 2 bytes to indicate the length of the Extra field (BSIZE)
				Array.Copy(BitConverter.GetBytes((ushort)(res.Length + 7)), 0, cmpDestination, cmpDestinationStart + 16, 2);
				// Part 2: Copy everything except the first 10 bytes to the cmpDestination
				Array.Copy(res, 10, cmpDestination, cmpDestinationStart + 18, res.Length - 10);
				rv = res.Length + 8;
			}
			return rv;
		}

		/// <summary>
		/// Fills the current block up to MaxBlockSize and spills into the following blocks. With
		/// MaxBlockSize 65537, 65000 bytes present and count 100000: 537 bytes fill it, a whole
		/// block takes 65537, and the last 33926 start the block after. Nothing reaches the file
		/// until all blocks are full or Flush runs.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count) {
			var diff = MaxBlockSize - _container.DecmpBlocks[_container.CurrentBlock].To;
			if (count > diff) {
				var rv = 0;
				while (true) {
					rv += diff;
					Array.Copy(buffer, offset + rv - diff, _container.DecmpArray[_container.CurrentBlock], _container.DecmpBlocks[_container.CurrentBlock].To, diff);
					_container.DecmpBlocks[_container.CurrentBlock].To += diff;
					if (++_container.CurrentBlock == _container.CmpBlocks.Length) {
						Compress(BaseStream, _container, Threads);
						_container.CurrentBlock = 0;
					}
					if (count - rv - MaxBlockSize >= 0) {
						diff = MaxBlockSize;
					} else {
						Array.Copy(buffer, offset + rv, _container.DecmpArray[_container.CurrentBlock], _container.DecmpBlocks[_container.CurrentBlock].To, count - rv);
						_container.DecmpBlocks[_container.CurrentBlock].To += (count - rv);
						break;
					}
				}
			} else {
				Array.Copy(buffer, offset, _container.DecmpArray[_container.CurrentBlock], _container.DecmpBlocks[_container.CurrentBlock].To, count);
				_container.DecmpBlocks[_container.CurrentBlock].To += count;
			}
		}

		/// <summary>
		/// Writes the marker straight to the file and bypasses the buffered blocks, so Flush must
		/// come first or buffered data ends up after the marker.
		/// </summary>
		public void WriteEmptyBlock() {
			BaseStream.Write(MagicSet.BgzfEof, 0, MagicSet.BgzfEof.Length);
		}

		/// <summary>
		/// Advancing CurrentBlock includes a partly filled block, since Compress only handles
		/// indices below it; the cursor then returns to block 0.
		/// </summary>
		public override void Flush() {
			if (BaseStream.CanWrite && _container.DecmpBlocks[_container.CurrentBlock].To > 0) ++_container.CurrentBlock;
			Compress(BaseStream, _container, Threads);
			if (BaseStream.CanWrite) _container.CurrentBlock = 0;
			BaseStream.Flush();
		}

		/// <summary>
		/// For a readable file a new batch is parsed from this raw compressed offset, so the offset
		/// should be the start of a block.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin) {
			var rv = BaseStream.Seek(offset, origin);
			if (BaseStream.CanRead) Decompress(BaseStream, _container, Threads.Threads);
			return rv;
		}

		/// <summary>
		/// Moves only the file; the loaded batch and its cursors stay as they were.
		/// </summary>
		public long Seek(Offset offset, SeekOrigin origin) {
			return BaseStream.Seek(offset.Coffset, origin);
		}

		public override void SetLength(long value) {
			BaseStream.SetLength(value);
		}

		/// <summary>
		/// Shifts the current block's file offset, or the file position when the file is not
		/// readable, left 16 bits, and pairs it with the current block's decompressed length cut to
		/// 16 bits.
		/// </summary>
		public Offset Offset() {
			return new Offset((BaseStream.CanRead ? _container.CmpBlocks[_container.CurrentBlock].Offset : BaseStream.Position) << 16, (ushort)_container.DecmpBlocks[_container.CurrentBlock].To);
		}

		/// <summary>
		/// Declared with new, so it runs only through a BgzfStreamSeq reference; using blocks and
		/// Stream-typed calls reach Stream.Dispose instead. Nothing buffered is flushed here.
		/// </summary>
		public new void Dispose() {
			BaseStream.Dispose();
			Dispose(true);
		}
	}

	/// <summary>
	/// The constructor checks the gzip magic at the start of the file and the end-of-file marker at
	/// its end before loading anything. Write and Flush only throw NotSupportedException.
	/// </summary>
	public class BgzfStream1 : Stream {
		private const int MaxBlockSizeOriginal = 65536;
		private const int MaxBlockSize = 65537;

		private long _length;
		private readonly NumThreads _threads;
		private readonly FileStream _fs;
		private bool _isEof0 = true, _isEof;
		private Container1 _currentBunch;
		/// <summary>
		/// Incomplete block at the end of the chunk, moved to the front of CmpArray before the next
		/// chunk is read.
		/// </summary>
		private Block1 _truncatedBlock;

		/// <summary>
		/// Static, so all instances share it and each constructor overwrites it; MaxColumns and the
		/// default in GetChunkMemory follow the latest instance.
		/// </summary>
		private static int _maxChunkPerQuery;

		public override bool CanRead { get { return !_isEof && _fs.CanRead; } }
		public override bool CanSeek { [ExcludeFromCodeCoverage]	get; }
		public override bool CanWrite { [ExcludeFromCodeCoverage]	get; }
		public override long Length { get { return _length; } }

		/// <summary>
		/// accurate position in bgzf, M->S
		/// </summary>
		public override long Position {
			get { return _currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].Offset; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		/// <summary>
		/// the implicit row accessed next
		/// </summary>
		public long BgzfPosition {
			// BGZF virtual offset: the compressed block offset in the high bits and the read
			// position within the decompressed block in the low 16.
			get { return _currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].Offset << 16 | (ushort)_currentBunch.UnCompressedBlocks.RowFrom; }
			set { BgzfSeek(value, SeekOrigin.Begin); }
		}
		
		/// <summary>
		/// 20 times the chunk size over 65537, for example 4194304 * 20 / 65537 = 1279 by default.
		/// The product is an int, so chunk sizes above 107374182 overflow it.
		/// </summary>
		private static int MaxColumns { get { return _maxChunkPerQuery * 20 / MaxBlockSize; } }

		private int _diff;
		/// <summary>
		/// Memory use is about 21 times the chunk size: MaxColumns buffers of 65537 bytes plus the
		/// compressed array.
		/// </summary>
		private BgzfStream1(FileStream fs, int maxChunkSize, NumThreads threads) {
			_fs = fs;
			CanSeek = _fs.CanSeek;
			CanWrite = _fs.CanWrite;
			_threads = threads;
			_maxChunkPerQuery = maxChunkSize;

			var reconUnCmparr = new byte[MaxColumns][];
			for (int i = 0; i < MaxColumns; i++) reconUnCmparr[i] = new byte[MaxBlockSize];
			_currentBunch = new Container1(
				new byte[_maxChunkPerQuery],
				new Block1[0],
				new UnCompressedBlocks(reconUnCmparr, new Block1[MaxColumns], 0, 0));

			_truncatedBlock = new Block1(0, 0, 0L, 0);
			_length = _fs.Length;

			// check "gzip" magic at the beginning of the file
			_fs.Read(_currentBunch.CmpArray, 0, MagicSet.Gzip.Length);
			if (!_currentBunch.CmpArray.Take(MagicSet.Gzip.Length).SequenceEqual(MagicSet.Gzip))
				throw new Exception("BGZF: wrong magic value of the first gzip block.");

			// check proper end of the file
			_fs.Seek(-MagicSet.BgzfEof.Length, SeekOrigin.End);
			_fs.Read(_currentBunch.CmpArray, 0, MagicSet.BgzfEof.Length);
			if (!_currentBunch.CmpArray.Take(MagicSet.BgzfEof.Length).SequenceEqual(MagicSet.BgzfEof))
				throw new Exception(string.Format("BGZF: {0} is truncated (can not find End-Of-File).", _fs.Name));

			// repositioning the stream
			_fs.Seek(0, SeekOrigin.Begin);

			// load, decompress MaxChunkPerQuery-bytes aligned blocks
			GetChunkMemory(_fs, ref _currentBunch, ref _truncatedBlock, _maxChunkPerQuery);
			DeCompress0(_currentBunch, 0);
		}

		public BgzfStream1(FileStream fs, int maxChunk = 4194304) : this(fs, maxChunk, new NumThreads(0)) {}

		public BgzfStream1(FileStream fs, NumThreads threads, int maxChunk = 4194304) : this(fs, maxChunk, threads) {}

		public byte[] Read(int count) {
			var buffer = new byte[count];
			Read(buffer, 0, count);
			return buffer;
		}

		/// <summary>
		/// Reads a line in the <see cref="BgzfStream1"/> (all characters between two '\n's).
		/// </summary>
		public string ReadLine() {
			// The newline itself is dropped, a preceding '\r' is kept, and at the end of data the
			// result is an empty string, not null.
			var data = new List<byte>();
			var b = new byte[1];
			var n = Read(b, 0, 1);
			while (n > 0 && b[0] != '\n') {
				data.Add(b[0]);
				n = Read(b, 0, 1);
			}
			return Encoding.UTF8.GetString(data.ToArray());
		}

		/// <summary>
		/// Each DecmpLen is the decompressed size plus one, hence the - 1 terms. With 100-byte
		/// blocks, RowFrom 90 and count 150: _diff = 101 - 90 - 1 = 10. The next block fails 101
		/// &gt; 140, is copied whole, and _diff becomes 110. The one after passes 101 &gt; 40 and
		/// gives 40 bytes, so RowFrom ends at 150 - 110 = 40. The result is count even past the end
		/// of data.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) {
			if (_isEof) return 0;
			_diff = _currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].DecmpLen -
					_currentBunch.UnCompressedBlocks.RowFrom - 1;
			if (count > _diff) {
				Array.Copy(_currentBunch.UnCompressedBlocks.UnCompressArray[_currentBunch.UnCompressedBlocks.CurColumn],
					_currentBunch.UnCompressedBlocks.RowFrom, buffer, offset, _diff);
				while (true) {
					_currentBunch.UnCompressedBlocks.BlockCount++;
					if (_currentBunch.UnCompressedBlocks.BlockCount !=
						_currentBunch.UnCompressedBlocks.BlockCountMax) {
						// Columns are reused modulo their count, so wrapping to 0 means the batch
						// is spent and the next MaxColumns blocks from BlockCount are inflated.
						_currentBunch.UnCompressedBlocks.CurColumn = _currentBunch.UnCompressedBlocks.BlockCount %
																	_currentBunch.UnCompressedBlocks.UnCompressArray
																		.Length;
						if (_currentBunch.UnCompressedBlocks.CurColumn == 0)
							// Decompress all allocated blocks, start with index 0
							DeCompress(_currentBunch, _threads);
					} else {
						// copy the left 20 bytes to index 0 and get MaxChunkPerQuery-Sized bytes of gz blocks from pos
						Array.Copy(_currentBunch.CmpArray, _truncatedBlock.Start, _currentBunch.CmpArray, 0,
							_truncatedBlock.Length);
						GetChunkMemory(_fs, ref _currentBunch, ref _truncatedBlock, _currentBunch.CmpArray.Length);
						// Decompress all allocated blocks, start with index 0
						DeCompress(_currentBunch, _threads);
						// Reset to index 0
						_currentBunch.UnCompressedBlocks.CurColumn = 0;
					}

					// Since DecmpLen is one above the size, this holds when the block has at least
					// the bytes still needed.
					if (_currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].DecmpLen >
						count - _diff) {
						Array.Copy(
							_currentBunch.UnCompressedBlocks.UnCompressArray[
								_currentBunch.UnCompressedBlocks.CurColumn], 0, buffer, _diff + offset, count - _diff);
						break;
					}
					Array.Copy(_currentBunch.UnCompressedBlocks.UnCompressArray[
								_currentBunch.UnCompressedBlocks.CurColumn], 0, buffer, _diff + offset,
						_currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].DecmpLen);
					_diff += _currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].DecmpLen - 1;
				}
				_currentBunch.UnCompressedBlocks.RowFrom = count - _diff;
			} else {
				Array.Copy(_currentBunch.UnCompressedBlocks.UnCompressArray[_currentBunch.UnCompressedBlocks.CurColumn],
					_currentBunch.UnCompressedBlocks.RowFrom, buffer, offset, count);
				_currentBunch.UnCompressedBlocks.RowFrom += count;
			}
			// End of data means the file has been read to Length, the cursor is on the chunk's
			// last listed block, and none of its bytes remain.
			_isEof = (_fs.Position == Length) &&
					(_currentBunch.UnCompressedBlocks.BlockCountMax - _currentBunch.UnCompressedBlocks.BlockCount == 1) &&
					(
						_currentBunch.UnCompressedBlocks.Blocks[_currentBunch.UnCompressedBlocks.CurColumn].DecmpLen -
						_currentBunch.UnCompressedBlocks.RowFrom ==
						1);

			return count;
		}

		/// <summary>
		/// Reads chunk from stream from the current location, and descompose to CmpBlock
		/// </summary>
		/// <param name="stream">stream to read from</param>
		/// <param name="m">Container</param>
		/// <param name="byteCount">bytes to read from file</param>
		private static void GetChunkMemory(Stream stream, ref Container1 m, ref Block1 truncatedBlock, int byteCount = -1) {
			// Splits the loaded bytes into blocks by the size field at offset 16 of each header. A
			// block that ends at or past the valid bytes, or a tail too short for a header,
			// becomes truncatedBlock for the next call. Blocks whose stored decompressed size is
			// 0, such as the end-of-file marker, are not listed.
			var position = stream.Position;
			var tmpMList = new List<Block1>();

			// init variables
			m.UnCompressedBlocks.BlockCount = 0;
			m.UnCompressedBlocks.CurColumn = 0;
			// Space left after the carried bytes: a 4194304-byte chunk with a 20-byte tail
			// requests 4194284 new bytes.
			byteCount = byteCount <= 0 ? _maxChunkPerQuery - truncatedBlock.Length : byteCount - truncatedBlock.Length;
			if (byteCount > stream.Length - position) {
				byteCount = (int)(stream.Length - position);
				stream.Read(m.CmpArray,
					truncatedBlock.Length,
					byteCount);
				byteCount += truncatedBlock.Length;
			} else {
				stream.Read(m.CmpArray,
					truncatedBlock.Length,
					byteCount);
				byteCount = m.CmpArray.Length;
			}

			// get the first block, e.g. index 0, dirty hack for m.DecmpLen == 0
			var from = truncatedBlock.DecmpLen == 0 ? truncatedBlock.DecmpLen : BitConverter.ToUInt16(m.CmpArray, 16) + 1;
			if (from != 0) {
				tmpMList.Add(new Block1(0, from, truncatedBlock.Offset, BitConverter.ToInt32(m.CmpArray, from - 4) + 1));
			}

			// get rest fo blocks in MaxChunkPerQuery
			int lstart;
			long lastDecLen;
			while (true) {
				lstart = from;
				// test block
				if (20 + lstart > byteCount) {
					// set truncated
					truncatedBlock = new Block1(lstart, byteCount, position + lstart, 0);
					break;
				}
				// end of chunk
				if (BitConverter.ToUInt16(m.CmpArray, 16 + lstart) == 0) break;

				from = lstart + BitConverter.ToUInt16(m.CmpArray, 16 + lstart) + 1;
				// A block ending exactly at byteCount is also carried, and the test on the first
				// block then lists it first in the next chunk.
				if (from >= byteCount) {
					// has truncated block
					truncatedBlock = new Block1(lstart, byteCount, position + lstart, from);
					break;
				}
				lastDecLen = BitConverter.ToUInt32(m.CmpArray, from - 4);
				if (lastDecLen != 0)
					tmpMList.Add(new Block1(lstart, from, position + lstart, (int)BitConverter.ToUInt32(m.CmpArray, from - 4) + 1));
			}
			m.CmpBlocks = tmpMList.ToArray();
			m.UnCompressedBlocks.BlockCountMax = m.CmpBlocks.Length;
			m.UnCompressedBlocks.RowFrom = 0;
		}

		/// <summary>
		/// decompressed tasks
		/// </summary>
		private static void DeCompress(Container1 m, NumThreads threads) {
			// Decompress all allocated blocks
			var tasks = new Task[threads.Threads];
			// Task i fills columns i, i + Threads, and so on, with blocks BlockCount + col, and
			// stops at the last column or the last listed block. col and tmpBlockCount are
			// declared in the loop body, so each task captures its own.
			for (var i = 0; i < tasks.Length; ++i) {
				int tmpBlockCount, col;
				var indexCopy = i;
				tasks[i] = Task.Factory.StartNew(() => {
					col = indexCopy;
					tmpBlockCount = m.UnCompressedBlocks.BlockCount;
					while (col < m.UnCompressedBlocks.UnCompressArray.Length &&
						tmpBlockCount < m.UnCompressedBlocks.BlockCountMax - indexCopy) {
						m.UnCompressedBlocks.Blocks[col] = m.CmpBlocks[col + m.UnCompressedBlocks.BlockCount];
						using (var ms = new MemoryStream(m.CmpArray, m.UnCompressedBlocks.Blocks[col].Start,
							m.UnCompressedBlocks.Blocks[col].Length, false)) {
							using (var gzs = new GZipStream(ms, CompressionMode.Decompress, false)) {
								BgzfStream.ReadFully(gzs, m.UnCompressedBlocks.UnCompressArray[col], 0,
									m.UnCompressedBlocks.Blocks[col].DecmpLen);
							}
						}
						col += threads.Threads;
						tmpBlockCount += threads.Threads;
					}
				});
			}
			Task.WaitAll(tasks);
		}

		private static void DeCompress0(Container1 m, int index = 0, int step = 1) {
			// Decompress all allocated blocks
			int tmpBlockCount, col;
			col = index;
			tmpBlockCount = m.UnCompressedBlocks.BlockCount;
			while (col < m.UnCompressedBlocks.UnCompressArray.Length &&
				tmpBlockCount < m.UnCompressedBlocks.BlockCountMax - index) {
				m.UnCompressedBlocks.Blocks[col] = m.CmpBlocks[col + m.UnCompressedBlocks.BlockCount];
				using (var ms = new MemoryStream(m.CmpArray, m.UnCompressedBlocks.Blocks[col].Start,
					m.UnCompressedBlocks.Blocks[col].Length, false)) {
					using (var gzs = new GZipStream(ms, CompressionMode.Decompress, false)) {
						BgzfStream.ReadFully(gzs, m.UnCompressedBlocks.UnCompressArray[col], 0,
							m.UnCompressedBlocks.Blocks[col].DecmpLen);
					}
				}
				col += step;
				tmpBlockCount += step;
			}
		}

		/// <summary>
		/// Validates origin and returns 0 without moving; positioning goes through BgzfSeek.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin) {
			switch (origin) {
				case SeekOrigin.Begin:
					break;
				case SeekOrigin.Current:
					break;
				case SeekOrigin.End:
					break;
				default:
					throw new ArgumentOutOfRangeException("origin", origin, null);
			}

			return 0;
		}

		/// <summary>
		/// locate offset in file and relative with origin
		/// </summary>
		/// <param name="offset">block position, Not accurate M->S</param>
		/// <param name="origin"><see cref="SeekOrigin"/>, only support:<see cref="SeekOrigin.Begin"/></param>
		public long BgzfSeek(long offset, SeekOrigin origin) {
			// Only the bits above the low 16 are used, so reading restarts at the start of the
			// compressed block. origin is validated, but the seek is always from the file start.
			_fs.Seek(offset >> 16, SeekOrigin.Begin);
			switch (origin) {
				case SeekOrigin.Begin:
					break;
				case SeekOrigin.Current:
					break;
				case SeekOrigin.End:
					break;
				default:
					throw new ArgumentOutOfRangeException("origin", origin, null);
			}
			// The old tail belongs to the previous position and must not prefix the new chunk.
			_truncatedBlock = new Block1(0, 0, 0L, 0);
			GetChunkMemory(_fs, ref _currentBunch, ref _truncatedBlock, _currentBunch.CmpArray.Length);
			DeCompress(_currentBunch, _threads);
			return 0;
		}

		public override void SetLength(long value) {
			_length = value;
		}

		public override void Write(byte[] buffer, int offset, int count) {
			using (var ms = new MemoryStream(buffer, 0, count, false)) {
				using (var gzs = new GZipStream(ms, CompressionMode.Compress, false)) {
					throw new NotSupportedException();
				}
			}
		}

		public override void Flush() {
			throw new NotSupportedException();
		}
	}
}
