/*
 * Guards a fixed-length array with one lock. Each indexed read or write takes it, ToArray copies
 * under it, and enumeration runs over that copy, so writes during a foreach don't show up in it.
 */
using System.Collections;
using System.Collections.Generic;

namespace BaseLibS.Data {
	/// <summary>
	/// A fixed-size array whose elements several threads can read and write at once.
	/// </summary>
	public class ThreadSafeArray<T> : IEnumerable<T> {
		private readonly T[] array;
		private readonly object locker = new object();

		public ThreadSafeArray(int length) {
			array = new T[length];
		}

		/// <summary>
		/// No lock needed: the array reference is readonly and its length never changes.
		/// </summary>
		public int Length => array.Length;

		public T this[int i] {
			get {
				lock (locker) {
					return array[i];
				}
			}
			set {
				lock (locker) {
					array[i] = value;
				}
			}
		}

		public T[] ToArray() {
			lock (locker) {
				return (T[]) array.Clone();
			}
		}

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>) ToArray()).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
