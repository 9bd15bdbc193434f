using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utils.Ngs;
using Utils.Parser.Bgzf;
using Utils.Parser.Ngs.Sam;

namespace Utils.Parser.Ngs {
    /// <summary>
    /// Оболочка для работы с выравниваниями, лежащими в файлах BAM-формата.
    /// </summary>
    public class Bam : IDisposable, INgsStream {
        /// <summary>
        /// Поток чтения и записи BGZF-файла.
        /// </summary>
        private readonly BgzfStream _bgzfStream;

        /// <summary>
        /// Объект, содержащий заголовки SAM, лежащие в начале файла и описывающие само выравнивание и референсные последовательности на которые походят прочитанные фрагменты.
        /// </summary>
        private readonly Head _head;

        /// <summary>
        /// Был ли данный объект уже освобождён методом Dispose.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Расширение, добавляемое к файлам bam-формата.
        /// </summary>
        public const string Extension = ".bam";
        /// <summary>
        /// Лимит размера одного блока, необходимого для чтения одной выравненной последовательности
        /// </summary>
        private static int ByteBufferLimit = 4096;

        /// <summary>
        /// Объект, содержащий заголовки SAM, лежащие в начале файла и описывающие само выравнивание и референсные последовательности на которые походят прочитанные фрагменты.
        /// </summary>
        /// <see cref="sam"/>
        /// <seealso cref="Head"/>
        public IHead Head => _head;

        /// <summary>
        /// Поток чтения и записи BGZF-файла.
        /// </summary>
        public Stream Stream => _bgzfStream;

        /// <summary>
        /// Создает объект Bam, инкапсулирующий в себя работу с BAM-файлом, в который записано выравнивание.
        /// </summary>
        /// <param name="bgzf">Поток BGZF-файла.</param>
        public Bam(BgzfStream bgzf) {
            if (bgzf == null)
                return;

            _bgzfStream = bgzf;

            // The first four bytes must equal the BAM signature. Reading them leaves the stream
            // positioned at the header for Head.
            var magic = new byte[4];
            bgzf.Read(magic, 0, 4);
            if (!MagicSet.Bam.SequenceEqual(magic))
                throw new Exception("BAM: It's not compressed BAM File");
            
            _head = new Head(bgzf);
        }

        /// <summary>
        /// Inplace-конвертор Bam в конкретный Record-формат.
        /// </summary>
        /// <typeparam name="TRecordFormat">Конечный формат выравнивания.</typeparam>
        /// <param name="init">Метод, конвертирующий набор байт в конечный формат.</param>
        /// <param name="isThreadSafe"></param>
        /// <returns>Коллекция конкретных форматов Record</returns>
        /// <seealso cref="BamToSam"/>
        /// <seealso cref="BamToBed"/>
        public IEnumerable<TRecordFormat> GetAlignmentSe<TRecordFormat>(Func<byte[], TRecordFormat> init, bool isThreadSafe = false) where TRecordFormat : Record4 {
            // Nothing is read here. The stream is consumed when the result is enumerated, and only
            // one enumeration can progress through it.
            return !isThreadSafe ? GetAlignmentSeImpl(init) : new ThreadSafeEnumerable<TRecordFormat>(GetAlignmentSeImpl(init));
        }

        /// <summary>
        /// Inplace-конвертор Bam в Alignment на основе конкретного формата Record.
        /// </summary>
        /// <typeparam name="TRecordFormat">Конечный формат выравнивания.</typeparam>
        /// <param name="init">Метод, конвертирующий набор байт в конечный формат.</param>
        /// <param name="isThreadSafe"></param>
        /// <returns>Структура типа Alignment</returns>
        /// <seealso cref="BamToBed"/>
        /// <seealso cref="BamToSam1"/>
        public IEnumerable<Alignment<TRecordFormat>> GetAlignment<TRecordFormat>(Func<byte[], TRecordFormat> init, bool isThreadSafe = false) where TRecordFormat : Record3 {
            return !isThreadSafe ? GetAlignmentImpl(init) : new ThreadSafeEnumerable<Alignment<TRecordFormat>>(GetAlignmentImpl(init));
        }

