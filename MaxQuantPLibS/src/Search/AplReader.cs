/*
 * Splits a peak-list text file into blocks, one per call, where each block ends with the first
 * line starting with "peaklist end". A small holder class bundles an output path, an aparFile
 * path, input files and a size limit.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// Reads a peak-list file block by block. The stream is closed once the end of the file is reached or reading fails.
    /// </summary>
    public class AplReader
    {
        StreamReader reader;

        public AplReader(String filename)
        {
            reader = new StreamReader(filename);
        }

        /// <summary>
        /// Returns the lines up to and including the end marker. At end of file any trailing lines
        /// without a marker are discarded and null is returned, and every later call returns null
        /// straight away because reader is then null.
        /// </summary>
        public String[] GetNextBlock()
        {
            if (reader == null) return null;
            List<String> lines = new List<string>();
            String line;
            try
            {
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                    if (line.StartsWith("peaklist end")) return lines.ToArray();
                }
            }
            catch
            {
                Dispose();
                throw;
            }
            Dispose();
            return null;
        }

        /// <summary>
        /// Closes the file.
        /// </summary>
        public void Dispose()
        {
            // Calling this again, or after GetNextBlock closed the file, does nothing because
            // reader is already null.
            reader?.Close();
            reader = null;
        }
    }

    internal class CombinedAplWriteData
    {
        internal CombinedAplWriteData(string outPath, string aparFile, IList<String> inFiles, long maxSize)
        {
            this.outPath = outPath;
            this.aparFile = aparFile;
            this.inFiles = inFiles;
            this.maxSize = maxSize;
        }

        internal String outPath;
        internal String aparFile;
        internal IList<String> inFiles;
        internal long maxSize;
    }
}
