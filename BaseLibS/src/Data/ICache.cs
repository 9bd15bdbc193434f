namespace BaseLibS.Data {
	/// <summary>
	/// A dictionary of bounded size that forgets the oldest entries.
	/// </summary>
	public interface ICache<TKey, TValue> {
		int MaxEntries { get; set; }
		int Count { get; }
		bool ContainsKey(TKey key);
		bool TryGetValue(TKey key, out TValue value);
		TValue this[TKey key] { get; }
		void Add(TKey key, TValue value);
		void Clear();
	}
}
