/*
 * Accumulates every pileup event seen at one position in a single encoded string and decodes it on
 * demand into counted values. Bases are appended as raw characters, insertions as '+' followed by
 * their length and bases, and deletions as '-' followed by a count. The Get overloads hand the
 * current text to PileupUtils. Write and the BinaryReader constructor round-trip the text as one
 * length-prefixed string.
 */
using System;
using System.Text;

namespace Utils.Parser.Ngs.Positions
{
    public class PileupPosition: IPosition
    {
        /// <summary>
        /// Encoded event text; decoded counts are never cached, so each Get parses the whole text
        /// again.
        /// </summary>
        internal readonly StringBuilder SequenceBases;
        

        public PileupPosition()
        {
            SequenceBases = new StringBuilder();
        }

        public PileupPosition(string s)
        {
            SequenceBases = new StringBuilder(s);
        }

        public PileupPosition(System.IO.BinaryReader br)
        {
            // Reads the single string that Write emits, so the two must stay paired.
            SequenceBases = new StringBuilder(br.ReadString());
        }

        public void Add(char c)
        {
            SequenceBases.Append(c);
        }

        public void Add(string s)
        {
            // The length prefix tells the parser where the inserted bases end even though they are
            // letters too, e.g. Add("AC") appends "+2AC".
            SequenceBases.Append(String.Format("+{0}{1}", s.Length, s));
        }

        public void Add(ushort d)
        {
            // No terminator follows the count; the parser stops at the first non-digit, e.g.
            // Add(3) appends "-3".
            SequenceBases.Append(String.Format("-{0}", d));
        }

        public void Get(out Element<char>[] c, out Element<string>[] s, out Element<ushort>[] u)
        {
            PileupUtils.Get(SequenceBases.ToString(), out c, out s, out u);
        }

        public void Get(out Element<char>[] values)
        {
            PileupUtils.Get(SequenceBases.ToString(), out values);
        }

        public void Get(out Element<string>[] values)
        {
            PileupUtils.Get(SequenceBases.ToString(), out values);
        }

        public void Get(out Element<ushort>[] values)
        {
            PileupUtils.Get(SequenceBases.ToString(), out values);
        }

        public int Size
        {
            // Length of the encoded text, not the number of events: "A+2AC-3" gives 7 for three
            // events.
            get { return SequenceBases.Length; }
        }

        public void Write(System.IO.BinaryWriter bw)
        {
            bw.Write(SequenceBases.ToString());
        }
    }
}
