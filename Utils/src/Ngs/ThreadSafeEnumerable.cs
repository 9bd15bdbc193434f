using System.Collections;
using System.Collections.Generic;

namespace Utils.Ngs
{
    /// <summary>
    /// Wraps a sequence so that several threads can draw from it at the same time. All
    /// enumerators share the one underlying enumerator; each item goes to exactly one of them.
    /// </summary>
    public class ThreadSafeEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerator<T> source;
        private readonly object locker = new object();

        public ThreadSafeEnumerable(IEnumerable<T> source)
        {
            this.source = source.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            while (true)
            {
                T item;
                lock (locker)
                {
                    if (!source.MoveNext()) yield break;
                    item = source.Current;
                }
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
