/*
 * Stores a sequence as base-X digits, Y symbols per 64-bit word, where X is the alphabet size and
 * the first symbol is the most significant digit. Slot k of a word is read by dividing by
 * Powers[k], which is X to the power Y-1-k, and taking the remainder by X. The array is built from
 * characters, loaded from BitArrayUtils' layout, or cut from that layout at a symbol index, and it
 * is read by position, by range or by enumeration. Unlike the 2-bit and 4-bit arrays, it fits any
 * alphabet size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parsing.Dna {
    public sealed class BitArrayX : IBitArray {
        readonly Parameters _param;
        long _length;
        readonly ulong[] _array;

        public long Length => _length;

        public BitArrayX(BinaryReader br) => BitArrayUtils.Read(br, out _param, out _length, out _array);

        public BitArrayX(ulong[] array, long length, Parameters parameters) {
            _array = array;
            _length = length;
            _param = parameters;
        }

        public BitArrayX(BinaryReader br, long index, long length) {
            BitArrayUtils.Read(br, out _param, out _length);
            _length = length + index > _length ? _length - index : length;
            // A request running past the stored end is rejected here, after the clamp above.
            if (_length < length) throw new ArgumentOutOfRangeException();

            var f = (int)(index / _param.Y);
            var t = (int)((index + _length) / _param.Y);
            var f0 = (byte)(index % _param.Y);
            var t0 = (byte)((index + _length) % _param.Y);

            _length = ((t - f) * _param.Y) + t0 - f0;
            _array = new ulong[((Length - 1) / _param.Y) + 1];

            br.BaseStream.Seek(f << 3, SeekOrigin.Current);

            // Within a single word, keeping the remainder by Powers[f0-1] drops the first f0
            // digits, and multiplying by Powers[Y-f0-1], which is X to the power f0, lifts the
            // rest to the top.
            if (f == t) _array[0] = f0 == 0 ? br.ReadUInt64() : br.ReadUInt64() % _param.Powers[f0 - 1] * _param.Powers[_param.Y - f0 - 1];
            else {
                t -= f;
                f = 0;

                if (f0 == 0) {
                    while (f < t) _array[f++] = br.ReadUInt64();
                    if (t0 != 0) _array[f] = br.ReadUInt64();
                }
                else {
                    var after = (byte)(_param.Y - f0 - 1);
                    var tmp = br.ReadUInt64();
                    // From here on, f0 holds the start slot minus one, so Powers[f0] is X to the
                    // power Y minus the start slot. With Y=27 and start slot 3, each word keeps
                    // its 24 low digits times X^3, and the next word divided by X^24 fills slots
                    // 24 to 26.
                    f0--;
                    _array[f] = tmp % _param.Powers[f0] * _param.Powers[after];
                    while (++f < t) {
                        tmp = br.ReadUInt64();
                        _array[f - 1] += tmp / _param.Powers[f0];
                        _array[f] = tmp % _param.Powers[f0] * _param.Powers[after];
                    }

                    if (t0 == 0) return;
                    tmp = br.ReadUInt64();
                    _array[f - 1] += tmp / _param.Powers[f0];
                    // This compares with the start slot itself, since f0 was decremented above.
                    if (t0 > f0 + 1) {
                        _array[f] = tmp % _param.Powers[f0] * _param.Powers[after];
                    }
                }
            }
        }

        public BitArrayX(IEnumerable<char> s, Parameters p) {
            _param = p;

            var j = 0;
            var list = new List<ulong>();
            var tmp = 0UL;
            foreach (var c in s) {
                tmp = _param.X * tmp + _param.C2B[c];
                if (++j != _param.Y) continue;
                list.Add(tmp);
                tmp = 0UL;
                j = 0;
            }

            if (j == 0) {
                _array = list.ToArray();
                _length = p.Y * _array.Length + j;
            }
            else {
                // Lifts the j trailing symbols into the top digits so that slot 0 stays the first
                // symbol.
                tmp *= _param.Powers[j - 1];
                list.Add(tmp);
                _array = list.ToArray();
                _length = (p.Y * (_array.Length - 1)) + j;
            }
        }
        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw, _param, _length, _array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();
        public IEnumerable<char> this[long index, long length] => GetIEnumerable(_array, _param, (int)(index / _param.Y), (byte)(index % _param.Y), length);
        /// <summary>
        /// With Y=27, position 30 is slot 3 of word 1, read as that word divided by X^23, modulo X.
        /// </summary>
        public char this[long pos] => _param.B2C[(_array[pos / _param.Y] / _param.Powers[pos % _param.Y]) % _param.X];

        /// <summary>
        /// Follows the same three-phase walk as the 2-bit and 4-bit arrays, dividing by
        /// Powers[slot] instead of shifting.
        /// </summary>
        static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l) {
            if (f >= s.Length) yield break;
            var i = f0 + l;
            var tmp = s[f];
            var t = f + (int)(i / p.Y);
            byte t0;
            if (t < s.Length) t0 = (byte)(i % p.Y);
            else {
                t = s.Length;
                t0 = 0;
            }

            if (f == t) {
                for (; f0 < t0; f0++) yield return p.B2C[(tmp / p.Powers[f0]) % p.X];
            }
            else {
                for (; f0 < p.Y; f0++) yield return p.B2C[(tmp / p.Powers[f0]) % p.X];
                while (++f < t) {
                    tmp = s[f];
                    f0 = 0;
                    for (; f0 < p.Y; f0++) yield return p.B2C[(tmp / p.Powers[f0]) % p.X];
                }
                if (f == s.Length || (t0 == 0)) yield break;
                tmp = s[f];
                f0 = 0;
                for (; f0 < t0; f0++) yield return p.B2C[(tmp / p.Powers[f0]) % p.X];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
