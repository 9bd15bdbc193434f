/*
 * Uses the same layout and slicing scheme as BitArray16 but with 2-bit codes, 32 per ulong, so
 * symbol k sits in bits 2*(k%32) of word k/32 and only codes 0..3 are read back. An instance is
 * built by packing text, by wrapping a given array, by loading a whole record, or by loading one
 * slice of a record directly from a stream.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parser.Dna
{
    public class BitArray4 : IBitArray
    {
        private readonly Parameters _param;
        private readonly long _length;
        private readonly ulong[] _array;

        public long Length => _length;

        public BitArray4(BinaryReader br)
        {
            BitArrayUtils.Read(br, out _param, out _length, out _array);
        }

        public BitArray4(ulong[] array, long length, Parameters parameters)
        {
            _array = array;
            _length = length;
            _param = parameters;
        }

        public BitArray4(BinaryReader br, long index, long length)
        {
            BitArrayUtils.Read(br, out _param, out _length);
            _length = length + index > _length ? _length - index : length;

            // f and l are the first and end word numbers, b0 and e0 the symbol offsets inside
            // them. Example index 40, length 10: f and l are both 1 and b0 is 8, so one word is
            // read and shifted right by 16 bits.
            var f = (int) (index >> 5);
            var l = (int) ((index + _length) >> 5);
            var b0 = (byte) (index & 31);
            var e0 = (byte) ((index + _length) & 31);
            // Words needed, rounded up: 33 symbols take two words, 32 take one.
            _array = new ulong[((_length - 1) >> 5) + 1];
            br.BaseStream.Seek(f << 3, SeekOrigin.Current);
            if (f == l)
            {
                _array[0] = br.ReadUInt64() >> (b0 << 1);
                return;
            }
            l -= f;
            f = 0;
            // Aligned start: whole words are copied unchanged, plus one more when the end offset
            // is nonzero.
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
                var tmp = br.ReadUInt64();
                var t0 = b0 << 1;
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
                // A final output word is needed only when the end offset exceeds the start offset;
                // otherwise the leftover symbols already fit in the previous word.
                if (e0 > b0)
                {
                    _array[f] = tmp >> t0;
                }
            }
        }

        public BitArray4(IEnumerable<char> s, Parameters p)
        {
            _param = p;
            var tis = new List<ulong>();

            ulong tmp = 0;
            int i = 0, l = 0;
            foreach (var c in s)
            {
                // Each code goes into the next 2-bit slot; a full word is stored after 32 symbols
                // and counted into the length.
                tmp |= (ulong)_param.C2B[c] << (i << 1);
                if (++i != 32) continue;
                tis.Add(tmp);
                tmp = 0;
                i = 0;
                l += 32;
            }
            if (i != 0)
            {
                l += i;
                tis.Add(tmp);
            }
            _array = tis.ToArray();
            _length = l;
        }

        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw, _param, _length, _array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();

        /// <summary>
        /// Word pos/32, shifted by 2*(pos%32) and masked with 3, gives the code to map through B2C.
        /// </summary>
        public char this[long pos] => _param.B2C[_array[pos >> 5] >> ((byte)(pos & 31) << 1) & 3];

        public IEnumerable<char> this[long index, long length]
             => GetIEnumerable(_array, _param, (int) (index >> 5), (byte)(index & 31), length);

        private static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l)
        {
            if (f >= s.Length) yield break;
            var i = f0 + l;      

            var tmp = s[f];
            var e = f + (int)(i >> 5);
            
            byte e0;
            // The end word is clamped to the array length with offset zero, so a range past the
            // end yields the rest of the stored words.
            if (e < s.Length)
                e0 = (byte)(i & 31);
            else
            {
                e = s.Length;
                e0 = 0;
            }

            if (f == e)
            {
                for (; f0 < e0; f0++)
                    yield return p.B2C[(tmp >> (f0 << 1)) & 3];
                yield break;
            }

            for (; f0 < 32; f0++) // first
                yield return p.B2C[(tmp >> (f0 << 1)) & 3];

            while (++f < e) // following
            {
                tmp = s[f];
                for (f0 = 0; f0 < 32; f0++)
                    yield return p.B2C[(tmp >> (f0 << 1)) & 3];
            }

            if (f == s.Length || e0 == 0) yield break;

            tmp = s[f];
            for (f0 = 0; f0 < e0; f0++) // last
                yield return p.B2C[(tmp >> (f0 << 1)) & 3];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
