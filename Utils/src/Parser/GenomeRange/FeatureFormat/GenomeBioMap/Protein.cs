/*
 * Holds a protein as its coding segments sorted by start, and derives its span and total coding
 * length from them. It also saves and loads the protein in a binary layout. ProteinMaker collects
 * segments in a list while input is read, and the Protein constructor then copies them into a
 * sorted array. Write and the BinaryReader constructor must keep the same field order, or saved
 * data will be misread.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class Protein : ISavable
    {
        /// <summary>
        /// include : [start, end]
        /// </summary>
        public uint Start => Cdss[0].Start;

        /// <summary>
        /// include : [start, end]
        /// </summary>
        public uint End => Cdss[Cdss.Length - 1].End;

        /// <summary>
        /// Adds each segment's own Length, so gaps between segments count for nothing. The uint
        /// total wraps on overflow in an unchecked context. An empty Cdss gives 0 here, while Start
        /// and End throw because they index into the array.
        /// </summary>
        public uint Length
        {
            get
            {
                uint l = 0;
                foreach (var cds in Cdss)
                    l += cds.Length;
                return l;
            }
        }

        public string Id { get; }
        public string TranscriptId { get; }
        public Cds[] Cdss { get; }

        public string Sequence { get; set; }

        public Protein(string id, string transcriptId, Cds[] cdss, string sequence = "")
        {
            Id = id;
            TranscriptId = transcriptId;
            // Sorting here makes Cdss[0] the lowest start, which Start relies on. End takes the
            // End of the last segment in this order.
            Cdss = cdss.OrderBy(x => x.Start).ToArray();
            Sequence = sequence;
        }

        public Protein(ProteinMaker tmp, string sequence = "")
        {
            Id = tmp.Id;
            TranscriptId = tmp.TranscriptId;
            Cdss = tmp.Cdss.OrderBy(x => x.Start).ToArray();
            Sequence = sequence;
        }

        /// <summary>
        /// Reads fields in the order Write emits them. Segments are not re-sorted, so their order
        /// depends on having been written from an already sorted array.
        /// </summary>
        public Protein(BinaryReader reader)
        {
            Id = reader.ReadString();
            TranscriptId = reader.ReadString();
            int l = reader.ReadInt32();
            Cdss = new Cds[l];
            for (int i = 0; i < l; i++)
            {
                Cdss[i] = new Cds(reader);
            }
            Sequence = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(TranscriptId);
            writer.Write(Cdss.Length);
            for (int i = 0; i < Cdss.Length; i++)
            {
                Cdss[i].Write(writer);
            }
            writer.Write(Sequence);
        }
    }

    public class ProteinMaker
    {
        public string Id { get; }
        public string TranscriptId { get; }
        public readonly List<Cds> Cdss = new List<Cds>();

        public ProteinMaker(string id, string transcriptId)
        {
            Id = id;
            TranscriptId = transcriptId;
        }
    }
}
