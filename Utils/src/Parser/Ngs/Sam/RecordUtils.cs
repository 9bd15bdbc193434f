/*
 * Helpers for SAM and BAM alignment data. They test and split flag bits, pack lane and block
 * numbers from a read name into one int, and render RNEXT, PNEXT, CIGAR, quality and
 * optional-field text. They also compute index bins and candidate chunks for a region query, and
 * cut a stream into records that each start with a four-byte length. The bin helpers feed
 * GetChunks, and ReadBlockSize checks the length prefix for all three record readers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utils.Ngs;
using Utils.Ngs.Alignment;
using Utils.Parser.Bgzf;
using Utils.Parser.FastQ;

namespace Utils.Parser.Ngs.Sam
{
    public static class RecordUtils
    {
        #region Public Methods

        /// <param name="value">Flag value.</param>
        /// <param name="flag"> Flag Enummeration.</param>
        /// <returns>Returns true if bit at the position of given flag is set. </returns>
        public static bool CheckFlag(int value, SamFlagEnum flag)
        {
            // True when any bit of flag is set in value.
            return (value & (int)flag) != 0;
        }

        /// <param name="value">Flag value.</param>
        /// <returns>Returns all flags correspond to the flag value.</returns>
        public static SamFlagEnum[] ParseFlag(int value)
        {
            // Only the low twelve bits are examined, e.g. 99 = 64 + 32 + 2 + 1 yields four flags
            // in ascending bit order.
            var l = new List<SamFlagEnum>();
            for (int i = 0; i < 12; i++)
            {
                if ((value & (1 << i)) != 0)
                {
                    l.Add((SamFlagEnum)(1 << i));
                }
            }

            return l.ToArray();
        }

        public static bool TryGetQnameId(string qname, out int value)
        {
            // Uses the last two colon-separated fields as lane and block. Position 0 is excluded
            // because the second search would then start at index -1 and throw.
            int blockPosition = qname.LastIndexOf(':');
            if (blockPosition != -1 && blockPosition != 0)
            {
                int lanePosition = qname.LastIndexOf(':', blockPosition - 1);
                if (lanePosition != -1)
                {
                    int lane;
                    if (int.TryParse(qname.Substring(lanePosition + 1, blockPosition - lanePosition - 1), out lane))
                    {
                        int block;
                        if (int.TryParse(qname.Substring(blockPosition + 1), out block))
                        {
                            // The lane goes into the upper bits and the block into the lower 16,
                            // e.g. lane 3 and block 1201 give 197809; a block outside 0 to 65535
                            // overlaps the lane bits.
                            value = (lane << 16) | block;
                            return true;
                        }
                    }
                }
            }
            value = 0;
            return false;
        }

        public static string WriteRnext(int rNext, ref Dictionary<int, string> translator)
        {
            // -1 stands for no mate reference and prints "*"; any other id must be in translator,
            // or the lookup throws KeyNotFoundException.
            return rNext == -1 ? "*" : translator[rNext];
        }

        /// <summary>
        /// Position of the next read per template.
        /// This field equal to POS at the next read’s alignment.
        /// If PNEXT is 0 and RNEXT is *, no assertions can be made about RNAME and PNEXT; this is true when the next fragment has not been aligned.
        /// </summary>
        /// <param name="pNext"></param>
        /// <returns></returns>
        public static string WritePnext(int pNext)
        {
            // An internal -1 is printed as "0".
            return pNext == -1 ? "0" : pNext.ToString();
        }

        public static char GetQualityChar(Record0 record, int startIndex, QualitySystem qualityType)
        {
            return qualityType.Qphred2Char(record.Qual[startIndex]);
        }

        public static string GetQualitySequence(Record0 record, int startIndex, int length, QualitySystem qualityType)
        {
            // Converts length values starting at startIndex; startIndex + length must not exceed
            // the length of Qual.
            var quality = new char[length];

            for (int i = 0; i < length; i++, startIndex++)
            {
                quality[i] = qualityType.Qphred2Char(record.Qual[startIndex]);
            }

            return new string(quality);
        }

        public static QualitySystem GetQualitySystem(QualityEnum quality)
        {
            switch (quality)
            {
                case QualityEnum.Sanger:
                    return new QualitySystem(0, 33, 73);
                case QualityEnum.Solexa:
                    return new QualitySystem(-5, 59, 104);
                case QualityEnum.Illumina13:
                    return new QualitySystem(0, 64, 104);
                case QualityEnum.Illumina15:
                    return new QualitySystem(3, 67, 104);
                case QualityEnum.Illumina18:
                    return new QualitySystem(0, 33, 74);
                // Unknown enum values fall back to the same system as Sanger.
                default:
                    return new QualitySystem(0, 33, 73);
            }
        }

        public static byte[] ParseOptionalField(string token)
        {
            if (!String.IsNullOrWhiteSpace(token))
            {
                // Tokens are separated by single spaces; each one appends its encoded bytes to the
                // shared list in order.
                var tokenVector = token.Split(' ');

                var bytes = new List<byte>();

                foreach (var t in tokenVector)
                    new OptionalField(t).Write(ref bytes);
                
                return bytes.ToArray();
            }
            
            // Null, empty or whitespace input gives an empty array.
            return new byte[0];
        }

        public static Dictionary<string, OptionalField> GetOptionalFieldObject(byte[] token)
        {
            var dic = new Dictionary<string, OptionalField>();

            int bytePosition = 0;
            // Each OptionalField constructor advances bytePosition past the field it decodes, and
            // the loop ends when the position reaches the array length exactly. A repeated tag
            // throws in Add.
            while (bytePosition != token.Length)
            {
                OptionalField of = new OptionalField(ref token, ref bytePosition);
                dic.Add(of.Tag.ToString(), of);
            }
            
            return dic;
        }

        public static string WriteOptionalField(byte[] seq)
        {
            var s = new StringBuilder();

            var bytePosition = 0;
            while (bytePosition != seq.Length)
            {
                var optionalField = new OptionalField(ref seq, ref bytePosition);                
                s.Append(string.Format("{0}", optionalField.Write()));
            }

            // Guards against Substring(0, -1) when there are no fields.
            if (s.Length == 0)
            {
                return string.Empty;
            }

            // Drops the final character of the joined text.
            return s.ToString().Substring(0, s.Length - 1);
        }

        /// <summary>
        /// Renders length and operation pairs, e.g. Values {10, 2, 5} with Types {M, I, M} give
        /// "10M2I5M"; no operations give "*". Values needs at least as many entries as Types.
        /// </summary>
        public static string WriteCigar(Utils.Ngs.Alignment.Cigar cigar)
        {
            var s = new StringBuilder();

            if (cigar.Types.Length == 0)
                return "*";

            int i = 0;
            for (; i < cigar.Types.Length - 1; i++)
            {
                s.Append(string.Format("{0}{1}", cigar.Values[i], cigar.Types[i]));
            }

            s.Append(string.Format("{0}{1}", cigar.Values[i], cigar.Types[i]));

            return s.ToString();
        }


        #region NorSamfromtools

        /// <summary>
        /// Appends to the caller's list the chunks of every bin in refIndex that can overlap
        /// [start, end). The result keeps only chunks starting at or after the linear-index offset
        /// of the 16384-base window holding start; start 100000, for instance, falls in window 6. A
        /// window past the end of the linear index uses its last entry, which throws on an empty
        /// index. The filter is lazy and is evaluated when the result is enumerated.
        /// </summary>
        public static IEnumerable<Chunk> GetChunks(ReferenceIndex refIndex, uint start, uint end, ref List<Chunk> chunks)
        {
            foreach (uint i in Reg2Bins(start, end))
            {
                if (refIndex.Bins.ContainsKey(i))
                {
                    chunks.AddRange(refIndex.Bins[i].Chunks);
                }
            }

            int win = (int)(start >> 14);
            var winOffset = refIndex.LinearIndex.Count > win ? refIndex.LinearIndex[win] : (uint)refIndex.LinearIndex.Last();

            return chunks.Where(x => x.Start >= winOffset);
        }

        /// <summary>
        /// beg and end are 0-based positions; end is exclusive.
        /// </summary>
        /// <param name="beg"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static uint Reg2Bin(uint beg, uint end)
        {
            // Makes end inclusive for the shifts below.
            --end;

            // Tries the smallest bins first: a region inside one 16384-base window gets a bin from
            // 4681 up. Failing that, windows of 2^17, 2^20, 2^23 and 2^26 bases are tried with
            // offsets 585, 73, 9 and 1, and 0 covers everything else. For example, [0, 1000) gives
            // 4681, while [16000, 17000) spans two small windows and gives 585.
            if (beg >> 14 == end >> 14) return 4681 + (beg >> 14);
            if (beg >> 17 == end >> 17) return 585 + (beg >> 17);
            if (beg >> 20 == end >> 20) return 73 + (beg >> 20);
            if (beg >> 23 == end >> 23) return 9 + (beg >> 23);
            if (beg >> 26 == end >> 26) return 1 + (beg >> 26);

            return 0;
        }

        /// <param name="start"> Start position e.g 33554432 </param>
        /// <param name="end"> End position e.g 33599999 </param>
        /// <returns> 0,1,9,73,585,4681 </returns>
        private static uint[] Reg2Bins(uint start, uint end)
        {
            // Lists every bin at every level that can overlap the region, with bin 0 always first.
            // For the documented example, the inclusive end 33599998 gives bins 0, 1, 13, 105, 841
            // and 6729 to 6731.
            List<uint> l = new List<uint>();

            --end;

            l.Add(0);

            for (uint k = 1 + (start >> 26); k <= 1 + (end >> 26); ++k) l.Add(k);
            for (uint k = 9 + (start >> 23); k <= 9 + (end >> 23); ++k) l.Add(k);
            for (uint k = 73 + (start >> 20); k <= 73 + (end >> 20); ++k) l.Add(k);
            for (uint k = 585 + (start >> 17); k <= 585 + (end >> 17); ++k) l.Add(k);
            for (uint k = 4681 + (start >> 14); k <= 4681 + (end >> 14); ++k) l.Add(k);

            return l.ToArray();
        }

        #endregion       

        private static int ReadBlockSize(byte[] buffer)
        {
            int size = BitConverter.ToInt32(buffer, 0);
            // Rejects negative sizes and any size where adding the four-byte prefix would overflow
            // int.
            if (size < 0 || size > int.MaxValue - 4)
                throw new InvalidDataException(string.Format("Invalid block size {0}.", size));
            return size;
        }

        public static IEnumerable<byte[]> GetBlocks(Stream stream)
        {
            var hold = new byte[4];
            // A read of fewer than four bytes ends the sequence, including a partial length at the
            // end of the stream.
            while (stream.Read(hold, 0, 4) == 4)
            {
                int size = ReadBlockSize(hold);
                // On seekable streams, an oversized length is rejected before the buffer is
                // allocated.
                if (stream.CanSeek && size > stream.Length - stream.Position)
                    throw new InvalidDataException(string.Format("Block size {0} exceeds the remaining stream length.", size));
                // Each record gets its own array holding the length prefix and the body, so
                // yielded arrays are not overwritten by later iterations.
                var blockBytes = new byte[size + 4];
                Array.Copy(hold, blockBytes, 4);
                BgzfStream.ReadFully(stream, blockBytes, 4, size);
                yield return blockBytes;
            }
        }

        public static int GetBlock(Stream stream, ref byte[] buffer)
        {            
            // Returns 0 when four prefix bytes cannot be read; otherwise the caller's buffer
            // receives the prefix and the body.
            if (stream.Read(buffer, 0, 4) != 4)
                return 0;
            else
            {
                int recordLength = ReadBlockSize(buffer);
                if (recordLength > buffer.Length - 4)
                    throw new InvalidDataException(string.Format("Block size {0} exceeds the buffer length.", recordLength));
                // The result counts what Read actually delivered plus the prefix, which can be
                // less than recordLength + 4.
                var length = stream.Read(buffer, 4, recordLength) + 4;
                return length;
            }
        }

        public static void SortSamAlignmentFile(string file, byte[] buffer)
        { 
        }

        public static ThreadSafeEnumerable<byte[]> GetBlock0(BgzfStream stream)
        {
            // Wraps the lazy record sequence from GetBlock in ThreadSafeEnumerable.
            return new ThreadSafeEnumerable<byte[]>(GetBlock(stream));
        }

        public static IEnumerable<byte[]> GetBlock(BgzfStream stream)
        {
            var buffer = new byte[4];
            // Loops while Read returns any bytes for the prefix; each yielded array keeps the
            // four-byte length at its start, as GetBlocks does.
            while (stream.Read(buffer, 0, 4) > 0)
            {
                int recordLength = ReadBlockSize(buffer);
                var block = new byte[recordLength + 4];
                Array.Copy(buffer, 0, block, 0, 4);
                stream.Read(block, 4, recordLength);
                yield return block;
            }
        }
        #endregion
    }
}
