/*
 * Builds a genome annotation model and saves it to disk, or loads it back. The first constructor
 * parses a GTF annotation and writes each chromosome's DNA from the FASTA file into its own file
 * under "chr". It then attaches peptide sequences and merges each gene's coding blocks. It loads
 * regulatory regions from GFF files and serializes everything to genome.ser, which the
 * BinaryReader constructor reads back in the same field order. DNA is read on demand through one
 * reader per chromosome, opened lazily, and a cache that holds the last range read. The remaining
 * public methods lay chromosomes out on one axis, build cDNA and count genes, transcripts and
 * proteins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Genome;
using BaseLibS.Num;
using BaseLibS.Util;
using Utils.Parsing.GenomeRange.OldGff;

namespace Utils.Parsing.Genome {
    public class GenomeInfo {
        /// <summary>
        /// One open reader per chromosome id, created by GetChromosomeReader on first use and
        /// reused by every later read of that chromosome.
        /// </summary>
        private readonly Dictionary<string, BinaryReader> chromosomeReaders = new Dictionary<string, BinaryReader>();

        public Dictionary<string, Chromosome> Chromosomes { get; private set; }
        /// <summary>
        /// Chromosome ids ordered from longest to shortest, so index 0 is the largest;
        /// CalcChromosomeStarts and GetChromosome(int) both rely on this order.
        /// </summary>
        public string[] ChromosomeIdsSortedBySize { get; private set; }
        public Dictionary<string, Protein> Proteins { get; private set; }
        public Dictionary<string, Transcript> Transcripts { get; private set; }
        public Dictionary<string, Gene> Genes { get; private set; }
        public Dictionary<string, RegulatoryRegion> RegulatoryRegions { get; private set; }
        /// <summary>
        /// Gene ids sorted with the default string comparer. The transcript, protein and regulatory
        /// region arrays below are built the same way.
        /// </summary>
        public string[] GeneIdsSorted { get; private set; }
        public string[] TranscriptIdsSorted { get; private set; }
        public string[] ProteinIdsSorted { get; private set; }
        public string[] RegulatoryRegionIdsSorted { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Root folder whose "chr" subfolder holds the per-chromosome DNA files. It is not
        /// serialized, so after loading from a BinaryReader it must be set before any DNA is read.
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// The range returned by the last successful ReadDnaSequenceImpl call, with start and end
        /// inclusive; ReadDnaSequence answers from it when a request falls inside it.
        /// </summary>
        private char[] cachedSequence;
        private string cachedSequenceChromoId;
        private long cachedSequenceStart, cachedSequenceEnd;



        /// <summary>
        /// Runs the parsing steps in an order each step depends on. Only dnaFastaFile is checked up
        /// front, and a null or empty value throws before any work is done.
        /// </summary>
        public GenomeInfo(string gtfFile, string dnaFastaFile, string pepFastaFile, string pepAbInitioFastaFile, string cdnaFastaFile, string cdnaAbInitioFastaFile, string ncrnaFastaFile, IEnumerable<string> gffFiles, IEnumerable<string> gvfFiles, string outputFolder) {
            if (String.IsNullOrEmpty(dnaFastaFile)) {
                throw new Exception("dnaFastaFile cannot be empty.");
            }

            // The display name comes from the GTF file name, e.g. "Homo_sapiens.gtf" gives "Homo
            // sapiens".
            Name = ParseName(gtfFile);
            ParseGtfFile(gtfFile);
            // Created empty here so ParseGffFiles can add regions and merge duplicates into it
            // later.
            RegulatoryRegions = new Dictionary<string, RegulatoryRegion>();
          

            
            // ParseGenome records chromosome lengths, which Finish needs to order chromosomes by
            // size.
            ParseGenome(dnaFastaFile, outputFolder);
            Finish();

            // Folder has to be set before ParsePep, because translating each protein reads DNA
            // through GetChromosomeReader, which builds file paths from Folder.
            Folder = outputFolder;
            ParsePep(pepFastaFile);
            SetCdsSets();

            // Finish2 runs after all GFF files, so each chromosome's regulatory region ids are
            // complete before they are ordered by start position.
            ParseGffFiles(gffFiles);
            Finish2();
            ParseGvfFiles(gvfFiles);

            // The file written here is the input format of the BinaryReader constructor.
            BinaryWriter writer = FileUtils.GetBinaryWriter(outputFolder + Path.DirectorySeparatorChar + "genome.ser");
            Write(writer);
            writer.Close();
        }




        /// <summary>
        /// Reads exactly what Write produces and in the same order: the name, then five
        /// count-prefixed keyed collections, then five count-prefixed id arrays. Any change to
        /// Write must be mirrored here.
        /// </summary>
        public GenomeInfo(BinaryReader reader) {
            Name = reader.ReadString();


            Chromosomes = new Dictionary<string, Chromosome>();

            Genes = new Dictionary<string, Gene>();
            Transcripts = new Dictionary<string, Transcript>();
            Proteins = new Dictionary<string, Protein>();
            RegulatoryRegions = new Dictionary<string, RegulatoryRegion>();


            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string key = reader.ReadString();
                Chromosomes.Add(key, new Chromosome(reader));
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string key = reader.ReadString();
                Genes.Add(key, new Gene(reader));
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string key = reader.ReadString();
                Transcripts.Add(key, new Transcript(reader));
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string key = reader.ReadString();
                Proteins.Add(key, new Protein(reader));
            }

            count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                string key = reader.ReadString();
                RegulatoryRegions.Add(key, new RegulatoryRegion(reader));
            }


            count = reader.ReadInt32();
            ChromosomeIdsSortedBySize = new string[count];
            for (int i = 0;  i < count; i++) {
                ChromosomeIdsSortedBySize[i] = reader.ReadString();
            }

            count = reader.ReadInt32();
            GeneIdsSorted = new string[count];
            for (int i = 0; i < count; i++) {
                GeneIdsSorted[i] = reader.ReadString();
            }

            count = reader.ReadInt32();
            TranscriptIdsSorted = new string[count];
            for (int i = 0; i < count; i++) {
                TranscriptIdsSorted[i] = reader.ReadString();
            }

            count = reader.ReadInt32();
            ProteinIdsSorted = new string[count];
            for (int i = 0; i < count; i++) {
                ProteinIdsSorted[i] = reader.ReadString();
            }

            count = reader.ReadInt32();
            RegulatoryRegionIdsSorted = new string[count];
            for (int i = 0; i < count; i++) {
                RegulatoryRegionIdsSorted[i] = reader.ReadString();
            }
        }

        /// <summary>
        /// Returns the cached reader for the chromosome or opens its file under Folder/chr. It
        /// returns null when no file exists, which happens for a chromosome with no matching FASTA
        /// record.
        /// </summary>
        private BinaryReader GetChromosomeReader(string chromoId) {
            if (chromosomeReaders.ContainsKey(chromoId)) {
                return chromosomeReaders[chromoId];
            }

            string file = Folder + Path.DirectorySeparatorChar + "chr" + Path.DirectorySeparatorChar + chromoId;
            if (!File.Exists(file)) {
                return null;
            }

            BinaryReader reader = FileUtils.GetBinaryReader(file);
            chromosomeReaders.Add(chromoId, reader);

            return reader;
        }

        /// <summary>
        /// Coordinates are passed straight to DnaSequence.ReadSubsequence; callers in this class
        /// pass zero-based inclusive bounds. An exact repeat of the cached range returns the cached
        /// array itself, not a copy. A range inside the cache is cut from it: with 100..199 cached,
        /// a request for 120..129 takes offsets 20 to 30 of the cached array. Any other request
        /// reads the chromosome file again and replaces the cache.
        /// </summary>
        public char[] ReadDnaSequence(string chromoId, long start, long end) {
            if (cachedSequence == null) {
                return ReadDnaSequenceImpl(chromoId, start, end);
            } else if (!cachedSequenceChromoId.Equals(chromoId)) {
                return ReadDnaSequenceImpl(chromoId, start, end);
            } else if (start == cachedSequenceStart && end == cachedSequenceEnd) {
                return cachedSequence;
            } else if (start >= cachedSequenceStart && end <= cachedSequenceEnd) {
                return cachedSequence.SubArray((int)(start - cachedSequenceStart),
                    (int)(end - cachedSequenceStart + 1));
            } else return ReadDnaSequenceImpl(chromoId, start, end);
        }

        /// <summary>
        /// When the chromosome has no file, this returns null and leaves the cache untouched.
        /// Otherwise it records the range before reading so the cache fields describe the returned
        /// array.
        /// </summary>
        private char[] ReadDnaSequenceImpl(string chromoId, long start, long end) {
            BinaryReader reader = GetChromosomeReader(chromoId);
            if (reader == null) {
                return null;
            }

            cachedSequenceChromoId = chromoId;
            cachedSequenceStart = start;
            cachedSequenceEnd = end;
            // The stored chromosome length is passed along with the bounds; an id missing from
            // Chromosomes throws here.
            cachedSequence = DnaSequence.ReadSubsequence(reader, start, end, Chromosomes[chromoId].Length);
            return cachedSequence;
        }

        /// <summary>
        /// Each section writes its count first and then its entries. The dictionaries are written
        /// in their enumeration order, and the sorted id arrays are written separately so the
        /// reader does not have to sort them again.
        /// </summary>
        internal void Write(BinaryWriter writer) {
            writer.Write(Name);

            writer.Write(Chromosomes.Count);
            foreach (KeyValuePair<string, Chromosome> keyValuePair in Chromosomes) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }

            writer.Write(Genes.Count);
            foreach (KeyValuePair<string, Gene> keyValuePair in Genes) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }

            writer.Write(Transcripts.Count);
            foreach (KeyValuePair<string, Transcript> keyValuePair in Transcripts) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }

            writer.Write(Proteins.Count);
            foreach (KeyValuePair<string, Protein> keyValuePair in Proteins) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }

            writer.Write(RegulatoryRegions.Count);
            foreach (KeyValuePair<string, RegulatoryRegion> keyValuePair in RegulatoryRegions) {
                writer.Write(keyValuePair.Key);
                keyValuePair.Value.Write(writer);
            }


            writer.Write(ChromosomeIdsSortedBySize.Length);
            foreach (string chromosomeId in ChromosomeIdsSortedBySize) {
                writer.Write(chromosomeId);
            }

            writer.Write(GeneIdsSorted.Length);
            foreach (string geneId in GeneIdsSorted) {
                writer.Write(geneId);
            }

            writer.Write(TranscriptIdsSorted.Length);
            foreach (string transcriptId in TranscriptIdsSorted) {
                writer.Write(transcriptId);
            }

            writer.Write(ProteinIdsSorted.Length);
            foreach (string proteinId in ProteinIdsSorted) {
                writer.Write(proteinId);
            }

            writer.Write(RegulatoryRegionIdsSorted.Length);
            foreach (string regulatoryRegionId in RegulatoryRegionIdsSorted) {
                writer.Write(regulatoryRegionId);
            }
        }

        /// <summary>
        /// All files add to one shared dictionary, and the sorted id list is rebuilt once after the
        /// last file.
        /// </summary>
        private void ParseGffFiles(IEnumerable<string> gffFiles) {
            foreach (string gffFile in gffFiles) {
                ParseGffFile(gffFile);
            }
            RegulatoryRegionIdsSorted = RegulatoryRegions.Keys.ToArray();
            Array.Sort(RegulatoryRegionIdsSorted);
        }

        private void ParseGvfFiles(IEnumerable<string> gvfFiles) {
            foreach (string gvfFile in gvfFiles) {
                ParseGvfFile(gvfFile);
            }
        }

        private void ParseGvfFile(string gvfFile) {
        }

        /// <summary>
        /// Takes the cell line from the file name: the text after the last '_' up to the first '.',
        /// so "regions_K562.gff" gives "K562". A name without '.' after that point makes Substring
        /// throw. Every line is treated as a data row, so each must split into at least nine
        /// tab-separated columns.
        /// </summary>
        private void ParseGffFile(string gffFile) {
            string cellLine = gffFile.Substring(gffFile.LastIndexOf('_') + 1);
            int i = cellLine.IndexOf('.');
            cellLine = cellLine.Substring(0, i);

            StreamReader reader = FileUtils.GetReader(gffFile);

            string line;
            while ((line = reader.ReadLine()) != null) {
                string[] s = line.Split('\t');
                ParseRegulatoryRegion(s, cellLine);
            }
        }

   

        /// <summary>
        /// Reads one GFF row: column 0 is the sequence id, 2 the type, 3 and 4 the start and end,
        /// and 8 the attributes. The sequence id matches a chromosome either directly or after
        /// dropping a "chr" prefix in any case, so "chr12" or "CHR12" match chromosome "12".
        /// Unmatched rows are still stored, with a null chromosome.
        /// </summary>
        private void ParseRegulatoryRegion(IList<string> q, string cellLine) {
            string seqId = q[0];
            string chromo = null;
            if (Chromosomes.ContainsKey(seqId)) {
                chromo = seqId;
            } else {
                if (seqId.ToLower().StartsWith("chr")) {
                    string chromoId = seqId.Substring(3);
                    if (Chromosomes.ContainsKey(chromoId)) {
                        chromo = chromoId;
                    }
                }
            }

            long start = long.Parse(q[3]);
            long end = long.Parse(q[4]);

            // The id comes from ID, then Alias, then Name; a row with none of these throws a
            // KeyNotFoundException.
            Dictionary<string, string> info = Decompose(q[8]);
            string id;
            if (info.ContainsKey("ID")) {
                 id = info["ID"];
            } else if (info.ContainsKey("Alias")) {
                id = info["Alias"];
            } else {
                id = info["Name"];
            }

            // A Cell_type attribute overrides the cell line taken from the file name. Any
            // backslash path prefix is then stripped, so "a\b\HeLa" becomes "HeLa".
            if (info.ContainsKey("Cell_type")) {
                cellLine = info["Cell_type"];
            }

            int j = cellLine.LastIndexOf('\\');
            if (j >= 0) {
                cellLine = cellLine.Substring(j + 1);
            }

            string[] composition;
            // Each known Note prefix is removed by its exact length (32, 31 and 29 characters).
            // The variant with the trailing space is tested first so that the space is not left at
            // the start of the first component. Any other Note text aborts parsing.
            if (info.ContainsKey("Note")) {
                string note = info["Note"];
                if (note.StartsWith("Consists of following features: ")) {
                    note = note.Substring(32);
                } else if (note.StartsWith("Consists of following features:")) {
                    note = note.Substring(31);
                } else if (note.StartsWith("Contains the following PWMs: ")) {
                    note = note.Substring(29);
                } else {
                    throw new Exception("Unknown structure: " + note);
                }

                // Splits the component list on commas outside parentheses, so "A(x,y),B" yields
                // "A(x,y)" and "B".
                composition = SpecialSplit(note, ',');
            } else if (info.ContainsKey("Name")) {
                composition = new string[] {info["Name"]};
            } else {
                throw new Exception("No name");
            }

            if (chromo != null) {
                Chromosomes[chromo].AddRegulatoryRegion(id);
            }

            RegulatoryRegion regulatoryRegion = new RegulatoryRegion(start, end, id, chromo, composition, cellLine,
                GetRegionType(q[2]));

            // The first row with an id creates the region and fixes its coordinates, chromosome
            // and type. Later rows with the same id only add their cell line and composition to
            // it.
            if (!RegulatoryRegions.ContainsKey(id)) {
                RegulatoryRegions.Add(id, regulatoryRegion);
            } else {
                RegulatoryRegions[id].Add(cellLine, composition);
            }
        }

        /// <summary>
        /// Maps the GFF type column to the enum. An unlisted type throws, which aborts the whole
        /// constructor.
        /// </summary>
        private static RegulatoryRegionType GetRegionType(string s) {
            switch (s) {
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
        /// Splits on sep only where no '(' is open. The flag does not count depth, so any ')'
        /// closes it. Separators are dropped from the pieces. A string with no separator, including
        /// an empty one, comes back as a single element.
        /// </summary>
        private static string[] SpecialSplit(string s, char sep) {
            List<int> commaPositions = new List<int>();
            bool openParenthesis = false;

            for (int i = 0; i < s.Length; i++) {
                switch (s[i]) {
                    case '(':
                        openParenthesis = true;
                        break;
                    case ')':
                        openParenthesis = false;
                        break;
                    default:
                        if (s[i] == sep && !openParenthesis) {
                            commaPositions.Add(i);
                        }
                        break;
                }
            }

            if (commaPositions.Count == 0) {
                return new string[] {s};
            }

            string[] res = new string[commaPositions.Count + 1];
            res[0] = s.Substring(0, commaPositions[0]);
            // Each middle piece lies between two consecutive separator positions, with both
            // separators excluded.
            for (int i = 0; i < commaPositions.Count - 1; i++) {
                res[i + 1] = s.Substring(commaPositions[i] + 1, commaPositions[i + 1] - commaPositions[i] - 1);
            }

            res[res.Length - 1] = s.Substring(commaPositions[commaPositions.Count - 1] + 1);
            return res;
        }

        /// <summary>
        /// Turns "ID=r1; Name=x" into {ID: "r1", Name: "x"}, trimming keys and values. Every
        /// ';'-separated part must contain '='. A value is cut at a second '=', and a repeated key
        /// throws from Dictionary.Add.
        /// </summary>
        private static Dictionary<string, string> Decompose(string info) {
            Dictionary<string, string> res = new Dictionary<string, string>();
            string[] parts = info.Split(';');

            foreach (string part in parts) {
                string[] keyValue = part.Split('=');
                string key = keyValue[0].Trim();
                string value = keyValue[1].Trim();

                res.Add(key, value);
            }

            return res;
        }

        /// <summary>
        /// For each gene, keeps its protein-coding transcripts ordered by transcript name, then
        /// merges their CDS ranges into non-overlapping blocks.
        /// </summary>
        public void SetCdsSets() {
            foreach (Gene gene in Genes.Values) {
                gene.CdsSet = new CdsSet {
                    TranscriptIds = SetTranscriptIds(this, gene)
                };
                CalcSections(gene.CdsSet, this, gene);
            }
        }

        /// <summary>
        /// Marks every base of the gene span that any CDS of the kept transcripts covers, then
        /// turns runs of marked bases into blocks. CDS coordinates must lie within
        /// gene.Start..gene.End or indexing fails. Example: gene Start 1000 with CDS 1000..1009,
        /// 1005..1019 and 1050..1059 gives BlockStarts [1000, 1050], BlockLengths [20, 10],
        /// CollapsedBlockStarts [0, 20] and TotalLength 30.
        /// </summary>
        private void CalcSections(CdsSet cdsSet, GenomeInfo genome, Gene gene) {
            long totalLength = gene.End - gene.Start + 1;
            bool[] covered = new bool[totalLength];
            foreach (Cds cds in cdsSet.TranscriptIds.Select(tid => genome.Transcripts[tid])
                    .Select(tr => genome.Proteins[tr.GetProteinId()]).SelectMany(pr => pr.Cds.Values)) {
                for (long i = cds.Start; i <= cds.End; i++) {
                    covered[i - gene.Start] = true;
                }
            }

            // Collects every covered offset, not only the start of each run; the next step reduces
            // this to run starts.
            List<int> starts = new List<int>();
            for (int i = 0; i < totalLength; i++) {
                if (covered[i]) {
                    starts.Add(i);
                }
            }

            if (starts.Count == 0) {
                cdsSet.BlockStarts = new long[0];
                cdsSet.BlockLengths = new int[0];
                cdsSet.CollapsedBlockStarts = new int[0];
                cdsSet.TotalLength = 0;
            } else {
                List<int> starts2 = new List<int>();
                starts2.Add(starts[0]);
                for (int i = 1; i < starts.Count; i++) {
                    // A gap of at least one uncovered base before this offset means a new block
                    // starts here.
                    if (starts[i - 1] < starts[i] - 1) {
                        starts2.Add(starts[i]);
                    }
                }

                int[] ends = new int[starts2.Count];
                for (int i = 0; i < ends.Length; i++) {
                    ends[i] = GetEnd(covered, starts2[i]);
                }

                cdsSet.BlockStarts = new long[starts2.Count];
                cdsSet.BlockLengths = new int[starts2.Count];
                cdsSet.CollapsedBlockStarts = new int[starts2.Count];
                cdsSet.CollapsedBlockStarts[0] = 0;
                for (int i = 0; i < cdsSet.BlockStarts.Length; i++) {
                    cdsSet.BlockStarts[i] = gene.Start + starts2[i];
                    cdsSet.BlockLengths[i] = ends[i] - starts2[i] + 1;
                    if (i > 0) {
                        // CollapsedBlockStarts gives each block's offset in the concatenated
                        // coding sequence, which is the sum of all earlier block lengths.
                        cdsSet.CollapsedBlockStarts[i] = cdsSet.CollapsedBlockStarts[i - 1] +
                                                         cdsSet.BlockLengths[i - 1];
                    }
                }

                cdsSet.TotalLength = (int)ArrayUtils.Sum(cdsSet.BlockLengths);
            }
        }

        /// <summary>
        /// Returns the last index of the run of true values that begins at i. bits[i] itself is not
        /// checked. With [T, T, F, T], i = 0 gives 1, and i = 3 gives 3 because the run reaches the
        /// end.
        /// </summary>
        public static int GetEnd(IList<bool> bits, int i) {
            for (int j = i + 1; j < bits.Count; j++) {
                if (!bits[j]) {
                    return j - 1;
                }
            }

            return bits.Count - 1;
        }

        /// <summary>
        /// Keeps only transcripts with at least one protein. Order gives the index permutation that
        /// sorts the names, and SubArray applies it to the parallel id list.
        /// </summary>
        public static string[] SetTranscriptIds(GenomeInfo genome, Gene gene) {
            List<string> transcriptIds = new List<string>();
            List<string> transcriptNames = new List<string>();

            foreach (string tid in gene.TranscriptIds) {
                Transcript transcript = genome.Transcripts[tid];
                if (transcript.ProteinIds.Count > 0) {
                    transcriptIds.Add(tid);
                    transcriptNames.Add(transcript.Name);
                }
            }

            int[] idx = transcriptNames.Order();

            return transcriptIds.SubArray(idx);
        }

        /// <summary>
        /// Takes the file name after the last directory separator, cuts it at its first '.' and
        /// turns underscores into spaces.
        /// </summary>
        private static string ParseName(string gtfFile) {
            string name = gtfFile.Substring(gtfFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            name = name.Substring(0, name.IndexOf('.'));
            return name.Replace('_', ' ');
        }

        /// <summary>
        /// The protein id is the first space-separated token of each FASTA header. Records whose id
        /// is not already in Proteins from the GTF are skipped, so the FASTA file cannot add
        /// proteins.
        /// </summary>
        private void ParsePep(string pepFastaFile) {
            FastaParser parser = new FastaParser(pepFastaFile, (header, sequence) => {
                string proteinId = header.Split(' ')[0];
                if (Proteins.ContainsKey(proteinId)) {
                    Protein protein = Proteins[proteinId];
                    Transcript transcript = Transcripts[protein.TranscriptId];
                    Gene gene = Genes[transcript.GeneId];
                    Chromosome chr = GetChromosome(gene.Chromosome);
                    protein.Sequence = sequence;
                    SetUnusualSequenceFeatures(protein, sequence, gene, chr);
                }
                return false;
            });

            parser.Parse();
        }

        /// <summary>
        /// Compares the FASTA peptide (seq1) with the translation of the genomic CDS (seq2) and
        /// records differences only when they are unequal. "MKTA" against "MKT" stores
        /// oneAaExtension "A". "MUK" against "M*K" stores every U and W index of seq1. "MKT"
        /// against "LKT" stores ntermReplace "M". The codon position lists are not used here.
        /// </summary>
        internal void SetUnusualSequenceFeatures(Protein p, string pepSequence, Gene gene, Chromosome chr) {
            string seq1 = pepSequence;
            List<long> pos1, pos2, pos3;
            string seq2 = GetSequenceUnprocessed(p, chr, gene, out pos1, out pos2, out pos3);

            if (!seq1.Equals(seq2)) {
                if (ExtendedByOneAa(seq1, seq2)) {
                    p.oneAaExtension = seq1[seq1.Length - 1] + "";
                }

                if (ContainsUw(seq1, seq2)) {
                    p.uPositions = StringUtils.AllIndicesOf(seq1, "U");
                    p.wPositions = StringUtils.AllIndicesOf(seq1, "W");
                }

                if (NterminalReplacement(seq1, seq2)) {
                    p.ntermReplace = seq1[0] + "";
                }
            }
        }

        /// <summary>
        /// Translates the CDS, using GeneticCode.Codes[1] for mitochondrial chromosomes and
        /// Codes[0] otherwise. The three lists hold the genomic position of the first, second and
        /// third base of each residue and stay parallel to the returned string.
        /// </summary>
        public string GetSequenceUnprocessed(Protein p, Chromosome chr, Gene gene, out List<long> pos1, out List<long> pos2, out List<long> pos3) {
            GeneticCode gc = chr.IsMitochondrial ? GeneticCode.Codes[1] : GeneticCode.Codes[0];

            int frame;
            List<long> basePositions;
            string dnaSequence = GetDnaSequence(p, gene, out frame, out basePositions);
            StringBuilder aas = new StringBuilder();

            pos1 = new List<long>();
            pos2 = new List<long>();
            pos3 = new List<long>();

            // A nonzero frame means the first codon is incomplete, so an "X" is emitted. Its
            // missing bases get positions outside the CDS: one step before the first base on the
            // forward strand and one step after it on the reverse strand, where positions run
            // downward. Frames other than 0, 1 or 2 throw.
            if (frame != 0) {
                aas.Append("X");
                switch (frame) {
                    case 1:
                        if (gene.Orientation) {
                            pos1.Add(basePositions[0] - 2L);
                            pos2.Add(basePositions[0] - 1L);
                            pos3.Add(basePositions[0]);
                        } else {
                            pos1.Add(basePositions[0] + 2L);
                            pos2.Add(basePositions[0] + 1L);
                            pos3.Add(basePositions[0]);
                        }

                        break;
                    case 2:
                        if (gene.Orientation) {
                            pos1.Add(basePositions[0] - 1L);
                            pos2.Add(basePositions[0]);
                            pos3.Add(basePositions[1]);
                        } else {
                            pos1.Add(basePositions[0] + 1L);
                            pos2.Add(basePositions[0]);
                            pos3.Add(basePositions[1]);
                        }

                        break;
                    default:
                        throw new Exception("Never get here.");
                }
            }

            // Only whole codons are translated, starting at the frame offset. With 10 bases and
            // frame 1 the loop reads offsets 1, 4 and 7, which together with the "X" gives four
            // residues.
            for (int i = frame; i < dnaSequence.Length - 2; i += 3) {
                string codon = dnaSequence.Substring(i, 3);
                aas.Append(gc.GetAa(codon));
                pos1.Add(basePositions[i]);
                pos2.Add(basePositions[i + 1]);
                pos3.Add(basePositions[i + 2]);
            }

            string ret = aas.ToString();
            // A single trailing stop is removed together with its positions, so the lists stay
            // aligned with the residues.
            if (ret.EndsWith("*")) {
                ret = ret.Substring(0, ret.Length - 1);
                pos1.RemoveAt(pos1.Count - 1);
                pos2.RemoveAt(pos2.Count - 1);
                pos3.RemoveAt(pos3.Count - 1);
            }
            return ret;
        }

        /// <summary>
        /// Concatenates the DNA of the protein's CDS pieces in the order GetOrderedCds returns
        /// them. The frame comes from the first piece for forward genes and from the last piece
        /// otherwise. Reads shift the one-based CDS coordinates down by one. basePositions keeps
        /// the original coordinates, one per base.
        /// </summary>
        public string GetDnaSequence(Protein p, Gene gene, out int frame, out List<long> basePositions) {
            Cds[] cdses = p.GetOrderedCds(gene.Orientation);
            if (gene.Orientation) {
                frame = cdses[0].Frame;
            } else {
                frame = cdses[cdses.Length - 1].Frame;
            }

            StringBuilder aacids = new StringBuilder();
            basePositions = new List<long>();

            foreach (Cds cds in cdses) {
                aacids.Append(ReadDnaSequence(gene.Chromosome, cds.Start - 1, cds.End - 1));
                basePositions.AddRange(ArrayUtils.ConsecutiveLongs(cds.Start, cds.End + 1));
            }

            if (gene.Orientation) {
                return aacids.ToString();
            } else {
                // For reverse genes the positions are reversed so they stay aligned with the
                // sequence returned by InvertSequence.
                basePositions.Reverse();
                return GeneticCode.InvertSequence(aacids.ToString());
            }
        }

        /// <summary>
        /// True when both sequences have the same length and match after the first residue, i.e.
        /// only the first residue differs.
        /// </summary>
        private static bool NterminalReplacement(string seq1, string seq2) {
            return seq1.Length == seq2.Length && seq1.Substring(1).Equals(seq2.Substring(1));
        }

        /// <summary>
        /// True when seq1 is seq2 with exactly one extra residue at the end.
        /// </summary>
        private static bool ExtendedByOneAa(string seq1, string seq2) {
            return seq1.StartsWith(seq2) && seq1.Length == seq2.Length + 1;
        }

        /// <summary>
        /// True only when the translation has at least one stop and every stop position inside seq1
        /// holds U or W there; stop positions beyond seq1's length are ignored.
        /// </summary>
        private static bool ContainsUw(string seq1, string seq2) {
            if (!seq2.Contains("*")) {
                return false;
            }

            int[] uPositions = StringUtils.AllIndicesOf(seq2, "*");
            foreach (int uPosition in uPositions) {
                if (uPosition < seq1.Length && seq1[uPosition] != 'U' && seq1[uPosition] != 'W') {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Must run after ParseGenome, since the size ordering uses the lengths it set; it also
        /// lets each chromosome finish against the gene and transcript maps and sorts the id
        /// arrays.
        /// </summary>
        private void Finish() {
            ChromosomeIdsSortedBySize = CalcOrderedChromosomeIds();
            foreach (Chromosome ci in Chromosomes.Values) {
                ci.Finish(Genes, Transcripts);
            }


            GeneIdsSorted = Genes.Keys.ToArray();
            Array.Sort(GeneIdsSorted);
            TranscriptIdsSorted = Transcripts.Keys.ToArray();
            Array.Sort(TranscriptIdsSorted);
            ProteinIdsSorted = Proteins.Keys.ToArray();
            Array.Sort(ProteinIdsSorted);
        }

        private void Finish2() {
            foreach (Chromosome ci in Chromosomes.Values) {
                Finish2(ci, RegulatoryRegions);
            }
        }

        /// <summary>
        /// Orders a chromosome's regulatory region ids by start position and keeps a parallel start
        /// array. Ids [r1, r2, r3] with starts [500, 100, 300] become [r2, r3, r1] with [100, 300,
        /// 500].
        /// </summary>
        public void Finish2(Chromosome chr, Dictionary<string, RegulatoryRegion> regulatoryRegions) {
            chr.SortedRegulatoryRegionIds = chr.RegulatoryRegionIds.ToArray();
            chr.RegulatoryRegionStartPos = new long[chr.SortedRegulatoryRegionIds.Length];
            for (int i = 0; i < chr.RegulatoryRegionStartPos.Length; i++) {
                chr.RegulatoryRegionStartPos[i] = regulatoryRegions[chr.SortedRegulatoryRegionIds[i]].Start;
            }

            int[] idx = chr.RegulatoryRegionStartPos.Order();
            chr.SortedRegulatoryRegionIds = chr.SortedRegulatoryRegionIds.SubArray(idx);
            chr.RegulatoryRegionStartPos = chr.RegulatoryRegionStartPos.SubArray(idx);
        }


        /// <summary>
        /// Creates Folder/chr if needed. Each FASTA record whose first header token names a GTF
        /// chromosome gets its length stored and is written to its own file. Other records are
        /// skipped, so a chromosome with no record has no file, and reads from it return null.
        /// </summary>
        private void ParseGenome(string dnaFastaFile, string outputFolder) {
            string chromosomeFolder = outputFolder + Path.DirectorySeparatorChar + "chr";
            if (!Directory.Exists(chromosomeFolder)) {
                Directory.CreateDirectory(chromosomeFolder);
            }

            DnaFastaParser parser = new DnaFastaParser(dnaFastaFile, (header, sequence) => {
                string name = header.Split(' ')[0];
                if (Chromosomes.ContainsKey(name)) {
                    Chromosomes[name].Length = sequence.Length;
                    sequence.Write(chromosomeFolder + Path.DirectorySeparatorChar + name);
                }
            });

            parser.Parse();
        }

        /// <summary>
        /// Replaces the gene, transcript, protein and chromosome dictionaries with the parser's, so
        /// it must run before any step that reads them.
        /// </summary>
        public void ParseGtfFile(string gtfFile) {
            GtfParser parser = new GtfParser();
            parser.ParseGtfFile(gtfFile);
            Genes = parser.Genes;
            Transcripts = parser.Transcripts;
            Proteins = parser.Proteins;
            Chromosomes = parser.Chromosomes;
        }

        public int ChromosomeCount => Chromosomes.Count;

        public Chromosome GetChromosome(string name) {
            return Chromosomes[name];
        }

        /// <summary>
        /// Sums all chromosome lengths plus one spacer between each adjacent pair: lengths 100, 200
        /// and 300 with spacer 10 give 620. With no chromosomes the result is -spacer.
        /// </summary>
        public long CalcTotalLength(int spacer) {
            long f = (Chromosomes.Count - 1) * spacer;
            foreach (Chromosome chr in Chromosomes.Values) {
                f += chr.Length;
            }

            return f;
        }

        /// <summary>
        /// Order gives an ascending permutation of the lengths, and Revert turns it around so the
        /// longest chromosome comes first.
        /// </summary>
        private string[] CalcOrderedChromosomeIds() {
            string[] ids = new string[Chromosomes.Count];
            long[] lengths = new long[Chromosomes.Count];
            int i = 0;
            foreach (Chromosome chr in Chromosomes.Values) {
                ids[i] = chr.Id;
                lengths[i] = chr.Length;
                i++;
            }

            int[] idx = lengths.Order();
            idx.Revert();

            return ids.SubArray(idx);
        }

        /// <summary>
        /// Joins the transcript's exons in the order GetOrderedExons returns them, with the same
        /// one-based to zero-based shift as the CDS reads. For reverse genes the result goes
        /// through InvertSequence.
        /// </summary>
        public string GetCdnaSequenceFromExons(Gene gene, Transcript transcript) {
            IEnumerable<Exon> exons = transcript.GetOrderedExons(gene.Orientation);
            StringBuilder aacids = new StringBuilder();
            foreach (Exon exon in exons) {
                aacids.Append(ReadDnaSequence(gene.Chromosome, exon.Start - 1, exon.End - 1));
            }

            string s = aacids.ToString();
            if (!gene.Orientation) {
                s = GeneticCode.InvertSequence(s);
            }

            return s;
        }

        /// <summary>
        /// Places chromosomes longest-first on one axis with spacer bases between them. f starts at
        /// -spacer so the first chromosome starts at 0. Lengths 300 and 200 with spacer 10 give
        /// starts 0 and 310. sortedStartPos is parallel to ChromosomeIdsSortedBySize, and the last
        /// chromosome ends at CalcTotalLength(spacer).
        /// </summary>
        public Dictionary<string, long> CalcChromosomeStarts(int spacer, out long[] sortedStartPos) {
            Dictionary<string, long> s = new Dictionary<string, long>();

            sortedStartPos = new long[ChromosomeIdsSortedBySize.Length];
            long f = -spacer;
            for (int i = 0; i < ChromosomeIdsSortedBySize.Length; i++) {
                f += spacer;
                s.Add(ChromosomeIdsSortedBySize[i], f);
                sortedStartPos[i] = f;
                f += Chromosomes[ChromosomeIdsSortedBySize[i]].Length;
            }

            return s;
        }

        /// <summary>
        /// The index refers to the size order, so index 0 is the longest chromosome.
        /// </summary>
        public Chromosome GetChromosome(int index) {
            return GetChromosome(ChromosomeIdsSortedBySize[index]);
        }


        public int CountProteins(Gene gene) {
            int count = 0;
            foreach (string transcriptId in gene.TranscriptIds) {
                count += Transcripts[transcriptId].ProteinIds.Count;
            }

            return count;
        }

        /// <summary>
        /// Unlike SetTranscriptIds, this keeps non-coding transcripts too and orders all of them by
        /// transcript name.
        /// </summary>
        public string[] GetSortedTranscriptIds(Gene gene) {
            string[] transcriptIds = gene.TranscriptIds.ToArray();
            string[] transcriptNames = new string[transcriptIds.Length];
            for (int i = 0; i < transcriptNames.Length; i++) {
                transcriptNames[i] = Transcripts[transcriptIds[i]].Name;
            }

            return transcriptIds.SubArray(transcriptNames.Order());
        }

        /// <summary>
        /// geneCount counts every gene on the chromosome and geneCountPc only protein-coding ones.
        /// The transcript and protein totals are summed over all genes, whatever their biotype.
        /// </summary>
        public void CountGenes(Chromosome chr, out int geneCount, out int geneCountPc, out int transcriptCount, out int proteinCount) {
            geneCount = chr.GeneIds.Count;
            geneCountPc = 0;
            transcriptCount = 0;
            proteinCount = 0;

            foreach (Gene gene in chr.GeneIds.Select(geneId => Genes[geneId])) {
                if (gene.BioType == BioType.ProteinCoding) {
                    geneCountPc++;
                }

                transcriptCount += gene.TranscriptIds.Count;
                foreach (string transcriptId in gene.TranscriptIds) {
                    Transcript transcript = Transcripts[transcriptId];
                    proteinCount += transcript.ProteinIds.Count;
                }
            }
        }
    }
}
