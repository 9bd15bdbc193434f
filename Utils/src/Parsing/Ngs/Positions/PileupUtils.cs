/*
 * Decodes the pileup text built by PileupPosition and counts how often each distinct base,
 * inserted sequence and deletion length occurs. A letter is a base. A '+' is followed by a decimal
 * length and that many inserted characters, and any other non-letter starts a deletion whose
 * decimal length follows. Each overload walks the string once, keeps values in first-seen order,
 * finds repeats by a linear search of what it has already found, and returns null rather than an
 * empty array when a kind never occurs.
 */
using System;
using System.Collections.Generic;

namespace Utils.Parsing.Ngs.Positions {
    public static class PileupUtils {
        /// <summary>
        /// Example: "AA+2GT-3A" gives bases A×3, insertion GT×1 and deletion 3×1.
        /// </summary>
        public static void Get(string s, out Element<char>[] valuesC, out Element<string>[] valuesS,
                               out Element<ushort>[] valuesU) {
            var listChar = new List<Element<char>>();
            var listString = new List<Element<string>>();
            var listUshort = new List<Element<ushort>>();

            for (int i = 0; i < s.Length;) {
                if (char.IsLetter(s[i])) {
                    bool found = false;
                    foreach (var x in listChar) {
                        if (x.Value != s[i]) continue;
                        x.Count++;
                        found = true;
                        break;
                    }
                    if (!found)
                        listChar.Add(new Element<char> {Value = s[i], Count = 1});
                    i++;
                }
                else {
                    int j;
                    // i is moved past the sign character here, so both branches read the number
                    // starting at i.
                    if (s[i++] == '+') {
                        // The length has at least one digit, so the scan starts one past it, and
                        // the inserted text begins right after the last digit.
                        j = i + 1;
                        while (j < s.Length && char.IsDigit(s[j])) j++;
                        var v = s.Substring(j, Convert.ToUInt16(s.Substring(i, j - i)));
                        i = j + v.Length;
                        bool found = false;
                        foreach (var y in listString) {
                            if (y.Value != v) continue;
                            y.Count++;
                            found = true;
                            break;
                        }
                        if (!found)
                            listString.Add(new Element<string> {Value = v, Count = 1});
                    }
                    else {
                        // Any non-letter other than '+' is taken as a deletion marker, so this
                        // branch parses its length.
                        j = i + 1;
                        while (j < s.Length && char.IsDigit(s[j])) j++;
                        var v = Convert.ToUInt16(s.Substring(i, j - i));
                        i = j;
                        bool found = false;
                        foreach (var x in listUshort) {
                            if (x.Value != v) continue;
                            x.Count++;
                            found = true;
                            break;
                        }
                        if (!found)
                            listUshort.Add(new Element<ushort> {Value = v, Count = 1});
                    }
                }
            }

            // A category with no entries comes back as null, so callers must check for null before
            // reading it.
            valuesC = listChar.Count == 0 ? null : listChar.ToArray();
            valuesS = listString.Count == 0 ? null : listString.ToArray();
            valuesU = listUshort.Count == 0 ? null : listUshort.ToArray();
        }

        /// <summary>
        /// Counts only bases, and steps over insertions and deletions without storing them.
        /// </summary>
        public static void Get(string s, out Element<char>[] values) {
            var list = new List<Element<char>>();

            for (int i = 0; i < s.Length;) {
                if (char.IsLetter(s[i])) {
                    bool found = false;
                    foreach (var x in list) {
                        if (x.Value != s[i]) continue;
                        x.Count++;
                        found = true;
                        break;
                    }
                    if (!found)
                        list.Add(new Element<char> {Value = s[i], Count = 1});
                    i++;
                }
                else {
                    if (s[i++] == '+') {
                        int j = i + 1;
                        while (j < s.Length && char.IsDigit(s[j])) j++;
                        // Moves past the digits and then past the inserted characters, so inserted
                        // letters are not counted as bases.
                        j += Convert.ToUInt16(s.Substring(i, j - i));
                        i = j;
                    }
                    else {
                        // i already sits past the '-', so the pre-increment steps over the first
                        // digit and the loop consumes any further digits.
                        while (++i < s.Length && char.IsDigit(s[i]))
                            ;
                    }
                }
            }
            values = list.Count == 0 ? null : list.ToArray();
        }

        /// <summary>
        /// Counts only deletion lengths, and skips every other character, including insertion
        /// digits and bases, one at a time.
        /// </summary>
        public static void Get(string s, out Element<ushort>[] values) {
            var list = new List<Element<ushort>>();

            for (int i = 0; i < s.Length;) {
                if (s[i++] == '-') {
                    int j = i + 1;
                    while (j < s.Length && char.IsDigit(s[j])) j++;
                    var v = Convert.ToUInt16(s.Substring(i, j - i));
                    i = j;
                    bool found = false;
                    foreach (var x in list) {
                        if (x.Value != v) continue;
                        x.Count++;
                        found = true;
                        break;
                    }
                    if (!found)
                        list.Add(new Element<ushort> {Value = v, Count = 1});
                }
            }

            values = list.Count == 0 ? null : list.ToArray();
        }

        /// <summary>
        /// Counts only inserted sequences, and skips every other character one at a time.
        /// </summary>
        public static void Get(string s, out Element<string>[] values) {
            var list = new List<Element<string>>();

            for (int i = 0; i < s.Length;) {
                if (s[i++] == '+') {
                    int j = i + 1;
                    while (j < s.Length && char.IsDigit(s[j])) j++;
                    var v = s.Substring(j, Convert.ToUInt16(s.Substring(i, j - i)));
                    i = j + v.Length;
                    bool found = false;
                    foreach (var x in list) {
                        if (x.Value != v) continue;
                        x.Count++;
                        found = true;
                        break;
                    }
                    if (!found)
                        list.Add(new Element<string> {Value = v, Count = 1});
                }
            }
            values = list.Count == 0 ? null : list.ToArray();
        }
    }
}
