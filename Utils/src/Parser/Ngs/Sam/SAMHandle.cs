/*
 * Loads a SAM text file or stream into memory as a header plus a list of parsed records. Leading
 * lines that start with '@' form the header. Each remaining line is split on tabs into a record,
 * which uses the header's reference-name-to-id map.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Utils.Parser.Ngs.Sam
{
    public class SAMHandle
    {
        public List<Record0> Records { get; private set; }
        public Head Head { get; private set; }

        /// <summary>
        /// The given list is stored itself, not copied, so the caller's later changes show up in
        /// Records.
        /// </summary>
        public SAMHandle(Head samHead, List<Record0> record)
        {
            this.Head = samHead;
            Records = record;
        }

        public SAMHandle(string samFile)
        {
            using (var streamReader = new StreamReader(new FileStream(samFile, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                string line;
                var headLines = new List<string>();

                // The loop ends on the first line without '@', but that line stays in line, so the
                // record loop below starts with it rather than skipping it.
                while ((line = streamReader.ReadLine()) != null && line.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    headLines.Add(line);
                }

                // The header is built first because each record resolves its reference name
                // through Head.RefName2Id.
                Head = new Head(headLines);
                Records = new List<Record0>();
                for (; line != null; line = streamReader.ReadLine())
                {
                    Records.Add(new Record0(line.Split('\t'), Head.RefName2Id));
                }
            }
        }

        public SAMHandle(Stream samStream)
        {
            // Disposing the reader also closes the caller's stream.
            using (var streamReader = new StreamReader(samStream))
            {
                string line;
                var headLines = new List<string>();

                while ((line = streamReader.ReadLine()) != null && line.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                {
                    headLines.Add(line);
                }
                
                Head = new Head(headLines);
                Records = new List<Record0>();
                for (; line != null; line = streamReader.ReadLine())
                {
                    Records.Add(new Record0(line.Split('\t'), Head.RefName2Id));
                }
            }
        }

        public void Write(string samOutFile)
        {
        }
    }
}
