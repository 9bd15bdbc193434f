using System;
using System.Collections.Generic;

namespace Utils.Ngs.Alignment
{
    /// <summary>
    /// CIGAR of a BAM record. The binary form holds one little-endian uint per operation:
    /// length &lt;&lt; 4 | op, op indexing "MIDNSHP=X".
    /// </summary>
    public class Cigar
    {
        public const string Ops = "MIDNSHP=X";

        public char[] Types { get; }
        public int[] Values { get; }

        public Cigar(byte[] cigarB)
        {
            var n = cigarB.Length >> 2;
            Types = new char[n];
            Values = new int[n];
            for (var i = 0; i < n; i++)
            {
                var u = BitConverter.ToUInt32(cigarB, i << 2);
                Types[i] = Ops[(int)(u & 15)];
                Values[i] = (int)(u >> 4);
            }
        }

        /// <summary>
        /// Reference-level form for walking exon blocks: consecutive M, D, = and X operations are
        /// merged into one 'M' block, N (intron) operations are kept, and operations that do not
        /// consume the reference (I, S, H, P) are dropped. With forward false the operations are
        /// listed from the read's end.
        /// </summary>
        public Cigar(byte[] cigarB, bool forward)
        {
            var full = new Cigar(cigarB);
            var types = new List<char>();
            var values = new List<int>();
            for (var i = 0; i < full.Types.Length; i++)
            {
                switch (full.Types[i])
                {
                    case 'M':
                    case 'D':
                    case '=':
                    case 'X':
                        if (types.Count > 0 && types[types.Count - 1] == 'M') values[values.Count - 1] += full.Values[i];
                        else
                        {
                            types.Add('M');
                            values.Add(full.Values[i]);
                        }
                        break;
                    case 'N':
                        types.Add('N');
                        values.Add(full.Values[i]);
                        break;
                }
            }
            if (!forward)
            {
                types.Reverse();
                values.Reverse();
            }
            Types = types.ToArray();
            Values = values.ToArray();
        }

        /// <summary>
        /// Reference bases covered: the sum of M, D, N, = and X lengths.
        /// </summary>
        public static int GetTemplateLen(byte[] cigarB)
        {
            var len = 0;
            for (var i = 0; i + 3 < cigarB.Length; i += 4)
            {
                var u = BitConverter.ToUInt32(cigarB, i);
                switch (Ops[(int)(u & 15)])
                {
                    case 'M':
                    case 'D':
                    case 'N':
                    case '=':
                    case 'X':
                        len += (int)(u >> 4);
                        break;
                }
            }
            return len;
        }

        /// <summary>
        /// Read bases covered: the sum of M, I, S, = and X lengths.
        /// </summary>
        public static int GetReadLen(byte[] cigarB)
        {
            var len = 0;
            for (var i = 0; i + 3 < cigarB.Length; i += 4)
            {
                var u = BitConverter.ToUInt32(cigarB, i);
                switch (Ops[(int)(u & 15)])
                {
                    case 'M':
                    case 'I':
                    case 'S':
                    case '=':
                    case 'X':
                        len += (int)(u >> 4);
                        break;
                }
            }
            return len;
        }

        /// <summary>
        /// Binary form of a SAM CIGAR string such as "10M2I5M". "*" gives no operations.
        /// </summary>
        public static byte[] GetBytes(string cigar)
        {
            var result = new List<byte>();
            if (cigar == "*") return result.ToArray();
            uint len = 0;
            foreach (var c in cigar)
            {
                if (c >= '0' && c <= '9')
                {
                    len = len * 10 + (uint)(c - '0');
                    continue;
                }
                var op = Ops.IndexOf(c);
                if (op < 0) throw new FormatException("SAM: invalid CIGAR operation '" + c + "'");
                result.AddRange(BitConverter.GetBytes(len << 4 | (uint)op));
                len = 0;
            }
            return result.ToArray();
        }
    }
}
