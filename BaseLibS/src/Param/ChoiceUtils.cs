using System;
using System.Collections.Generic;

namespace BaseLibS.Param {
	internal static class ChoiceUtils {
		/// <summary>
		/// Index of the item in values; an exact match first, else one that differs in case only.
		/// </summary>
		internal static int IndexOf(IList<string> values, string item) {
			item = item.Trim();
			for (int i = 0; i < values.Count; i++) {
				if (values[i] == item) {
					return i;
				}
			}
			for (int i = 0; i < values.Count; i++) {
				if (string.Equals(values[i], item, StringComparison.OrdinalIgnoreCase)) {
					return i;
				}
			}
			throw new ArgumentException("'" + item + "' is not one of the choices.");
		}

		internal static int[] IndicesOf(IList<string> values, string text, char separator) {
			List<int> result = new List<int>();
			foreach (string s in text.Split(new[] {separator}, StringSplitOptions.RemoveEmptyEntries)) {
				if (s.Trim().Length > 0) {
					result.Add(IndexOf(values, s));
				}
			}
			return result.ToArray();
		}
	}
}
