/*
 * Stores a sequence of symbols at 4 bits each, 16 per 64-bit word, with symbol k of a word in bits
 * 4k to 4k+3, so the first symbol sits lowest. Codes come from Parameters.C2B when the array is
 * built from characters, and they are turned back into characters through B2C when read by
 * position, by range or by enumeration. An array can also be loaded whole from the layout that
 * BitArrayUtils writes. It can instead be cut out of that layout at a symbol index, reading only
 * the needed words and realigning them to slot 0.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.Dna {
    public class BitArray16 : IBitArray {
        readonly Parameters _param;
        readonly long _length;
        readonly ulong[] _array;

        public long Length => _length;

        public BitArray16(BinaryReader br) => BitArrayUtils.Read(br, out _param, out _length, out _array);

        public BitArray16(ulong[] array, long length, Parameters parameters) {
            _array = array;
            _length = length;
            _param = parameters;
        }

        /// <summary>
        /// Reads only the header, leaving the stream at the first word, and cuts a length that runs
        /// past the stored end down to what remains. For index 20 and length 30: f=1, f0=4, t=3,
        /// t0=2, and two words are allocated, each one the stored word shifted right 16 bits OR'ed
        /// with the next word shifted left 48 bits.
        /// </summary>
        public BitArray16(BinaryReader br, long index, long length) {
            BitArrayUtils.Read(br, out _param, out _length);
            _length = length + index > _length ? _length - index : length;

            var f = (int)(index >> 4);
            var t = (int)((index + _length) >> 4);
            var f0 = (byte)(index & 15);
            var t0 = (byte)((index + _length) & 15);

            _array = new ulong[((_length - 1) >> 4) + 1];
            // Skips the f whole words before the start, counted from where the header read left
            // the stream.
            br.BaseStream.Seek(f << 3, SeekOrigin.Current);

            if (f == t) _array[0] = br.ReadUInt64() >> (f0 << 2);
            else {
                t -= f;
                f = 0;
                if (f0 == 0) {
                    while (f < t) _array[f++] = br.ReadUInt64();
                    if (t0 != 0) _array[f] = br.ReadUInt64();
                }
                else {
                    var tmp = br.ReadUInt64();
                    var shift1 = f0 << 2;
                    var shift2 = (16 - f0) << 2;
                    _array[f] = tmp >> shift1;
                    while (++f < t) {
                        tmp = br.ReadUInt64();
                        _array[f - 1] |= tmp << shift2;
                        _array[f] = tmp >> shift1;
                    }


                    if (t0 == 0) return;
                    tmp = br.ReadUInt64();
                    _array[f - 1] |= tmp << shift2;
                    // The last stored word needs a word of its own only when the cut ends past
                    // slot f0 within it; otherwise all its needed symbols already fit in the
                    // previous word's upper bits.
                    if (t0 > f0) {
                        _array[f] = tmp >> shift1;
                    }
                }
            }
        }

        public BitArray16(IEnumerable<char> s, Parameters p) {
            _param = p;
            var list = new List<ulong>();
            var tmp = 0UL;
            var j = 0;
            foreach (var c in s) {
                tmp |= ((ulong)_param.C2B[c] << (j << 2));
                if (++j != 16) continue;
                list.Add(tmp);
                tmp = 0UL;
                j = 0;
            }
            if (j != 0) list.Add(tmp);
            _array = list.ToArray();
            // For example, 33 symbols make 3 words with j=1, giving 2*16+1. Empty input gives
            // 0.
            _length = j == 0 ? (long)_array.Length << 4 : (((long)_array.Length - 1) << 4) + j;
        }

        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw, _param, _length, _array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();

        public IEnumerable<char> this[long index, long length] => GetIEnumerable(_array, _param, (int)(index >> 4), (byte)(index & 15), length);
        /// <summary>
        /// For position 37, this reads word 2 and shifts right by 20 bits to reach slot 5.
        /// </summary>
        public char this[long pos] => _param.B2C[(_array[pos >> 4] >> ((byte)(pos & 15) << 2)) & 15];

        /// <summary>
        /// Yields l symbols starting at slot f0 of word f: the tail of the first word, then whole
        /// middle words, then t0 slots of word t. A range ending past the array is cut to the
        /// array's end with t0 set to 0, and a start past the array yields nothing.
        /// </summary>
        static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l) {
            if (f >= s.Length) yield break;
            var i = f0 + l;
            var tmp = s[f];
            var t = f + (int)(i >> 4);
            byte t0;
            if (t < s.Length) t0 = (byte)(i & 15);
            else {
                t = s.Length;
                t0 = 0;
            }

            if (f == t) {
                for (; f0 < t0; f0++) yield return p.B2C[(tmp >> (f0 << 2)) & 15];
            }
            else {
                for (; f0 < 16; f0++) yield return p.B2C[(tmp >> (f0 << 2)) & 15];
                while (++f < t) {
                    tmp = s[f];
                    f0 = 0;
                    for (; f0 < 16; f0++) yield return p.B2C[(tmp >> (f0 << 2)) & 15];
                }
                if (f == s.Length || (t0 == 0)) yield break;
                tmp = s[f];
                f0 = 0;
                for (; f0 < t0; f0++) yield return p.B2C[(tmp >> (f0 << 2)) & 15];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
