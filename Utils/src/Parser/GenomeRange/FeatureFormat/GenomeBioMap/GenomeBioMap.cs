/*
 * Builds and stores a map of chromosomes, genes, transcripts and proteins, either from parsed GTF
 * records or from a binary stream, and assigns aligned reads to genes. The GTF path gathers one
 * gene's exon and CDS lines in a TmpGene and turns them into Protein, Transcript and Gene objects
 * when the next gene starts. It builds a Chromosome when the chromosome name changes. Each
 * Chromosome keeps parallel per-gene lists sorted by transcript start, and the read-assignment
 * methods walk the indices of those lists. The binary form holds proteins, transcripts, genes,
 * then chromosomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes;
using Utils.Parser.Ngs.Sam;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class GenomeBioMap : ISavable, IDisposable
    {
        public Dictionary<string, Chromosome> Chromosomes { get; }

        public Dictionary<string, Gene> Genes { get; }
        public Dictionary<string, Transcript> Transcripts { get; }
        public Dictionary<string, Protein> Proteins { get; }
        /// <summary>
        /// Records must arrive grouped by chromosome and by gene. A gene starts at the first record
        /// carrying an unseen gene_id, and every following record is added to that gene until
        /// another unseen gene_id appears.
        /// </summary>
        public GenomeBioMap(IEnumerable<GtfRecord> records)
        {
            Chromosomes = new Dictionary<string, Chromosome>();
            Genes = new Dictionary<string, Gene>();
            Transcripts = new Dictionary<string, Transcript>();
            Proteins = new Dictionary<string, Protein>();
            var proteins = new Dictionary<string, Protein>();
            var transcripts = new Dictionary<string, Transcript>();
            var genes = new Dictionary<string, Gene>();
            var gene = new TmpGene();
            // The name "1rhc" marks that no chromosome has been seen yet, so the first record
            // skips the flush below.
            ChromosomeMaker chromosome = new ChromosomeMaker("1rhc", int.MaxValue);
            foreach (GtfRecord rec in records)
            { // It has been sorted in FeatureType enumeration order
                List<string> tmpStringL;
                // Genes doubles as the set of gene ids already seen. Records without a gene_id, or
                // of an already seen gene, skip this block and go straight to the feature switch.
                if (rec.Attributes.TryGetValue("gene_id", out tmpStringL) && !Genes.ContainsKey(tmpStringL.First()))
                {
                    if (chromosome.Name != rec.Chr)
                    {
                        // The chromosome changed: the pending gene is finished, the whole previous
                        // chromosome is built, and then a fresh per-chromosome gene list starts.
                        if (chromosome.Name != "1rhc")
                        {
                            GenomeBioMap0(gene, transcripts, proteins);
                            GenomeBioMap1(genes, gene, transcripts, proteins, chromosome);
                            genes = new Dictionary<string, Gene>();
                        }
                        chromosome = new ChromosomeMaker(rec.Chr, int.MaxValue);
                    }
                    else
                    {
                        // Same chromosome, new gene: the previous gene is finished and held in
                        // genes until its chromosome is built. Its protein splice graph is null
                        // when it had no CDS records.
                        GenomeBioMap0(gene, transcripts, proteins);
                        genes.Add(gene.GeneMaker.Id,
                            new Gene(gene.GeneMaker, new SpliceGraph(transcripts, gene.GeneMaker.Orientation),
                                proteins.Count == 0 ? null : new SpliceGraph(proteins, gene.GeneMaker.Orientation)));
                    }
                    proteins = new Dictionary<string, Protein>();
                    transcripts = new Dictionary<string, Transcript>();
                    // A null placeholder marks the id as seen; GenomeBioMap1 later replaces it
                    // with the built Gene.
                    Genes.Add(tmpStringL.First(), null);
                    gene.Clear(new GeneMaker(rec.Chr, rec.Strand.IsPositive, tmpStringL.First(),
                        rec.Attributes.TryGetValue("gene_biotype", out tmpStringL) || rec.Attributes.TryGetValue("gene_type", out tmpStringL) ? new BioType(tmpStringL.First()).Value : BioTypeEnum.Unknown,
                        rec.Attributes.TryGetValue("gene_name", out tmpStringL) ? tmpStringL.First() : "",
                        rec.Attributes.TryGetValue("gene_source", out tmpStringL) ? tmpStringL.First() : ""));
                }
                // Only exon and CDS lines feed the gene, including the line that just started it;
                // other feature types are ignored.
                switch (rec.Feature.Value)
                {
                    case FeatureEnum.Cds:
                        gene.AddCds(rec);
                        break;
                    case FeatureEnum.Exon:
                        gene.AddExon(rec);
                        break;
                }
            }
            // Flushes the last gene and the last chromosome, since no later record triggers their
            // flush.
            GenomeBioMap0(gene, transcripts, proteins);
            GenomeBioMap1(genes, gene, transcripts, proteins, chromosome);
        }

        /// <summary>
        /// Turns the pending gene's makers into Protein and Transcript objects and registers them
        /// in the map-wide dictionaries. Proteins are handled first because they append their ids
        /// to the owning TranscriptMaker's ProteinIds, and that list must be complete before
        /// Transcript objects are built from those makers. Each protein's TranscriptId must name a
        /// transcript of the same gene, or the indexer throws KeyNotFoundException. An id already
        /// present in Proteins or Transcripts makes Add throw.
        /// </summary>
        private void GenomeBioMap0(TmpGene gene, Dictionary<string, Transcript> transcripts,
            Dictionary<string, Protein> proteins)
        {
            foreach (ProteinMaker protein in gene.Proteins.Values)
            {
                proteins.Add(protein.Id, new Protein(protein));
            }
            // Ids are appended in key order, so the id lists on the transcripts and on the gene
            // come out sorted.
            foreach (var protein in proteins.OrderBy(j => j.Key))
            {
                gene.Transcripts[protein.Value.TranscriptId].ProteinIds.Add(protein.Key);
                gene.GeneMaker.ProteinIds.Add(protein.Key);
                Proteins.Add(protein.Key, protein.Value);
            }

            foreach (TranscriptMaker transcript in gene.Transcripts.Values)
            {
                transcripts.Add(transcript.Id, new Transcript(transcript));
            }
            foreach (var transcript in transcripts.OrderBy(j => j.Key))
            {
                gene.GeneMaker.TranscriptIds.Add(transcript.Key);
                Transcripts.Add(transcript.Key, transcript.Value);
            }
        }

        /// <summary>
        /// Adds the finished gene, orders the chromosome's genes by transcript start and fills the
        /// ChromosomeMaker's parallel lists. Index k in GeneIds, the start and end lists and the
        /// orientations then all describe the same gene, and these are the indices that
        /// GetRoughGeneList returns.
        /// </summary>
        private void GenomeBioMap1(Dictionary<string, Gene> genes, TmpGene gene, Dictionary<string, Transcript> transcripts, Dictionary<string, Protein> proteins, ChromosomeMaker chromosome)
        {
            genes.Add(gene.GeneMaker.Id, new Gene(gene.GeneMaker, new SpliceGraph(transcripts, gene.GeneMaker.Orientation), proteins.Count == 0 ? null : new SpliceGraph(proteins, gene.GeneMaker.Orientation)));
            foreach (var g in genes.OrderBy(j => j.Value.TranscriptStart))
            {
                chromosome.GeneIds.Add(g.Key);
                chromosome.GeneTranscriptStarts.Add(g.Value.TranscriptStart);
                chromosome.GeneTranscriptEnds.Add(g.Value.TranscriptEnd);
                chromosome.GeneProteinStarts.Add(g.Value.ProteinStart);
                chromosome.GeneProteinEnds.Add(g.Value.ProteinEnd);
                chromosome.GeneOrients.Add(g.Value.Orientation);
                Genes[g.Key] = g.Value;
            }

            Chromosome c = new Chromosome(chromosome);
            // If this chromosome name was already built from an earlier block of records, this
            // block is not stored, though its genes remain in Genes.
            if (!Chromosomes.ContainsKey(c.Name))
                Chromosomes.Add(c.Name, c);
        }

        /// <summary>
        /// Accepts plain or gzip-compressed binary data, recognized by the leading gzip magic
        /// bytes. The stream must be seekable, because it is rewound after peeking. Disposing the
        /// BinaryReader, and the GZipStream opened without leaveOpen, closes the caller's stream.
        /// </summary>
        public GenomeBioMap(Stream baseStream)
        {
            Dictionary<string, Chromosome> chromosomes = new Dictionary<string, Chromosome>();
            Dictionary<string, Gene> genes = new Dictionary<string, Gene>();
            Dictionary<string, Transcript> transcripts = new Dictionary<string, Transcript>();
            Dictionary<string, Protein> proteins = new Dictionary<string, Protein>();

            var magic = new byte[MagicSet.Gzip.Length];
            baseStream.Read(magic, 0, MagicSet.Gzip.Length);
            baseStream.Seek(0, SeekOrigin.Begin);
            var gz = magic.SequenceEqual(MagicSet.Gzip);
            if (gz)
            {
                using (var gzStream = new GZipStream(baseStream, CompressionMode.Decompress, false))
                {
                    magic = new byte[MagicSet.GenomeBioMap.Length];
                    gzStream.Read(magic, 0, MagicSet.GenomeBioMap.Length);
                    // The format's own magic is checked after decompression, so gzip data holding
                    // other content is rejected with an exception.
                    if (magic.SequenceEqual(MagicSet.GenomeBioMap))
                    {
                        using (var format = new BinaryReader(gzStream))
                            GenomeBioMap0(format, ref chromosomes, ref genes, ref transcripts, ref proteins);
                    }
                    else { throw new Exception("It's not binary BioMap File"); }
                }
            }
            else
            {
                baseStream.Read(magic, 0, MagicSet.GenomeBioMap.Length);
                if (magic.SequenceEqual(MagicSet.GenomeBioMap))
                {
                    using (var format = new BinaryReader(baseStream))
                        GenomeBioMap0(format, ref chromosomes, ref genes, ref transcripts, ref proteins);
                }
                else { throw new Exception("It's not binary BioMap File"); }
            }

            Chromosomes = chromosomes;
            Genes = genes;
            Transcripts = transcripts;
            Proteins = proteins;
        }

        /// <summary>
        /// Each section is an Int32 count followed by that many items, read in the order Write
        /// emits them. Chromosomes come last because each one is built with the gene dictionary
        /// that was already read.
        /// </summary>
        private static void GenomeBioMap0(BinaryReader reader, ref Dictionary<string, Chromosome> chrD, ref Dictionary<string, Gene> geneD, ref Dictionary<string, Transcript> trD, ref Dictionary<string, Protein> prD)
        {
            int i3 = reader.ReadInt32();
            for (int u3 = 0; u3 < i3; u3++)
            {
                var item = new Protein(reader);
                prD.Add(item.Id, item);
            }
            i3 = reader.ReadInt32();
            for (int u3 = 0; u3 < i3; u3++)
            {
                var item = new Transcript(reader);
                trD.Add(item.Id, item);
            }
            i3 = reader.ReadInt32();
            for (int u3 = 0; u3 < i3; u3++)
            {
                var item = new Gene(reader);
                geneD.Add(item.Id, item);
            }
            i3 = reader.ReadInt32();
            for (int u3 = 0; u3 < i3; u3++)
            {
                var item = new Chromosome(reader, geneD);
                chrD.Add(item.Name, item);
            }
        }

        /// <summary>
        /// Output is uncompressed; the stream constructor also accepts it after gzip compression.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(MagicSet.GenomeBioMap);
            writer.Write(Proteins.Count);
            foreach (var item in Proteins.Values)
                item.Write(writer);
            writer.Write(Transcripts.Count);
            foreach (var item in Transcripts.Values)
                item.Write(writer);
            writer.Write(Genes.Count);
            foreach (var item in Genes.Values)
                item.Write(writer);
            writer.Write(Chromosomes.Count);
            foreach (var item in Chromosomes.Values)
                item.Write(writer);
        }

        /// <summary>
        /// Assigns one alignment to at most one gene of chr and counts it in Score[fileIndex].
        /// Candidates are genes whose transcript span overlaps the left read. A candidate survives
        /// only if its splice graph (protein for CDS, transcript for exon) accepts the left read
        /// and, for pairs, the right read too. Returns true only when exactly one candidate
        /// survives. curGeneCluster only moves forward, so alignments must come in ascending
        /// left-read position per chromosome. The arrays are reusable buffers that may be replaced
        /// with larger ones.
        /// </summary>
        public bool Add2Gene(Alignment<Record2> alignment, FeatureEnum feature, StrandSpecificityEnum specificity, Chromosome chr, int fileIndex, ref int curGeneCluster, ref int[] arrIntL, ref int[] arrIntR, ref bool[] arrBool, bool includeUncertainRead)
        {
            if (GetRoughGeneList(alignment.SeqL, ref curGeneCluster, chr, ref arrIntL) == 0) return false;
            // arrIntL holds up to Length - 1 gene indices plus the -1 terminator, so arrBool needs
            // Length - 1 slots.
            if ((arrIntL.Length) > (arrBool.Length + 1))
            {
                arrBool = new bool[arrIntL.Length - 1];
            }
            Add2Gene0(arrIntL, specificity, alignment.SeqL, chr, Genes, feature, includeUncertainRead, ref arrBool);
            if (alignment.SeqR != null)
            {
                // The by-value overload leaves curGeneCluster unchanged, so the mate's lookup does
                // not move the cursor used for the next alignment.
                GetRoughGeneList(alignment.SeqR, curGeneCluster, chr, ref arrIntR);
                int i = 0, j = 0;
                // Merges two ascending, -1-terminated lists. For example, with left [3,5,7,-1] and
                // right [5,8,-1]: gene 3 gets false, gene 5 keeps its flag only if the right read
                // also fits, gene 7 gets false because the right list lacks it, and gene 8 is
                // ignored.
                switch (feature)
                {
                    case FeatureEnum.Cds:
                        while (arrIntL[i] != -1 && arrIntR[j] != -1)
                        {
                            if (arrIntL[i] == arrIntR[j])
                            {
                                // On bool values, &= evaluates both sides, so the right read is
                                // offered to this gene's graph even when the left read already
                                // failed. A gene without a protein graph gives false.
                                arrBool[i] &= Genes[chr.GeneIds[arrIntL[i]]].ProteinSpliceGraph != null && Genes[chr.GeneIds[arrIntL[i]]].ProteinSpliceGraph.Add(alignment.SeqR, specificity, includeUncertainRead);
                                i++; j++;
                            }
                            else if (arrIntL[i] < arrIntR[j])
                            {
                                arrBool[i] = false;
                                i++;
                            }
                            else
                                j++;

                        }
                        break;
                    case FeatureEnum.Exon:
                        while (arrIntL[i] != -1 && arrIntR[j] != -1)
                        {
                            if (arrIntL[i] == arrIntR[j])
                            {
                                arrBool[i] &= Genes[chr.GeneIds[arrIntL[i]]].TranscriptSpliceGraph.Add(alignment.SeqR, specificity, includeUncertainRead);
                                i++; j++;
                            }
                            else if (arrIntL[i] < arrIntR[j])
                            {
                                arrBool[i] = false;
                                i++;
                            }
                            else
                                j++;
                        }
                        break;
                }
                // Left-only genes that remain after the right list ends cannot hold both mates.
                while (arrIntL[i] != -1)
                {
                    arrBool[i] = false;
                    i++;
                }
            }
            // A second true flag means the read is ambiguous and nothing is counted; no true flag
            // also returns false.
            int index = 0; int retIndex = -1;
            while (arrIntL[index] != -1)
            {
                if (arrBool[index])
                {
                    if (retIndex != -1)
                        return false;
                    retIndex = index;
                }
                index++;
            }
            if (retIndex == -1) return false;
            Genes[chr.GeneIds[arrIntL[retIndex]]].Score[fileIndex]++;
            return true;
        }

        /// <summary>
        /// Sets arrBool[k] to whether the splice graph of gene roughGeneArr[k] accepts the read;
        /// for CDS, a gene with no protein graph gets false.
        /// </summary>
        private static void Add2Gene0(int[] roughGeneArr, StrandSpecificityEnum specificity, Record2 rec, Chromosome chr, Dictionary<string, Gene> genes, FeatureEnum feature, bool includeUncertainRead, ref bool[] arrBool)
        {
            int index = 0;
            switch (feature)
            {
                case FeatureEnum.Cds:
                    while (roughGeneArr[index] != -1)
                    {
                        arrBool[index] = genes[chr.GeneIds[roughGeneArr[index]]].ProteinSpliceGraph != null && genes[chr.GeneIds[roughGeneArr[index]]].ProteinSpliceGraph.Add(rec, specificity, includeUncertainRead);
                        index++;
                    }
                    break;
                case FeatureEnum.Exon:
                    while (roughGeneArr[index] != -1)
                    {
                        arrBool[index] = genes[chr.GeneIds[roughGeneArr[index]]].TranscriptSpliceGraph.Add(rec, specificity, includeUncertainRead);
                        index++;
                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the cluster index, so the caller's cursor is left untouched.
        /// </summary>
        static int GetRoughGeneList(Record2 record, int indexGenesCluster, Chromosome chr, ref int[] arr)
        {
            return GetRoughGeneList(record, ref indexGenesCluster, chr, ref arr);
        }

        /// <summary>
        /// Fills arr with the ascending indices of the current cluster's genes whose transcript
        /// span overlaps the read, writes -1 after them and returns the count. A gene spanning 100
        /// to 200 is listed for a read at 150 to 180 (100 &lt; 180 and 150 &lt; 200), but not for a
        /// read starting at 200.
        /// </summary>
        static int GetRoughGeneList(Record2 record, ref int indexGenesCluster, Chromosome chr, ref int[] arr)
        {
            // Clusters are skipped while the read starts after the end of the cluster's
            // IndexRightMax gene, and the cursor never moves back. Once every cluster is passed,
            // the list stays empty.
            int index = 0;
            // move cluster
            while (indexGenesCluster != chr.TranscriptsClusters.Length && record.Pos > chr.GeneTranscriptEnds[chr.TranscriptsClusters[indexGenesCluster].IndexRightMax])
                indexGenesCluster++;
            // fill genelist
            if (indexGenesCluster != chr.TranscriptsClusters.Length)
            {
                for (int index0 = chr.TranscriptsClusters[indexGenesCluster].From;
                     index0 < chr.TranscriptsClusters[indexGenesCluster].To;
                     index0++)
                {
                    if (chr.GeneTranscriptStarts[index0] < record.PosEnd && record.Pos < chr.GeneTranscriptEnds[index0])
                    {
                        arr[index] = index0;
                        index++;
                        // When full, arr grows to the cluster size plus one, which fits every gene
                        // of the cluster plus the -1 terminator.
                        if (index == arr.Length)
                        {
                            var arrNew = new int[chr.TranscriptsClusters[indexGenesCluster].To - chr.TranscriptsClusters[indexGenesCluster].From + 1];
                            Array.Copy(arr, 0, arrNew, 0, arr.Length);
                            arr = arrNew;
                        }
                    }
                }
            }
            Array.Sort(arr, 0, index);
            // arr needs at least one slot here even when nothing matched.
            arr[index] = -1;
            return index;
        }

        public void Dispose()
        {
            Chromosomes.Clear();
            Genes.Clear();
            Transcripts.Clear();
            Proteins.Clear();
        }
    }

    /// <summary>
    /// Accumulates the lines of the gene being read: transcript makers keyed by transcript_id and
    /// protein makers keyed by protein id. The string fields are scratch outputs for attribute
    /// lookups.
    /// </summary>
    class TmpGene
    {
        public GeneMaker GeneMaker;
        public Dictionary<string, TranscriptMaker> Transcripts = new Dictionary<string, TranscriptMaker>();
        public Dictionary<string, ProteinMaker> Proteins = new Dictionary<string, ProteinMaker>();
        private List<string> _tmpStringL;
        private List<string> _tmpString0;
        private string _tmpString;

        /// <summary>
        /// Requires a transcript_id. The first exon of a transcript creates its maker and takes
        /// biotype, name and tags from that line only. Each "tag" attribute value must be a known
        /// tag, or Tag throws.
        /// </summary>
        public void AddExon(GtfRecord rec)
        {
            if (!rec.Attributes.TryGetValue("transcript_id", out _tmpStringL))
            {
                throw new Exception("Exon line doesn'T contain 'transcript_id' key in attribute column");
            }
            _tmpString = _tmpStringL.First();
            if (!Transcripts.ContainsKey(_tmpString))
            {
                Transcripts.Add(_tmpString, new TranscriptMaker(_tmpString, GeneMaker.Id, rec.Attributes.TryGetValue("transcript_biotype", out _tmpStringL) ? new BioType(_tmpStringL.First()).Value : BioTypeEnum.Unknown, rec.Attributes.TryGetValue("transcript_name", out _tmpStringL) ? _tmpStringL.First() : ""));
                if (rec.Attributes.TryGetValue(nameof(Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes.Tag).ToLower(), out _tmpStringL))
                {
                    foreach (var v2 in _tmpStringL)
                    {
                        Transcripts[_tmpString].Tags.Add(new Tag(v2).Value);
                    }
                }
            }
            Transcripts[_tmpString].Exons.Add(new Exon(rec.Start, rec.End, rec.Attributes.TryGetValue("exon_id", out _tmpStringL) ? _tmpStringL.First() : ""));
        }

        public void AddCds(GtfRecord rec)
        {
            // The protein key is protein_id, falling back to transcript_id when protein_id is
            // absent. The maker's own TranscriptId always comes from transcript_id.
            if (rec.Attributes.TryGetValue("protein_id", out _tmpStringL) || rec.Attributes.TryGetValue("transcript_id", out _tmpStringL))
            {
                _tmpString = _tmpStringL.First();
                if (!Proteins.ContainsKey(_tmpString))
                {
                    Proteins.Add(_tmpString, new ProteinMaker(_tmpString, rec.Attributes.TryGetValue("transcript_id", out _tmpString0) ? _tmpString0.First() : ""));
                }
                Proteins[_tmpString].Cdss.Add(new Cds(rec.Start,
                    rec.End,
                    rec.Frame,
                    rec.Attributes.TryGetValue("ccds_id",
                        out _tmpStringL)
                        ? _tmpStringL.First()
                        : ""));
            }
            else
            {
                throw new Exception("CDS line doesn'T contain 'protein_id' or 'transcript_id' key in attribute column");
            }
        }

        /// <summary>
        /// Installs fresh dictionaries instead of clearing the old ones, so the new gene starts
        /// with nothing carried over.
        /// </summary>
        public void Clear(GeneMaker tmp)
        {
            GeneMaker = tmp;
            Transcripts = new Dictionary<string, TranscriptMaker>();
            Proteins = new Dictionary<string, ProteinMaker>();
        }
    }
}
