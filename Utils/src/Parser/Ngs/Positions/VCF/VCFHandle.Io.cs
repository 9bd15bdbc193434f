using System;
using System.Collections.Generic;
using Utils.Parser.Ngs.Positions.VCF.Head;

namespace Utils.Parser.Ngs.Positions.VCF
{
    public partial class VCFHandle
    {
        /// <summary>
        /// Reads the "##" meta lines from the stream into Head. The "#CHROM" column line is
        /// skipped; a data line read past the header is kept in the buffer for the record reader.
        /// Without a stream the head stays null.
        /// </summary>
        private void GetHead()
        {
            if (_bgzf == null) return;
            var lines = new List<string>();
            string line;
            while ((line = _bgzf.ReadLine()) != null && line.StartsWith("##", StringComparison.Ordinal))
                lines.Add(line);
            if (line != null && !line.StartsWith("#", StringComparison.Ordinal)) _buffer.Add(line);
            if (lines.Count != 0) _head = new VcfHead(lines);
        }

        /// <summary>
        /// The index is fixed at construction; a handle made without one cannot make it later.
        /// </summary>
        private void CreateIndex()
        {
            throw new InvalidOperationException("VCF: this handle was created without an index.");
        }

        public void Dispose()
        {
            _bgzf?.Dispose();
            _bgzf = null;
        }
    }
}
