/*
 * Wraps a Cache and runs each ICache member under one lock, so an Add together with its eviction
 * of the oldest entry is one step. ContainsKey followed by the indexer takes two locks, and
 * another thread's Add can evict the key in between; TryGetValue is the one-step lookup.
 */
namespace BaseLibS.Data {
	/// <summary>
	/// A <see cref="Cache{TKey,TValue}"/> that several threads can use at once.
	/// </summary>
	public class ThreadSafeCache<TKey, TValue> : ICache<TKey, TValue> {
		private readonly Cache<TKey, TValue> cache = new Cache<TKey, TValue>();
		private readonly object locker = new object();

		public int MaxEntries {
			get {
				lock (locker) {
					return cache.MaxEntries;
				}
			}
			set {
				lock (locker) {
					cache.MaxEntries = value;
				}
			}
		}

		public int Count {
			get {
				lock (locker) {
					return cache.Count;
				}
			}
		}

		public bool ContainsKey(TKey key) {
			lock (locker) {
				return cache.ContainsKey(key);
			}
		}

		public bool TryGetValue(TKey key, out TValue value) {
			lock (locker) {
				return cache.TryGetValue(key, out value);
			}
		}

		public TValue this[TKey key] {
			get {
				lock (locker) {
					return cache[key];
				}
			}
		}

		public void Add(TKey key, TValue value) {
			lock (locker) {
				cache.Add(key, value);
			}
		}

		public void Clear() {
			lock (locker) {
				cache.Clear();
			}
		}
	}
}
