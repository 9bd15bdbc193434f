/*
 * Stores a sequence of symbols at 2 bits each, 32 per 64-bit word, with symbol k of a word in bits
 * 2k and 2k+1, so codes must be 0 to 3 or they overlap the next slot. The array is built from
 * characters through Parameters.C2B, loaded from BitArrayUtils' layout, or cut from that layout at
 * a symbol index, and it is read back through B2C. Its code follows BitArray16 step for step, with
 * 32 in place of 16 and shifts doubled instead of quadrupled.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.Dna {
    public class BitArray4 : IBitArray {
        readonly Parameters _param;
        readonly long _length;
        readonly ulong[] _array;

        public long Length => _length;

        public BitArray4(BinaryReader br) => BitArrayUtils.Read(br, out _param, out _length, out _array);

        public BitArray4(ulong[] array, long length, Parameters parameters) {
            _array = array;
            _length = length;
            _param = parameters;
        }

        /// <summary>
        /// Loads only the words covering [index, index+length), realigned so that index is slot 0,
        /// with the length cut to what the stored array still holds. For index 40 and length 50:
        /// f=1, f0=8, the end 90 gives t=2 and t0=26, and each kept word is the stored one shifted
        /// right 16 bits OR'ed with the next one shifted left 48 bits.
        /// </summary>
        public BitArray4(BinaryReader br, long index, long length) {
            BitArrayUtils.Read(br, out _param, out _length);
            _length = length + index > _length ? _length - index : length;

            var f = (int)(index >> 5);
            var t = (int)((index + _length) >> 5);
            var f0 = (byte)(index & 31);
            var t0 = (byte)((index + _length) & 31);

            _array = new ulong[((_length - 1) >> 5) + 1];
            br.BaseStream.Seek(f << 3, SeekOrigin.Current);

            if (f == t) _array[0] = br.ReadUInt64() >> (f0 << 1);
            else {
                t -= f;
                f = 0;
                if (f0 == 0) {
                    while (f < t) _array[f++] = br.ReadUInt64();
                    if (t0 != 0) _array[f] = br.ReadUInt64();
                }
                else {
                    var tmp = br.ReadUInt64();
                    var shift1 = f0 << 1;
                    var shift2 = (32 - f0) << 1;
                    _array[f] = tmp >> shift1;
                    while (++f < t) {
                        tmp = br.ReadUInt64();
                        _array[f - 1] |= tmp << shift2;
                        _array[f] = tmp >> shift1;
                    }

                    if (t0 == 0) return;
                    tmp = br.ReadUInt64();
                    _array[f - 1] |= tmp << shift2;
                    if (t0 > f0) {
                        _array[f] = tmp >> shift1;
                    }
                }
            }
        }

        public BitArray4(IEnumerable<char> s, Parameters p) {
            _param = p;
            var list = new List<ulong>();
            var tmp = 0UL;
            var j = 0;
            foreach (var c in s) {
                tmp |= ((ulong)_param.C2B[c] << (j << 1));
                if (++j != 32) continue;
                list.Add(tmp);
                tmp = 0UL;
                j = 0;
            }
            if (j != 0) list.Add(tmp);
            _array = list.ToArray();
            // For 70 symbols, three words are built with j=6, giving 2*32+6=70; empty input gives
            // 0.
            _length = j == 0 ? (long)_array.Length << 5 : ((_array.Length - 1) << 5) + j;
        }

        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw, _param, _length, _array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();
        /// <summary>
        /// For position 45, this reads word 1 and shifts right by 26 bits to reach slot 13.
        /// </summary>
        public char this[long pos] => _param.B2C[(_array[pos >> 5] >> ((byte)(pos & 31) << 1)) & 3];

        public IEnumerable<char> this[long index, long length] => GetIEnumerable(_array, _param, (int)(index >> 5), (byte)(index & 31), length);

        /// <summary>
        /// Walks the same three phases as BitArray16: the rest of word f from slot f0, then full
        /// words, then t0 slots of word t, stopping at the array's end when the range overruns it.
        /// </summary>
        static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l) {
            if (f >= s.Length) yield break;
            var i = f0 + l;

            var tmp = s[f];
            var t = f + (int)(i >> 5);
            byte t0;
            if (t < s.Length) t0 = (byte)(i & 31);
            else {
                t = s.Length;
                t0 = 0;
            }

            if (f == t) {
                for (; f0 < t0; f0++) yield return p.B2C[(tmp >> (f0 << 1)) & 3];
            }
            else {
                for (; f0 < 32; f0++) yield return p.B2C[(tmp >> (f0 << 1)) & 3];
                while (++f < t) {
                    tmp = s[f];
                    f0 = 0;
                    for (; f0 < 32; f0++) yield return p.B2C[(tmp >> (f0 << 1)) & 3];
                }
                if (f == s.Length || (t0 == 0)) yield break;
                tmp = s[f];
                f0 = 0;
                for (; f0 < t0; f0++) yield return p.B2C[(tmp >> (f0 << 1)) & 3];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
