/*
 * Decodes the encoded pileup text built by PileupPosition into tallies of distinct bases,
 * insertion sequences and deletion lengths, each returned as Element arrays of value and
 * occurrence count. The combined Get walks the text once and fills all three tallies. The
 * single-kind overloads also walk the whole text but count only one kind, stepping over the
 * others. Every overload returns null, not an empty array, for a kind that never occurs, and
 * tallies keep the order of first appearance using linear searches.
 */
using System.Collections.Generic;

namespace Utils.Parser.Ngs.Positions
{
    public static class PileupUtils
    {
        /// <summary>
        /// Worked example: "A+2AC-3A" gives bases A×2, insertions "AC"×1 and deletions 3×1. Letters
        /// are counted one by one, and '+' reads a digit run as the length of the sequence after
        /// it. Any other non-letter character is read as the start of a deletion count.
        /// </summary>
        public static void Get(string s, out Element<char>[] valuesC, out Element<string>[] valuesS, out Element<ushort>[] valuesU)
        {
            List<Element<char>> valuesCLst = new List<Element<char>>();
            List<Element<string>> valuesSLst = new List<Element<string>>();
            List<Element<ushort>> valuesULst = new List<Element<ushort>>();
            int lengthEnd;
            for (int i = 0; i < s.Length; )
            {
                if (System.Char.IsLetter(s[i]))
                {
                    bool foundBase = false;
                    foreach (var item in valuesCLst)
                    {
                        if (item.Value == s[i])
                        {
                            item.Count++;
                            foundBase = true;
                            break;
                        }
                    }
                    if (!foundBase)
                        valuesCLst.Add(new Element<char> { Value = s[i], Count = 1 });
                    i++;
                }
                else
                {
                    // The index moves past the marker here, so i points at the first digit in both
                    // branches below.
                    if (s[i++] == '+')
                    {
                        // Starts one past the first digit, so the length is taken to have at least
                        // one digit; further digits extend it, e.g. "+12" followed by twelve
                        // bases.
                        lengthEnd = i + 1;
                        while (lengthEnd < s.Length && char.IsDigit(s[lengthEnd])) lengthEnd++;
                        var temp = s.Substring(lengthEnd, System.Convert.ToUInt16(s.Substring(i, lengthEnd - i)));
                        // Jumps past the inserted bases so they are not counted as ordinary bases.
                        i = lengthEnd + temp.Length;
                        bool foundInsertion = false;
                        foreach (var item in valuesSLst)
                        {
                            if (item.Value == temp)
                            {
                                item.Count++;
                                foundInsertion = true;
                                break;
                            }
                        }
                        if (!foundInsertion)
                            valuesSLst.Add(new Element<string> { Value = temp, Count = 1 });
                        // Skips the deletion branch that follows.
                        continue;
                    }
                    lengthEnd = i + 1;
                    while (lengthEnd < s.Length && char.IsDigit(s[lengthEnd])) lengthEnd++;
                    // ToUInt16 limits a deletion length to 65535; a larger digit run throws
                    // OverflowException.
                    var number = System.Convert.ToUInt16(s.Substring(i, lengthEnd - i));
                    i = lengthEnd;
                    bool foundDeletion = false;
                    foreach (var item in valuesULst)
                    {
                        if (item.Value == number)
                        {
                            item.Count++;
                            foundDeletion = true;
                            break;
                        }
                    }
                    if (!foundDeletion)
                        valuesULst.Add(new Element<ushort> { Value = number, Count = 1 });
                }
            }
            // Empty tallies become null, so callers must test each array before use.
            valuesC = valuesCLst.Count == 0 ? null : valuesCLst.ToArray();
            valuesS = valuesSLst.Count == 0 ? null : valuesSLst.ToArray();
            valuesU = valuesULst.Count == 0 ? null : valuesULst.ToArray();
        }

        /// <summary>
        /// Counts only bases; insertion bodies and deletion digits are stepped over so their
        /// letters are never tallied.
        /// </summary>
        public static void Get(string s, out Element<char>[] values)
        {
            List<Element<char>> valueList = new List<Element<char>>();
            int lengthEnd;
            for (int i = 0; i < s.Length; )
            {
                if (System.Char.IsLetter(s[i]))
                {
                    bool found = false;
                    foreach (var item in valueList)
                    {
                        if (item.Value == s[i])
                        {
                            item.Count++;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        valueList.Add(new Element<char> { Value = s[i], Count = 1 });
                    i++;
                }
                else
                {
                    if (s[i++] == '+')
                    {
                        lengthEnd = i + 1;
                        while (lengthEnd < s.Length && char.IsDigit(s[lengthEnd])) lengthEnd++;
                        // Adds the insertion length to the end of the digit run so i lands on the
                        // character after the inserted bases.
                        lengthEnd += System.Convert.ToUInt16(s.Substring(i, lengthEnd - i));
                        i = lengthEnd;
                        continue;
                    }
                    // i already sits on the first digit; the pre-increment steps over it and the
                    // loop steps over any further digits.
                    while (++i < s.Length && char.IsDigit(s[i]))
                    {
                    }
                }
            }
            values = valueList.Count == 0 ? null : valueList.ToArray();
        }

        /// <summary>
        /// Counts only deletion lengths; every other character is skipped one at a time, and
        /// insertion bases are not jumped over, so only '-' characters start a count.
        /// </summary>
        public static void Get(string s, out Element<ushort>[] values)
        {
            List<Element<ushort>> valuesList = new List<Element<ushort>>();
            int lengthEnd;
            for (int i = 0; i < s.Length; )
            {
                if (s[i++] == '-')
                {
                    lengthEnd = i + 1;
                    while (lengthEnd < s.Length && char.IsDigit(s[lengthEnd])) lengthEnd++;
                    var number = System.Convert.ToUInt16(s.Substring(i, lengthEnd - i));
                    i = lengthEnd;
                    bool found = false;
                    foreach (var item in valuesList)
                    {
                        if (item.Value == number)
                        {
                            item.Count++;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        valuesList.Add(new Element<ushort> { Value = number, Count = 1 });
                }
            }
            values = valuesList.Count == 0 ? null : valuesList.ToArray();
        }

        /// <summary>
        /// Counts only insertion sequences; other characters are skipped one at a time, while each
        /// insertion body is jumped over via its length prefix.
        /// </summary>
        public static void Get(string s, out Element<string>[] values)
        {
            List<Element<string>> valuesList = new List<Element<string>>();
            int lengthEnd;
            for (int i = 0; i < s.Length; )
            {
                if (s[i++] == '+')
                {
                    lengthEnd = i + 1;
                    while (lengthEnd < s.Length && char.IsDigit(s[lengthEnd])) lengthEnd++;
                    var temp = s.Substring(lengthEnd, System.Convert.ToUInt16(s.Substring(i, lengthEnd - i)));
                    i = lengthEnd+temp.Length;
                    bool found = false;
                    foreach (var item in valuesList)
                    {
                        if (item.Value == temp)
                        {
                            item.Count++;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        valuesList.Add(new Element<string> { Value = temp, Count = 1 });
                }
            }
            values = valuesList.Count == 0 ? null : valuesList.ToArray();
        }


    }

    /// <summary>
    /// A value and its occurrence count. Because Element is a class, the foreach loops above can
    /// raise Count on the instance stored in the list. Count is a ushort, so a tally tops out at
    /// 65535.
    /// </summary>
    public class Element<T>
    {
        public T Value;
        public ushort Count;

        public Element()
        { }
    }

    public class MultiElement<T>
    {
        public T Value;
        public ushort[] Counts;

        public MultiElement()
        { }
    }
}
