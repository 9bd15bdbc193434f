/*
 * Holds the CDS block layout shared by a set of transcripts and round-trips it through binary
 * streams; the reader constructor consumes fields in exactly the order Write emits them. The
 * parameterless constructor leaves the arrays null, so the count properties throw until the arrays
 * are set.
 */
using System.IO;
using BaseLibS.Util;

namespace Utils.Parser.GenomeRange.FeatureFormat.Old
{
    public class CdsSet
    {
        public string[] TranscriptIds { get; set; }
        public long[] BlockStarts { get; set; }
        public int[] BlockLengths { get; set; }
        public int[] CollapsedBlockStarts { get; set; }
        public int TotalLength { get; set; }

        public CdsSet(BinaryReader reader)
        {
            TranscriptIds = FileUtils.ReadStringArray(reader);
            BlockStarts = FileUtils.ReadInt64Array(reader);
            BlockLengths = FileUtils.ReadInt32Array(reader);
            CollapsedBlockStarts = FileUtils.ReadInt32Array(reader);
            TotalLength = reader.ReadInt32();
        }

        public CdsSet()
        {
        }

        /// <summary>
        /// A set counts as protein coding when it lists at least one transcript id, and each id
        /// counts as one protein.
        /// </summary>
        public bool IsProteinCoding => TranscriptIds.Length != 0;
        public int ProteinCount => TranscriptIds.Length;
        public int BlockCount => BlockLengths.Length;

        public void Write(BinaryWriter writer)
        {
            FileUtils.Write(TranscriptIds, writer);
            FileUtils.Write(BlockStarts, writer);
            FileUtils.Write(BlockLengths, writer);
            FileUtils.Write(CollapsedBlockStarts, writer);
            writer.Write(TotalLength);
        }
    }
}
