/*
 * Wraps a dictionary that maps a reference position to the observations recorded there, and
 * exposes it through dictionary-style members. The three typed Add overloads (base, inserted
 * sequence, deletion length) are left to subclasses, which use the same D field directly.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utils.Parsing.Ngs.Positions {
    public abstract class Positions : IPositions {
        /// <summary>
        /// Shared with subclasses such as PileupPositions, which look up and insert entries here.
        /// </summary>
        internal Dictionary<int, IPosition> D = new Dictionary<int, IPosition>();


        public IEnumerator<KeyValuePair<int, IPosition>> GetEnumerator() {
            return D.GetEnumerator();
        }


        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        /// <summary>
        /// Adding a position that already exists throws, as Dictionary.Add does, instead of
        /// replacing it.
        /// </summary>
        public void Add(KeyValuePair<int, IPosition> item) {
            D.Add(item.Key, item.Value);
        }

        public void Clear() {
            D.Clear();
        }

        public bool Contains(KeyValuePair<int, IPosition> item) {
            return D.Contains(item);
        }

        /// <summary>
        /// Copies in the dictionary's enumeration order, and the caller's array must have room for
        /// Count entries from arrayIndex on.
        /// </summary>
        public void CopyTo(KeyValuePair<int, IPosition>[] array, int arrayIndex) {
            foreach (var x in D) array[arrayIndex++] = x;
        }

        /// <summary>
        /// Removes by key only and does not compare the value in item.
        /// </summary>
        public bool Remove(KeyValuePair<int, IPosition> item) {
            return D.Remove(item.Key);
        }

        public int Count {
            get { return D.Count; }
        }

        public bool IsReadOnly {
            get { return false; }
        }


        public bool ContainsKey(int key) {
            return D.ContainsKey(key);
        }

        public void Add(int key, IPosition value) {
            D.Add(key, value);
        }

        public bool Remove(int key) {
            return D.Remove(key);
        }

        public bool TryGetValue(int key, out IPosition value) {
            return D.TryGetValue(key, out value);
        }

        public ICollection<int> Keys {
            get { return D.Keys; }
        }

        public ICollection<IPosition> Values {
            get { return D.Values; }
        }

        /// <summary>
        /// Reading a missing position gives null instead of throwing, and setting a position
        /// replaces any entry already there.
        /// </summary>
        public IPosition this[int key] {
            get { IPosition value; return D.TryGetValue(key, out value) ? value : null; }
            set { D[key] = value; }
        }

        public abstract void Add(int key, char value);
        public abstract void Add(int key, string value);
        public abstract void Add(int key, ushort value);
    }
}
