/*
 * Builds an in-memory index of a genome (chromosomes, genes, transcripts, proteins and regulatory
 * regions), either from source annotation and sequence files or from a binary stream, and serves
 * DNA subsequences from per-chromosome files. The building constructor runs a fixed pipeline: the
 * GTF gives the gene model, the DNA FASTA writes each annotated chromosome to a "chr" folder and
 * records its length, Finish sorts ids, the peptide FASTA attaches sequences and compares them
 * with a translation of the CDS, SetCdsSets merges coding regions per gene, GFF files add
 * regulatory regions, and the result is written to genome.ser. The BinaryReader constructor reads
 * that file back in the same field order as Write. DNA reads go through a per-chromosome reader
 * dictionary and a single-entry sequence cache, both mutable state held by the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BaseLibS.Genome;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using Utils.Parser.GenomeRange;
using Utils.Parser.GenomeRange.OldGff;

namespace Utils.Parser.Genome
{
    /// <summary>
    /// Most lookups go through id-keyed dictionaries, and the sorted id arrays are snapshots taken
    /// when Finish or ParseGffFiles ran.
    /// </summary>
    public class GenomeInfo
    {
        /// <summary>
        /// Keys come from the GTF parser; only chromosomes present there get a sequence file and a
        /// length from ParseGenome.
        /// </summary>
        public Dictionary<string, Chromosome> Chromosomes { get; private set; }

        /// <summary>
        /// Ordered by Length, largest first; this order defines the index used by
        /// GetChromosome(int) and the layout produced by CalcChromosomeStarts.
        /// </summary>
        public string[] ChromosomeIdsSortedBySize { get; private set; }

        /// <summary>
        /// ParsePep matches the first space-separated token of each peptide FASTA header against
        /// these keys.
        /// </summary>
        public Dictionary<string, Protein> Proteins { get; private set; }

        public Dictionary<string, Transcript> Transcripts { get; private set; }

        /// <summary>
        /// mapping from name of gene (ENSG) to gene info
        /// </summary>
        public Dictionary<string, Gene> Genes { get; private set; }

        /// <summary>
        /// Keyed by the region id taken from the ID, Alias or Name tag; a later GFF line with the
        /// same id merges into the existing entry.
        /// </summary>
        public Dictionary<string, RegulatoryRegion> RegulatoryRegions { get; private set; }

        /// <summary>
        /// Sorted with Array.Sort's default string comparison when Finish ran, so ids added to
        /// Genes afterwards are not in it; the three arrays below follow the same rule.
        /// </summary>
        public string[] GeneIdsSorted { get; private set; }
        public string[] TranscriptIdsSorted { get; private set; }
        public string[] ProteinIdsSorted { get; private set; }
        public string[] RegulatoryRegionIdsSorted { get; private set; }

        /// <summary>
        /// Derived from the GTF file name by ParseName.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Root of the "chr" subfolder that GetChromosomeReader opens; the BinaryReader constructor
        /// does not set it, so it must be assigned before any DNA is read from a deserialized
        /// instance.
        /// </summary>
        public string Folder { get; set; }

        /// <summary>
        /// The call order matters: Chromosomes must exist before ParseGenome, because only
        /// annotated chromosomes are written; Finish needs the lengths set by ParseGenome; ParsePep
        /// needs Folder because its translation check reads DNA back; Finish2 needs the regions
        /// added by ParseGffFiles; Write runs last so the serialized file holds the complete state.
        /// </summary>
        public GenomeInfo(string gtfFile, string dnaFastaFile, string pepFastaFile, string pepAbInitioFastaFile, string cdnaFastaFile, string cdnaAbInitioFastaFile, string ncrnaFastaFile, IEnumerable<String> gffFiles, IEnumerable<string> gvfFiles, string outputFolder)
        {
            // The DNA path is rejected up front, before any file is parsed.
            if (string.IsNullOrEmpty(dnaFastaFile)) throw new Exception("dnaFastaFile cannot be empty.");
            Name = ParseName(gtfFile);
            ParseGtfFile(gtfFile);
            RegulatoryRegions = new Dictionary<string, RegulatoryRegion>();
            ParseGenome(dnaFastaFile, outputFolder);
            Finish();
            // Assigned only after the chromosome files exist and before ParsePep, which reads them
            // back through ReadDnaSequence.
            Folder = outputFolder;
            ParsePep(pepFastaFile);
            SetCdsSets();
            ParseGffFiles(gffFiles);
            Finish2();
            ParseGvfFiles(gvfFiles);
            // Written as genome.ser in the output folder, in the layout the BinaryReader
            // constructor expects.
            var writer = FileUtils.GetBinaryWriter(outputFolder + Path.DirectorySeparatorChar + "genome.ser");
            Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Reads the name, then five count-prefixed blocks of (id, object) pairs for chromosomes,
        /// genes, transcripts, proteins and regions, then five count-prefixed id arrays; any change
        /// to Write must be mirrored here in the same order.
        /// </summary>
        public GenomeInfo(BinaryReader reader)
        {
            Name = reader.ReadString();
            Chromosomes = new Dictionary<string, Chromosome>();
            Genes = new Dictionary<string, Gene>();
            Transcripts = new Dictionary<string, Transcript>();
            Proteins= new Dictionary<string, Protein>();
            RegulatoryRegions = new Dictionary<string, RegulatoryRegion>();
            // chrCount is reused as the element count of every block, not only the chromosome
            // block.
            int chrCount = reader.ReadInt32();
            for (int i = 0; i < chrCount; i ++)
            {
                string chromoId = reader.ReadString();
                Chromosomes.Add(chromoId, new Chromosome(reader));
            }
            chrCount = reader.ReadInt32();
            for (int i = 0; i < chrCount; i++)
            {
                string geneId = reader.ReadString();
                Genes.Add(geneId, new Gene(reader));
            }
            chrCount = reader.ReadInt32();
            for (int i = 0; i < chrCount; i++)
            {
                string transcriptId = reader.ReadString();
                Transcripts.Add(transcriptId, new Transcript(reader));
            }
            chrCount = reader.ReadInt32();
            for (int i = 0; i < chrCount; i++)
            {
                string proteinId = reader.ReadString();
                Proteins.Add(proteinId, new Protein(reader));
            }
            chrCount = reader.ReadInt32();
            for (int i = 0; i < chrCount; i++)
            {
                string regionId = reader.ReadString();
                RegulatoryRegions.Add(regionId, new RegulatoryRegion(reader));
            }

            chrCount = reader.ReadInt32();
            ChromosomeIdsSortedBySize = new string[chrCount];
            for (int i = 0; i < chrCount; i++)
                ChromosomeIdsSortedBySize[i] = reader.ReadString();

            chrCount = reader.ReadInt32();
            GeneIdsSorted = new string[chrCount];
            for (int i = 0; i < chrCount; i++)
                GeneIdsSorted[i] = reader.ReadString();

            chrCount = reader.ReadInt32();
            TranscriptIdsSorted = new string[chrCount];
            for (int i = 0; i < chrCount; i++)
                TranscriptIdsSorted[i] = reader.ReadString();

            chrCount = reader.ReadInt32();
            ProteinIdsSorted = new string[chrCount];
            for (int i = 0; i < chrCount; i++)
                ProteinIdsSorted[i] = reader.ReadString();

            chrCount = reader.ReadInt32();
            RegulatoryRegionIdsSorted = new string[chrCount];
            for (int i = 0; i < chrCount; i++)
                RegulatoryRegionIdsSorted[i] = reader.ReadString();
        }

        /// <summary>
        /// Readers stay open for the lifetime of the instance once opened; nothing in this class
        /// closes them.
        /// </summary>
        readonly Dictionary<string, BinaryReader> chromosomeReaders = new Dictionary<string, BinaryReader>();

        /// <summary>
        /// Opens Folder/chr/&lt;id&gt; on first use. A missing file, such as a GTF chromosome
        /// absent from the DNA FASTA, returns null, and that null is not cached, so the file is
        /// looked up again on later calls.
        /// </summary>
        BinaryReader GetChromosomeReader(string chromoId)
        {
            if (chromosomeReaders.ContainsKey(chromoId)) return chromosomeReaders[chromoId];
            string file = Folder + Path.DirectorySeparatorChar + "chr" + Path.DirectorySeparatorChar + chromoId;
            if (!File.Exists(file)) return null;
            BinaryReader reader = FileUtils.GetBinaryReader(file);
            chromosomeReaders.Add(chromoId, reader);
            return reader;
        }

        /// <summary>
        /// Holds the last range read from a file, in the coordinates the caller passed; callers in
        /// this class pass 0-based positions by subtracting 1 from annotation coordinates.
        /// </summary>
        char[] cachedSequence = null;
        string cachedSequenceChromoId;
        long cachedSequenceStart;
        long cachedSequenceEnd;

        /// <summary>
        /// Serves from the cache when the chromosome matches and the requested range equals or lies
        /// inside the cached range; otherwise it reads from the file and replaces the cache. An
        /// exact match returns the cached array itself, so callers share that instance.
        /// </summary>
        public char[] ReadDnaSequence(string chromoId, long start, long end)
        {
            if (cachedSequence == null) return ReadDnaSequenceImpl(chromoId, start, end);
            if (!cachedSequenceChromoId.Equals(chromoId)) return ReadDnaSequenceImpl(chromoId, start, end);

            /* exact match */
            if (start == cachedSequenceStart && end == cachedSequenceEnd) return cachedSequence;

            /* is in the cached sequence */
            if (start >= cachedSequenceStart && end <= cachedSequenceEnd)
            {
                // Offsets are relative to the cached start, and the second argument is the end
                // offset plus one: with cached 100..199 and a request for 120..129, this calls
                // SubArray(20, 30).
                return cachedSequence.SubArray((int) (start - cachedSequenceStart), (int) (end - cachedSequenceStart + 1));
            }

            return ReadDnaSequenceImpl(chromoId, start, end);
        }

        /// <summary>
        /// The cache fields are only updated after a reader is found, so a missing chromosome file
        /// returns null and leaves the previous cache intact. The chromosome's Length is passed on
        /// to ReadSubsequence.
        /// </summary>
        char[] ReadDnaSequenceImpl(string chromoId, long start, long end)
        {
            BinaryReader reader = GetChromosomeReader(chromoId);
            if (reader == null) return null;
            cachedSequenceChromoId = chromoId;
            cachedSequenceStart = start;
            cachedSequenceEnd = end;
            cachedSequence = DnaSequence.ReadSubsequence(reader, start, end, Chromosomes[chromoId].Length);
            return cachedSequence;
        }

        /// <summary>
        /// Field order must stay identical to the BinaryReader constructor; the sorted id arrays
        /// are written after all the dictionaries.
        /// </summary>
        internal void Write(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(Chromosomes.Count);
            foreach (var e in Chromosomes)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(Genes.Count);
            foreach (var e in Genes)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(Transcripts.Count);
            foreach (var e in Transcripts)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(Proteins.Count);
            foreach (var e in Proteins)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(RegulatoryRegions.Count);
            foreach (var e in RegulatoryRegions)
            {
                writer.Write(e.Key);
                e.Value.Write(writer);
            }
            writer.Write(ChromosomeIdsSortedBySize.Length);
            foreach (var e in ChromosomeIdsSortedBySize) writer.Write(e);
            writer.Write(GeneIdsSorted.Length);
            foreach (var e in GeneIdsSorted) writer.Write(e);
            writer.Write(TranscriptIdsSorted.Length);
            foreach (var e in TranscriptIdsSorted) writer.Write(e);
            writer.Write(ProteinIdsSorted.Length);
            foreach (var e in ProteinIdsSorted) writer.Write(e);
            writer.Write(RegulatoryRegionIdsSorted.Length);
            foreach (var e in RegulatoryRegionIdsSorted) writer.Write(e);
        }

        /// <summary>
        /// Regions from every file accumulate in RegulatoryRegions before the sorted id snapshot is
        /// taken.
        /// </summary>
        void ParseGffFiles(IEnumerable<string> gffFiles)
        {
            foreach (string gffFile in gffFiles) ParseGffFile(gffFile);
            RegulatoryRegionIdsSorted = RegulatoryRegions.Keys.ToArray();
            Array.Sort(RegulatoryRegionIdsSorted);
        }

        void ParseGvfFiles(IEnumerable<string> gvfFiles)
        {
            foreach (string file in gvfFiles)
                ParseGvfFile(file);
        }

        void ParseGvfFile(string gvfFile)
        {
            
        }

        /// <summary>
        /// The default cell line is the file-name text after the last '_' and before the next '.',
        /// e.g. "regions_K562.gff" gives "K562"; with no '.' after that '_', IndexOf returns -1 and
        /// Substring throws. Every line is split on tabs and treated as a feature row.
        /// </summary>
        void ParseGffFile(string gffFile)
        {
            string cellLine = gffFile.Substring(gffFile.LastIndexOf('_') + 1);
            int n = cellLine.IndexOf('.');
            cellLine = cellLine.Substring(0, n);
            var reader = FileUtils.GetReader(gffFile);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] toks = line.Split('\t');
                ParseRegulatoryRegion(toks, cellLine);
            }
        }

        /// <summary>
        /// Uses GFF columns 0 (sequence id), 2 (type), 3 (start), 4 (end) and 8 (attributes). The
        /// chromosome is matched as given or with a leading "chr" in any case removed, so "chr1"
        /// matches "1"; if neither form matches, the region is still stored but is not attached to
        /// any chromosome.
        /// </summary>
        void ParseRegulatoryRegion(IList<string> q, string cellLine)
        {
            string chrId = q[0];
            string chromosomeId = null;
            if (Chromosomes.ContainsKey(chrId)) chromosomeId = chrId;
            else
            {
                if (chrId.ToLower().StartsWith("chr"))
                {
                    var t = chrId.Substring(3);
                    if (Chromosomes.ContainsKey(t)) chromosomeId = t;
                }
            }
                

            long start = long.Parse(q[3]);
            long end = long.Parse(q[4]);
            string info = q[8];
            var tags = Decompose(info);
            // The id is taken from ID, then Alias, then Name; if all three are absent, the indexer
            // throws KeyNotFoundException.
            string regionId;
            if (tags.ContainsKey("ID")) regionId = tags["ID"];
            else if (tags.ContainsKey("Alias")) regionId = tags["Alias"];
            else regionId = tags["Name"];
            // A Cell_type tag overrides the file-name cell line, and only the text after the last
            // backslash is kept.
            if (tags.ContainsKey("Cell_type")) cellLine = tags["Cell_type"];
            int lastSpace = cellLine.LastIndexOf('\\');
            if (lastSpace >= 0)
                cellLine = cellLine.Substring(lastSpace + 1);
            string[] sources;
            // Each Substring length equals the length of the prefix it removes, leaving only the
            // feature list; any other Note prefix aborts the build. Without a Note, the single
            // source is the Name tag.
            if (tags.ContainsKey("Note"))
            {
                string note = tags["Note"];
                if (note.StartsWith("Consists of following features: "))
                {
                    note = note.Substring(32);
                }
                else if (note.StartsWith("Consists of following features:"))
                {
                    note = note.Substring(31);
                }
                else if (note.StartsWith("Contains the following PWMs: "))
                {
                    note = note.Substring(29);
                }
                else throw new Exception("Unknown structure: " + note);
                sources = SpecialSplit(note, ',');
            }
            else if (tags.ContainsKey("Name")) sources = new[] {tags["Name"]};
            else throw new Exception("No name");

            if (chromosomeId != null)
                Chromosomes[chromosomeId].AddRegulatoryRegion(regionId);

            var region = new RegulatoryRegion(start, end, regionId, chromosomeId, sources, cellLine, GetRegionType(q[2]));
            // The first occurrence of an id fixes its coordinates, chromosome and type; later
            // occurrences only add their cell line and sources through Add.
            if (!RegulatoryRegions.ContainsKey(regionId))
            {
                RegulatoryRegions.Add(regionId, region);
            }
            else
            {
                RegulatoryRegions[regionId].Add(cellLine, sources);
            }
        }

        /// <summary>
        /// Maps the GFF type column to the enum; an unlisted type throws and aborts the whole
        /// build.
        /// </summary>
        static RegulatoryRegionType GetRegionType(string s)
        {
            switch (s)
            {
                case "TF_binding_site":
                    return RegulatoryRegionType.TfBindingSite;
                case "enhancer":
                    return RegulatoryRegionType.Enhancer;
                case "CTCF_binding_site":
                    return RegulatoryRegionType.CtcfBindingSite;
                case "open_chromatin_region":
                    return RegulatoryRegionType.OpenChromatinRegion;
                case "promoter":
                    return RegulatoryRegionType.Promoter;
                case "promoter_flanking_region":
                    return RegulatoryRegionType.PromoterFlankingRegion;
                case "H3K36_trimethylation_site":
                    return RegulatoryRegionType.H3K36TrimethylationSite;
                case "H3K27_trimethylation_site":
                    return RegulatoryRegionType.H3K27TrimethylationSite;
                case "histone_methylation_site":
                    return RegulatoryRegionType.HistoneMethylationSite;
                case "H3K9_trimethylation_site":
                    return RegulatoryRegionType.H3K9TrimethylationSite;
                case "H3K4_trimethylation_site":
                    return RegulatoryRegionType.H3K4TrimethylationSite;
                case "ChIP_seq_region":
                    return RegulatoryRegionType.ChipSeqRegion;
                case "H3K4_dimethylation_site":
                    return RegulatoryRegionType.H3K4DimethylationSite;
                case "H3K4_monomethylation_site":
                    return RegulatoryRegionType.H3K4MonomethylationSite;
                case "H3K9_acetylation_site":
                    return RegulatoryRegionType.H3K9AcetylationSite;
                case "regulatory_region":
                    return RegulatoryRegionType.RegulatoryRegion;
                default:
                    throw new Exception("Unknown type: " + s);
            }
        }

        /// <summary>
        /// Splits on sep only outside parentheses, so "A(x,y),B" gives ["A(x,y)", "B"]. Parentheses
        /// are not counted for nesting: any ')' ends the bracketed state. Parts are not trimmed, so
        /// "A, B" gives "A" and " B".
        /// </summary>
        static string[] SpecialSplit(string s, char sep)
        {
            List<int> ps = new List<int>();
            bool inBracket = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '(':
                        inBracket = true;
                        break;
                    case ')':
                        inBracket = false;
                        break;
                    default:
                        if (c == sep && !inBracket) ps.Add(i);
                        break;
                }
            }

            // With no top-level separator, the whole string comes back as one element.
            if (ps.Count == 0) return new[] {s};

            string[] ss = new string[ps.Count + 1];
            ss[0] = s.Substring(0, ps[0]);
            for (int i = 0; i < ps.Count - 1; i++)
                ss[i + 1] = s.Substring(ps[i] + 1, ps[i + 1] - ps[i] - 1);
            ss[ss.Length - 1] = s.Substring(ps[ps.Count - 1] + 1);
            return ss;
        }

        /// <summary>
        /// Parses semicolon-separated key=value pairs, trimming both sides. A part without '='
        /// (including the empty part after a trailing ';') makes toks2[1] throw, a repeated key
        /// makes Add throw, and a value containing '=' is cut at its first '='.
        /// </summary>
        static Dictionary<string, string> Decompose(string info)
        {
            var dict = new Dictionary<string, string>();
            var toks = info.Split(';');
            foreach (var e in toks)
            {
                var toks2 = e.Split('=');
                var k = toks2[0].Trim();
                var v = toks2[1].Trim();
                dict.Add(k, v);
            }
            return dict;
        }

        /// <summary>
        /// Each gene gets the ids of its protein-bearing transcripts, ordered by name, followed by
        /// the merged coding blocks of those transcripts' proteins.
        /// </summary>
        public void SetCdsSets()
        {
            foreach (var gene in Genes.Values)
            {
                gene.CdsSet = new CdsSet
                {
                    TranscriptIds = SetTranscriptIds(this, gene)
                };
                CalcSections(gene.CdsSet, this, gene);
            }
        }

        /// <summary>
        /// Marks every coding base of every listed protein in a mask spanning the gene, then turns
        /// runs of marked bases into blocks, so CDS shared or overlapping between isoforms merge.
        /// Example: gene.Start 1000 and CDS 1000–1004 and 1010–1012 give BlockStarts [1000, 1010],
        /// BlockLengths [5, 3], CollapsedBlockStarts [0, 5] and TotalLength 8. A CDS outside the
        /// gene bounds indexes outside the mask and throws.
        /// </summary>
        void CalcSections(CdsSet cdsSet, GenomeInfo genome, Gene gene)
        {
            uint geneLen = gene.End - gene.Start + 1;
            bool[] bits = new bool[geneLen];

            // Each transcript contributes only the protein returned by GetProteinId.
            foreach (var cds in cdsSet.TranscriptIds.Select(tid => genome.Transcripts[tid]).Select(tr => genome.Proteins[tr.GetProteinId()]).SelectMany(pr => pr.Cds.Values))
            {
                for (long pos = cds.Start; pos <= cds.End; pos++)
                {
                    bits[pos - gene.Start] = true;
                }
            }

            List<int> set = new List<int>();
            for (int i = 0; i < geneLen; i++)
                if (bits[i]) set.Add(i);
            // A gene without coding bases gets empty arrays instead of blocks.
            if (set.Count == 0)
            {
                cdsSet.BlockStarts = new long[] {};
                cdsSet.BlockLengths = new int[] {};
                cdsSet.CollapsedBlockStarts = new int[] {};
                cdsSet.TotalLength = 0;
                return;
            }
            // A new block begins wherever the gap to the previous marked offset is more than one
            // base.
            List<int> starts = new List<int> {set[0]};
            for (int i = 1; i < set.Count; i++)
            {
                if (set[i - 1] < set[i] - 1) starts.Add(set[i]);
            }
            int[] ends = new int[starts.Count];
            for (int i = 0; i < ends.Length; i++)
                ends[i] = GetEnd(bits, starts[i]);
            cdsSet.BlockStarts = new long[starts.Count];
            cdsSet.BlockLengths = new int[starts.Count];
            cdsSet.CollapsedBlockStarts = new int[starts.Count];
            // CollapsedBlockStarts gives each block's offset in the concatenated coding sequence,
            // i.e. a running sum of the preceding block lengths.
            cdsSet.CollapsedBlockStarts[0] = 0;
            for (int i = 0; i < cdsSet.BlockStarts.Length; i++)
            {
                cdsSet.BlockStarts[i] = gene.Start + starts[i];
                cdsSet.BlockLengths[i] = ends[i] - starts[i] + 1;
                if (i > 0)
                {
                    cdsSet.CollapsedBlockStarts[i] = cdsSet.CollapsedBlockStarts[i - 1] +
                                                     cdsSet.BlockLengths[i - 1];
                }
            }
            cdsSet.TotalLength = (int)cdsSet.BlockLengths.Sum();
        }

        /// <summary>
        /// Returns the last index of the run of true values that starts at i, or the last index of
        /// the list if the run reaches the end; it does not check bits[i] itself.
        /// </summary>
        public static int GetEnd(IList<bool> bits, int i)
        {
            for (int j = i + 1; j < bits.Count; j++)
            {
                if (!bits[j]) return j - 1;
            }
            return bits.Count - 1;
        }

        /// <summary>
        /// Transcripts without any protein id are dropped. Order returns the permutation that sorts
        /// the names, and SubArray applies it to the parallel id list.
        /// </summary>
        public static string[] SetTranscriptIds(GenomeInfo genome, Gene gene)
        {
            List<string> tids = new List<string>();
            List<string> tnames = new List<string>();
            foreach (var tid in gene.TranscriptIds)
            {
                Transcript transcript = genome.Transcripts[tid];
                if (transcript.ProteinIds.Count > 0)
                {
                    tids.Add(tid);
                    tnames.Add(transcript.Name);
                }
            }
            int[] neworder = tnames.Order();
            return tids.SubArray(neworder);
        }

        /// <summary>
        /// Keeps the file name after the last directory separator, cuts it at the first '.', and
        /// turns underscores into spaces: "Mus_musculus.annot.gtf" gives "Mus musculus".
        /// </summary>
        static string ParseName(string gtfFile)
        {
            string name = gtfFile.Substring(gtfFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            name = name.Substring(0, name.IndexOf('.'));
            return name.Replace('_', ' ');
        }

        /// <summary>
        /// Only FASTA records whose id is already known from the GTF are used; all others are
        /// skipped. For each match, the chain protein → transcript → gene → chromosome supplies the
        /// context for the translation check.
        /// </summary>
        void ParsePep(string pepFastaFile)
        {
            var parser = new FastaParser(pepFastaFile, (string header, string sequence) =>
            {
                string pid = header.Split(' ')[0];

                if (Proteins.ContainsKey(pid))
                {
                    Protein p = Proteins[pid];
                    Transcript tr = Transcripts[p.TranscriptId];
                    Gene ge = Genes[tr.GeneId];
                    Chromosome chr = GetChromosome(ge.Chromosome);

                    p.Sequence = sequence;

                    SetUnusualSequenceFeatures(p, sequence, ge, chr);
                }
                return false;
            });
            parser.Parse();
        }

        /// <summary>
        /// Compares the FASTA sequence with this class's own translation of the CDS. When they
        /// differ, it records up to three patterns: a single extra trailing residue, U or W at
        /// translated stop positions (all U and W indices of the reference are stored), and a
        /// differing first residue. The codon position lists are not used here.
        /// </summary>
        internal void SetUnusualSequenceFeatures(Protein p, string pepSequence, Gene gene, Chromosome chr)
        {
            string seqRef = pepSequence;
            List<long> pos1, pos2, pos3;
            string sX = GetSequenceUnprocessed(p, chr, gene, out pos1, out pos2, out pos3);
            if (!seqRef.Equals(sX))
            {
                if (ExtendedByOneAa(seqRef, sX)) p.oneAaExtension = "" + seqRef[seqRef.Length - 1];
                if (ContainsUw(seqRef, sX))
                {
                    p.uPositions = StringUtils.AllIndicesOf(seqRef, "U");
                    p.wPositions = StringUtils.AllIndicesOf(seqRef, "W");
                }
                if (NterminalReplacement(seqRef, sX)) p.ntermReplace = "" + seqRef[0];
            }
        }

        /// <summary>
        /// Uses GeneticCode.Codes[1] for mitochondrial chromosomes and Codes[0] otherwise. pos1,
        /// pos2 and pos3 run parallel to the returned residues, holding the genomic position of
        /// each codon's first, second and third base.
        /// </summary>
        public string GetSequenceUnprocessed(Protein p, Chromosome chr, Gene gene, out List<long> pos1, out List<long> pos2, out List<long> pos3)
        {
            GeneticCode gc = chr.IsMitochondrial ? GeneticCode.Codes[1] : GeneticCode.Codes[0];
            int frame;
            List<long> bpPositions;
            string sequence = GetDnaSequence(p, gene, out frame, out bpPositions);
            StringBuilder sb = new StringBuilder();
            pos1 = new List<long>();
            pos2 = new List<long>();
            pos3 = new List<long>();
            // A nonzero frame means the first codon is incomplete. It is emitted as 'X' with
            // positions extrapolated outward from the first base: with frame 1 on the forward
            // strand and bpPositions[0] = 500, the positions are 498, 499 and 500.
            if (frame != 0)
            {
                sb.Append("X");
                switch (frame)
                {
                    case 1:
                        if (gene.Orientation)
                        {
                            pos1.Add(bpPositions[0] - 2);
                            pos2.Add(bpPositions[0] - 1);
                            pos3.Add(bpPositions[0]);
                        }
                        else
                        {
                            pos1.Add(bpPositions[0] + 2);
                            pos2.Add(bpPositions[0] + 1);
                            pos3.Add(bpPositions[0]);
                        }
                        break;
                    case 2:
                        if (gene.Orientation)
                        {
                            pos1.Add(bpPositions[0] - 1);
                            pos2.Add(bpPositions[0]);
                            pos3.Add(bpPositions[1]);
                        }
                        else
                        {
                            pos1.Add(bpPositions[0] + 1);
                            pos2.Add(bpPositions[0]);
                            pos3.Add(bpPositions[1]);
                        }
                        break;
                    default:
                        throw new Exception("Never get here.");
                }
            }
            // The bound Length - 2 allows only full codons: with length 10 and frame 1, codons
            // start at 1, 4 and 7, and a leftover of fewer than three bases is dropped.
            for (int i = frame; i < sequence.Length - 2; i += 3)
            {
                string codon = sequence.Substring(i, 3);
                sb.Append(gc.GetAa(codon));
                pos1.Add(bpPositions[i]);
                pos2.Add(bpPositions[i + 1]);
                pos3.Add(bpPositions[i + 2]);
            }

            string sX = sb.ToString();

            // A trailing stop is removed together with its positions so the lists stay aligned
            // with the residues.
            if (sX.EndsWith("*"))
            {
                sX = sX.Substring(0, sX.Length - 1);
                pos1.RemoveAt(pos1.Count - 1);
                pos2.RemoveAt(pos2.Count - 1);
                pos3.RemoveAt(pos3.Count - 1);
            }

            return sX;
        }

        /// <summary>
        /// Frame comes from cds[0] for forward genes and from the last element otherwise. Each CDS
        /// is read with its annotation coordinates minus one. basePositions keeps the annotation
        /// coordinates themselves, one list entry per base, so index i of the sequence maps to
        /// basePositions[i]. A missing chromosome file makes ReadDnaSequence return null, which
        /// StringBuilder.Append treats as nothing.
        /// </summary>
        public string GetDnaSequence(Protein p, Gene gene, out int frame, out List<long> basePositions)
        {
            Cds[] cds = p.GetOrderedCds(gene.Orientation);
            frame = (gene.Orientation ? cds[0].Frame : cds[cds.Length - 1].Frame);
            StringBuilder sb = new StringBuilder();
            basePositions = new List<long>();
            foreach (var c in cds)
            {
                sb.Append(ReadDnaSequence(gene.Chromosome, c.Start - 1, c.End - 1));
                basePositions.AddRange(ArrayUtils.ConsecutiveLongs(c.Start, c.End + 1));
            }
            // For reverse genes, InvertSequence is applied to the whole concatenation and the
            // positions are reversed so they stay aligned with the inverted string.
            if (gene.Orientation) return sb.ToString();
            basePositions.Reverse();
            return GeneticCode.InvertSequence(sb.ToString());
        }

        /// <summary>
        /// True when both sequences have the same length and match after the first residue, e.g.
        /// "MABC" and "VABC".
        /// </summary>
        static bool NterminalReplacement(string seq1, string seq2)
        {
            if (seq1.Length != seq2.Length) return false;
            return seq1.Substring(1).Equals(seq2.Substring(1));
        }

        /// <summary>
        /// True when seq1 is seq2 with exactly one residue appended, e.g. "MKV" and "MK".
        /// </summary>
        static bool ExtendedByOneAa(string seq1, string seq2)
        {
            return seq1.StartsWith(seq2) && seq1.Length == seq2.Length + 1;
        }

        /// <summary>
        /// Checks whether seq1 has U or W at every stop codon position of seq2.
        /// </summary>
        /// <param name="seq1"></param>
        /// <param name="seq2"></param>
        /// <returns></returns>
        static bool ContainsUw(string seq1, string seq2)
        {
            // A stop position beyond the end of seq1 is skipped rather than failing the check, and
            // a seq2 without any '*' returns false.
            if (!seq2.Contains("*")) return false;
            int[] uw = StringUtils.AllIndicesOf(seq2, "*");
            foreach (var i in uw)
            {
                if (i >= seq1.Length) continue;
                if (seq1[i] != 'U' && seq1[i] != 'W') return false;
            }
            return true;
        }

        /// <summary>
        /// Must run after ParseGenome, since the size order reads the chromosome lengths set there.
        /// </summary>
        void Finish()
        {
            ChromosomeIdsSortedBySize = CalcOrderedChromosomeIds();
            foreach (var chromosome in Chromosomes.Values)
            {
                chromosome.Finish(Genes, Transcripts);
            }
            GeneIdsSorted = Genes.Keys.ToArray();
            Array.Sort(GeneIdsSorted);
            TranscriptIdsSorted = Transcripts.Keys.ToArray();
            Array.Sort(TranscriptIdsSorted);
            ProteinIdsSorted = Proteins.Keys.ToArray();
            Array.Sort(ProteinIdsSorted);
        }

        /// <summary>
        /// Must run after ParseGffFiles, since it reads the region ids collected on each
        /// chromosome.
        /// </summary>
        void Finish2()
        {
            foreach (var chr in Chromosomes.Values)
            {
                Finish2(chr, RegulatoryRegions);
            }
        }

        /// <summary>
        /// Builds parallel arrays of region ids and start positions on the chromosome, both
        /// reordered by the permutation Order returns for ascending start.
        /// </summary>
        public void Finish2(Chromosome chr, Dictionary<string, RegulatoryRegion> regulatoryRegions)
        {
            chr.SortedRegulatoryRegionIds = chr.RegulatoryRegionIds.ToArray();
            chr.RegulatoryRegionStartPos = new long[chr.SortedRegulatoryRegionIds.Length];
            for (int i = 0; i < chr.RegulatoryRegionStartPos.Length; i++)
                chr.RegulatoryRegionStartPos[i] = regulatoryRegions[chr.SortedRegulatoryRegionIds[i]].Start;
            int[] neworder = chr.RegulatoryRegionStartPos.Order();
            chr.SortedRegulatoryRegionIds = chr.SortedRegulatoryRegionIds.SubArray(neworder);
            chr.RegulatoryRegionStartPos = chr.RegulatoryRegionStartPos.SubArray(neworder);
        }

        /// <summary>
        /// Each FASTA record whose first header token names a GTF chromosome gets its length
        /// recorded and its sequence written to chr/&lt;id&gt;; other records are ignored, so those
        /// chromosomes keep no sequence file.
        /// </summary>
        void ParseGenome(string dnaFastaFile, string outputFolder)
        {
            string chromosomeFolder = outputFolder + Path.DirectorySeparatorChar + "chr";
            if (!Directory.Exists(chromosomeFolder)) Directory.CreateDirectory(chromosomeFolder);
            var parser = new DnaFastaParser(dnaFastaFile, (header, sequence) =>
            {
                string[] toks = header.Split(' ');
                string chrId2 = toks[0];
                if (Chromosomes.ContainsKey(chrId2))
                {
                    Chromosomes[chrId2].Length = sequence.Length;
                    sequence.Write(chromosomeFolder + Path.DirectorySeparatorChar + chrId2);
                }
            });
            parser.Parse();
        }
        
        /// <summary>
        /// Replaces all four dictionaries with the parser's, so it has to run before any other
        /// parsing step fills them.
        /// </summary>
        public void ParseGtfFile(string gtfFile)
        {
            GtfParser gtfParser = new GtfParser();
            gtfParser.ParseGtfFile(gtfFile);
            this.Genes = gtfParser.Genes;
            this.Transcripts = gtfParser.Transcripts;
            this.Proteins = gtfParser.Proteins;
            this.Chromosomes = gtfParser.Chromosomes;
        }
        
        public int ChromosomeCount => Chromosomes.Count;

        public Chromosome GetChromosome(string name)
        {
            return Chromosomes[name];
        }

        /// <summary>
        /// Adds a spacer between consecutive chromosomes: lengths 100, 50 and 20 with spacer 10
        /// give 170 + 20 = 190, which matches the end of the layout from CalcChromosomeStarts.
        /// </summary>
        public long CalcTotalLength(int spacer)
        {
            long s = (Chromosomes.Count - 1) * spacer;
            foreach (var e in Chromosomes.Values) s += e.Length;
            return s;
        }

        /// <summary>
        /// Order sorts the lengths ascending and Revert flips that to largest first: A=100, B=300
        /// and C=200 give B, C, A.
        /// </summary>
        string[] CalcOrderedChromosomeIds()
        {
            string[] names = new string[Chromosomes.Count];
            var sizes = new long[Chromosomes.Count];
            int s = 0;
            foreach (var chr in Chromosomes.Values)
            {
                names[s] = chr.Id;
                sizes[s] = chr.Length;
                s++;
            }
            int[] ords = sizes.Order();
            ords.Revert();
            return names.SubArray(ords);
        }

        /// <summary>
        /// Exons are read with their coordinates minus one, concatenated in the order
        /// GetOrderedExons returns, and for reverse genes the whole string goes through
        /// InvertSequence, as in GetDnaSequence.
        /// </summary>
        public string GetCdnaSequenceFromExons(Gene gene, Transcript transcript)
        {
            IEnumerable<Exon> exons = transcript.GetOrderedExons(gene.Orientation);
            StringBuilder sb = new StringBuilder();
            foreach (var e in exons)
            {
                sb.Append(ReadDnaSequence(gene.Chromosome, (uint)(e.Start - 1), (uint)(e.End - 1)));
            }
            string seq = sb.ToString();
            if(!gene.Orientation) seq = GeneticCode.InvertSequence(seq);
            return seq;
        }

        /// <summary>
        /// Lays the chromosomes end to end in size order with a spacer gap, starting at 0: lengths
        /// 300 and 200 with spacer 10 give starts 0 and 310. The returned dictionary and
        /// sortedStartPos hold the same values, keyed by id and by index.
        /// </summary>
        public Dictionary<string, long> CalcChromosomeStarts(int spacer, out long[] sortedStartPos)
        {
            var d = new Dictionary<string, long>();
            sortedStartPos = new long[ChromosomeIdsSortedBySize.Length];
            long s = -spacer;
            for (int i = 0; i < ChromosomeIdsSortedBySize.Length; i++)
            {
                s += spacer;
                d.Add(ChromosomeIdsSortedBySize[i], s);
                sortedStartPos[i] = s;
                s += Chromosomes[ChromosomeIdsSortedBySize[i]].Length;
            }
            return d;
        }

        /// <summary>
        /// Index 0 is the largest chromosome, following ChromosomeIdsSortedBySize.
        /// </summary>
        public Chromosome GetChromosome(int index)
        {
            return GetChromosome(ChromosomeIdsSortedBySize[index]);
        }

        /// <summary>
        /// Sums protein ids over all of the gene's transcripts, so a protein listed under two
        /// transcripts is counted twice.
        /// </summary>
        public int CountProteins(Gene gene)
        {
            int n = 0;
            foreach (var tid in gene.TranscriptIds)
            {
                n += Transcripts[tid].ProteinIds.Count;
            }
            return n;
        }

        /// <summary>
        /// transcripts sorted by name
        /// </summary>
        /// <param name="gene"></param>
        /// <returns></returns>
        public string[] GetSortedTranscriptIds(Gene gene)
        {
            // Unlike SetTranscriptIds, transcripts without proteins are kept.
            string[] tids = gene.TranscriptIds.ToArray();
            string[] tnames = new string[tids.Length];
            for (int i = 0; i < tnames.Length; i++)
            {
                tnames[i] = Transcripts[tids[i]].Name;
            }
            int[] neworder = tnames.Order();
            return tids.SubArray(neworder);
        }

        /// <summary>
        /// geneCount includes every gene on the chromosome, while geneCountPc counts only the
        /// BioType.ProteinCoding genes; transcript and protein counts cover all of the chromosome's
        /// genes.
        /// </summary>
        public void CountGenes(Chromosome chr, out int geneCount, out int geneCountPc, out int transcriptCount, out int proteinCount)
        {
            geneCount = chr.GeneIds.Count;
            geneCountPc = 0;
            transcriptCount = 0;
            proteinCount = 0;
            foreach (Gene g in chr.GeneIds.Select(geneId => Genes[geneId]))
            {
                if (g.BioType == BioType.ProteinCoding) geneCountPc++;
                transcriptCount += g.TranscriptIds.Count;
                foreach (var transcriptId in g.TranscriptIds)
                {
                    Transcript transcript = Transcripts[transcriptId];
                    proteinCount += transcript.ProteinIds.Count;
                }
            }
        }
    }
}
