/*
 * Holds the compact, serializable gene-model objects for a genome: coding segments and exons as
 * ranges, genes with their transcript and protein splice graphs, and chromosomes that list their
 * genes by id in parallel coordinate arrays. ChromosomeMaker and GeneMaker are mutable list-based
 * builders, and the Chromosome and Gene constructors copy them into arrays. When a chromosome is
 * built, its start and end arrays are grouped into Cluster runs of overlapping entries, once for
 * transcripts and once for proteins. Binary round-trips pair BinaryReader constructors with Write
 * methods that use the same field order. A Chromosome read back takes its coordinates from an
 * already loaded id-to-Gene dictionary rather than from the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes;
using Utils.Parser.Ngs.Sam;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class Cds : Range
    {
        public Frame Frame { get; }

        public string Id { get; }
        
        public Cds(uint start, uint end, Frame frame, string id="")
            : base(start, end)
        {
            Frame = frame;
            Id = id;
        }
        /// <summary>
        /// Reads the base range fields first, then the frame and the id, in the order Write emits
        /// them.
        /// </summary>
        public Cds(BinaryReader reader)
            : base(reader)
        {
            Frame = new Frame(reader);
            Id = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            base.Write(writer);
            Frame.Write(writer);
            writer.Write(Id);
        }
    }
    public class Exon : Range
    {
        public string ExonId { get; }
        
        public Exon(uint start, uint end, string exonId)
            : base(start, end)
        {
            ExonId = exonId;
        }
        /// <summary>
        /// Reads the base range fields and then the exon id, matching Write.
        /// </summary>
        public Exon(BinaryReader reader)
        : base(reader)
        {
            ExonId = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(ExonId);
        }
    }
    public class Chromosome : ISavable
    {
        public string Name { get; }
        /// <summary>
        /// GeneIds, GeneTranscriptStarts, GeneTranscriptEnds and GeneOrients share one index per
        /// gene.
        /// </summary>
        public string[] GeneIds { get; }
        public uint[] GeneTranscriptStarts { get; }
        public uint[] GeneTranscriptEnds { get; }
        /// <summary>
        /// The protein arrays are filled separately. When read from a stream they hold only genes
        /// that have a protein splice graph, so their index need not match GeneIds.
        /// </summary>
        public string[] GeneProteinIds { get; }
        public uint[] GeneProteinStarts { get; }
        public uint[] GeneProteinEnds { get; } //End is inlcusive.
        public bool[] GeneOrients { get; }
        public string[] RegulatoryRegionIds { get; }
        /// <summary>
        /// Runs of overlapping transcript and protein ranges, computed once by ChromosomeInit at
        /// the end of every constructor.
        /// </summary>
        private readonly Cluster[] _transcriptsClusters;
        private readonly Cluster[] _proteinsClusters;

        /// <summary>
        /// Defaults to int.MaxValue when the caller gives no length.
        /// </summary>
        public int Length { get; }

        /// <summary>
        /// Names containing "MT" or "MITO" count, as does the bare name "M" (from "chrM").
        /// </summary>
        public bool IsMitochondrial
        {
            get
            {
                var reval = Name.Contains("MT") || Name.Contains("MITO");
                return reval || Name == "M";
            }
        }
        public Cluster[] TranscriptsClusters => _transcriptsClusters;
        public Cluster[] ProteinsClusters => _proteinsClusters;

        /// <summary>
        /// Cuts each start array into consecutive Cluster runs. Each Cluster constructor advances
        /// index to its To, so the loop ends exactly when every entry belongs to one cluster, and
        /// empty arrays give no clusters. It reads the coordinate arrays, so it must run after they
        /// are assigned.
        /// </summary>
        private void ChromosomeInit(out Cluster[] transcriptsClusters, out Cluster[] proteinsClusters)
        {
            var index = 0;
            var ts = new List<GenomeRange.FeatureFormat.GenomeBioMap.Cluster>();
            while (index != GeneTranscriptStarts.Length)
            {
                ts.Add(new Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap.Cluster(ref index, GeneTranscriptStarts, GeneTranscriptEnds));
            }
            transcriptsClusters = ts.ToArray();
            index = 0;
            var ps = new List<GenomeRange.FeatureFormat.GenomeBioMap.Cluster>();
            while (index != GeneProteinStarts.Length)
            {
                ps.Add(new Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap.Cluster(ref index, GeneProteinStarts, GeneProteinEnds));
            }
            proteinsClusters = ps.ToArray();
        }
        /// <summary>
        /// The arrays are stored as the caller passed them, by reference; only the name goes
        /// through FastA.Utils.ParseName.
        /// </summary>
        public Chromosome(string name, string[] geneIds, uint[] geneTranscriptStarts, uint[] geneTranscriptEnds, string[] geneProteinIds, uint[] geneProteinStarts, uint[] geneProteinEnds, bool[] geneOrients, string[] regulatoryRegionIds, int length=int.MaxValue)
        {
            Name = FastA.Utils.ParseName(name);
            GeneIds = geneIds;
            GeneTranscriptStarts = geneTranscriptStarts;
            GeneTranscriptEnds = geneTranscriptEnds;
            GeneProteinIds = geneProteinIds;
            GeneProteinStarts = geneProteinStarts;
            GeneProteinEnds = geneProteinEnds;
            GeneOrients = geneOrients;
            RegulatoryRegionIds = regulatoryRegionIds;
            Length = length;
            ChromosomeInit(out _transcriptsClusters, out _proteinsClusters);
        }

        /// <summary>
        /// Transform ChromosomeMaker(a middle object) to Chromosome object.
        /// </summary>
        /// <param name="tmp"></param>
        public Chromosome(ChromosomeMaker tmp)
        {
            // Each list is copied with ToArray, so later changes to the maker do not reach this
            // chromosome.
            Name = FastA.Utils.ParseName(tmp.Name);
            GeneIds = tmp.GeneIds.ToArray();
            GeneTranscriptStarts = tmp.GeneTranscriptStarts.ToArray();
            GeneTranscriptEnds = tmp.GeneTranscriptEnds.ToArray();
            GeneProteinStarts = tmp.GeneProteinStarts.ToArray();
            GeneProteinEnds = tmp.GeneProteinEnds.ToArray();
            GeneOrients = tmp.GeneOrients.ToArray();
            RegulatoryRegionIds = tmp.RegulatoryRegionIds.ToArray();
            Length = tmp.Length;
            ChromosomeInit(out _transcriptsClusters, out _proteinsClusters);
        }

        /// <summary>
        /// Every gene id read must be a key of genes, otherwise an exception stops the read.
        /// Transcript coordinates, orientation and protein span come from that Gene, so genes must
        /// be loaded before chromosomes.
        /// </summary>
        public Chromosome(BinaryReader reader, Dictionary<string, Gene> genes)
        {
            Name = reader.ReadString();
            var len = reader.ReadInt32();
            GeneIds = new string[len];
            GeneTranscriptStarts = new uint[len];
            GeneTranscriptEnds = new uint[len];
            GeneOrients = new bool[len];
            var tss = new List<uint>();
            var tes = new List<uint>();
            for (var i = 0; i < len; ++i)
            {
                GeneIds[i] = reader.ReadString();
                Gene gene;
                if (genes.TryGetValue(GeneIds[i], out gene))
                {
                    GeneTranscriptStarts[i] = gene.TranscriptStart;
                    GeneTranscriptEnds[i] = gene.TranscriptEnd;
                    GeneOrients[i] = gene.Orientation;
                    // A gene with no protein splice graph has no coding range and is left out of
                    // the protein arrays.
                    if (gene.ProteinSpliceGraph != null)
                    {
                        tss.Add(gene.ProteinStart);
                        tes.Add(gene.ProteinEnd);
                    }
                }
                else
                {
                    throw new Exception("Wrong genome annotation binary File.");
                }
            }
            GeneProteinStarts = tss.ToArray();
            GeneProteinEnds = tes.ToArray();
            len = reader.ReadInt32();
            RegulatoryRegionIds = new string[len];
            for (var i = 0; i < len; ++i)
            {
                RegulatoryRegionIds[i] = reader.ReadString();
            }
            // Length is the last field, matching the order in Write.
            Length = reader.ReadInt32();
            ChromosomeInit(out _transcriptsClusters, out _proteinsClusters);
        }

        /// <summary>
        /// Writes only the name, the gene ids, the regulatory region ids and the length. The
        /// reading constructor rebuilds the coordinates from the gene dictionary.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(GeneIds.Length);
            for (var i = 0; i < GeneIds.Length; ++i)
            {
                writer.Write(GeneIds[i]);
            }
            writer.Write(RegulatoryRegionIds.Length);
            for (var i = 0; i < RegulatoryRegionIds.Length; ++i)
            {
                writer.Write(RegulatoryRegionIds[i]);
            }
            writer.Write(Length);
        }
    }
    /// <summary>
    /// A half-open index run [From, To) of entries whose ranges chain-overlap. IndexRightMax is the
    /// entry whose end reaches furthest right.
    /// </summary>
    public class Cluster
    {
        public int From { get; }
        public int To { get; }
        public int IndexRightMax { get; }

        /// <summary>
        /// Grows the run from start while the next entry begins strictly before the furthest end
        /// seen so far, then leaves start at To for the next cluster. Runs are contiguous in index,
        /// so grouping matches overlap only when entries are ordered by start. Example: starts
        /// {1,5,20} and ends {10,8,30} give From 0, To 2 and IndexRightMax 0, since 5 &lt; 10 but
        /// 20 is not; the next call gives From 2, To 3.
        /// </summary>
        public Cluster(ref int start, uint[] starts, uint[] ends)
        {
            From = start;
            IndexRightMax = start; //store the index which the end is bigger than any end before start.
            //When next start is smaller than end[IndexRightMax], then the start is in the range of the Cluster.
            while (starts.Length != ++start && starts[start] < ends[IndexRightMax])
            {
                if (ends[IndexRightMax] < ends[start])
                {
                    IndexRightMax = start;
                }
            }
            To = start;
        }
    }

    /// <summary>
    /// Mutable builder whose lists are filled in parallel while parsing and then copied into a
    /// Chromosome.
    /// </summary>
    public class ChromosomeMaker
    {
        public string Name { get; }
        public int Length { get; }
        public readonly List<string> GeneIds = new List<string>();
        public readonly List<uint> GeneTranscriptStarts = new List<uint>();
        public readonly List<uint> GeneTranscriptEnds = new List<uint>();
        public readonly List<uint> GeneProteinStarts = new List<uint>();
        public readonly List<uint> GeneProteinEnds = new List<uint>(); //End is inlcusive.
        public readonly List<bool> GeneOrients = new List<bool>();
        public readonly List<string> RegulatoryRegionIds = new List<string>();
        
        public ChromosomeMaker(string name, int length=int.MaxValue)
        {
            Name = name;
            Length = length;
        }
    }
    public class Gene
    {
        public string Chr { get; }
        /// <summary>
        /// Formats as chromosome:start-end:strand; for example Chr "1", span 100 to 200 on the
        /// forward strand gives "1:100-200:+".
        /// </summary>
        public string Coordinate => $"{Chr}:{TranscriptStart}-{TranscriptEnd}:{(Orientation ? '+' : '-')}";
        public bool Orientation { get; }
        public string Id { get; }
        public string Name { get; }
        public string GeneSource { get; }
        public string[] TranscriptIds { get; }
        public string[] ProteinIds { get; }
        public BioTypeEnum BioType { get; }
        
        public uint TranscriptStart => TranscriptSpliceGraph.Start;
        public uint TranscriptEnd => TranscriptSpliceGraph.End;
        /// <summary>
        /// A gene without a protein splice graph reports its transcript span as its protein span.
        /// </summary>
        public uint ProteinStart => ProteinSpliceGraph?.Start ?? TranscriptSpliceGraph.Start;
        public uint ProteinEnd => ProteinSpliceGraph?.End ?? TranscriptSpliceGraph.End;
        public SpliceGraph TranscriptSpliceGraph { get; }
        public SpliceGraph ProteinSpliceGraph { get; }

        /// <summary>
        /// Settable by callers and not included in Write, so it does not survive a binary
        /// round-trip.
        /// </summary>
        public float[] Score { get; set; }

        public Gene(string chr, bool orient, string id, string[] transcriptIds, string[] proteinIds,
            SpliceGraph transcriptSpliceGraph, SpliceGraph proteinSpliceGraph, BioTypeEnum bioType, string name, string geneSource)
        {
            Chr = chr;
            Orientation = orient;
            Id = id;
            ProteinIds = proteinIds;
            TranscriptIds = transcriptIds;
            TranscriptSpliceGraph = transcriptSpliceGraph;
            ProteinSpliceGraph = proteinSpliceGraph;
            BioType = bioType;
            Name = name;
            GeneSource = geneSource;
        }

        /// <summary>
        /// Transform a middle object generated by the parse process to a efficient object. 
        /// </summary>
        /// <param name="tmp"></param>
        public Gene(GeneMaker tmp, SpliceGraph transcriptSpliceGraph, SpliceGraph proteinSpliceGraph)
        {
            Chr = tmp.Chr;
            Orientation = tmp.Orientation;
            Id = tmp.Id;
            // Transcript and protein id lists are copied into new arrays; the splice graphs are
            // stored as given.
            TranscriptIds = tmp.TranscriptIds.ToArray();
            ProteinIds = tmp.ProteinIds.ToArray();
            TranscriptSpliceGraph = transcriptSpliceGraph;
            ProteinSpliceGraph = proteinSpliceGraph;
            BioType = tmp.BioType;
            Name = tmp.Name;
            GeneSource = tmp.GeneSource;
        }
        public Gene(BinaryReader reader)
        {
            Chr = reader.ReadString();
            Orientation = reader.ReadBoolean();
            Id = reader.ReadString();
            
            var len = reader.ReadInt32();
            TranscriptIds = new string[len];
            for (var i = 0; i < len; ++i)
            {
                TranscriptIds[i] = reader.ReadString();
            }
            len = reader.ReadInt32();
            ProteinIds = new string[len];
            for (var i = 0; i < len; ++i)
            {
                ProteinIds[i] = reader.ReadString();
            }
            // Orientation is read before both splice graphs because each graph is built with it.
            TranscriptSpliceGraph = new SpliceGraph(reader, Orientation);
            // A presence flag comes before the protein graph, and false restores null, matching
            // Write.
            ProteinSpliceGraph = reader.ReadBoolean() ? new SpliceGraph(reader, Orientation) : null;
            BioType = (BioTypeEnum) reader.ReadInt32();
            Name = reader.ReadString();
            GeneSource = reader.ReadString();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Chr);
            writer.Write(Orientation);
            writer.Write(Id);
            writer.Write(TranscriptIds.Length);
            for (var i = 0; i < TranscriptIds.Length; ++i)
            {
                writer.Write(TranscriptIds[i]);
            }
            writer.Write(ProteinIds.Length);
            for (var i = 0; i < ProteinIds.Length; ++i)
            {
                writer.Write(ProteinIds[i]);
            }
            TranscriptSpliceGraph.Write(writer);
            if (ProteinSpliceGraph == null)
            {
                writer.Write(false);
            }
            else
            {
                writer.Write(true);
                ProteinSpliceGraph.Write(writer);
            }
            writer.Write((int)BioType);
            writer.Write(Name);
            writer.Write(GeneSource);
        }

        /// <summary>
        /// Uses the protein graph for FeatureEnum.Cds and the transcript graph for
        /// FeatureEnum.Exon. Any other feature, or a missing graph, yields 0.
        /// </summary>
        public double GetFullCoverage(int i, FeatureEnum feature)
        {
            if (feature == FeatureEnum.Cds && ProteinSpliceGraph != null)
            {
                return ProteinSpliceGraph.GetFullCoverage(i);
            }
            if (feature == FeatureEnum.Exon && TranscriptSpliceGraph != null)
            {
                return TranscriptSpliceGraph.GetFullCoverage(i);
            }
            return 0;
        }

        /// <summary>
        /// Same choice of graph as GetFullCoverage, but null instead of 0 when none applies.
        /// </summary>
        public double[] GetEachCoverage(int i, FeatureEnum feature)
        {
            if (feature == FeatureEnum.Cds && ProteinSpliceGraph != null)
            {
                return ProteinSpliceGraph.GetEachCoverage(i);
            }
            if (feature == FeatureEnum.Exon && TranscriptSpliceGraph != null)
            {
                return TranscriptSpliceGraph.GetEachCoverage(i);
            }
            return null;
        }

        public void Add(Alignment<Record2> alignment, FeatureEnum feature, StrandSpecificityEnum specificity, int i)
        {
            if (feature == FeatureEnum.Cds)
            {
            }
            if (feature == FeatureEnum.Exon)
            {
            }
        }
    }

    /// <summary>
    /// Mutable builder that collects transcript and protein ids while a gene is parsed; the Gene
    /// constructor copies them into arrays.
    /// </summary>
    public class GeneMaker
    {
        public string Chr { get; }
        public bool Orientation { get; }
        public string Id { get; }
        public BioTypeEnum BioType { get; }
        public string Name { get; }
        public string GeneSource { get; }
        
        public readonly List<string> TranscriptIds = new List<string>();
        public readonly List<string> ProteinIds = new List<string>();

        public GeneMaker(string chr, bool orient,string id, BioTypeEnum bioType, string name, string geneSource)
        {
            Chr = chr;
            Orientation = orient;
            Id = id;
            BioType = bioType;
            Name = name;
            GeneSource = geneSource;
        }
    }
}
