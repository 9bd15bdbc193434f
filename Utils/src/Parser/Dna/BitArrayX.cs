/*
 * Packs symbols as base-X digits, Y per ulong, where X is the alphabet size and Y the most digits
 * that fit in 64 bits; the first symbol of each word is its most significant digit. Digit k of a
 * word is read as word / Powers[k] % X, Powers[k] being X^(Y-1-k). Slicing from a stream moves
 * digits between neighbouring words with division, remainder and multiplication instead of bit
 * shifts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parser.Dna
{
    public sealed class BitArrayX : IBitArray
    {
        private readonly Parameters _param;
        private long _length;
        private readonly ulong[] _array;

        public long Length => _length;

        public BitArrayX(BinaryReader br)
        {
            BitArrayUtils.Read(br, out _param, out _length, out _array);
        }

        public BitArrayX(ulong[] array, long length, Parameters parameters)
        {
            _array = array;
            _length = length;
            _param = parameters;
        }

        public BitArrayX(BinaryReader br, long index, long length)
        {
            BitArrayUtils.Read(br, out _param, out _length);
            _length = length + index > _length ? _length - index : length;
            // Unlike BitArray16 and BitArray4, a slice clamped shorter than requested raises
            // ArgumentOutOfRangeException.
            if (_length < length) throw new ArgumentOutOfRangeException();

            var f = (int) (index/_param.Y);
            var t = (int) ((index + _length)/_param.Y);

            var b0 = (byte) (index%_param.Y);
            var e0 = (byte) ((index + _length)%_param.Y);
            _length = (t - f)*_param.Y + e0 - b0;

            _array = new ulong[(Length - 1)/_param.Y + 1];

            br.BaseStream.Seek(f*8, SeekOrigin.Current);
            if (f == t)
            {
                // Drops the first b0 digits: the remainder by X^(Y-b0) keeps the later digits, and
                // multiplying by X^b0 moves them to the top. Example X=5, Y=27, index 30, length
                // 10: f is 1, b0 is 3, and word 1 is taken mod 5^24, then multiplied by 5^3.
                _array[0] = b0 == 0 ? br.ReadUInt64() : (br.ReadUInt64()%_param.Powers[b0 - 1])*_param.Powers[_param.Y - b0 - 1];
                return;
            }
            t -= f;
            f = 0;
            if (b0 == 0)
            {
                while (f < t)
                {
                    _array[f++] = br.ReadUInt64();
                }
                if (e0 != 0) _array[f] = br.ReadUInt64();
            }
            else
            {
                // After b0 is decremented, Powers[b0] is X^(Y-b0) for the original b0 and
                // Powers[x] is X^b0; dividing the next word by the former keeps its leading b0
                // digits, which are added into the low end of the previous output word.
                var x = (byte) (_param.Y - b0 - 1);
                var b = br.ReadUInt64();
                b0 -= 1;
                _array[f] = (b%_param.Powers[b0])*_param.Powers[x];
                while (++f < t)
                {
                    b = br.ReadUInt64();
                    _array[f - 1] += b/_param.Powers[b0];
                    _array[f] = (b%_param.Powers[b0])*_param.Powers[x];
                }

                if (e0 == 0) return;

                b = br.ReadUInt64();
                _array[f - 1] += b/_param.Powers[b0];
                // Compares against the original b0, which is one more than the decremented value.
                if (e0 > b0 + 1)
                {
                    _array[f] = (b%_param.Powers[b0])*_param.Powers[x];
                }
            }
        }

        public BitArrayX(IEnumerable<char> s, Parameters p)
        {
            _param = p;
            var l = 0;
            var tis = new List<ulong>();
            ulong tmp = 0;
            foreach (var c in s)
            {
                tmp = _param.X*tmp + _param.C2B[c];
                if (++l != _param.Y) continue;
                tis.Add(tmp);
                tmp = 0;
                l = 0;
            }
            if (l != 0)
            {
                // A partial last word is multiplied by X^(Y-l) so its digits start at the top, and
                // the length counts only l symbols in it.
                tmp *= _param.Powers[l - 1];
                tis.Add(tmp);
                _array = tis.ToArray();
                _length = p.Y*(_array.Length - 1) + l;
            }
            else
            {
                _array = tis.ToArray();
                _length = p.Y*_array.Length + l;
            }
        }

        public long Write(BinaryWriter bw) => BitArrayUtils.Write(bw, _param, _length, _array);

        public IEnumerator<char> GetEnumerator() => GetIEnumerable(_array, _param, 0, 0, _length).GetEnumerator();

        public IEnumerable<char> this[long index, long length]
            => GetIEnumerable(_array,_param, (int) (index/_param.Y), (byte) (index%_param.Y), length);


        public char this[long pos] => _param.B2C[_array[pos / _param.Y] / _param.Powers[pos % _param.Y] % _param.X];

        private static IEnumerable<char> GetIEnumerable(ulong[] s, Parameters p, int f, byte f0, long l)
        {
            if (f >= s.Length) yield break;
            var i = f0 + l;

            var tmp = s[f];
            
            var e = f + (int)(i / p.Y);
            byte e0;
            if (e < s.Length)
                e0 = (byte)(i % p.Y);
            else
            {
                e = s.Length;
                e0 = 0;
            }

            if (f == e)
            {
                for (; f0 < e0; f0++)
                    yield return p.B2C[(tmp/p.Powers[f0])%p.X];
                yield break;
            }

            for (; f0 < p.Y; f0++) // first
                yield return p.B2C[(tmp / p.Powers[f0]) % p.X];

            while (++f < e) // following
            {
                tmp = s[f];
                for (f0 = 0; f0 < p.Y; f0++)
                    yield return p.B2C[(tmp/p.Powers[f0])%p.X];
            }

            if (f == s.Length || e0 == 0) yield break;

            tmp = s[f];
            for (f0 = 0; f0 < e0; f0++) // last
                yield return p.B2C[(tmp / p.Powers[f0]) % p.X];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
