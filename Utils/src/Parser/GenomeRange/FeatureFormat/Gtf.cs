/*
 * Reads tab-separated feature lines from a plain or gzip-compressed stream into GtfRecord objects,
 * either all at once into Records or lazily through GetIEnumerable. Both paths compare the first
 * bytes against MagicSet.Gzip and then rewind, so the stream must support seeking. ReadHeader
 * hands back a line through its out parameter, and that line is parsed as the first record before
 * each further line is read and split on tabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Gtf : GenomeRange<GtfRecord>
    {
        public Gtf() { }
        public Gtf(Stream s)
        {
            List<GtfRecord> list = new List<GtfRecord>();
            byte[] header = new byte[MagicSet.Gzip.Length];
            // The header bytes are only compared; seeking back to the start lets the decoder or
            // reader see them again.
            s.Read(header, 0, MagicSet.Gzip.Length);
            s.Seek(0, SeekOrigin.Begin);
            if (MagicSet.Gzip.SequenceEqual(header))
            {
                // leaveOpen is false, so disposing the gzip stream also disposes s.
                using (var gzStream = new GZipStream(s, CompressionMode.Decompress, false))
                { 
                    using (var stream = new StreamReader(gzStream, Encoding.UTF8))
                    {
                        ReadHeader(stream, out var line);
                        list.Add(new GtfRecord(line.Split('\t')));
                        while ((line = stream.ReadLine()) != null)
                            list.Add(new GtfRecord(line.Split('\t')));
                    }
                }
            }
            else
                using (var stream = new StreamReader(s))
                {
                    ReadHeader(stream, out var line);
                    list.Add(new GtfRecord(line.Split('\t')));
                    while ((line = stream.ReadLine()) != null)
                        list.Add(new GtfRecord(line.Split('\t')));
                }
            Records = list.ToArray();
        }
        /// <summary>
        /// This is an iterator, so nothing is read until enumeration starts, and the stream stays
        /// open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<GtfRecord> GetIEnumerable(Stream s)
        {
            byte[] header = new byte[MagicSet.Gzip.Length];
            s.Read(header, 0, MagicSet.Gzip.Length);
            s.Seek(0, SeekOrigin.Begin);
            
            if (MagicSet.Gzip.SequenceEqual(header))
            {
                using (var gzStream = new GZipStream(s, CompressionMode.Decompress, false))
                {
                    using (var stream = new StreamReader(gzStream, Encoding.UTF8))
                    {
                        ReadHeader(stream, out var line);
                        yield return new GtfRecord(line.Split('\t'));
                        while ((line = stream.ReadLine()) != null)
                            yield return new GtfRecord(line.Split('\t'));
                    }
                }
            }
            else
            {
                using (var stream = new StreamReader(s))
                {
                    ReadHeader(stream, out var line);
                    yield return new GtfRecord(line.Split('\t'));
                    while ((line = stream.ReadLine()) != null)
                        yield return new GtfRecord(line.Split('\t'));
                }
            }
        }
    }
}