        /// <summary>
        /// Отсортировать Bam файл по координатам с диска
        /// </summary>
        /// <param name="outputBamFile">Файл на выходе</param>
        /// <param name="threads">Количество процессов</param>
        /// <param name="maxMemoryPerThread">Допустимое количество памяти, выделенное под сортировку записей из файла</param>
        /// <param name="compressIntermediateFiles">Сжимать промежуточные файлы</param>
        /// <param name="sortByCoordinate">Поддерживается только true</param>
        /// <param name="registerThread">Пример InvokeIfNecessary</param>
        /// <param name="onlineStringReport">Пример InvokeIfNecessary</param>
        /// <param name="onlinePercentReport">Пример InvokeIfNecessary</param>
        public void Sort(string outputBamFile, int threads = 1, int maxMemoryPerThread = 1 << 30, bool compressIntermediateFiles = false, bool sortByCoordinate = true, Action<Thread> registerThread = null, Action<string> onlineStringReport = null, Action<double> onlinePercentReport = null) {
            try {
            } catch (Exception exc) {
                throw new Exception(exc.ToString());
            }
        }

        /// <summary>
        /// One buffer is shared across iterations and passed by ref so GetBlock can replace it. The
        /// array given to init may be overwritten by the next read.
        /// </summary>
        private IEnumerable<TRecordFormat> GetAlignmentSeImpl<TRecordFormat>(Func<byte[], TRecordFormat> init) where TRecordFormat : Record4 {
            var buffer = new byte[ByteBufferLimit];
            // Enumeration stops when GetBlock returns 0.
            while (RecordUtils.GetBlock(_bgzfStream, ref buffer) != 0) {
                yield return init(buffer);
            }
        }

