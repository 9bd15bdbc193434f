/*
 * Wraps an array (null becomes empty) and gives it value equality. Equals compares lengths and
 * then the items pairwise with the default comparer; GetHashCode folds the item hashes in the same
 * order, so equal arrays hash alike. The hash is computed from the items on each call, so items
 * reached through Array must not change while the instance is a key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BaseLibS.Data {
	/// <summary>
	/// An array that equals another one with the same items in the same order, so that it can be a
	/// dictionary key or set member.
	/// </summary>
	[Serializable]
	public class EquatableArray<T> : IEquatable<EquatableArray<T>>, IEnumerable<T> {
		private readonly T[] array;

		public EquatableArray(T[] array) {
			this.array = array ?? new T[0];
		}

		public int Length => array.Length;
		public T this[int i] => array[i];
		public T[] Array => array;

		public bool Equals(EquatableArray<T> other) {
			if (ReferenceEquals(other, null)) {
				return false;
			}
			if (ReferenceEquals(this, other)) {
				return true;
			}
			if (array.Length != other.array.Length) {
				return false;
			}
			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			for (int i = 0; i < array.Length; i++) {
				if (!comparer.Equals(array[i], other.array[i])) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Any object that is not an EquatableArray of the same T becomes null here and compares
		/// unequal.
		/// </summary>
		public override bool Equals(object obj) => Equals(obj as EquatableArray<T>);

		public override int GetHashCode() {
			unchecked {
				int hash = 17;
				EqualityComparer<T> comparer = EqualityComparer<T>.Default;
				foreach (T item in array) {
					// Null items count as 0. For int items 1, 2: (17*31+1)*31+2 = 16370.
					hash = hash * 31 + (item == null ? 0 : comparer.GetHashCode(item));
				}
				return hash;
			}
		}

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>) array).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Items joined by commas, without brackets.
		/// </summary>
		public override string ToString() => string.Join(",", array);
	}
}
