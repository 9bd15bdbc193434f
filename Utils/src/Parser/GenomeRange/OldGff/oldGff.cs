/*
 * Holds gene-annotation records (codons, exons, coding blocks, genes and chromosomes). Each record
 * can write itself to a BinaryWriter and rebuild itself from a BinaryReader that reads fields in
 * the same order. A chromosome collects gene ids through AddGene. Chromosome.Finish then has each
 * gene compute its bounds from its transcripts, and it builds paired arrays of gene ids and start
 * positions. The floor-index lookups and GeneCount depend on those arrays, which stay null on a
 * chromosome built from an id until Finish runs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using BaseLibS.Util;

namespace Utils.Parser.GenomeRange.OldGff {
	/// <summary>StartCodon describes a translation start codon within a <see cref="Transcript"/>.</summary>
	public class StartCodon {
		private readonly uint start;
		private readonly uint end;
		private readonly short exonNumber;
		private readonly short frame;

		public StartCodon(uint start, uint end, short exonNumber, short frame) {
			this.start = start;
			this.end = end;
			this.exonNumber = exonNumber;
			this.frame = frame;
		}

		public StartCodon(BinaryReader reader) {
			start = reader.ReadUInt32();
			end = reader.ReadUInt32();
			exonNumber = reader.ReadInt16();
			frame = reader.ReadInt16();
		}

		/// <summary>
		/// Writes 12 bytes: two 4-byte positions, then exon number and frame as 2-byte values, in
		/// the order the reading constructor expects.
		/// </summary>
		public void Write(BinaryWriter writer) {
			writer.Write(start);
			writer.Write(end);
			writer.Write(exonNumber);
			writer.Write(frame);
		}
	}

	/// <summary>StopCodon describes a translation stop codon within a <see cref="Transcript"/>.</summary>
	public class StopCodon {
		private readonly uint start;
		private readonly uint end;
		private readonly short exonNumber;
		private readonly short frame;

		public StopCodon(uint start, uint end, short exonNumber, short frame) {
			this.start = start;
			this.end = end;
			this.exonNumber = exonNumber;
			this.frame = frame;
		}

		public StopCodon(BinaryReader reader) {
			start = reader.ReadUInt32();
			end = reader.ReadUInt32();
			exonNumber = reader.ReadInt16();
			frame = reader.ReadInt16();
		}

		/// <summary>
		/// Same 12-byte layout as StartCodon, so the two types are interchangeable on disk only by
		/// position in the stream.
		/// </summary>
		public void Write(BinaryWriter writer) {
			writer.Write(start);
			writer.Write(end);
			writer.Write(exonNumber);
			writer.Write(frame);
		}
	}

	/// <summary>Cds describes a coding sequence block within an <see cref="CdsSet"/>.</summary>
	public class Cds {
		private readonly short exonNumber;
		public long Start { get; private set; }

		public long End { get; private set; }

		public short Frame { get; private set; }

		public Cds(long start, long end, short exonNumber, short frame) {
			Start = start;
			End = end;
			this.exonNumber = exonNumber;
			Frame = frame;
		
		}

		public Cds(BinaryReader reader) {
			Start = reader.ReadInt64();
			End = reader.ReadInt64();
			exonNumber = reader.ReadInt16();
			Frame = reader.ReadInt16();
		}

		/// <summary>
		/// Writes 20 bytes, because Start and End are 8-byte longs here, unlike the 4-byte
		/// positions of the codon and exon types.
		/// </summary>
		public void Write(BinaryWriter writer) {
			writer.Write(Start);
			writer.Write(End);
			writer.Write(exonNumber);
			writer.Write(Frame);
		}
	}

	/// <summary>CdsSet describes possibly multiple coding sequence blocks within a <see cref="Gene"/>.</summary>
	public class CdsSet {
		public string[] TranscriptIds { get; set; }
		public long[] BlockStarts { get; set; }
		public int[] BlockLengths { get; set; }
		public int[] CollapsedBlockStarts { get; set; }
		public int TotalLength { get; set; }

		public CdsSet(BinaryReader reader) {
			// Fields are read back in the order Write emits them, ending with the 4-byte
			// TotalLength.
			TranscriptIds = FileUtils.ReadStringArray(reader);
			BlockStarts = FileUtils.ReadInt64Array(reader);
			BlockLengths = FileUtils.ReadInt32Array(reader);
			CollapsedBlockStarts = FileUtils.ReadInt32Array(reader);
			TotalLength = reader.ReadInt32();
		}

		/// <summary>
		/// Leaves every array null, so TranscriptIds and BlockLengths must be assigned before the
		/// count properties or Write are used.
		/// </summary>
		public CdsSet() {}

		public bool IsProteinCoding {
			// A set counts as protein coding when it lists at least one transcript id.
			get { return TranscriptIds.Length > 0; }
		}

		public int ProteinCount {
			get { return TranscriptIds.Length; }
		}

		public int BlockCount {
			// The block count comes from BlockLengths alone.
			get { return BlockLengths.Length; }
		}

		public void Write(BinaryWriter writer) {
			FileUtils.Write(TranscriptIds, writer);
			FileUtils.Write(BlockStarts, writer);
			FileUtils.Write(BlockLengths, writer);
			FileUtils.Write(CollapsedBlockStarts, writer);
			writer.Write(TotalLength);
		}
	}

	public class Chromosome {
		public long Length { get; set; }
		public string Id { get; }
		/// <summary>
		/// Unordered id sets filled by AddGene and AddRegulatoryRegion; duplicates are absorbed by
		/// the set.
		/// </summary>
		public readonly System.Collections.Generic.HashSet<string> RegulatoryRegionIds = new System.Collections.Generic.HashSet<string>();
		public readonly System.Collections.Generic.HashSet<string> GeneIds = new System.Collections.Generic.HashSet<string>();

		/// <summary>
		/// The sorted id arrays pair index for index with the start-position arrays below, and
		/// GetGeneId and GetRegulatoryRegionId index into them.
		/// </summary>
		public string[] SortedGeneIds;
		public long[] GeneStartPos;
		public string[] SortedRegulatoryRegionIds;
		public long[] RegulatoryRegionStartPos;

		/// <summary>
		/// Reads six count-prefixed blocks in the order Write emits them: gene id set, sorted gene
		/// ids, gene starts, then the same three for regulatory regions. The one count variable is
		/// reused for every block.
		/// </summary>
		public Chromosome(BinaryReader reader) {
			Length = reader.ReadInt64();
			Id = reader.ReadString();
			var geneIdCount = reader.ReadInt32();
			for (var i = 0; i < geneIdCount; i++) { GeneIds.Add(reader.ReadString()); }

			geneIdCount = reader.ReadInt32();
			SortedGeneIds = new string[geneIdCount];
			for (var i = 0; i < geneIdCount; i++) { SortedGeneIds[i] = reader.ReadString(); }

			geneIdCount = reader.ReadInt32();
			GeneStartPos = new long[geneIdCount];
			for (var i = 0; i < geneIdCount; i++) { GeneStartPos[i] = reader.ReadInt64(); }
			
			geneIdCount = reader.ReadInt32();
			for (var i = 0; i < geneIdCount; i++) { RegulatoryRegionIds.Add(reader.ReadString()); }

			geneIdCount = reader.ReadInt32();
			SortedRegulatoryRegionIds = new string[geneIdCount];
			for (var i = 0; i < geneIdCount; i++) { SortedRegulatoryRegionIds[i] = reader.ReadString(); }

			geneIdCount = reader.ReadInt32();
			RegulatoryRegionStartPos = new long[geneIdCount];
			for (var i = 0; i < geneIdCount; i++) { RegulatoryRegionStartPos[i] = reader.ReadInt64(); }
		}

		public Chromosome(string id) {
			Id = id;
		}

		public int GeneCount {
			get {
				return SortedGeneIds.Length;
			}
		}

		public int RegulatoryRegionCount {
			get {
				return SortedRegulatoryRegionIds.Length;
			}
		}

		public bool IsMitochondrial {
			get {
				// Ids containing "MT" or "MITO" count, as do the bare names "M" and "CHRM".
				return Id.ToUpper().Contains("MT") || Id.ToUpper().Contains("MITO") || Id.ToUpper() == "M" || Id.ToUpper() == "CHRM";
			}
		}

		public void AddGene(string geneId) {
			GeneIds.Add(geneId);
		}

		public void AddRegulatoryRegion(string rrId) {
			RegulatoryRegionIds.Add(rrId);
		}

		public void Write(BinaryWriter writer) {
			writer.Write(Length);
			writer.Write(Id);
			writer.Write(GeneIds.Count);
			foreach (var id in GeneIds) { writer.Write(id); }

			writer.Write(SortedGeneIds.Length);
			foreach (var id in SortedGeneIds) { writer.Write(id); }

			writer.Write(GeneStartPos.Length);
			foreach (var pos in GeneStartPos) { writer.Write(pos); }
			
			writer.Write(RegulatoryRegionIds.Count);
			foreach (var id in RegulatoryRegionIds) { writer.Write(id); }

			writer.Write(SortedRegulatoryRegionIds.Length);
			foreach (var id in SortedRegulatoryRegionIds) { writer.Write(id); }

			writer.Write(RegulatoryRegionStartPos.Length);
			foreach (var pos in RegulatoryRegionStartPos) { writer.Write(pos); }

		}

		/// <summary>
		/// Every gene in the dictionary is finished, not only those in GeneIds. Each id in GeneIds
		/// must be a key of genes, or the lookup throws. The ids and their starts are then permuted
		/// by the same index order from ArrayUtils.Order, so each id stays paired with its start.
		/// For example, ids A, B, C with order [1, 2, 0] become B, C, A, and their starts move with
		/// them.
		/// </summary>
		public void Finish(Dictionary<string, Gene> genes, Dictionary<string, Transcript> transcripts) {
			foreach (var gene in genes.Values) {
				gene.Finish(transcripts);
			}
			SortedGeneIds = ArrayUtils.ToArray(GeneIds);
			GeneStartPos = new long[SortedGeneIds.Length];
			for (var i = 0; i < GeneStartPos.Length; i++) {
				GeneStartPos[i] = genes[SortedGeneIds[i]].Start;
			}
			var sortedIndices = ArrayUtils.Order(GeneStartPos);
			SortedGeneIds = ArrayUtils.SubArray(SortedGeneIds, sortedIndices);
			GeneStartPos = ArrayUtils.SubArray(GeneStartPos, sortedIndices);
		}

		public int GetFloorGeneIndex(long l) {
			// The returned index addresses SortedGeneIds through GetGeneId, so it is only
			// meaningful after Finish has built GeneStartPos.
			return ArrayUtils.FloorIndex(GeneStartPos, l);
		}

		public int GetFloorRegulatoryRegionIndex(long l) {
			return ArrayUtils.FloorIndex(RegulatoryRegionStartPos, l);
		}

		public string GetGeneId(int i) {
			return SortedGeneIds[i];
		}

		public string GetRegulatoryRegionId(int i) {
			return SortedRegulatoryRegionIds[i];
		}
	}

	/// <summary>Exon describes an exon within a <see cref="Transcript"/></summary>
	public class Exon {
		private readonly short exonNumber;
		private readonly short frame;
		public uint Start { get; private set; }
		public uint End { get; set; }

		public Exon(uint start, uint end, short exonNumber, short frame) {
			this.Start = start;
			this.End = end;
			this.exonNumber = exonNumber;
			this.frame = frame;
		}

		public Exon(BinaryReader reader) {
			Start = reader.ReadUInt32();
			End = reader.ReadUInt32();
			exonNumber = reader.ReadInt16();
			frame = reader.ReadInt16();
		}

		/// <summary>
		/// Writes the same 12-byte layout as the codon types.
		/// </summary>
		public void Write(BinaryWriter writer) {
			writer.Write(Start);
			writer.Write(End);
			writer.Write(exonNumber);
			writer.Write(frame);
		}
	}

	/// <summary>Gene represents a single gene. The location is simply the bounds of its transcripts</summary>
	public class Gene {
		public uint Start { get; private set; }

		public uint End { get; private set; }
		public bool Orientation { get; private set; }

		public BioType BioType { get; private set; }

		public string Name { get; private set; }
		public string Chromosome { get; private set; }
		public System.Collections.Generic.HashSet<string> TranscriptIds { get; private set; }
		public string Id { get; private set; }

		public CdsSet CdsSet { get; set; }

		/// <summary>
		/// Reads fields in Write's order: id, name, biotype as an int, chromosome, orientation, the
		/// transcript count and ids, the bounds, then the CdsSet.
		/// </summary>
		public Gene(BinaryReader reader) {
			TranscriptIds = new System.Collections.Generic.HashSet<string>();
			Id = reader.ReadString();
			Name = reader.ReadString();
			BioType = (BioType)reader.ReadInt32();
			Chromosome = reader.ReadString();
			Orientation = reader.ReadBoolean();

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++) {
				TranscriptIds.Add(reader.ReadString());
			}
			Start = reader.ReadUInt32();
			End = reader.ReadUInt32();
			CdsSet = new CdsSet(reader);
		}

		public Gene(string id, string name, BioType bioType, string chromosome, bool orientation) {
			TranscriptIds = new System.Collections.Generic.HashSet<string>();
			Id = id;
			Name = name;
			BioType = bioType;
			Chromosome = chromosome;
			Orientation = orientation;
		}

		public void AddTranscript(string transcriptId) {
			TranscriptIds.Add(transcriptId);
		}

		public void Write(BinaryWriter writer) {
			writer.Write(Id);
			// A null Name is written as an empty string, so it reads back as "" rather than null.
			writer.Write(Name ?? "");
			writer.Write((int)BioType);
			writer.Write(Chromosome);
			writer.Write(Orientation);

			writer.Write(TranscriptIds.Count);
			foreach (var transcriptId in TranscriptIds) {
				writer.Write(transcriptId);
			}
			writer.Write(Start);
			writer.Write(End);
			// CdsSet must be set before writing, because the call goes through it directly.
			CdsSet.Write(writer);
		}

		/// <summary>
		/// Start begins at uint.MaxValue and End at 0, so the first transcript sets both. For
		/// example, transcripts spanning 200–400 and 150–300 give 150–400. A gene with no
		/// transcripts keeps Start at uint.MaxValue and End at 0, and an id missing from
		/// transcripts throws.
		/// </summary>
		public void Finish(Dictionary<string, Transcript> transcripts)
		{
			Start = uint.MaxValue;
			End = 0;
			foreach (var transcript in TranscriptIds.Select(s => transcripts[s])) {
				Start = System.Math.Min(Start, transcript.Start);
				End = System.Math.Max(End, transcript.End);
			}
		}
	}
}