        /// <summary>
        /// Pairs mates that lie on the same reference. Pending alignments are keyed by HashQname,
        /// and the queue keeps names in arrival order so output follows input order. Reads are
        /// consumed lazily as the caller enumerates.
        /// </summary>
        private IEnumerable<Alignment<TRecordFormat>> GetAlignmentImpl<TRecordFormat>(Func<byte[], TRecordFormat> init) where TRecordFormat : Record3 {
            var buffer = new byte[ByteBufferLimit];
            var readsBufferDict = new Dictionary<int, List<Alignment<TRecordFormat>>>();

            var currentChrId = -1;
            var isAdded = false;

            var readsBufferQueue = new Queue<int>();
            List<Alignment<TRecordFormat>> alignments;

            while (RecordUtils.GetBlock(_bgzfStream, ref buffer) != 0) {
                var read = init(buffer);

                // Reads with RefId -1 are skipped and never reach the output.
                if (read.RefId == -1) continue;
                if (currentChrId != read.RefId) {
                    currentChrId = read.RefId;
                    while (readsBufferQueue.Any()) {
                        if (!readsBufferDict.TryGetValue(readsBufferQueue.Dequeue(), out alignments)) continue;
                        // A left half whose mate never arrived is dropped at flush, not emitted.
                        // Unpaired reads (Pnext -1) are always emitted.
                        if (alignments[0].SeqL.Pnext != -1 && alignments[0].SeqR == null) {
                            if (alignments.Count != 1) {
                                alignments.RemoveAt(0);
                            }
                            continue;
                        }
                        yield return alignments[0];
                        if (alignments.Count != 1) {
                            alignments.RemoveAt(0);
                        }
                    }
                    readsBufferDict.Clear();
                }

                if (read.Pnext == -1) {
                    // A read without a mate is queued while anything is buffered, so it is not
                    // emitted ahead of earlier reads.
                    if (readsBufferQueue.Any()) {
                        readsBufferQueue.Enqueue(read.HashQname);
                        if (readsBufferDict.TryGetValue(read.HashQname, out alignments)) {
                            alignments.Add(new Alignment<TRecordFormat>(read));
                        } else {
                            alignments = new List<Alignment<TRecordFormat>>{new Alignment<TRecordFormat>(read)};
                            readsBufferDict.Add(read.HashQname, alignments);
                        }
                    } else {
                        yield return new Alignment<TRecordFormat>(read);
                    }
                } else {
                    // Absolute mate distance, e.g. Pos 500 and Pnext 200 give 300.
                    var dist = read.Pnext > read.Pos ? read.Pnext - read.Pos : read.Pos - read.Pnext;

                    // Mates more than 1000000 apart or on another reference are skipped entirely,
                    // so neither half is ever emitted.
                    if (dist > 1000000 || read.Rnext != read.RefId) continue;
                    if (readsBufferDict.TryGetValue(read.HashQname, out alignments)) {
                        // The earlier mate becomes the left half of a new alignment and waits for
                        // its partner.
                        if (read.Pos < read.Pnext) {
                            alignments.Add(new Alignment<TRecordFormat>(read));
                            readsBufferQueue.Enqueue(read.HashQname);
                        } else {
                            isAdded = false;

                            for (var i = 0; i < alignments.Count; i++) {
                                // The right half only fills an alignment that has no right half
                                // yet and whose positions cross-match this read.
                                if (alignments[i].SeqR == null && alignments[i].SeqL.Pnext == read.Pos && alignments[i].SeqL.Pos == read.Pnext) {
                                    alignments[i].SeqR = read;
                                    isAdded = true;

                                    // An alignment is emitted only when its name heads the queue.
                                    // Otherwise it stays completed in the dictionary and is
                                    // emitted later.
                                    if (readsBufferQueue.Peek() != read.HashQname) break;
                                    yield return alignments[i];
                                    if (alignments.Count != 1) {
                                        readsBufferQueue.Dequeue();
                                        alignments.RemoveAt(i);
                                    } else {
                                        readsBufferDict.Remove(readsBufferQueue.Dequeue());
                                    }

                                    List<Alignment<TRecordFormat>> queuedAlignments;
                                    while (readsBufferQueue.Any() && readsBufferDict.TryGetValue(readsBufferQueue.Peek(), out queuedAlignments)) {
                                        isAdded = true;
                                        for (var j = 0; j < queuedAlignments.Count; j++) {
                                            if (queuedAlignments[j].SeqL.Pnext == -1 || queuedAlignments[j].SeqR != null) {
                                                isAdded = false;
                                                yield return queuedAlignments[j];
                                                if (queuedAlignments.Count != 1) {
                                                    readsBufferQueue.Dequeue();
                                                    queuedAlignments.RemoveAt(j);
                                                } else {
                                                    readsBufferDict.Remove(readsBufferQueue.Dequeue());
                                                }
                                                break;
                                            }
                                        }
                                        if (isAdded) break;
                                    }
                                    isAdded = true;
                                    break;
                                }
                            }
                            // With both mates at the same position, the first one to arrive finds
                            // no match and becomes the left half.
                            if (!isAdded && read.Pos == read.Pnext) {
                                alignments.Add(new Alignment<TRecordFormat>(read));
                                readsBufferQueue.Enqueue(read.HashQname);
                            }
                        }
                    } else {
                        // The later mate arrived without a buffered left half, so it is skipped.
                        if (read.Pos > read.Pnext)
                            continue;

                        readsBufferDict.Add(read.HashQname, new List<Alignment<TRecordFormat>> { new Alignment<TRecordFormat>(read) });
                        readsBufferQueue.Enqueue(read.HashQname);
                    }
                }
            }
            // End of stream flushes what remains under the same rules as a change of reference.
            while (readsBufferQueue.Any()) {
                if (!readsBufferDict.TryGetValue(readsBufferQueue.Dequeue(), out alignments)) continue;
                if (alignments[0].SeqL.Pnext != -1 && alignments[0].SeqR == null) {
                    if (alignments.Count != 1) {
                        alignments.RemoveAt(0);
                    }
                    continue;
                }
                yield return alignments[0];
                if (alignments.Count != 1) {
                    alignments.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Освобождение занятых ресурсов.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Освобождение занятых ресурсов.
        /// </summary>
        /// <param name="manual">Освобождать ли ресурсы, управляемые пользовательским кодом.</param>
        public void Dispose(bool manual) {
            // Repeated calls are ignored, so the stream is disposed at most once.
            if (_disposed)
                return;

            _bgzfStream?.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// Деструктор.
        /// </summary>
        ~Bam() {
            Dispose(false);
        }
    }
}
