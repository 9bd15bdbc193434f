/*
 * Models a transcript as its exons sorted by start, together with its gene, protein ids, biotype,
 * name and tags, and saves it in a binary layout that is read back field by field. TranscriptMaker
 * gathers exons, protein ids and tags while records are parsed, and its hash sets drop repeated
 * ids and tags. The Transcript constructor then turns these into arrays. Transcript0 is a separate
 * flat record that pairs a transcript with an optional protein, gene details and a list of
 * variants. It is written as one tab-separated row under a matching header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes;
using Utils.Parser.Ngs.Positions;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class Transcript : ISavable
    {
        /// <summary>
        /// include : [start, end]
        /// </summary>
        public uint Start => Exons[0].Start;

        /// <summary>
        /// include : [start, end]
        /// </summary>
        public uint End => Exons[Exons.Length - 1].End;

        /// <summary>
        /// Sums each exon's Length, so gaps between exons are left out; this is the spliced length,
        /// which can be shorter than the span from Start to End.
        /// </summary>
        public uint Length
        {
            get
            {
                uint l = 0;
                foreach (var exon in Exons)
                    l += exon.Length;
                return l;
            }
        }

        public string Id { get; }
        public string GeneId { get; }
        public string[] ProteinIds { get; }
        public Exon[] Exons { get; }
        public BioTypeEnum BioType { get; }
        public string Name { get; }
        public TagEnum[] Tags { get; }
        public Transcript(string transcriptId, string geneId, string[] proteinIds, Exon[] exons, BioTypeEnum bioType, string name, TagEnum[] tags)
        {
            Id = transcriptId;
            GeneId = geneId;
            ProteinIds = proteinIds;
            Exons = exons.OrderBy(x => x.Start).ToArray();
            BioType = bioType;
            Name = name;
            Tags = tags;
        }

        /// <summary>
        /// ProteinIds and Tags come from hash sets, so duplicates are already removed. Their array
        /// order follows the set's enumeration order, which is not defined.
        /// </summary>
        public Transcript(TranscriptMaker tmp)
        {
            Id = tmp.Id;
            GeneId = tmp.GeneId;
            ProteinIds = tmp.ProteinIds.ToArray();
            Exons = tmp.Exons.OrderBy(x => x.Start).ToArray();
            BioType = tmp.BioType;
            Name = tmp.Name;
            Tags = tmp.Tags.ToArray();
        }

        /// <summary>
        /// Mirrors Write field by field. Exons are kept in stored order without re-sorting, and a
        /// tag count of zero gives an empty array rather than null.
        /// </summary>
        public Transcript(BinaryReader reader)
        {
            Id = reader.ReadString();
            GeneId = reader.ReadString();
            int l = reader.ReadInt32();
            ProteinIds = new string[l];
            for (int i = 0; i < l; i++)
            {
                ProteinIds[i] = reader.ReadString();
            }
            l = reader.ReadInt32();
            Exons = new Exon[l];
            for (int i = 0; i < l; i++)
            {
                Exons[i] = new Exon(reader);
            }
            // Enums are stored as their int values, so renumbering members of BioTypeEnum or
            // TagEnum would misread saved data.
            BioType = (BioTypeEnum)reader.ReadInt32();
            Name = reader.ReadString();
            l = reader.ReadInt32();
            if (l != 0)
            {
                Tags = new TagEnum[l];
                for (int i = 0; i < l; i++)
                {
                    Tags[i] = (TagEnum)reader.ReadInt32();
                }
            }
            else
            {
                Tags = new TagEnum[0];
            }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(GeneId);
            writer.Write(ProteinIds.Length);
            for (int i = 0; i < ProteinIds.Length; i++)
            {
                writer.Write(ProteinIds[i]);
            }
            writer.Write(Exons.Length);
            for (int i = 0; i < Exons.Length; i++)
            {
                Exons[i].Write(writer);
            }
            writer.Write((int)BioType);
            writer.Write(Name);
            // A null Tags array, possible through the first constructor, is written as a count of
            // zero, which the reader turns into an empty array.
            if (Tags == null)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(Tags.Length);
                for (int i = 0; i < Tags.Length; i++)
                {
                    writer.Write((int)Tags[i]);
                }
            }
        }
    }

    public class TranscriptMaker
    {
        public string Id { get; }
        public string GeneId { get; }
        public BioTypeEnum BioType { get; }
        public string Name { get; }
        /// <summary>
        /// The hash sets drop repeats when the same tag or protein id is added more than once.
        /// </summary>
        public HashSet<TagEnum> Tags = new HashSet<TagEnum>();
        public HashSet<string> ProteinIds = new HashSet<string>();
        public List<Exon> Exons = new List<Exon>();

        public TranscriptMaker(string transcriptId, string geneId, BioTypeEnum bioType, string name)
        {
            Id = transcriptId;
            GeneId = geneId;
            BioType = bioType;
            Name = name;
        }
    }

    public class Transcript0
    {
        /// <summary>
        /// Joins the ids only when a protein is present. Transcript T1 with protein P1 gives
        /// "T1:P1", and with an empty ProteinId it gives just "T1".
        /// </summary>
        public string Id => ProteinId == "" ? TranscriptId : $"{TranscriptId}:{ProteinId}";
        public string TranscriptId { get; }
        public string ProteinId { get; }
        public string GeneId { get; }
        public string GeneName { get; }
        public string GeneSource { get; }
        public bool Orient { get; }
        public BioTypeEnum GeneBioType { get; }
        public BioTypeEnum TranscriptBioType { get; }
        public TagEnum[] TranscriptTags { get; }
        public List<Variant4> Variants { get; }
        public Transcript0(string transcriptId, string proteinId, string geneId, string geneName, string geneSource, bool orient, BioTypeEnum geneBioTypeEnum, BioTypeEnum transcriptBioTypeEnum, TagEnum[] transcriptTagEnums)
        {
            TranscriptId = transcriptId;
            ProteinId = proteinId;
            GeneId = geneId;
            GeneName = geneName;
            GeneSource = geneSource;
            Orient = orient;
            GeneBioType = geneBioTypeEnum;
            TranscriptBioType = transcriptBioTypeEnum;
            TranscriptTags = transcriptTagEnums;
            Variants = new List<Variant4>();
        }

        /// <summary>
        /// Column order must match ToString, which puts GeneBioType before Orientation.
        /// </summary>
        public static string ToHeader()
        {
            return "TranscriptId\tProteintId\tGeneId\tGeneName\tGeneSource\tGeneBioType\tOrientation\tTranscriptBioType\tTranscriptTags\tVariants";
        }

        /// <summary>
        /// Declared with new, so it hides object.ToString and runs only when called through a
        /// Transcript0-typed reference. Tags and variants are each joined with semicolons inside
        /// their own column.
        /// </summary>
        public new string ToString()
        {
            return $"{TranscriptId}\t{ProteinId}\t{GeneId}\t{GeneName}\t{GeneSource}\t{GeneBioType}\t{Orient}\t{TranscriptBioType}\t" +
                $"{String.Join(";",TranscriptTags.Select(v => v.ToString()).ToList())}\t" +
                $"{String.Join(";", Variants.Select(v => v.ToString()).ToList())}";
        }
    }
}
