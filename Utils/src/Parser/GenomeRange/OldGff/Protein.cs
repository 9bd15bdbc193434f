using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace Utils.Parser.GenomeRange.OldGff
{
    /// <summary>
    /// A protein of the GTF-based genome: its coding segments keyed by exon number, its amino
    /// acid sequence once read from the peptide FASTA, and where that sequence departs from a
    /// plain translation (an extra C-terminal residue, selenocysteine/tryptophan read-through of
    /// stop codons, a replaced N-terminal residue).
    /// </summary>
    public class Protein
    {
        public string Id { get; }
        public string TranscriptId { get; }
        public Dictionary<int, Cds> Cds { get; } = new Dictionary<int, Cds>();
        public string Sequence { get; set; } = "";
        public string oneAaExtension = "";
        public int[] uPositions = new int[0];
        public int[] wPositions = new int[0];
        public string ntermReplace = "";

        public Protein(string id, string transcriptId)
        {
            Id = id;
            TranscriptId = transcriptId;
        }

        public Protein(BinaryReader reader)
        {
            Id = reader.ReadString();
            TranscriptId = reader.ReadString();
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var key = reader.ReadInt32();
                Cds.Add(key, new Cds(reader));
            }
            Sequence = reader.ReadString();
            oneAaExtension = reader.ReadString();
            uPositions = FileUtils.ReadInt32Array(reader);
            wPositions = FileUtils.ReadInt32Array(reader);
            ntermReplace = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(TranscriptId);
            writer.Write(Cds.Count);
            foreach (var e in Cds)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(Sequence ?? "");
            writer.Write(oneAaExtension ?? "");
            FileUtils.Write(uPositions ?? new int[0], writer);
            FileUtils.Write(wPositions ?? new int[0], writer);
            writer.Write(ntermReplace ?? "");
        }

        /// <summary>
        /// Coding segments in translation order: ascending start on the forward strand,
        /// descending on the reverse strand.
        /// </summary>
        public Cds[] GetOrderedCds(bool orientation)
        {
            return (orientation ? Cds.Values.OrderBy(c => c.Start) : Cds.Values.OrderByDescending(c => c.Start)).ToArray();
        }
    }
}
