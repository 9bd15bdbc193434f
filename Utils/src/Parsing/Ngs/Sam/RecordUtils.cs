/*
 * Helpers for SAM/BAM records. They decode flag bits and read names, turn record fields back into
 * SAM text, build quality encoders, find index chunks for a region using the BAM binning scheme,
 * and split a stream of length-prefixed alignment blocks. GetChunks uses Reg2Bins, and the block
 * readers share ReadBlockSize to check sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Ngs;
using Utils.Ngs.Alignment;
using Utils.Parsing.Bgzf;
using Utils.Parsing.FastQ;

namespace Utils.Parsing.Ngs.Sam {

    public static class RecordUtils {
        public static bool CheckFlag(int value,SamFlagEnum flag) {
            return (value & (int)flag) != 0;
        }

        /// <summary>
        /// Checks only the twelve lowest bits, e.g. 99 = 1+2+32+64 gives the flags for bits 0, 1, 5
        /// and 6.
        /// </summary>
        public static SamFlagEnum[] ParseFlag(int value) {
            List<SamFlagEnum> list = new List<SamFlagEnum>();            
            for(int i = 0; i <= 11; ++i) {
                if((value & 1<<i) != 0) 
                    list.Add((SamFlagEnum)(1<<i));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Packs the last two colon-separated fields of a read name into one int as second-to-last
        /// &lt;&lt; 16 | last, e.g. "A:B:12:34" gives 12*65536+34 = 786466. Returns false with
        /// value 0 when there are fewer than two colons or either field is not an integer.
        /// </summary>
        public static bool TryGetQnameId(string qname, out int value) {
            int index = qname.LastIndexOf(':');
            if (index != -1 && index != 0) {
                int second = qname.LastIndexOf(':', index - 1);
                if (second != -1) {
                    if(BaseLibS.Util.Parser.TryInt(qname.Substring(second + 1, index - second -1),out second))
                        if(BaseLibS.Util.Parser.TryInt(qname.Substring(index + 1), out index)) {
                            value = second << 16 | index;
                            return true;
                        }
                }
            }
            value = 0;
            return false;
        }

        /// <summary>
        /// -1 means there is no mate reference and prints "*"; any other id must be a key in
        /// translator, or the indexer throws.
        /// </summary>
        public static String WriteRnext(int rNext, ref Dictionary<int, String> translator) {
            return rNext == -1 ? "*" : translator[rNext];
        }

        public static String WritePnext(int pNext) {
            return pNext == -1 ? "0" : pNext.ToString();
        }


        public static Char GetQualityChar(Record0 record, Int32 startIndex, QualitySystem qualityType) {
            return qualityType.Qphred2Char(record.Qual[startIndex]);
        }

        /// <summary>
        /// Converts length quality values from record.Qual starting at startIndex, so that range
        /// must lie inside Qual.
        /// </summary>
        public static String GetQualitySequence(Record0 record, Int32 startIndex, Int32 length, QualitySystem qualityType) {
            Char[] U = new Char[length];
            for (int i = 0; i < length; ++i, ++startIndex)
                U[i] = qualityType.Qphred2Char(record.Qual[startIndex]);
            return new String(U);
        }

        public static QualitySystem GetQualitySystem(QualityEnum quality) {
            switch (quality) {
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
                default:
                    return new QualitySystem(0, 33, 73);
            }
        }


        /// <summary>
        /// Parses each space-separated token as one optional field and appends its binary form;
        /// null or blank input gives an empty array.
        /// </summary>
        public static byte[] ParseOptionalField(string token) {
            if (!String.IsNullOrWhiteSpace(token)) {
                String[] toks = token.Split(' ');
                List<byte> list = new List<byte>();
                foreach (String tok in toks) {
                    OptionalField of = new OptionalField(tok);
                    of.Write(ref list);
                }
                return list.ToArray();
            }
            return new byte[0];
        }

        /// <summary>
        /// Each OptionalField constructor moves start past the field it read, so the fields must
        /// end exactly at the array's end. A repeated tag makes Add throw.
        /// </summary>
        public static Dictionary<string, OptionalField> GetOptionalFieldObject(byte[] token) {
            Dictionary<string, OptionalField> retDict = new Dictionary<string, OptionalField>();

            int start = 0;
            while (start != token.Length) {
                OptionalField f = new OptionalField(ref token, ref start);
                retDict.Add(f.Tag.ToString(), f);
            }
            return retDict;
        }

        public static string WriteOptionalField(byte[] seq) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int start = 0;
            while (start != seq.Length) {
                OptionalField f = new OptionalField(ref seq, ref start);
                sb.Append(string.Format("{0}", f.Write()));
            }

            // Drops the last character of the joined text, and empty input gives an empty string.
            return sb.Length == 0 ? string.Empty : sb.ToString().Substring(0, sb.Length - 1);
        }

        public static string WriteCigar(Cigar cigar) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (cigar.Types.Length == 0)
                return "*";
            int i = 0;

            for (; i < cigar.Types.Length - 1; ++i) {
                sb.Append(string.Format("{0}{1}", cigar.Values[i], cigar.Types[i]));
            }
            sb.Append(string.Format("{0}{1}", cigar.Values[i], cigar.Types[i]));
            return sb.ToString();
        }


        /// <summary>
        /// Adds the chunks of every bin that overlaps [start, end) to the caller's list. It then
        /// keeps only chunks starting at or after the linear-index offset for start's 16 kb window
        /// (start &gt;&gt; 14), using the last entry when that window lies past the index. The
        /// filter is deferred and runs when the result is enumerated.
        /// </summary>
        public static IEnumerable<Chunk> GetChunks(ReferenceIndex refIndex, uint start, uint end, ref List<Chunk> chunks) {
            foreach (uint bin in Reg2Bins(start, end)) {
                if (refIndex.Bins.ContainsKey(bin))
                    chunks.AddRange(refIndex.Bins[bin].Chunks);
            }
            int ind = (int)(start >> 14);

            ulong minStart;

            if (refIndex.LinearIndex.Count > ind)
                minStart = refIndex.LinearIndex[ind];
            else minStart = (uint)refIndex.LinearIndex.Last();

            return chunks.Where(x => x.Start >= minStart);
        }

        /// <summary>
        /// Returns the smallest BAM bin that holds the half-open range [beg, end), trying the 16
        /// kb, 128 kb, 1 Mb, 8 Mb and 64 Mb levels in turn, else bin 0. For example, beg 0 and end
        /// 16384 give end-1 = 16383, in window 0, so bin 4681.
        /// </summary>
        public static uint Reg2Bin(uint beg, uint end) {
            --end;
            if (beg >> 14 == end >> 14) return 4681u + (beg >> 14);
            if (beg >> 17 == end >> 17) return 585u + (beg >> 17);
            if (beg >> 20 == end >> 20) return 73u + (beg >> 20);
            if (beg >> 23 == end >> 23) return 9u + (beg >> 23);
            if (beg >> 26 == end >> 26) return 1u + (beg >> 26);
            return 0;
        }

        /// <summary>
        /// Lists every bin at every level that overlaps [start, end), beginning with bin 0; e.g.
        /// start 0 and end 1 give 0, 1, 9, 73, 585 and 4681.
        /// </summary>
        static uint[] Reg2Bins(uint start, uint end) {
            List<uint> list = new List<uint>();
            --end;
            list.Add(0);
            for (uint k = 1u + (start >> 26); k <= 1u + (end >> 26); ++k)
                list.Add(k);
            for (uint k = 9u + (start >> 23); k <= 9u + (end >> 23); ++k)
                list.Add(k);
            for (uint k = 73u + (start >> 20); k <= 73u + (end >> 20); ++k)
                list.Add(k);
            for (uint k = 585u + (start >> 17); k <= 585u + (end >> 17); ++k)
                list.Add(k);
            for (uint k = 4681u + (start >> 14); k <= 4681u + (end >> 14); ++k)
                list.Add(k);
            return list.ToArray();
        }




        /// <summary>
        /// Rejects negative sizes and sizes too large to add the 4-byte prefix without overflowing
        /// int.
        /// </summary>
        private static int ReadBlockSize(byte[] buffer) {
            int size = BitConverter.ToInt32(buffer, 0);
            if (size < 0 || size > int.MaxValue - 4)
                throw new System.IO.InvalidDataException(String.Format("Invalid block size {0}.", size));
            return size;
        }

        /// <summary>
        /// Yields each block with its 4-byte size prefix kept at the front, and stops when a full
        /// prefix cannot be read. If the stream ends partway through a block, the unread tail of
        /// that block stays zero.
        /// </summary>
        public static IEnumerable<byte[]> GetBlocks(System.IO.Stream stream) {
            byte[] buffer = new byte[4];
            while (stream.Read(buffer, 0, 4) == 4) {
                int size = ReadBlockSize(buffer);
                if (stream.CanSeek && size > stream.Length - stream.Position)
                    throw new System.IO.InvalidDataException(String.Format("Block size {0} exceeds the remaining stream length.", size));
                byte[] block = new byte[size + 4];
                Array.Copy(buffer, block, 4);
                int filled = 4;
                while (filled < block.Length) {
                    int n = stream.Read(block, filled, block.Length - filled);
                    if (n <= 0)
                        break;
                    filled += n;
                }
                yield return block;
            }
        }

        /// <summary>
        /// Reads one block into buffer, size prefix included, and returns the number of bytes
        /// placed there, or 0 at end of stream. The body is read with one Read call, so the result
        /// can be less than size + 4.
        /// </summary>
        public static int GetBlock(System.IO.Stream stream, ref byte[] buffer) {
            if (stream.Read(buffer, 0, 4) != 4)
                return 0;
            int size = ReadBlockSize(buffer);
            if (size > buffer.Length - 4)
                throw new System.IO.InvalidDataException(String.Format("Block size {0} exceeds the buffer length.", size));
            return stream.Read(buffer, 4, size) + 4;
        }


        public static void SortSamAlignmentFile(String file, Byte[] buffer) {
        }

        public static ThreadSafeEnumerable<byte[]> GetBlock0(BgzfStream stream) {
            return new ThreadSafeEnumerable<byte[]>(GetBlock(stream));
        }

        public static IEnumerable<byte[]> GetBlock(BgzfStream stream) {
            byte[] buffer = new byte[4];
            while (stream.Read(buffer, 0, 4) > 0) {
                int bufSize = ReadBlockSize(buffer);
                byte[] block = new byte[bufSize + 4];
                Array.Copy(buffer, 0, block, 0, 4);
                stream.Read(block, 4, bufSize);
                yield return block;
            }
        }
    }
}
