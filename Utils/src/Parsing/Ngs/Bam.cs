/*
 * Reads a BAM alignment stream from a BGZF-decompressed source and turns each record into a
 * caller-built object. The constructor checks the four-byte signature and then reads the header
 * from the same stream, so the enumerators start at whatever position the header read leaves.
 * GetAlignmentSe yields every record as it arrives. GetAlignment buffers reads by hashed name in
 * arrival order and yields mate pairs joined into one Alignment, or single-end reads alone. Both
 * enumerators are lazy and share the one stream, so only one should be walked at a time.
 */
namespace Utils.Parsing.Ngs
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;

	using Utils.Ngs;
	using Utils.Parsing.Bgzf;
	using Utils.Parsing.Ngs.Sam;

	public class Bam : IDisposable, INgsStream
	{
		public const string Extension = ".bam";
		
		#region Fields
		
		private readonly Head _head;

		private readonly BgzfStream _bgzfStream;

		#endregion
		
		#region Properties
		
		public IHead Head { get { return _head; } }
		
		public Stream Stream { get { return _bgzfStream; } }

		#endregion
		
		public Bam(BgzfStream bgzf)
		{
			// A null stream leaves both the head and the stream fields null instead of throwing.
			if (bgzf == null)
			{
				return;
			}
			_bgzfStream = bgzf;
			var magicBuffer = new byte[4];
			// The signature must be consumed before the header, because Head continues reading
			// from the current stream position.
			bgzf.Read(magicBuffer, 0, 4);
			if (!MagicSet.Bam.SequenceEqual(magicBuffer))
			{
				throw new Exception("BAM: It's not compressed BAM File");
			}
			_head = new Head(bgzf);
		}
		
		public IEnumerable<TRecordFormat> GetAlignmentSe<TRecordFormat>(Func<byte[], TRecordFormat> init, bool isThreadSafe = false) where TRecordFormat : Record4
		{
			// The flag only chooses whether the lazy iterator is wrapped in ThreadSafeEnumerable;
			// nothing is read until enumeration starts.
			return isThreadSafe
					   ? new ThreadSafeEnumerable<TRecordFormat>(GetAlignmentSeImpl(init))
					   : GetAlignmentSeImpl(init);
		}

		public IEnumerable<Alignment<TRecordFormat>> GetAlignment<TRecordFormat>(Func<byte[], TRecordFormat> init, bool isThreadSafe = false) where TRecordFormat : Record3
		{
			return isThreadSafe
					   ? new ThreadSafeEnumerable<Alignment<TRecordFormat>>(GetAlignmentImpl(init))
					   : GetAlignmentImpl(init);
		}

		/// <param name="onlinePercentReport"> Процент выполнения операции сортровки (0 - 100%)</param>
		public void Sort(string outputBamFile, int threads = 1, int maxMemoryPerThread = 1073741824, bool compressIntermediateFiles = false,
			bool sortByCoordinate = true, Action<Thread> registerThread = null, Action<string> onlineStringReport = null,
			Action<double> onlinePercentReport = null)
		{
			try
			{
				
			}
			catch (Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		#region Implementation

		/// <summary>
		/// Starting size of the record buffer; it is passed by ref, so GetBlock may hand back a
		/// different array.
		/// </summary>
		private static int ByteBufferLimit = 4096;

		private IEnumerable<TRecordFormat> GetAlignmentSeImpl<TRecordFormat>(Func<byte[], TRecordFormat> init)
			where TRecordFormat : Record4
		{
			var buffer = new byte[ByteBufferLimit];
			// The same array can reach init on every pass, so a record that keeps the array rather
			// than copying it may see it overwritten.
			while (RecordUtils.GetBlock(_bgzfStream, ref buffer) != 0)
			{
				yield return init(buffer);
			}
		}

		private IEnumerable<Alignment<TRecordFormat>> GetAlignmentImpl<TRecordFormat>(Func<byte[], TRecordFormat> init) where TRecordFormat : Record3
		{
			var buffer = new byte[ByteBufferLimit];
			// Each hashed name maps to its open alignments, and the queue keeps first-seen order
			// so output follows input order.
			var readsBufferDict = new Dictionary<int, List<Alignment<TRecordFormat>>>();
			int currentChrId = -1;
			var isAdded = false;
			var readsBufferQueue = new Queue<int>();
			while (RecordUtils.GetBlock(_bgzfStream, ref buffer) != 0)
			{
				var read = init(buffer);
				// Records with no reference are skipped.
				if (read.RefId == -1)
				{
					continue;
				}
				// A new reference flushes the buffer: finished pairs and single-end reads are
				// yielded in queue order, left mates still waiting for a partner are dropped, and
				// the dictionary is cleared.
				if (currentChrId != read.RefId)
				{
					currentChrId = read.RefId;
					while (readsBufferQueue.Any())
					{
						List<Alignment<TRecordFormat>> alignments;
						if (!readsBufferDict.TryGetValue(readsBufferQueue.Dequeue(), out alignments))
						{
							continue;
						}
						if (alignments[0].SeqL.Pnext != -1 && alignments[0].SeqR == null)
						{
							if (alignments.Count != 1)
							{
								alignments.RemoveAt(0);
							}
							continue;
						}
						yield return alignments[0];
						if (alignments.Count == 1)
						{
							continue;
						}
						alignments.RemoveAt(0);
					}
					readsBufferDict.Clear();
				}

				if (read.Pnext == -1)
				{
					// A single-end read is yielded at once only when nothing is buffered;
					// otherwise it is queued so it cannot overtake earlier open pairs.
					if (readsBufferQueue.Any())
					{
						readsBufferQueue.Enqueue(read.HashQname);
						List<Alignment<TRecordFormat>> alignments;
						if (readsBufferDict.TryGetValue(read.HashQname, out alignments))
						{
							alignments.Add(new Alignment<TRecordFormat>(read));
						}
						else
						{
							alignments = new List<Alignment<TRecordFormat>> { new Alignment<TRecordFormat>(read) };
							readsBufferDict.Add(read.HashQname, alignments);
						}
						
					}
					else
					{
						yield return new Alignment<TRecordFormat>(read);
					}
					continue;
				}

				// Mates more than 1,000,000 apart or on another reference are dropped; for example
				// Pos 500 and Pnext 1,200,000 differ by 1,199,500.
				if ((read.Pnext > read.Pos ? read.Pnext - read.Pos : read.Pos - read.Pnext) > 1000000 || read.Rnext != read.RefId)
				{
					continue;
				}
				
				List<Alignment<TRecordFormat>> alignments2;
				if (readsBufferDict.TryGetValue(read.HashQname, out alignments2))
				{
					if (read.Pos < read.Pnext)
					{
						alignments2.Add(new Alignment<TRecordFormat>(read));
						readsBufferQueue.Enqueue(read.HashQname);
					}
					else
					{
						isAdded = false;
						for (int i = 0; i < alignments2.Count; i++)
						{
							// A right mate fits an entry with no partner yet whose left read
							// points at this read's position and whose position this read points
							// back to.
							if (alignments2[i].SeqR != null || alignments2[i].SeqL.Pnext != read.Pos || alignments2[i].SeqL.Pos != read.Pnext)
							{
								continue;
							}
							isAdded = true;
							alignments2[i].SeqR = read;
							// If this name is not at the queue head, the completed pair stays
							// buffered until earlier entries resolve.
							if (readsBufferQueue.Peek() != read.HashQname)
							{
								break;
							}
							
							yield return alignments2[i];
							if (alignments2.Count == 1)
							{
								readsBufferDict.Remove(readsBufferQueue.Dequeue());
							}
							else
							{
								readsBufferQueue.Dequeue();
								alignments2.RemoveAt(i);
							}
							List<Alignment<TRecordFormat>> nextAlignments;
							// Once the head is emitted, following heads are drained while each has
							// a finished or single-end entry; the loop stops at the first head
							// that is still waiting.
							while (readsBufferQueue.Any() && readsBufferDict.TryGetValue(readsBufferQueue.Peek(), out nextAlignments))
							{
								isAdded = true;
								for (i = 0; i < nextAlignments.Count; i++)
								{
									if (nextAlignments[i].SeqL.Pnext != -1 && nextAlignments[i].SeqR == null)
									{
										continue;
									}
									isAdded = false;
									yield return nextAlignments[i];
									if (nextAlignments.Count == 1)
									{
										readsBufferDict.Remove(readsBufferQueue.Dequeue());
									}
									else
									{
										readsBufferQueue.Dequeue();
										nextAlignments.RemoveAt(i);
									}
									break;
								}
								if (isAdded)
								{
									break;
								}
							}
							isAdded = true;
							break;
						}

						// An unmatched read whose mate shares its position is kept as a new left
						// read; any other unmatched right read is dropped.
						if (isAdded || read.Pos != read.Pnext)
						{
							continue;
						}
						alignments2.Add(new Alignment<TRecordFormat>(read));
						readsBufferQueue.Enqueue(read.HashQname);
					}
				}
				else
				{
					// With no buffered entry, a read whose mate lies before it is dropped.
					if (read.Pos > read.Pnext)
					{
						continue;
					}
					readsBufferDict.Add(read.HashQname, new List<Alignment<TRecordFormat>> { new Alignment<TRecordFormat>(read) });
					readsBufferQueue.Enqueue(read.HashQname);
				}
			}
			// After the input ends, the remaining queue is flushed by the same rules as a
			// reference change.
			while (readsBufferQueue.Any())
			{
				List<Alignment<TRecordFormat>> alignments;
				if (!readsBufferDict.TryGetValue(readsBufferQueue.Dequeue(), out alignments))
				{
					continue;
				}
				if (alignments[0].SeqL.Pnext != -1 && alignments[0].SeqR == null)
				{
					if (alignments.Count != 1)
					{
						alignments.RemoveAt(0);
					}
					continue;
				}
				yield return alignments[0];
				if (alignments.Count == 1)
				{
					continue;
				}
				alignments.RemoveAt(0);
			}
		}

		#endregion
		#region IDisposable Members
		private bool _disposed;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool manual)
		{
			if (!_disposed)
			{
				// The stream is disposed whichever argument is passed, and only on the first call.
				if (_bgzfStream != null)
				{
					_bgzfStream.Dispose();
				}
				_disposed = true;
			}
		}

		~Bam()
		{
			Dispose(false);
		}

		#endregion
	}
}
