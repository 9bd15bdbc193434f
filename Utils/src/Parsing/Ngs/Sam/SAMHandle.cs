/*
 * Reads a SAM file or stream into a header, built from its leading '@' lines, and a list of
 * records, one per remaining line split on tabs. Neither property can be reassigned after
 * construction, although the list itself stays mutable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utils.Parsing.FastA;

namespace Utils.Parsing.Ngs.Sam
{
    public class SAMHandle
    {
        public List<Record0> Records { get; }
        public Head Head { get; }

        public SAMHandle(Head samHead, List<Record0> record) {
            Head = samHead;
            Records = record;
        }

        public SAMHandle(string samFile)
        {
            using (var sr = new StreamReader(new FileStream(samFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                string line;
                var tokens = new List<string>();
                // The first non-header line ends this loop but is kept in line, so the record loop
                // starts from it.
                while ((line = sr.ReadLine()) != null && line.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                    tokens.Add(line);
                Head = new Head(tokens);
                Records = new List<Record0>();
                for (; line != null; line = sr.ReadLine())
                    Records.Add(new Record0(line.Split('\t'), Head.RefName2Id));
            }
        }

        public SAMHandle(Stream samStream) {
            // Disposing the reader closes the passed-in stream as well.
            using (var sr = new StreamReader(samStream)) {
                string line;
                List<String> tokens = new List<String>();
                while ((line = sr.ReadLine()) != null && line.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                    tokens.Add(line);
                Head = new Head(tokens);
                Records = new List<Record0>();
                for (; line != null; line = sr.ReadLine())
                    Records.Add(new Record0(line.Split('\t'), Head.RefName2Id));
            }
        }

        public void Write(string samOutFile)
        {
        }
    }
}
