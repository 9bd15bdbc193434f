using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.GenomeRange.OldGff
{
    /// <summary>
    /// A transcript of the GTF-based genome: its exons (1-based, inclusive) and the ids of the
    /// proteins it codes for. Start and End span all exons.
    /// </summary>
    public class Transcript
    {
        public string Id { get; }
        public string Name { get; }
        public string GeneId { get; }
        public BioType BioType { get; }
        public List<Exon> Exons { get; } = new List<Exon>();
        public List<string> ProteinIds { get; } = new List<string>();

        public uint Start => Exons.Count == 0 ? 0 : Exons.Min(e => e.Start);
        public uint End => Exons.Count == 0 ? 0 : Exons.Max(e => e.End);

        public Transcript(string id, string name, string geneId, BioType bioType)
        {
            Id = id;
            Name = name;
            GeneId = geneId;
            BioType = bioType;
        }

        public Transcript(BinaryReader reader)
        {
            Id = reader.ReadString();
            Name = reader.ReadString();
            GeneId = reader.ReadString();
            BioType = (BioType)reader.ReadInt32();
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++) Exons.Add(new Exon(reader));
            n = reader.ReadInt32();
            for (var i = 0; i < n; i++) ProteinIds.Add(reader.ReadString());
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Name ?? "");
            writer.Write(GeneId);
            writer.Write((int)BioType);
            writer.Write(Exons.Count);
            foreach (var e in Exons) e.Write(writer);
            writer.Write(ProteinIds.Count);
            foreach (var p in ProteinIds) writer.Write(p);
        }

        public void AddExon(Exon exon)
        {
            Exons.Add(exon);
        }

        public void AddProtein(string proteinId)
        {
            if (!ProteinIds.Contains(proteinId)) ProteinIds.Add(proteinId);
        }

        /// <summary>
        /// The protein this transcript codes for: the first one listed, or null for a
        /// non-coding transcript.
        /// </summary>
        public string GetProteinId()
        {
            return ProteinIds.Count == 0 ? null : ProteinIds[0];
        }

        /// <summary>
        /// Exons in transcription order: ascending start on the forward strand, descending on
        /// the reverse strand.
        /// </summary>
        public IEnumerable<Exon> GetOrderedExons(bool orientation)
        {
            return orientation ? Exons.OrderBy(e => e.Start) : Exons.OrderByDescending(e => e.Start);
        }
    }
}
