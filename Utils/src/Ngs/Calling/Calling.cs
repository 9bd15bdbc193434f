/*
 * Builds per-position read pileups from BAM files, merges them into multi-sample position files,
 * and calls and annotates variants from those files. Extract walks alignments in order, counts
 * bases, inserts and deletions per reference position through the AddRead helpers, and streams
 * sorted position records into a BGZF file. While doing so it fills each chromosome's offset and
 * record count for the companion ".ind" index, which is therefore written only after the position
 * file is complete. Merge combines two position files at a time, widening each record's sample
 * bitmask and appending payloads, until one file holds every sample. Annotate reads that file
 * chromosome by chromosome through the index, keeps positions that pass the depth filters, and
 * labels each variant against the transcripts of the cluster covering it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Utils.Ngs.Alignment;
using Utils.Parser.Bgzf;
using Utils.Parser.Dna;
using Utils.Parser.FastA;
using Utils.Parser.GenomeRange.FeatureFormat;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;
using Utils.Parser.Ngs;
using Utils.Parser.Ngs.Positions;
using Utils.Parser.Ngs.Sam;
using TagEnum = Utils.Parser.GenomeRange.FeatureFormat.EnsembleAttributes.TagEnum;

namespace Utils.Ngs.Calling
{
    public static class Calling
    {
        /// <summary>
        /// Entry point that loads AnnotateParams from an XML file, skipping whitespace nodes, and
        /// runs the annotation with them.
        /// </summary>
        public static void Annotate(string paramFile)
        {
            var param = new AnnotateParams();
            param.ReadXml(XmlReader.Create(paramFile, new XmlReaderSettings { IgnoreWhitespace = true }));
            Annotate(param);
        }

        public static void Annotate(AnnotateParams parameters)
        {
            // The genome is converted once into a binary cache in TmpFolder, named after the FASTA
            // file; an existing cache is reused as is, so a changed FASTA with the same name is
            // not reconverted.
            var genomeBin = Path.Combine(parameters.TmpFolder, Path.GetFileNameWithoutExtension(parameters.GenomeFasta) + ".bin");
            if (!File.Exists(genomeBin))
                using (var sr = new StreamReader(new FileStream(parameters.GenomeFasta, FileMode.Open, FileAccess.Read)))
                    using (var bw = new BinaryWriter(new FileStream(genomeBin, FileMode.Create, FileAccess.Write)))
                        FastaBinary.FastaBinaryMaker(sr, bw, Utils.Parser.Dna.Set.DnaN);

            GenomeBioMap annotation;
            // The GTF annotation is read in full into a GenomeBioMap before any position is
            // processed.
            using (var fs = new FileStream(parameters.GenomeAnnotation, FileMode.Open, FileAccess.Read, FileShare.Read))
                annotation = new GenomeBioMap(new Gtf().GetIEnumerable(fs));

            ChrInfos chrs;
            // The ".ind" index gives, per chromosome, the compressed offset of its first record
            // and its record count; Annotate relies on both to seek and to know how many records
            // to read.
            using (var sr = new StreamReader(new FileStream(parameters.File + ".ind", FileMode.Open, FileAccess.Read)))
                chrs = new ChrInfos(sr);

            using (var positionBgzf = new BgzfStream(new FileStream(parameters.File, FileMode.Open, FileAccess.Read), CompressionMode.Decompress))
                using (var positionBr = new BinaryReader(positionBgzf, Encoding.UTF8))
                {
                    string[] fileNames;
                    // The header holds one name per sample; its length later sets how many samples
                    // each PositionRecord is read with.
                    PositionFileUtils.ReadHeader(positionBr, out fileNames);
                    using (var proteinFastaOut = new StreamWriter(new FileStream(parameters.ProteinsOut, FileMode.Create, FileAccess.Write)))
                        using (var variantsOut = new StreamWriter(new FileStream(parameters.VariantsOut, FileMode.Create, FileAccess.Write)))
                            using (var transcriptsOut = new StreamWriter(new FileStream(parameters.TranscriptsOut, FileMode.Create, FileAccess.Write)))
                                using (var br = new BinaryReader(new FileStream(genomeBin, FileMode.Open, FileAccess.Read)))
                                    {
                                        var fasta = new FastaBinary(br);
                                        // The binary genome is opened for reading only after any
                                        // conversion above has closed its writer.
                                        Annotate(fileNames, positionBgzf, positionBr, chrs, annotation, fasta, proteinFastaOut, transcriptsOut, variantsOut,
                            parameters.MinTotalDepth, parameters.MinAltDepth, parameters.MinAltFrequency);
                        }
                }
        }

        /// <summary>
        /// Streams the position records of each indexed chromosome, calls variants at each position
        /// and labels them. Transcript clusters of a chromosome are handled in order: the current
        /// cluster's transcripts and proteins are built by AnnotateCluster, variants falling inside
        /// it are collected in annotatedVars, and once a callable position lies past the cluster's
        /// right end everything collected is written by WriteCluster and the next cluster is
        /// loaded. Variants outside every cluster are written at once as intergenic. The shared
        /// counter rec numbers variant ids in the order rows are written.
        /// </summary>
        public static void Annotate(string[] fileNames, BgzfStream positionBgzf, BinaryReader positionBr, ChrInfos chrs, GenomeBioMap map, FastaBinary fasta, StreamWriter proteinFastaOut,
            StreamWriter transcriptsOut, StreamWriter variantsOut, int minTotalDepth, int minAltDepth, double minAltFrequency)
        {
            // n indexes the current transcript cluster of the chromosome; rec keeps counting
            // across chromosomes so ids stay unique in the whole output.
            int rec = 0, n;
            Utils.Parser.Dna.BitArrayX seq;
            Chromosome chr = default(Chromosome);
            var vars = new List<Variant>();
            var annotatedVars = new List<Variant>();
            var transcripts = new List<CodingSequenceContainer>();
            var proteins = new List<ProteinCodingSequenceContainer>();
            variantsOut.WriteLine(Variant.ToHeader(fileNames));

            foreach (var chrInfo in chrs.Chrs)
            {
                n = 0;
                // A chromosome is processed only if it exists both in the genome and in the
                // annotation; otherwise all its records are skipped and nothing is written for it.
                if ((seq = fasta[chrInfo.ChrName]) != null)
                    if (map.Chromosomes.TryGetValue(chrInfo.ChrName, out chr))
                    {
                        // Loads the first cluster up front so the loop below always has a current
                        // cluster while n is below the cluster count.
                        if (chr.TranscriptsClusters.Length != 0)
                            AnnotateCluster(transcripts, proteins, seq, map, chr, chr.TranscriptsClusters[0]);
                        // Positions the decompressing stream at this chromosome's first record;
                        // exactly chrInfo.Count records are then read from there.
                        positionBgzf.Seek(new Offset(chrInfo.Offset));
                        for (var i = 0; i != chrInfo.Count; i++)
                        {
                            var pr = new PositionRecord(positionBr, br => new SpileupPosition(br), fileNames.Length);

                            // IsCallable refills vars with this position's variants; positions
                            // without a variant are skipped before cluster handling, so clusters
                            // advance only on callable positions.
                            if (!IsCallable(pr, vars, seq, pr.Coordinate, chrInfo.ChrName, minTotalDepth, minAltDepth, minAltFrequency))
                                continue;
                            // Flushes every cluster that ends before this position; several
                            // clusters can be passed at once when callable positions are sparse.
                            // Example: clusters ending at 500 and 900 and a variant at 1200 write
                            // both and load the third.
                            while (n != chr.TranscriptsClusters.Length && pr.Coordinate > chr.GeneTranscriptEnds[chr.TranscriptsClusters[n].IndexRightMax])
                            {
                                WriteCluster(variantsOut, proteinFastaOut, transcriptsOut, annotatedVars, transcripts, proteins, ref rec);
                                if (++n != chr.TranscriptsClusters.Length) AnnotateCluster(transcripts, proteins, seq, map, chr, chr.TranscriptsClusters[n]);
                            }

                            // Either all clusters are used up or the position lies before the
                            // current cluster's first gene start, so its variants get an id and an
                            // intergenic label and are written immediately.
                            if (n == chr.TranscriptsClusters.Length || pr.Coordinate < chr.GeneTranscriptStarts[chr.TranscriptsClusters[n].From])
                            {
                                foreach (var v in vars)
                                {
                                    v.Id.Append(string.Format("r{0}", rec++));
                                    v.Variants.Add(new Variant5(VariantClass.Intergenic, null));

                                    variantsOut.WriteLine(v.ToString());
                                }
                                continue;
                            }

                            // Variants inside the cluster wait in annotatedVars so they are
                            // written, and given ids, together with the cluster's transcripts.
                            annotatedVars.AddRange(vars);

                            // Each protein-coding transcript whose exon span holds the position
                            // gets a labelled entry on the variant and a matching entry in its own
                            // variant list; None results add nothing.
                            foreach (var p in proteins)
                                if (p.ExonStart <= pr.Coordinate && pr.Coordinate < p.ExonEnd)
                                    foreach (var v in vars)
                                    {
                                        var proteinVariant = AnnotateProteinCodingMutation(v, p);
                                        if (proteinVariant.VarClass == VariantClass.None) continue;
                                        v.Variants.Add(new Variant5(proteinVariant.VarClass, new Variant0(p.Transcript.GeneId, p.Transcript.TranscriptId,
                                            new Variant6(p.Transcript.ProteinId, proteinVariant.Variant))));
                                        p.Transcript.Variants.Add(new Variant4(v.Id, v.VarType, proteinVariant));
                                    }

                            // Non-coding transcripts are labelled the same way, but without a
                            // protein-level change.
                            foreach (var t in transcripts)
                                if (t.ExonStart <= pr.Coordinate && pr.Coordinate < t.ExonEnd)
                                    foreach (var v in vars)
                                    {
                                        var varClass = AnnotateCodingMutation(v, t);
                                        if (varClass == VariantClass.None) continue;
                                        v.Variants.Add(new Variant5(varClass, new Variant0(t.Transcript.GeneId, t.Transcript.TranscriptId, null)));
                                        t.Transcript.Variants.Add(new Variant4(v.Id, v.VarType, new Variant1(varClass, null)));
                                    }
                        }

                        // Writes the cluster that was still open when the chromosome's records ran
                        // out.
                        if (n != chr.TranscriptsClusters.Length)
                            WriteCluster(variantsOut, proteinFastaOut, transcriptsOut, annotatedVars, transcripts, proteins, ref rec);
                    }
            }
        }

        /// <summary>
        /// Writes one finished cluster and empties the three lists, which AnnotateCluster expects
        /// to be empty before it adds the next cluster. Variants receive their "r" ids here in list
        /// order, continuing the shared rec counter. Each protein goes to the protein FASTA and its
        /// transcript to the transcript output, followed by the non-coding transcripts.
        /// </summary>
        static void WriteCluster(StreamWriter variantStreamWriter, StreamWriter proteinsStreamWriter, StreamWriter transcriptsStreamWriter,
            List<Variant> variants, List<CodingSequenceContainer> transcripts,
            List<ProteinCodingSequenceContainer> proteins, ref int rec)
        {
            foreach (var v in variants)
            {
                v.Id.Append(string.Format("r{0}", rec++));
                variantStreamWriter.WriteLine(v.ToString());
            }

            // Clearing drops only the list's references; the written variants themselves are left
            // unchanged.
            variants.Clear();

            foreach (var p in proteins)
            {
                p.ToString(proteinsStreamWriter);
                transcriptsStreamWriter.WriteLine(p.Transcript.ToString());
            }

            proteins.Clear();

            foreach (var p in transcripts)
                transcriptsStreamWriter.WriteLine(p.Transcript.ToString());

            transcripts.Clear();
        }

        /// <summary>
        /// Fills the lists with one container per usable transcript of the genes from
        /// transcriptCluster.From up to, but not including, To. Genes are looked up through the
        /// chromosome's GeneIds, and each gene's reference sequence is cut out once and shared by
        /// all its transcripts.
        /// </summary>
        static void AnnotateCluster(List<CodingSequenceContainer> transcripts, List<ProteinCodingSequenceContainer> proteins, Utils.Parser.Dna.BitArrayX chrSeq, GenomeBioMap annotation, Chromosome chr, Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap.Cluster transcriptCluster)
        {
            for (var n = transcriptCluster.From; n < transcriptCluster.To; n++)
            {
                var geneId = chr.GeneIds[n];
                var gene = annotation.Genes[geneId];
                // The slice starts at the gene's TranscriptStart and has length TranscriptEnd -
                // TranscriptStart, so containers receive TranscriptStart to map genomic positions
                // into this slice.
                var geneSeq = chrSeq[gene.TranscriptStart, gene.TranscriptEnd - gene.TranscriptStart].ToArray();
                foreach (var transcriptId in gene.TranscriptIds)
                {
                    var transcript = annotation.Transcripts[transcriptId];
                    var include = true;
                    // Any transcript tagged with one of the four incomplete-end tags is dropped;
                    // the first such tag ends the scan.
                    foreach (var tag in transcript.Tags)
                    {
                        switch (tag)
                        {
                            case TagEnum.CdsEndNf:
                            case TagEnum.CdsStartNf:
                            case TagEnum.MRnaEndNf:
                            case TagEnum.MRnaStartNf:
                                include = false;
                                break;
                        }
                        if (!include) break;
                    }

                    if (!include) continue;

                    // A transcript with protein ids yields one protein-coding container per
                    // protein, each with that protein's Start and End; one without proteins
                    // becomes a plain container with an empty protein id.
                    if (transcript.ProteinIds.Length != 0)
                    {
                        foreach (var proteinId in transcript.ProteinIds)
                        {
                            var protein = annotation.Proteins[proteinId];
                            proteins.Add(new ProteinCodingSequenceContainer(new Transcript0(transcriptId, proteinId, geneId,
                                gene.Name, gene.GeneSource, gene.Orientation, gene.BioType, transcript.BioType, transcript.Tags),
                                geneSeq, transcript.Exons, protein.Start, protein.End, gene.TranscriptStart));
                        }
                    }
                    else transcripts.Add(new CodingSequenceContainer(new Transcript0(transcriptId, "", geneId, gene.Name, gene.GeneSource, gene.Orientation,
                        gene.BioType, transcript.BioType, transcript.Tags), geneSeq, transcript.Exons, gene.TranscriptStart));
                }
            }
        }

        /// <summary>
        /// Decides whether a position carries at least one variant and, if so, fills vs with them.
        /// Counts from all samples are gathered per base, inserted sequence and deletion length;
        /// samples whose base depth reaches minTotalDepth qualify, and a candidate allele is kept
        /// when any single qualifying sample has at least minAltDepth reads for it and an allele
        /// fraction of at least minAltFreq. The count arrays stored on each variant still cover all
        /// samples. Returns false for an 'N' reference base or when no sample qualifies, and in
        /// those cases vs is left untouched.
        /// </summary>
        static bool IsCallable(PositionRecord ps, List<Variant> vs, BitArrayX chrSeq, int position, string chrName, int minTotalDepth, int minAltDepth, double minAltFreq)
        {
            var rc = chrSeq[position];
            if (rc== 'N') return false;
            var isCallable = false;
            ushort[] fs;
            // Index q of every per-sample array matches the sample's index in MultiPosition;
            // samples with no data at this position stay at zero.
            var totalDepth = new int[ps.MultiPosition.Length];
            // Per-sample counts of each single base, inserted sequence and deletion length. Only
            // the base counts add to totalDepth.
            var baseCounts = new Dictionary<char, ushort[]>();
            var insertCounts = new Dictionary<string, ushort[]>();
            var deletionCounts = new Dictionary<ushort, ushort[]>();
            for (var q = 0; q < ps.MultiPosition.Length; q++)
            {
                var p = ps.MultiPosition[q];
                if (p == null) continue;
                Element<char>[] snps;
                Element<string>[] inserts;
                Element<ushort>[] deletes;
                p.Get(out snps, out inserts, out deletes);
                foreach (var c in snps)
                {
                    if (!baseCounts.TryGetValue(c.Value, out fs))
                    {
                        fs = new ushort[ps.MultiPosition.Length];
                        baseCounts.Add(c.Value, fs);
                    }
                    totalDepth[q] += c.Count;
                    fs[q] = c.Count;
                }

                foreach (var c in inserts)
                {
                    if (!insertCounts.TryGetValue(c.Value, out fs))
                    {
                        fs = new ushort[ps.MultiPosition.Length];
                        insertCounts.Add(c.Value, fs);
                    }
                    fs[q] = c.Count;
                }

                foreach (var c in deletes)
                {
                    if (!deletionCounts.TryGetValue(c.Value, out fs))
                    {
                        fs = new ushort[ps.MultiPosition.Length];
                        deletionCounts.Add(c.Value, fs);
                    }
                    fs[q] = c.Count;
                }
            }

            // Example: depths {25, 8} with minTotalDepth 10 leave only sample 0 qualifying, so
            // only its counts can trigger a call.
            var qualifyingSamples = new List<int>();
            for (var i = 0; i < totalDepth.Length; i++)
                if (totalDepth[i] >= minTotalDepth)
                    qualifyingSamples.Add(i);

            if (qualifyingSamples.Count == 0) return false;

            // vs is cleared only here, after at least one sample qualifies; the caller skips the
            // position whenever false is returned, so leftover entries are never used.
            vs.Clear();

            // Reference counts per sample go into every SNP variant; when no read showed the
            // reference base, an all-zero array is used.
            if (!baseCounts.TryGetValue(rc, out fs)) fs = new ushort[ps.MultiPosition.Length];

            foreach (var ins in baseCounts)
            {
                if (ins.Key == rc) continue;
                foreach (var i in qualifyingSamples)
                {
                    // The negated comparison also rejects NaN, which a zero depth with
                    // minTotalDepth 0 would produce. Example: 5 alt reads of depth 20 with
                    // minAltDepth 3 and minAltFreq 0.2 give 0.25 and pass.
                    if (ins.Value[i] < minAltDepth || !((double)ins.Value[i] / totalDepth[i] >= minAltFreq)) continue;
                    // One variant per alternative base is enough, so the first qualifying sample
                    // ends the sample loop.
                    vs.Add(new Variant(new StringBuilder(), chrName, position, rc.ToString(), ins.Key.ToString(), VariantType.Snp, new List<Variant5>(), fs, ins.Value));
                    isCallable = true;
                    break;
                }
            }

            foreach (var dlt in insertCounts)
            {
                foreach (var i in qualifyingSamples)
                {
                    if (dlt.Value[i] < minAltDepth || !((double)dlt.Value[i] / totalDepth[i] >= minAltFreq)) continue;
                    // For indels the non-alt count per sample is taken as the base depth minus the
                    // indel count.
                    var dltPins = new ushort[ps.MultiPosition.Length];
                    for (var j = 0; j < ps.MultiPosition.Length; j++)
                        dltPins[j] = (ushort)(totalDepth[j] - dlt.Value[j]);
                    // An insertion keeps the reference base as Ref and the inserted sequence as
                    // Alt, as counted at this position.
                    vs.Add(new Variant(new StringBuilder(), chrName, position, rc.ToString(), dlt.Key, VariantType.Ins, new List<Variant5>(), dltPins, dlt.Value));
                    isCallable = true;
                    break;
                }
            }

            foreach (var dlt in deletionCounts)
            {
                foreach (var i in qualifyingSamples)
                {
                    if (dlt.Value[i] < minAltDepth || !((double)dlt.Value[i] / totalDepth[i] >= minAltFreq)) continue;
                    var dltPins = new ushort[ps.MultiPosition.Length];
                    for (var j = 0; j < ps.MultiPosition.Length; j++)
                        dltPins[j] = (ushort)(totalDepth[j] - dlt.Value[j]);
                    // A deletion is written with the reference base as anchor: Ref is that base
                    // followed by the next dlt.Key reference bases and Alt is the base alone.
                    // Example: reference 'A' and deletion length 2 over "CG" give Ref "ACG" and
                    // Alt "A".
                    var s = new char[dlt.Key + 1];
                    s[0] = rc;
                    var k = 1;
                    foreach (var c in chrSeq[position + 1, dlt.Key])
                        s[k++] = c;

                    vs.Add(new Variant(new StringBuilder(), chrName, position, new string(s), rc.ToString(), VariantType.Del, new List<Variant5>(), dltPins, dlt.Value));
                    isCallable = true;
                    break;
                }
            }
            return isCallable;
        }

        /// <summary>
        /// Labels a variant against a non-coding transcript by finding the first exon whose End is
        /// not below the position. Example with exons 100-200 and 300-400: position 150 is RNA, 298
        /// is Flank3, 202 is Flank5 and 250 is Intron. Strand is not taken into account here.
        /// </summary>
        static VariantClass AnnotateCodingMutation(Variant v, CodingSequenceContainer p)
        {
            int i = 0;
            while (i != p.Exons.Length && p.Exons[i].End < v.Pos) i++;

            // No exon ends at or after the position, so the variant lies past the transcript and
            // gets no label.
            if (i == p.Exons.Length) return VariantClass.None;
            if (p.Exons[i].Start <= v.Pos) return VariantClass.RNA;
            // Positions one or two bases before the found exon are Flank3; Flank5 is checked only
            // when a previous exon exists.
            if (p.Exons[i].Start - v.Pos < 3) return VariantClass.Flank3;
            if (i != 0 && v.Pos - p.Exons[i - 1].End < 3) return VariantClass.Flank5;
            return VariantClass.Intron;
        }

        /// <summary>
        /// Locates the exon reaching the variant and sums the gaps between consecutive exons that
        /// start after CdsStart, so the type-specific helpers can turn a genomic position into a
        /// CDS offset as position - CdsStart - gaps. The exon search has no bound; it relies on the
        /// caller passing only variants with ExonStart &lt;= Pos &lt; ExonEnd.
        /// </summary>
        static Variant1 AnnotateProteinCodingMutation(Variant v, ProteinCodingSequenceContainer p)
        {
            int i = 0;
            uint j = 0;
            for (; p.Exons[i].End < v.Pos; i++)
                if (p.Exons[i].Start>p.CdsStart)
                    j += p.Exons[i].Start - p.Exons[i - 1].End;

            // The gap before the exon holding the position is added as well, so an exon-internal
            // variant has every preceding intron after the CDS start subtracted.
            if (p.Exons[i].Start > p.CdsStart)
                j += p.Exons[i].Start - p.Exons[i - 1].End;
            switch (v.VarType)
            {
                case VariantType.Snp:
                    return SnpAnnotation(v, p, i, j);
                case VariantType.Del:
                    return DelAnnotation(v, p, i, j);
                case VariantType.Ins:
                    return InsAnnotation(v, p, i, j);
            }
            // Reached only for a variant type other than SNP, deletion or insertion.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Labels a SNP against a protein-coding transcript, with exonCount the exon found by the
        /// caller and intronSumLen the intron length to subtract. On the forward strand, positions
        /// before that exon are flanks or intron, then 5' UTR, stop site, 3' UTR or a codon change
        /// are tested in genomic order; on the reverse strand the same tests run with the flank,
        /// UTR and start/stop names swapped. Codon changes are found by translating the reference
        /// codon and the codon with the alt base put in.
        /// </summary>
        static Variant1 SnpAnnotation(Variant v, ProteinCodingSequenceContainer p, int exonCount, uint intronSumLen)
        {
            if (p.Transcript.Orient)
            {
                if (v.Pos < p.Exons[exonCount].Start)
                {
                    if (p.Exons[exonCount].Start - v.Pos < 3)
                        return new Variant1(VariantClass.Flank3, null);
                    if (exonCount != 0 && v.Pos - p.Exons[exonCount - 1].End < 3)
                        return new Variant1(VariantClass.Flank5, null);
                    return new Variant1(VariantClass.Intron, null);
                }
                // For forward-strand transcripts the three bases from CdsEnd up to CdsEnd + 2
                // count as the stop site and anything later as 3' UTR.
                if (p.CdsStart > v.Pos)
                    return new Variant1(VariantClass.UTR5, null);
                if (v.Pos >= p.CdsEnd + 3)
                    return new Variant1(VariantClass.UTR3, null);
                if (v.Pos >= p.CdsEnd)
                    return new Variant1(VariantClass.TranslationStopSite, null);
                // k is the offset in the spliced CDS sequence. Example: k = 7 selects the codon
                // starting at offset 6, replaces its second base and reports amino acid index 2.
                var k = (int)(v.Pos - p.CdsStart - intronSumLen);
                var codon = new char[3];
                var j = k / 3 * 3;
                Array.Copy(p.CdsSequence, j, codon, 0, 3);
                var x = Aa.Codon2Aa[new string(codon)];
                codon[k % 3] = v.Alt[0];
                var y = Aa.Codon2Aa[new string(codon)];
                // Any change inside the first codon is reported as a start-site change at amino
                // acid 0, even when the amino acid stays the same.
                if (k < 3)
                    return new Variant1(VariantClass.TranslationStartSite, new Variant2(0, x.ToString(), y.ToString()));
                else if (x != y)
                {
                    // A change to '*' is NonSense; any other amino acid change is NonSynonymous.
                    if (y == '*')
                        return new Variant1(VariantClass.NonSense, new Variant2(k / 3, x.ToString(), y.ToString()));
                    else
                        return new Variant1(VariantClass.NonSynonymous, new Variant2(k / 3, x.ToString(), y.ToString()));
                }
                else return new Variant1(VariantClass.Synonymous, null);
            }

            // Reverse-strand transcripts: a position just before an exon in genomic order lies at
            // its 5' side in transcript order, hence Flank5 here.
            if (v.Pos < p.Exons[exonCount].Start)
            {
                if (p.Exons[exonCount].Start - v.Pos < 3)
                    return new Variant1(VariantClass.Flank5, null);
                if (exonCount != 0 && v.Pos - p.Exons[exonCount - 1].End < 3)
                    return new Variant1(VariantClass.Flank3, null);
                return new Variant1(VariantClass.Intron, null);
            }
            // Below CdsStart in genomic order is the 3' end of a reverse-strand transcript; up to
            // three bases below it are the stop site, more is UTR3.
            if (p.CdsStart - v.Pos > 3)
                return new Variant1(VariantClass.UTR3, null);
            if (p.CdsStart > v.Pos)
                return new Variant1(VariantClass.TranslationStopSite, null);
            if (v.Pos >= p.CdsEnd)
                return new Variant1(VariantClass.UTR5, null);
            // The codon is taken from the CDS sequence in genomic order with the alt base put in
            // unchanged, and translated with the reverse-complement codon table.
            var k1 = (int)(v.Pos - p.CdsStart - intronSumLen);
            var codon1 = new char[3];
            var j1 = k1 / 3 * 3;
            Array.Copy(p.CdsSequence, j1, codon1, 0, 3);
            var x1 = Aa.Codon2AaRevComp[new string(codon1)];
            codon1[k1 % 3] = v.Alt[0];
            var y1 = Aa.Codon2AaRevComp[new string(codon1)];
            // On the reverse strand the last three CDS bases form the start codon, and amino acids
            // are counted from the CDS end. Example: length 300 and k = 290 give index (300 - 290
            // - 1) / 3 = 3.
            if (k1 >= p.CdsSequence.Length - 3)
                return new Variant1(VariantClass.TranslationStartSite, new Variant2(0, x1.ToString(), y1.ToString()));
            else if (x1 != y1)
                if (y1 == '*')
                    return new Variant1(VariantClass.NonSense, new Variant2((p.CdsSequence.Length - k1 - 1) / 3, x1.ToString(), y1.ToString()));
                else
                    return new Variant1(VariantClass.NonSynonymous, new Variant2((p.CdsSequence.Length - k1 - 1) / 3, x1.ToString(), y1.ToString()));
            else return new Variant1(VariantClass.Synonymous, null);
        }

        /// <summary>
        /// Labels a deletion on a forward-strand protein-coding transcript by where its reference
        /// span lies relative to the found exon and the CDS.
        /// </summary>
        static Variant1 DelAnnotation(Variant v, ProteinCodingSequenceContainer p, int exonCount, uint intronSumLen)
        {
            if (p.Transcript.Orient)
            {
                // k is the distance from the deletion's anchor position to the found exon's start;
                // above 1, the anchor lies in the intron before that exon.
                var k = (int)(p.Exons[exonCount].Start - v.Pos);
                if (k > 1)
                {
                    // The deletion then counts as Flank3 when its Ref span ends less than two
                    // bases before the exon start.
                    if (k - v.Ref.Length < 2)
                        return new Variant1(VariantClass.Flank3, null);
                    if (exonCount != 0 && v.Pos - p.Exons[exonCount - 1].End == 1)
                        return new Variant1(VariantClass.Flank5, null);
                    return new Variant1(VariantClass.Intron, null);
                }
                // A deletion running more than one base past the exon end is labelled Flank5.
                if (p.Exons[exonCount].End - v.Pos - v.Ref.Length < -1)
                {
                    return new Variant1(VariantClass.Flank5, null);
                }

                // A deletion whose Ref span ends at or before CdsStart lies in the 5' UTR.
                if (p.CdsStart - v.Pos - v.Ref.Length >= 0)
                {
                    return new Variant1(VariantClass.UTR5, null);
                }

                if (v.Pos > p.CdsEnd + 3)
                {
                    return new Variant1(VariantClass.UTR3, null);
                }

                return new Variant1(VariantClass.Synonymous, null);
            }
            return new Variant1(VariantClass.Synonymous, null);
        }

        static Variant1 InsAnnotation(Variant v, ProteinCodingSequenceContainer p, int exonCount, uint intronSumLen)
        {
            return new Variant1(VariantClass.Synonymous, null);
        }

        /// <summary>
        /// Writes one FASTA record: a header of name and mut separated by a tab, then the sequence
        /// in lines of at most 60 characters. Example: 130 characters give lines of 60, 60 and 10;
        /// 120 give two full lines and no empty third line. An empty sequence writes one empty
        /// line.
        /// </summary>
        public static void Write(StreamWriter s, string name, string mut, char[] seq)
        {
            s.WriteLine(">" + name + "\t" + mut);

            int i = 0;
            while (seq.Length - i > 60)
            {
                s.WriteLine(seq, i, 60);
                i += 60;
            }
            s.WriteLine(seq, i, seq.Length - i);
        }

        /// <summary>
        /// Entry point that loads ExtractParams from an XML file, skipping whitespace nodes, and
        /// runs the extraction.
        /// </summary>
        public static void Extract(string paramFile)
        {
            var param = new ExtractParams();
            param.ReadXml(XmlReader.Create(paramFile, new XmlReaderSettings { IgnoreWhitespace = true }));
            Extract(param);
        }

        /// <summary>
        /// Converts each input BAM into its own position file and writes an XML summary of read
        /// counts. Each file gets its own ExtractSummary slot before work starts, and each worker
        /// writes only to its own slot.
        /// </summary>
        public static void Extract(ExtractParams parameters)
        {
            var aggs = new ExtractSummaries();
            aggs.Summaries=new ExtractSummary[parameters.FilesIn.Length];
            for (var i = 0; i < parameters.FilesIn.Length; i++)
                aggs.Summaries[i] = new ExtractSummary { File = parameters.FilesIn[i] };

            // Work is spread over parameters.Threads workers by file index, so FilesIn and
            // FilesOut must line up index by index.
            var td = new BaseLibS.Util.ThreadDistributor(parameters.Threads, parameters.FilesIn.Length,
                i => Extract(parameters.FilesIn[i], parameters.FilesOut[i], parameters.MinBaseQuality, parameters.MinAlignmentQuality, parameters.ParseAsSingleEndReads, aggs.Summaries[i]));
            td.Start();

            // The summary is written after td.Start returns, with one entry per input file in
            // input order.
            using (var xtw = new XmlTextWriter(parameters.SummaryOut, Encoding.UTF8) { Formatting = Formatting.Indented, Indentation = 4 })
            {
                xtw.WriteStartDocument();
                aggs.WriteXml(xtw);
                xtw.WriteEndDocument();
            }
        }

        /// <summary>
        /// Turns the BAM reference id map into an array indexed by reference id. Example: ids {0,
        /// 2} give an array of length 3 whose slot 1 stays null; an empty map gives length 1
        /// because 0 is included in the maximum.
        /// </summary>
        static string[] GetChrNames(Dictionary<int, string> id2RefName)
        {
            var chrs = new string[id2RefName.Keys.Concat(new int[] { 0 }).Max() + 1];
            foreach (var kv in id2RefName)
                chrs[kv.Key] = kv.Value;
            return chrs;
        }

        /// <summary>
        /// Writes one position file for a single BAM plus its ".ind" index. The chrs array, one
        /// entry per reference id, is passed into the enumerating Extract, which fills each entry's
        /// offset and record count while PositionFileUtils.Write consumes the records. The index is
        /// written only after the BGZF writer is disposed, when those values are final.
        /// </summary>
        static void Extract(string fileIn, string fileOut, byte minBaseQuality, byte minAlignmentQuality, bool parseAsSingleEndReads, ExtractSummary es)
        {
            ChrInfo[] chrs;
            using (var bam = new Bam(new BgzfStream(new FileStream(fileIn, FileMode.Open, FileAccess.Read), CompressionMode.Decompress)))
            using (var bgzfOut = new BgzfStream(new FileStream(fileOut, FileMode.Create, FileAccess.Write), CompressionMode.Compress, CompressionLevel.Fastest))
            using (var bw = new BinaryWriter(bgzfOut, Encoding.UTF8))
            {
                var names = GetChrNames(bam.Head.Id2RefName);
                chrs = new ChrInfo[names.Length];
                for (var i = 0; i < chrs.Length; i++)
                    chrs[i] = new ChrInfo(names[i], 0, 0);

                // The sample list holds just this BAM's file name without extension; the
                // single-end path treats every alignment alone, the paired path handles mates
                // together.
                PositionFileUtils.Write(bw, new string[] { Path.GetFileNameWithoutExtension(fileIn) },
                    parseAsSingleEndReads
                    ? Extract(bam.GetAlignmentSe(br => new Record1(br), false), es, new SpileupPositions(), minBaseQuality, minAlignmentQuality, chrs, () => bgzfOut.Offset.Compact)
                    : Extract(bam.GetAlignment(br => new Record1(br), false), es, new SpileupPositions(), minBaseQuality, minAlignmentQuality, chrs, () => bgzfOut.Offset.Compact));
            }

            using (var s = new StreamWriter(new FileStream(fileOut + ".ind", FileMode.Create, FileAccess.Write)))
                new ChrInfos(chrs).Write(s);
        }

        /// <summary>
        /// Turns alignments into position records, one per reference position with accepted data,
        /// in coordinate order within each chromosome. Alignments are expected grouped by reference
        /// and sorted by start, since positions before the current read's start are written out as
        /// final. Unmapped reads (RefId -1) are skipped; every other read counts in AllReads, but
        /// only reads at or above minAlignmentQuality are added and counted in AcceptedReads. As a
        /// lazy iterator it runs only while the caller enumerates, and getOffset is read just
        /// before a chromosome's first record is produced.
        /// </summary>
        public static IEnumerable<PositionRecord> Extract(IEnumerable<Record1> alignments, ExtractSummary es, IPositions ps,
            byte minBaseQuality, byte minAlignmentQuality, ChrInfo[] chrs, Func<long> getOffset)
        {
            var ie = alignments.GetEnumerator();
            // An empty input yields nothing and leaves every ChrInfo at offset 0 and count 0.
            if (!ie.MoveNext()) yield break;
            var prevPos = ie.Current.Pos;
            var prevRefNameId = ie.Current.RefId;
            var curChr = chrs[ie.Current.RefId];
            curChr.Offset= getOffset();
            do
            {
                // continue in a do-while jumps to MoveNext, so a skipped read still advances the
                // enumerator.
                if (ie.Current.RefId == -1) continue;
                es.AllReads++;
                // On a new reference all pending positions of the old one are emitted in position
                // order and cleared; the new chromosome's offset is read after the consumer has
                // written those records.
                if (ie.Current.RefId != prevRefNameId)
                {
                    foreach (var p in ps.OrderBy(x => x.Key))
                    {
                        curChr.Count++;
                        yield return new PositionRecord(prevRefNameId, p.Key, p.Value);
                    }

                    ps.Clear();
                    prevPos = ie.Current.Pos;  
                    prevRefNameId = ie.Current.RefId;
                    curChr = chrs[ie.Current.RefId];
                    curChr.Offset = getOffset();
                }
                else
                    while (prevPos < ie.Current.Pos)
                    {
                        IPosition g;
                        // Positions strictly below the current read's start can no longer gain
                        // reads and are emitted one by one, skipping empty positions; each is
                        // removed before being yielded.
                        if ((g = ps[prevPos]) == null) { prevPos++; continue; }
                        Element<string>[] ir;
                        g.Get(out ir);
                        ps.Remove(prevPos);
                        curChr.Count++;
                        yield return new PositionRecord(prevRefNameId, prevPos, g);
                        prevPos++;
                    }

                // Low-quality reads still count in AllReads and still trigger the emission of
                // earlier positions above.
                if (ie.Current.Mapq < minAlignmentQuality) continue;

                AddRead(ie.Current, ps, minBaseQuality);
                es.AcceptedReads++;
            } while (ie.MoveNext());
            foreach (var p in ps.OrderBy(x => x.Key))
            {
                curChr.Count++;
                yield return new PositionRecord(prevRefNameId, p.Key, p.Value);
            }
        }

        /// <summary>
        /// Same streaming as the single-end version, driven by the left mate's reference and start.
        /// Pairs are accepted only if both mates reach minAlignmentQuality, and an accepted pair or
        /// single read counts once in AcceptedReads.
        /// </summary>
        public static IEnumerable<PositionRecord> Extract(IEnumerable<Alignment<Record1>> alignments, ExtractSummary es, IPositions ps,
            byte minBaseQuality, byte minAlignmentQuality, ChrInfo[] chrs, Func<long> getOffset)
        {
            var ie = alignments.GetEnumerator();
            if (!ie.MoveNext()) yield break;
            var prevPos = ie.Current.SeqL.Pos;
            var prevRefNameId = ie.Current.SeqL.RefId;
            var curChr = chrs[ie.Current.SeqL.RefId];
            curChr.Offset = getOffset();
            do
            {
                if (ie.Current.SeqL.RefId == -1) continue;
                es.AllReads++;
                if (ie.Current.SeqL.RefId != prevRefNameId)
                {
                    foreach (var p in ps.OrderBy(x => x.Key))
                    {
                        curChr.Count++;
                        yield return new PositionRecord(prevRefNameId, p.Key, p.Value);
                    }

                    ps.Clear();
                    prevPos = ie.Current.SeqL.Pos;
                    prevRefNameId = ie.Current.SeqL.RefId;
                    curChr = chrs[ie.Current.SeqL.RefId];
                    curChr.Offset = getOffset();
                }
                else
                    while (prevPos < ie.Current.SeqL.Pos)
                    {
                        IPosition g;
                        if ((g = ps[prevPos]) == null) { prevPos++; continue; }
                        ps.Remove(prevPos);
                        curChr.Count++;
                        yield return new PositionRecord(prevRefNameId, prevPos, g);
                        prevPos++;
                    }

                if (ie.Current.IsPairedEnd)
                {
                    if (Math.Min(ie.Current.SeqL.Mapq, ie.Current.SeqR.Mapq) < minAlignmentQuality) continue;
                    // Non-overlapping mates are added in full; otherwise the left mate is added
                    // first and its end position tells the overlap-aware AddRead where to begin,
                    // so bases covered by both mates are counted once.
                    if (ie.Current.SeqL.PosEnd < ie.Current.SeqR.Pos)
                    {
                        AddRead(ie.Current.SeqL, ps, minBaseQuality);
                        AddRead(ie.Current.SeqR, ps, minBaseQuality);

                    }
                    else
                        AddRead(ie.Current.SeqR, minBaseQuality, ps, AddRead(ie.Current.SeqL, ps, minBaseQuality));
                }
                else
                {
                    if (ie.Current.SeqL.Mapq < minAlignmentQuality) continue;
                    AddRead(ie.Current.SeqL, ps, minBaseQuality);
                }
                es.AcceptedReads++;
            } while (ie.MoveNext());
            foreach (var p in ps.OrderBy(x => x.Key))
            {
                curChr.Count++;
                yield return new PositionRecord(prevRefNameId, p.Key, p.Value);
            }
        }

        /// <summary>
        /// Adds every CIGAR operation of a read to the position counts, starting at the read's
        /// reference start, and returns the reference position just past the read. Example: start
        /// 100 with 30M 2D 20M returns 152.
        /// </summary>
        static int AddRead(Record1 r, IPositions p, byte minBaseQ)
        {
            var cigar = new Cigar(r.CigarB);
            int gp = r.Pos, lp = 0;
            for (int j = 0; j < cigar.Types.Length; j++)
                AddRead0(p, minBaseQ, r, r.GetBitArray16(), cigar.Types[j], cigar.Values[j], ref gp, ref lp);
            return gp;
        }

        /// <summary>
        /// Adds only the part of a read lying at or after previousGlobalPosition, the end returned
        /// by AddRead for the overlapping mate. CIGAR operations are first walked without adding
        /// until the reference position passes that end; the remainder of the operation that
        /// crossed it and all later operations are then added. Example: mate end 150 and a read at
        /// 120 with 50M give gp 170 and dif 20, so read bases 30 to 49 are added at positions 150
        /// to 169.
        /// </summary>
        static void AddRead(Record1 r, byte minBaseQ, IPositions p, int previousGlobalPosition)
        {
            var cigar = new Cigar(r.CigarB);
            var seq = r.GetBitArray16();

            int gp = r.Pos, lp = 0;
            int j = 0;
            for (; j < cigar.Types.Length; j++)
            {
                // The check before each step stops on the first operation after the one that
                // carried gp past the overlap end; j - 1 is that operation.
                if (gp > previousGlobalPosition) break;
                AddRead0(cigar.Types[j], cigar.Values[j], ref gp, ref lp);
            }
            var dif = gp - previousGlobalPosition;
            // Nothing is added when the read ends within the overlap or when fewer read bases were
            // consumed than the remaining span.
            if ((gp <= previousGlobalPosition) || (lp < dif)) return;
            lp -= dif;
            // lp was moved back by dif so that the first added read base sits on
            // previousGlobalPosition.
            AddRead0(p, minBaseQ, r, seq, cigar.Types[j - 1], dif, ref previousGlobalPosition, ref lp);
            for (; j < cigar.Types.Length; j++)
                AddRead0(p, minBaseQ, r, seq, cigar.Types[j], cigar.Values[j], ref gp, ref lp);
        }

        /// <summary>
        /// Applies one CIGAR operation of type t and length v, adding data to p and moving the
        /// reference position gp and read offset lp. Quality must be strictly above minq to be
        /// counted.
        /// </summary>
        static void AddRead0(IPositions p, byte minq, Record1 r, BitArray16 s, char t, int v,
            ref int gp, ref int lp)
        {
            switch (t)
            {
                case 'M':
                case '=':
                case 'X':
                    while (v != 0)
                    {
                        // Matched or mismatched bases are counted one by one at their reference
                        // positions.
                        if (r.Qual[lp] > minq) p.Add(gp, s[lp]);
                        gp++;
                        lp++;
                        v--;
                    }
                    break;
                case 'I':
                    // An insertion is stored as the inserted string at the current reference
                    // position, filtered by the quality of its first inserted base.
                    if (r.Qual[lp] > minq) p.Add(gp, new string(s[lp, v].ToArray()));
                    lp += v;
                    break;
                case 'D':
                    // A deletion is stored as its length at the position where it starts, filtered
                    // by the quality of the read base at the current read offset; the cast through
                    // byte keeps only the low 8 bits, so a length of 300 is stored as 44.
                    if (r.Qual[lp] > minq) p.Add(gp, (ushort)(byte)v);
                    gp += v;
                    break;
                // Skipped regions move along the reference only; soft clips move along the read
                // only; hard clips and padding move neither.
                case 'N':
                    gp += v;
                    break;
                case 'S':
                    lp += v;
                    break;
                case 'H':
                    break;
                case 'P':
                    break;
            }
        }

        /// <summary>
        /// Moves gp and lp over one CIGAR operation exactly as the adding version does, without
        /// recording anything.
        /// </summary>
        static void AddRead0(char t, int v, ref int gp, ref int lp)
        {
            switch (t)
            {
                case 'M':
                case '=':
                case 'X':
                    gp += v;
                    lp += v;
                    break;
                case 'I':
                case 'S':
                    lp += v;
                    break;
                case 'D':
                case 'N':
                    gp += v;
                    break;
                case 'H':
                    break;
                case 'P':
                    break;
            }
        }

        /// <summary>
        /// Entry point that loads MergeParams from an XML file, skipping whitespace nodes, and runs
        /// the merge.
        /// </summary>
        public static void Merge(string paramFile)
        {
            var param = new MergeParams();
            param.ReadXml(XmlReader.Create(paramFile, new XmlReaderSettings { IgnoreWhitespace = true }));
            Merge(param);
        }

        /// <summary>
        /// Merges all listed position files pairwise through a binary tree of threads; each
        /// pairwise Merge leaves its result at its first path and deletes its second, and the
        /// surviving file and its index are then renamed to files[0].
        /// </summary>
        public static void Merge(MergeParams parameters)
        {
            var btd = new BinaryTreeThreadDistributor<string>(parameters.Files, Merge, parameters.Threads);
            btd.Start();
            ChangeFileRootName(parameters.Files);
        }

        /// <summary>
        /// The first path in list order that still exists is taken as the merged result; only it is
        /// moved.
        /// </summary>
        static void ChangeFileRootName(string[] files)
        {
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                File.Move(file, files[0]);
                File.Move(file + ".ind", files[0] + ".ind");
                break;
            }
        }

        /// <summary>
        /// Merges two position files into one holding the samples of both, file0's samples first.
        /// Chromosomes are matched by name and renumbered in sorted-name order; a chromosome in
        /// only one file is copied with the other file's samples marked absent, and one in both is
        /// merged by coordinate. Each record read here is an 8-byte head of chromosome id and
        /// coordinate, a presence bitmask with one bit per sample, an Int32 payload length and the
        /// payload. The result is built in a ".tmp" file, the four input files are deleted and the
        /// result takes file0's name with a new index.
        /// </summary>
        public static void Merge(string positionFile0, string positionFile1)
        {
            ChrInfo[] chrs0, chrs1, chrs2;
            using (var s0 = new StreamReader(new FileStream(positionFile0 + ".ind", FileMode.Open, FileAccess.Read)))
                chrs0 = new ChrInfos(s0).Chrs;
            using (var s1 = new StreamReader(new FileStream(positionFile1 + ".ind", FileMode.Open, FileAccess.Read)))
                chrs1 = new ChrInfos(s1).Chrs;
            using (var bgzfReader0 = new BgzfStream(new FileStream(positionFile0, FileMode.Open, FileAccess.Read), CompressionMode.Decompress))
            using (var br0 = new BinaryReader(bgzfReader0, Encoding.UTF8))
            using (var bgzfReader1 = new BgzfStream(new FileStream(positionFile1, FileMode.Open, FileAccess.Read), CompressionMode.Decompress))
            using (var br1 = new BinaryReader(bgzfReader1, Encoding.UTF8))
            {
                string[] names, fileNames0, fileNames1;
                PositionFileUtils.ReadHeader(br0, out fileNames0);
                PositionFileUtils.ReadHeader(br1, out fileNames1);
                var fileNames = new string[fileNames0.Length + fileNames1.Length];
                Array.Copy(fileNames0, 0, fileNames, 0, fileNames0.Length);
                Array.Copy(fileNames1, 0, fileNames, fileNames0.Length, fileNames1.Length);
                int[] indexes;
                // indexes holds two entries per merged chromosome: its index in chrs0 and in
                // chrs1, with int.MinValue where it is absent.
                MergeHeaders(chrs0, chrs1, out names, out indexes);
                chrs2 = new ChrInfo[names.Length];
                using (var bgzfWriter = new BgzfStream(new FileStream(positionFile0 + ".tmp", FileMode.Create, FileAccess.Write), CompressionMode.Compress))
                using (var bw = new BinaryWriter(bgzfWriter))
                {
                    PositionFileUtils.Write(bw, fileNames);
                    for (var i = 0; i < chrs2.Length; i++)
                    {
                        // k is twice the merged chromosome number, pointing at its pair of source
                        // indexes.
                        var k = i << 1;
                        var chrIdBytes = BitConverter.GetBytes(i);
                        if (indexes[k] == int.MinValue)
                        {
                            var chr1 = chrs1[indexes[k + 1]];
                            // The record count is known in advance here because every record of
                            // chr1 is copied unchanged in number.
                            chrs2[i] = new ChrInfo(names[i], bgzfWriter.Offset.Compact, chr1.Count);
                            bgzfReader1.Seek(new Offset(chr1.Offset));
                            for (var n = 0; n < chr1.Count; n++)
                            {
                                var recBytes = new byte[8];
                                bgzfReader1.Read(recBytes, 0, 8);
                                // The first four bytes of the record head are replaced with the
                                // new chromosome number; the coordinate in the last four is kept.
                                Array.Copy(chrIdBytes, 0, recBytes, 0, 4);
                                bw.Write(recBytes);
                                Merge(fileNames0.Length, br1, fileNames1.Length, bw);
                            }
                        }
                        else if (indexes[k + 1] == int.MinValue)
                        {
                            var chr0 = chrs0[indexes[k]];
                            chrs2[i] = new ChrInfo(names[i], bgzfWriter.Offset.Compact, chr0.Count);
                            bgzfReader0.Seek(new Offset(chr0.Offset));
                            for (var n = 0; n < chr0.Count; n++)
                            {
                                var recBytes = new byte[8];
                                bgzfReader0.Read(recBytes, 0, 8);
                                Array.Copy(chrIdBytes, 0, recBytes, 0, 4);
                                bw.Write(recBytes);
                                Merge(br0, fileNames0.Length, fileNames1.Length, bw);
                            }
                        }
                        else
                        {
                            var chr0 = chrs0[indexes[k]];
                            var chr1 = chrs1[indexes[k + 1]];
                            bgzfReader0.Seek(new Offset(chr0.Offset));
                            bgzfReader1.Seek(new Offset(chr1.Offset));
                            // The merged count is only known after merging, since positions
                            // present in both files collapse into one record.
                            chrs2[i] = new ChrInfo(names[i], bgzfWriter.Offset.Compact, Merge(br0, chr0, fileNames0, br1, chr1, fileNames1, bw, i));
                        }
                    }
                    PositionFileUtils.Write(bw, fileNames);
                }
            }

            // Inputs are deleted only after the merged file is complete and closed.
            File.Delete(positionFile0);
            File.Delete(positionFile0 + ".ind");
            File.Delete(positionFile1);
            File.Delete(positionFile1 + ".ind");
            File.Move(positionFile0 + ".tmp", positionFile0);

            using (var bw = new StreamWriter(new FileStream(positionFile0 + ".ind", FileMode.Create, FileAccess.Write)))
                new ChrInfos(chrs2).Write(bw);
        }

        /// <summary>
        /// Merges the records of one chromosome present in both files by coordinate and returns the
        /// number of records written. MergeHeaders lists only chromosomes with records, so both
        /// counts are nonzero here and one record head is read from each side before the loop. The
        /// smaller coordinate is written with the other file's samples absent, equal coordinates
        /// become one combined record, and once one side runs out the rest of the other is copied.
        /// The Count fields are used as countdowns of records left.
        /// </summary>
        static int Merge(BinaryReader br0, ChrInfo chr0, string[] fns0, BinaryReader br1, ChrInfo chr1, string[] fns1, BinaryWriter bw, int i)
        {
            var chrIdBytes = BitConverter.GetBytes(i);
            var recBytes0 = new byte[8];
            br0.Read(recBytes0, 0, 8);
            Array.Copy(chrIdBytes, 0, recBytes0, 0, 4);
            var recBytes1 = new byte[8];
            br1.Read(recBytes1, 0, 8);
            Array.Copy(chrIdBytes, 0, recBytes1, 0, 4);
            var recCount = 0;
            if (chr0.Count != 0 && chr1.Count != 0)
                while (true)
                {
                    recCount++;
                    // Coordinates sit at byte offset 4 of each head; CompareTo on Int32 yields -1,
                    // 0 or 1, which the cases rely on.
                    switch (BitConverter.ToInt32(recBytes0, 4).CompareTo(BitConverter.ToInt32(recBytes1, 4)))
                    {
                        case -1:
                            {
                                bw.Write(recBytes0);
                                Merge(br0, fns0.Length, fns1.Length, bw);
                                if (--chr0.Count == 0)
                                {
                                    // All remaining chr1 records, including the head already read,
                                    // are copied, so chr1.Count is added in full.
                                    recCount += chr1.Count;
                                    bw.Write(recBytes1);
                                    Merge(fns0.Length, br1, fns1.Length, bw);
                                    while (--chr1.Count != 0)
                                    {
                                        br1.Read(recBytes1, 0, 8);
                                        Array.Copy(chrIdBytes, 0, recBytes1, 0, 4);
                                        bw.Write(recBytes1);
                                        Merge(fns0.Length, br1, fns1.Length, bw);
                                    }
                                    return recCount;
                                }
                                br0.Read(recBytes0, 0, 8);
                                Array.Copy(chrIdBytes, 0, recBytes0, 0, 4);
                            }
                            break;
                        case 0:
                            {
                                bw.Write(recBytes0);
                                Merge(br0, fns0.Length, br1, fns1.Length, bw);
                                if (--chr0.Count == 0)
                                {
                                    // The pending file1 record was already used in the combined
                                    // record, so one less remains. Example: one file0 record and
                                    // three file1 records at the same first coordinate give 1 + 2
                                    // = 3 records.
                                    recCount += (chr1.Count - 1);
                                    while (--chr1.Count != 0)
                                    {
                                        br1.Read(recBytes1, 0, 8);
                                        Array.Copy(chrIdBytes, 0, recBytes1, 0, 4);
                                        bw.Write(recBytes1);
                                        Merge(fns0.Length, br1, fns1.Length, bw);
                                    }
                                    return recCount;
                                }
                                br0.Read(recBytes0, 0, 8);
                                Array.Copy(chrIdBytes, 0, recBytes0, 0, 4);
                                if (--chr1.Count == 0)
                                {
                                    recCount += chr0.Count;
                                    bw.Write(recBytes0);
                                    Merge(br0, fns0.Length, fns1.Length, bw);
                                    while (--chr0.Count != 0)
                                    {
                                        br0.Read(recBytes0, 0, 8);
                                        Array.Copy(chrIdBytes, 0, recBytes0, 0, 4);
                                        bw.Write(recBytes0);
                                        Merge(br0, fns0.Length, fns1.Length, bw);
                                    }
                                    return recCount;
                                }
                                br1.Read(recBytes1, 0, 8);
                                Array.Copy(chrIdBytes, 0, recBytes1, 0, 4);
                            }
                            break;
                        case 1:
                            {
                                bw.Write(recBytes1);
                                Merge(fns0.Length, br1, fns1.Length, bw);
                                if (--chr1.Count == 0)
                                {
                                    recCount += chr0.Count;
                                    bw.Write(recBytes0);
                                    Merge(br0, fns0.Length, fns1.Length, bw);
                                    while (--chr0.Count != 0)
                                    {
                                        br0.Read(recBytes0, 0, 8);
                                        Array.Copy(chrIdBytes, 0, recBytes0, 0, 4);
                                        bw.Write(recBytes0);
                                        Merge(br0, fns0.Length, fns1.Length, bw);
                                    }
                                    return recCount;
                                }
                                br1.Read(recBytes1, 0, 8);
                                Array.Copy(chrIdBytes, 0, recBytes1, 0, 4);
                            }
                            break;
                    }
                }
            return recCount;
        }

        /// <summary>
        /// Combines one record from each file at the same position. The output mask holds file0's
        /// sample bits followed by file1's, and the output payload is file0's payload followed by
        /// file1's, with their summed length. Example: payload lengths 10 and 14 give a written
        /// length of 24.
        /// </summary>
        static void Merge(BinaryReader s0, int fn0, BinaryReader s1, int fn1, BinaryWriter s)
        {
            // b holds the combined mask of ceil((fn0 + fn1) / 8) bytes plus four bytes for the
            // payload length. Example: 3 and 6 samples give 2 mask bytes and 6 bytes in all.
            var b = new byte[((fn0 + fn1 - 1) >> 3) + 5];
            int mlb0 = (fn0 - 1 >> 3) + 1,
                mlb1 = (fn1 - 1 >> 3) + 1;
            // file1's mask is read to the front and shifted up by fn0 bits, so its first sample
            // lands right after file0's last one.
            s1.Read(b, 0, mlb1);
            ShiftArray(b, fn0);
            // The byte shared by both masks keeps file1's bits while file0's mask bytes are read
            // over the front; OR-ing them back relies on file0's unused trailing bits being zero.
            byte c = b[mlb0 - 1];
            s0.Read(b, 0, mlb0);
            b[mlb0 - 1] |= c;
            // From here fn0 and fn1 are reused as the payload lengths of the two records.
            fn0 = s0.ReadInt32();
            fn1 = s1.ReadInt32();
            Array.Copy(BitConverter.GetBytes(fn0 + fn1), 0, b, b.Length - 4, 4);
            s.Write(b);
            // The buffer is enlarged only when a payload does not fit, to the larger of the two
            // lengths.
            if (fn0 > fn1)
            {
                if (fn0 > b.Length)
                    b = new byte[fn0];
            }
            else if (fn1 > b.Length)
                b = new byte[fn1];
            s0.Read(b, 0, fn0);
            s.Write(b, 0, fn0);
            s1.Read(b, 0, fn1);
            s.Write(b, 0, fn1);
        }

        /// <summary>
        /// Copies a file0-only record into the widened layout: its mask bytes go to the front,
        /// file1's bits stay zero, and its payload length and payload are copied unchanged.
        /// </summary>
        static void Merge(BinaryReader s0, int fn0, int fn1, BinaryWriter s)
        {
            var b = new byte[((fn0 + fn1 - 1) >> 3) + 5];
            int mlb0 = (fn0 - 1 >> 3) + 1;
            s0.Read(b, 0, mlb0);
            s0.Read(b, b.Length - 4, 4);
            s.Write(b);
            fn0 = BitConverter.ToInt32(b, b.Length - 4);
            if (fn0 > b.Length)
                b = new byte[fn0];
            s0.Read(b, 0, fn0);
            s.Write(b, 0, fn0);
        }

        /// <summary>
        /// Copies a file1-only record into the widened layout: its mask is shifted up by fn0 bits
        /// so file0's bits read as absent, and its payload length and payload are copied unchanged.
        /// </summary>
        static void Merge(int fn0, BinaryReader s1, int fn1, BinaryWriter s)
        {
            var b = new byte[((fn0 + fn1 - 1) >> 3) + 5];
            int mlb1 = (fn1 - 1 >> 3) + 1;
            s1.Read(b, 0, mlb1);
            ShiftArray(b, fn0);
            s1.Read(b, b.Length - 4, 4);
            s.Write(b);
            fn0 = BitConverter.ToInt32(b, b.Length - 4);
            if (fn0 > b.Length)
                b = new byte[fn0];
            s1.Read(b, 0, fn0);
            s.Write(b, 0, fn0);
        }

        /// <summary>
        /// Shifts the contents of b toward higher indexes by fn0 bits, working from the last byte
        /// down, and zero-fills the vacated front. Bits moved past the last byte are dropped, which
        /// the callers allow because the shifted mask fits in the mask area and the last four bytes
        /// are overwritten with the length afterwards.
        /// </summary>
        static void ShiftArray(byte[] b, int fn0)
        {
            int index = b.Length - 1;
            // i1 is the source byte for the last byte; the whole-byte part of the shift. Example:
            // fn0 = 10 moves one whole byte and two bits.
            int i1 = index - (fn0 >> 3);
            var s = fn0 & 7;
            if (s == 0)
            {
                while (i1 >= 0) b[index--] = b[i1--];
                while (index >= 0) b[index--] = 0;
            }
            else
            {
                // Each destination byte takes the high part of one source byte shifted down by s
                // and the low part of the previous source byte shifted up by 8 - s.
                var s0 = 8 - s;
                b[index] = (byte)(b[i1--] >> s);
                while (i1 >= 0)
                {
                    b[index--] |= (byte)(b[i1] << s0);
                    b[index] = (byte)(b[i1--] >> s);
                }
                while (--index >= 0) b[index] = 0;
            }
        }

        /// <summary>
        /// Builds the merged chromosome list from the two indexes, taking only chromosomes with at
        /// least one record. names comes out sorted with the default string comparer, and indexes
        /// holds, per name, its position in cis0 and cis1, with int.MinValue for a missing side. A
        /// name repeated in cis0 makes Dictionary.Add throw; in cis1 a repeat replaces the earlier
        /// index.
        /// </summary>
        static void MergeHeaders(ChrInfo[] cis0, ChrInfo[] cis1, out string[] names, out int[] indexes)
        {
            const int NONE = int.MinValue;
            int[] ii;
            var hm = new Dictionary<string, int[]>();
            for (var i = 0; i < cis0.Length; i++)
                if (cis0[i].Count != 0)
                    hm.Add(cis0[i].ChrName, new[] { i, NONE });
            for (var j = 0; j < cis1.Length; j++)
                if (cis1[j].Count != 0)
                    if (hm.TryGetValue(cis1[j].ChrName, out ii))
                        ii[1] = j;
                    else
                        hm.Add(cis1[j].ChrName, new[] { NONE, j });
            var i2 = 0;
            names = new string[hm.Count];
            indexes = new int[names.Length << 1];
            // The order here becomes the chromosome numbering of the merged file, so ids in the
            // output records follow the names' sorted order, not the inputs' order.
            foreach (var e in hm.OrderBy(x => x.Key))
            {
                names[i2] = e.Key;
                Array.Copy(e.Value, 0, indexes, i2 << 1, 2);
                i2++;
            }
        }
    }
}
