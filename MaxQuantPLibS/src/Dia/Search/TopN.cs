/*
 * Keeps the N highest-scoring items added so far in a list sorted lowest score first, and
 * enumerates them highest score first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Dia.Search {
	public class TopN<T>: IEnumerable<T> {
		private readonly SortedList<double, T> _matches;

		public int N { get; }

		public int Count => _matches.Count;

		public TopN(int n) {
			N = n;
			_matches = new SortedList<double, T>(n, new DuplicateComparer<double>());
		}

		public TopN(int n, IEnumerable<T> elements, Func<T, double> getElementScore): this(n) {

			foreach (var element in elements) {
				Add(getElementScore(element), element);
			}
		}

		public bool Add(double score, T match) {
			if (_matches.Count < N) {
				_matches.Add(score, match);
				return true;
			}
			// When full, a new item replaces the lowest kept one (index 0) only if its score is
			// strictly greater, so a tie with the lowest is rejected.
			if (score > _matches.First().Key) {
				_matches.Add(score, match);
				_matches.RemoveAt(0);
				return true;
			}
			return false;
		}

		public IEnumerator<T> GetEnumerator() => _matches.Values.Reverse().GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public class DuplicateComparer<TKey> : IComparer<TKey> where TKey : IComparable {
			public int Compare(TKey x, TKey y) {
				var comparison = x.CompareTo(y);
				// Treating equal keys as greater lets SortedList store duplicate scores instead of
				// throwing.
				if (comparison == 0) {
					comparison = 1;
				}
				return comparison;
			}
		}
	}
}
