/*
 * Fills four id-keyed dictionaries from GTF text and reads the file through a GZipStream when it
 * begins with the gzip magic bytes. Each data line goes to ParseLine, which creates the
 * chromosome, gene and transcript the first time their ids appear. Later lines do not change them,
 * so gene name, biotype and strand come from the first line that names them. Exon lines append to
 * the transcript, and CDS lines file segments in a per-protein dictionary under an exon-number
 * key. Calling ParseGtfFile again adds to the same dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Utils.Parser.GenomeRange.OldGff
{
    /// <summary>
    /// Reads an Ensembl-style GTF file (plain or gzipped) into chromosomes, genes, transcripts and
    /// proteins. Genes and transcripts are created when their id is first seen; exon lines add
    /// exons to their transcript, CDS lines add coding segments to the protein named by
    /// protein_id (or, without it, to a protein with the transcript's id).
    /// </summary>
    public class GtfParser
    {
        public Dictionary<string, Chromosome> Chromosomes { get; } = new Dictionary<string, Chromosome>();
        public Dictionary<string, Gene> Genes { get; } = new Dictionary<string, Gene>();
        public Dictionary<string, Transcript> Transcripts { get; } = new Dictionary<string, Transcript>();
        public Dictionary<string, Protein> Proteins { get; } = new Dictionary<string, Protein>();

        public void ParseGtfFile(string gtfFile)
        {
            using (Stream fs = new FileStream(gtfFile, FileMode.Open, FileAccess.Read))
            {
                var head = new byte[2];
                var n = fs.Read(head, 0, 2);
                // Rewinds after peeking so the reader, compressed or not, sees the file from its
                // first byte.
                fs.Seek(0, SeekOrigin.Begin);
                var gz = n == 2 && head[0] == 0x1f && head[1] == 0x8b;
                using (var reader = new StreamReader(gz ? new GZipStream(fs, CompressionMode.Decompress) : fs))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines, '#' comments and lines with fewer than the nine
                        // tab-separated GTF columns are skipped.
                        if (line.Length == 0 || line[0] == '#') continue;
                        var toks = line.Split('\t');
                        if (toks.Length < 9) continue;
                        ParseLine(toks);
                    }
                }
            }
        }

        private void ParseLine(string[] toks)
        {
            var attrs = ParseAttributes(toks[8]);
            // Lines without a gene_id attribute are ignored entirely.
            if (!attrs.TryGetValue("gene_id", out var geneId)) return;
            var chrId = toks[0];
            // Any strand other than "-", including ".", counts as forward.
            var orientation = toks[6] != "-";
            if (!Chromosomes.TryGetValue(chrId, out var chr))
            {
                chr = new Chromosome(chrId);
                Chromosomes.Add(chrId, chr);
            }
            if (!Genes.TryGetValue(geneId, out var gene))
            {
                gene = new Gene(geneId, Get(attrs, "gene_name"), ParseBioType(Get(attrs, "gene_biotype") ?? Get(attrs, "gene_type")),
                    chrId, orientation);
                Genes.Add(geneId, gene);
                chr.AddGene(geneId);
            }
            // Lines without transcript_id, such as gene lines, stop here once the chromosome and
            // gene are registered.
            if (!attrs.TryGetValue("transcript_id", out var transcriptId)) return;
            if (!Transcripts.TryGetValue(transcriptId, out var transcript))
            {
                transcript = new Transcript(transcriptId, Get(attrs, "transcript_name"), geneId,
                    ParseBioType(Get(attrs, "transcript_biotype") ?? Get(attrs, "transcript_type")));
                Transcripts.Add(transcriptId, transcript);
                gene.AddTranscript(transcriptId);
            }
            // uint.Parse throws on a malformed coordinate, which ends the parse of the whole file.
            var start = uint.Parse(toks[3]);
            var end = uint.Parse(toks[4]);
            // A missing or unparsable exon_number leaves 0, and a "." frame column likewise gives
            // 0.
            short.TryParse(Get(attrs, "exon_number"), out var exonNumber);
            short.TryParse(toks[7], out var frame);
            // Feature types other than exon and CDS only register their gene and transcript.
            switch (toks[2])
            {
                case "exon":
                    transcript.AddExon(new Exon(start, end, exonNumber, frame));
                    break;
                case "CDS":
                    // Without protein_id, the transcript id names the protein.
                    var proteinId = Get(attrs, "protein_id") ?? transcriptId;
                    if (!Proteins.TryGetValue(proteinId, out var protein))
                    {
                        protein = new Protein(proteinId, transcriptId);
                        Proteins.Add(proteinId, protein);
                        transcript.AddProtein(proteinId);
                    }
                    // Uses the exon number, or the count plus one when it is 0, then bumps the key
                    // until it is free so a duplicate never throws. For example, two CDS lines
                    // that both carry exon_number 3 land under keys 3 and 4.
                    var key = exonNumber != 0 ? exonNumber : protein.Cds.Count + 1;
                    while (protein.Cds.ContainsKey(key)) key++;
                    protein.Cds.Add(key, new Cds(start, end, exonNumber, frame));
                    break;
            }
        }

        private static string Get(Dictionary<string, string> attrs, string key)
        {
            return attrs.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>
        /// Splits 'key "value"; key "value";' into a dictionary; the first value of a repeated
        /// key is kept.
        /// </summary>
        private static Dictionary<string, string> ParseAttributes(string s)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in s.Split(';'))
            {
                var p = part.Trim();
                if (p.Length == 0) continue;
                // The key is the text before the first space and the value is the rest with
                // surrounding quotes removed. A part with no space is dropped.
                var space = p.IndexOf(' ');
                if (space < 0) continue;
                var key = p.Substring(0, space);
                var value = p.Substring(space + 1).Trim().Trim('"');
                if (!result.ContainsKey(key)) result.Add(key, value);
            }
            return result;
        }

        /// <summary>
        /// Maps a GTF biotype such as "protein_coding" or "IG_V_gene" to the enum member with the
        /// same letters, ignoring case and underscores; unknown names give BioType.Unknown.
        /// </summary>
        public static BioType ParseBioType(string s)
        {
            if (string.IsNullOrEmpty(s)) return BioType.Unknown;
            var name = s.Replace("_", "").Replace("-", "");
            // Enum identifiers cannot start with a digit, so a leading "3prime" becomes
            // "ThreePrime". For example, "3prime_overlapping_ncRNA" becomes
            // "ThreePrimeoverlappingncRNA" before the case-insensitive lookup.
            if (name.StartsWith("3prime")) name = "ThreePrime" + name.Substring(6);
            // IsDefined rejects numeric strings that TryParse accepts but that match no defined
            // member.
            return Enum.TryParse(name, true, out BioType bt) && Enum.IsDefined(typeof(BioType), bt) ? bt : BioType.Unknown;
        }
    }
}
