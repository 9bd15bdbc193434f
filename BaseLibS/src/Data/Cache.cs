using System.Collections.Generic;

namespace BaseLibS.Data {
	/// <summary>
	/// A dictionary of at most <see cref="MaxEntries"/> entries: adding to a full cache removes the
	/// entry that was added first. Adding an existing key replaces its value. Not thread-safe
	/// (see <see cref="ThreadSafeCache{TKey,TValue}"/>).
	/// </summary>
	public class Cache<TKey, TValue> : ICache<TKey, TValue> {
		private readonly Dictionary<TKey, TValue> map = new Dictionary<TKey, TValue>();
		private readonly Queue<TKey> order = new Queue<TKey>();
		private int maxEntries = int.MaxValue;

		public int MaxEntries {
			get => maxEntries;
			set {
				maxEntries = value < 1 ? 1 : value;
				Trim();
			}
		}

		public int Count => map.Count;
		public IEnumerable<TKey> Keys => map.Keys;

		public bool ContainsKey(TKey key) => map.ContainsKey(key);

		public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);

		public TValue this[TKey key] => map[key];

		public void Add(TKey key, TValue value) {
			if (map.ContainsKey(key)) {
				map[key] = value;
				return;
			}
			map.Add(key, value);
			order.Enqueue(key);
			Trim();
		}

		public void Clear() {
			map.Clear();
			order.Clear();
		}

		/// <summary>
		/// Disposes the values that are disposable and empties the cache.
		/// </summary>
		public void Dispose() {
			foreach (TValue v in map.Values) {
				(v as System.IDisposable)?.Dispose();
			}
			Clear();
		}

		private void Trim() {
			while (map.Count > maxEntries && order.Count > 0) {
				map.Remove(order.Dequeue());
			}
		}
	}
}
