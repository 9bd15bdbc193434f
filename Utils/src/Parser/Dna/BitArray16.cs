/*
 * Holds a symbol sequence as 4-bit codes, 16 per ulong, with symbol k in bits 4*(k%16) of word
 * k/16. Text is encoded through Parameters.C2B and decoded through B2C, and records are read and
 * written in the layout BitArrayUtils defines. Slices come either straight from a stream, without
 * loading the whole record, or from memory through the range indexer; both put the first wanted
 * symbol at bit 0.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parser.Dna
{
    public class BitArray16 : IBitArray
    {
        private readonly Parameters _param;
        private readonly long _length;
        private readonly ulong[] _array;

        public long Length => _length;

        public BitArray16(BinaryReader br)
        {
            BitArrayUtils.Read(br, out _param, out _length, out _array);
        }

        public BitArray16(ulong[] array, long length, Parameters parameters)
        {
            _array = array;
            _length = length;
            _param = parameters;
        }

        public BitArray16(BinaryReader br, long index, long length)
        {
            BitArrayUtils.Read(br, out _param, out _length);
            // A request past the stored end is cut to the symbols from index to the end.
            _length = length + index > _length ? _length - index : length;

            var f = (int) (index >> 4);
            var l = (int) ((index + _length) >> 4);
            var b0 = (byte) (index & 15);
            var e0 = (byte) ((index + _length) & 15);
            _array = new ulong[((_length - 1) >> 4) + 1];
            // The header read leaves the stream at the first packed word, so skipping f words
            // means f*8 bytes from the current position.
            br.BaseStream.Seek(f << 3, SeekOrigin.Current);
            if (f == l)
            {
                _array[0] = br.ReadUInt64() >> (b0 << 2);
                return;
            }
            l -= f;
            f = 0;
            if (b0 == 0)
            {
                while (f < l)
                {
                    _array[f++] = br.ReadUInt64();
                }
                if (e0 != 0) _array[f] = br.ReadUInt64();
            }
            else
            {
                // Unaligned start: each output word joins the upper part of one stored word with
                // the lower part of the next. Example index 5, length 20: t0 is 20 and t1 is 44,
                // word 0 gives symbols 5..15 and word 1 supplies 16..20 above them.
                var tmp = br.ReadUInt64();
                var t0 = b0 << 2;
                var t1 = 64 - t0;
                _array[f] = tmp >> t0;
                while (++f < l)
                {
                    tmp = br.ReadUInt64();
                    _array[f - 1] |= tmp << t1;
                    _array[f] = tmp >> t0;
                }
                if (e0 == 0) return;
                tmp = br.ReadUInt64();
                _array[f - 1] |= tmp << t1;
                // With that example e0 is 9 and b0 is 5, so symbols 21..24 still remain and fill a
                // second output word.
                if (e0 > b0)
                {
                    _array[f] = tmp >> t0;
                }
            }
        }
        public BitArray16(IEnumerable<char> s, Parameters p)
        {
            _param = p;
            var tis = new List<ulong>();

            ulong tmp = 0;
            int i = 0, l = 0;
            foreach (var c in s)
            {
                tmp |= (ulong) _param.C2B[c] << (i<<2);
                if (++i != 16) continue;
                tis.Add(tmp);
                tmp = 0;
                i = 0;
                l += 16;
            }
            if (i != 0)
            {
                l += i;
                tis.Add(tmp);
            }
            _array = tis.ToArray();
            _length = l;
        }

        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw,_param,_length,_array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();

        public IEnumerable<char> this[long index, long length]
            => GetIEnumerable(_array, _param,(int) (index >> 4), (byte) (index & 15), length);

        

        public char this[long pos] => _param.B2C[_array[pos >> 4] >> ((byte) (pos & 15) << 2) & 15];

        /// <summary>
        /// Yields l symbols from offset f0 of word f: partial first word, whole middle words,
        /// partial last word. If the end lies past the array, it is set to the array end with no
        /// tail, so output stops at the last stored word.
        /// </summary>
        private static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l)
        {
            if (f >= s.Length) yield break;
            var i = f0 + l;

            var tmp = s[f];
            var e = f + (int) (i >> 4);
            
            byte e0;
            if (e < s.Length)
                e0 = (byte) (i & 15);
            else
            {
                e = s.Length;
                e0 = 0;
            }

            if (f == e)
            {
                for (; f0 < e0; f0++)
                    yield return p.B2C[(tmp >> (f0 << 2)) & 15];
                yield break;
            }

            for (; f0 < 16; f0++) // first
                yield return p.B2C[(tmp >> (f0 << 2)) & 15];

            while (++f < e) // following
            {
                tmp = s[f];
                for (f0 = 0; f0 < 16; f0++)
                    yield return p.B2C[(tmp >> (f0 << 2)) & 15];
            }

            if (f == s.Length || e0 == 0) yield break;

            tmp = s[f];
            for (f0 = 0; f0 < e0; f0++) // last
                yield return p.B2C[(tmp >> (f0 << 2)) & 15];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
