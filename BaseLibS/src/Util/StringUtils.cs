using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BaseLibS.Util {
	public static class StringUtils {
		/// <summary>
		/// Characters that break a line of a tab-separated table; <see cref="Replace(string, IEnumerable{string})"/>
		/// turns them into blanks.
		/// </summary>
		public static readonly string[] invalidR = {"\t", "\r\n", "\n", "\r"};

		/// <summary>
		/// The items as text (numbers in invariant culture), separated by the separator.
		/// </summary>
		public static string Concat<T>(string separator, IEnumerable<T> items) {
			if (items == null) {
				return null;
			}
			StringBuilder sb = new StringBuilder();
			bool first = true;
			foreach (T item in items) {
				if (!first) {
					sb.Append(separator);
				}
				first = false;
				sb.Append(ItemToString(item));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Two levels of lists: the inner lists are joined by the inner separator, these by the outer one.
		/// </summary>
		public static string Concat<T>(string outerSeparator, string innerSeparator, IEnumerable<IEnumerable<T>> items) {
			return items == null ? null : Concat(outerSeparator, items.Select(x => Concat(innerSeparator, x)));
		}

		private static string ItemToString(object item) {
			switch (item) {
				case null:
					return "";
				case double d:
					return Parser.ToString(d);
				case float f:
					return Parser.ToString(f);
				case IFormattable fo:
					return fo.ToString(null, CultureInfo.InvariantCulture);
				default:
					return item.ToString();
			}
		}

		/// <summary>
		/// The inverse of the two-level <see cref="Concat{T}(string, string, IEnumerable{IEnumerable{T}})"/>.
		/// An empty text gives no lists; an empty part gives an empty inner list. The text "null",
		/// which parameter files hold for an absent list, gives null.
		/// </summary>
		public static string[][] Split(char outerSeparator, char innerSeparator, string s) {
			if (s == "null") {
				return null;
			}
			if (string.IsNullOrEmpty(s)) {
				return new string[0][];
			}
			return s.Split(outerSeparator).Select(x => x.Length == 0 ? new string[0] : x.Split(innerSeparator)).ToArray();
		}

		/// <summary>
		/// Cuts the text into pieces of the given length (the last may be shorter).
		/// </summary>
		public static string[] Split(string s, int length) {
			List<string> result = new List<string>();
			for (int i = 0; i < s.Length; i += length) {
				result.Add(s.Substring(i, Math.Min(length, s.Length - i)));
			}
			return result.ToArray();
		}

		public static string Replace(string s, string oldValue, string newValue) {
			return s?.Replace(oldValue, newValue);
		}

		/// <summary>
		/// Replaces each occurrence of any of the given strings by a blank.
		/// </summary>
		public static string Replace(string s, IEnumerable<string> toReplace) {
			if (s == null) {
				return null;
			}
			foreach (string r in toReplace) {
				s = s.Replace(r, " ");
			}
			return s;
		}

		/// <summary>
		/// Replaces the characters that are not allowed in file names (on any system) by '_'.
		/// </summary>
		public static string ReplaceCharactersForFilename(string s) {
			char[] invalid = {'<', '>', ':', '"', '/', '\\', '|', '?', '*', ';', '\t', '\n', '\r'};
			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s) {
				sb.Append(c < 32 || invalid.Contains(c) ? '_' : c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Breaks a long text into lines of at most the given width, at blanks.
		/// </summary>
		public static string ReturnAtWhitespace(string s, int width = 70) {
			if (string.IsNullOrEmpty(s)) {
				return s;
			}
			StringBuilder result = new StringBuilder();
			foreach (string paragraph in s.Split('\n')) {
				if (result.Length > 0) {
					result.Append('\n');
				}
				int lineLength = 0;
				foreach (string word in paragraph.TrimEnd('\r').Split(' ')) {
					if (word.Length == 0) {
						continue;
					}
					if (lineLength > 0 && lineLength + 1 + word.Length > width) {
						result.Append('\n');
						lineLength = 0;
					} else if (lineLength > 0) {
						result.Append(' ');
						lineLength++;
					}
					result.Append(word);
					lineLength += word.Length;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// All start positions of the pattern in the text, overlapping ones included.
		/// </summary>
		public static int[] AllIndicesOf(this string s, string pattern) {
			List<int> result = new List<int>();
			if (string.IsNullOrEmpty(pattern)) {
				return result.ToArray();
			}
			int index = s.IndexOf(pattern, StringComparison.Ordinal);
			while (index >= 0) {
				result.Add(index);
				index = s.IndexOf(pattern, index + 1, StringComparison.Ordinal);
			}
			return result.ToArray();
		}

		public static string IntToStringLeadingZeroes(int x, int digits) {
			return x.ToString("D" + digits, CultureInfo.InvariantCulture);
		}

		public static string Repeat(char c, int n) {
			return n <= 0 ? "" : new string(c, n);
		}

		public static string RemoveWhitespace(string s) {
			return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
		}

		public static int GetCommonPrefixLength(IList<string> s) {
			if (s.Count == 0) {
				return 0;
			}
			int len = s.Min(x => x.Length);
			for (int i = 0; i < len; i++) {
				char c = s[0][i];
				if (s.Any(x => x[i] != c)) {
					return i;
				}
			}
			return len;
		}

		public static int GetCommonSuffixLength(IList<string> s) {
			if (s.Count == 0) {
				return 0;
			}
			int len = s.Min(x => x.Length);
			for (int i = 0; i < len; i++) {
				char c = s[0][s[0].Length - 1 - i];
				if (s.Any(x => x[x.Length - 1 - i] != c)) {
					return i;
				}
			}
			return len;
		}

		/// <summary>
		/// Each item in double quotes, separated by commas.
		/// </summary>
		public static string JoinQuotedCsv(IEnumerable<string> items) {
			return string.Join(",", items.Select(x => "\"" + (x ?? "").Replace("\"", "\"\"") + "\""));
		}

		/// <summary>
		/// The inverse of <see cref="JoinQuotedCsv"/>: splits at commas outside double quotes and
		/// removes the quotes ("" inside quotes stands for one quote).
		/// </summary>
		public static string[] SplitQuotedCsv(string s) {
			List<string> result = new List<string>();
			if (string.IsNullOrEmpty(s)) {
				return result.ToArray();
			}
			StringBuilder current = new StringBuilder();
			bool inQuotes = false;
			for (int i = 0; i < s.Length; i++) {
				char c = s[i];
				if (inQuotes) {
					if (c == '"' && i + 1 < s.Length && s[i + 1] == '"') {
						current.Append('"');
						i++;
					} else if (c == '"') {
						inQuotes = false;
					} else {
						current.Append(c);
					}
				} else if (c == '"') {
					inQuotes = true;
				} else if (c == ',') {
					result.Add(current.ToString());
					current.Clear();
				} else {
					current.Append(c);
				}
			}
			result.Add(current.ToString());
			return result.ToArray();
		}

		/// <summary>
		/// The entries of a dictionary (such as Exception.Data), one "key: value" per line.
		/// </summary>
		public static string ToString(IDictionary data) {
			if (data == null) {
				return "";
			}
			StringBuilder sb = new StringBuilder();
			foreach (DictionaryEntry e in data) {
				sb.Append(e.Key).Append(": ").Append(e.Value).Append('\n');
			}
			return sb.ToString();
		}
	}
}
