/*
 * Translates every DNA record of a FASTA file into the chosen reading frames and writes each
 * stop-free peptide stretch of sufficient length as its own FASTA entry. The constructor does all
 * the work: it opens the output, lets DnaFastaParser call HandleDnaFastaEntry once per record, and
 * closes the output. HandleDnaFastaEntry cuts each frame into runs between stops and unknown
 * codons, and Process filters them by length and writes them. UniprotCounter separately tallies
 * records and how many carry each annotation kind.
 */
using BaseLibS.Genome;
using BaseLibS.Util;
using System;
using System.IO;
using System.Text;

namespace MaxQuantPLib.Forms
{
    public class SixFrameTranslator
    {
        private readonly StreamWriter writer;
        private readonly GeneticCode code;
        private readonly int minLen;
        private readonly int frameIndex;

        /// <summary>
        /// The fields are assigned before Parse runs because the callback reads all four, and the
        /// writer is closed only after every record has been handled.
        /// </summary>
        public SixFrameTranslator(string inFilename, string outFilename, GeneticCode code, int minLen, int frameIndex)
        {
            writer = new StreamWriter(outFilename);
            this.code = code;
            this.minLen = minLen;
            this.frameIndex = frameIndex;
            var p = new DnaFastaParser(inFilename, HandleDnaFastaEntry);
            p.Parse();
            writer.Close();
        }

        private void HandleDnaFastaEntry(string header, DnaSequence sequence)
        {
            // A record shorter than minLen codons cannot yield a peptide long enough to be
            // written.
            if (sequence.Length < minLen * 3)
            {
                return;
            }
            for (var i = 0; i < 3; i++)
            {
                // frameIndex 0 to 2 picks one forward frame, 3 picks all three forward frames and
                // 8 picks all six frames.
                if (frameIndex != i && frameIndex != 3 && frameIndex != 8)
                {
                    continue;
                }
                var isGoodHit = false;
                StringBuilder sb = null;
                var startPos = -1;
                // Stopping before Length - 2 keeps a full codon at j; a trailing one or two bases
                // are ignored.
                for (var j = i; j < sequence.Length - 2; j += 3)
                {
                    var c = sequence.GetCodonAt(j);
                    var aa = c.Contains("X") ? 'X' : code.GetAa(c);
                    // A run opens at the first codon that is neither stop nor X and closes at the
                    // next one. For translated letters A B * C, the run AB is written with the
                    // position of A, then C opens a new run.
                    if (isGoodHit)
                    {
                        if (aa == '*' || aa == 'X')
                        {
                            // An X ends the run but is kept as its last letter, while a stop codon
                            // is dropped.
                            if (aa == 'X')
                            {
                                sb.Append("X");
                            }
                            Process(sb.ToString(), header, true, startPos);
                            isGoodHit = false;
                        }
                        else
                        {
                            sb.Append(aa);
                        }
                    }
                    else
                    {
                        if (aa == '*' || aa == 'X')
                        {
                            continue;
                        }
                        sb = new StringBuilder();
                        sb.Append(aa);
                        isGoodHit = true;
                        startPos = j;
                    }
                }
                // A run still open at the end of the frame is written without a closing stop.
                if (isGoodHit && sb.Length > 0)
                {
                    Process(sb.ToString(), header, true, startPos);
                }
            }
            for (var i = 0; i < 3; i++)
            {
                // frameIndex 4 to 6 picks one reverse frame, 7 picks all three reverse frames and
                // 8 picks all six frames.
                if (frameIndex != i + 4 && frameIndex != 7 && frameIndex != 8)
                {
                    continue;
                }
                var isGoodHit = false;
                StringBuilder sb = null;
                var startPos = -1;
                // On the reverse strand j walks down from the end, so startPos is the higher
                // coordinate of the run's first codon.
                for (var j = sequence.Length - 1 - i; j > 1; j -= 3)
                {
                    var c = sequence.GetComplementCodonAt(j);
                    var aa = c.Contains("X") ? 'X' : code.GetAa(c);
                    if (isGoodHit)
                    {
                        if (aa == '*' || aa == 'X')
                        {
                            if (aa == 'X')
                            {
                                sb.Append("X");
                            }
                            Process(sb.ToString(), header, false, startPos);
                            isGoodHit = false;
                        }
                        else
                        {
                            sb.Append(aa);
                        }
                    }
                    else
                    {
                        if (aa == '*' || aa == 'X')
                        {
                            continue;
                        }
                        sb = new StringBuilder();
                        sb.Append(aa);
                        isGoodHit = true;
                        startPos = j;
                    }
                }
                if (isGoodHit && sb.Length > 0)
                {
                    Process(sb.ToString(), header, false, startPos);
                }
            }
        }

        private void Process(string seq, string header, bool posStrand, int position)
        {
            // The length test counts a trailing X.
            if (seq.Length < minLen)
            {
                return;
            }
            var spaceIndex = header.IndexOf(' ');
            var idString = spaceIndex >= 0 ? header.Substring(0, spaceIndex) : header;
            // The header keeps the record ID up to the first space, then the strand and start
            // position, so "chr1 desc" forward at 12 becomes "chr1:True:12".
            var newHeader = idString + ":" + posStrand + ":" + position;
            writer.WriteLine(">" + newHeader);
            // The peptide is written in pieces of up to 80 characters, one per line.
            var formattedSeq = StringUtils.Split(seq, 80);
            foreach (var s in formattedSeq)
            {
                writer.WriteLine(s);
            }
        }
    }

    public class UniprotCounter
    {
        public int count;
        public int goccCount;
        public int gobpCount;
        public int gomfCount;
        public int keggCount;

        /// <summary>
        /// count grows on every call, and each flag adds to its own counter only when true.
        /// </summary>
        public void Add(bool hasGocc, bool hasGobp, bool hasGomf, bool hasKegg)
        {
            count++;
            if (hasGobp)
            {
                gobpCount++;
            }
            if (hasGocc)
            {
                goccCount++;
            }
            if (hasGomf)
            {
                gomfCount++;
            }
            if (hasKegg)
            {
                keggCount++;
            }
        }
    }
}
