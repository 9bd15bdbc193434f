using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parser.Bgzf;
using Utils.Parser.Ngs.Positions.VCF.Head;

namespace Utils.Parser.Ngs.Positions.VCF
{
    /// <summary>
    /// Contains many methods to handle VCFFile.
    /// </summary>
    public partial class VCFHandle : IDisposable
    {
        private VcfHead _head;
        private readonly IndexHandle _index;
        private BgzfStream1 _bgzf;

        /// <summary>
        /// The contig map falls back to the index's map when the header declares no contigs and
        /// the handle was given an index.
        /// </summary>
        public VcfHead Head
        {
            get
            {
                if (_head == null)
                {
                    GetHead();
                }
                if (_head != null && _head.RefName2Id.Count == 0 && _index != null)
                {
                    _head.RefName2Id = _index.RefName2Id;
                }
                return _head;
            }
        }

        public IndexHandle Index
        {
            get
            {
                if (_index == null)
                {
                    CreateIndex();
                }
                return _index;
            }
        }

        private const string BgzfMagic = "1F8B0804";

        private const string VcfFormatLine = "##fileformat=VCF";

        public VCFHandle()
        {
        }

        public VCFHandle(Stream vcfStream)
        {
        }

        public VCFHandle(Stream vcfStream, IndexHandle index) : this(vcfStream)
        {
            _index = index;
        }

        #region Private Methods

        private bool IsVcfFile()
        {
            return true;
        }
        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// This methods can get all of VcfRecords in a bgz file.
        /// </summary>
        /// <returns>Enumerable of VcfRecords.</returns>
        public IEnumerable<VcfRecord> GetVariant()
        {
            var result = new List<VcfRecord>();
            foreach (var refSeqName in Head.RefName2Id.Keys)
            {
                result.AddRange(GetVariant(refSeqName));
            }
            return result;
        }

        /// <summary>
        /// This method gets VcfRecords of the given reference sequence name.
        /// </summary>
        /// <param name="refSeqName">Sequence Name.</param>
        /// <returns>VcfRecords</returns>
        public IEnumerable<VcfRecord> GetVariant(string refSeqName)
        {
            // Reads the whole contig, from 0 to its declared length, or to the end when the header
            // declares no contigs and the names come from the index. With declared contigs an
            // unknown name throws here, before the range overload's own check is reached.
            return GetVariant(refSeqName, 0, Head.Contigs.Count == 0 ? int.MaxValue : Convert.ToInt32(Head.Contigs[Head.RefName2Id[refSeqName]].Length));
        }

        public IEnumerable<VcfRecord> GetVariant(string refSeqName, int start, int end)
        {
            if (!Head.RefName2Id.ContainsKey(refSeqName))
            {
                yield break;
            }
        }

        private string _line;
        private List<string> _buffer = new List<string>();

        /// <summary>
        /// Alleles queued by earlier multi-allelic lines are returned before the next stream line
        /// is read, so the split alleles come out consecutively.
        /// </summary>
        private VcfRecord GetVariantCall()
        {
            if (_buffer.Count != 0)
            {
                _line = _buffer[0];
                _buffer.RemoveAt(0);
                return new VcfRecord(_line, _buffer);
            }

            return new VcfRecord(_bgzf.ReadLine(), _buffer);
        }

        /// <summary>
        /// This method writes the VCF header lines.
        /// </summary>
        public void WriteHead(StreamWriter vcfOutStream, List<string> groups = null)
        {
            vcfOutStream.WriteLine(VcfFormatLine);
            vcfOutStream.WriteLine(groups == null
                ? string.Join("\t", HeaderLine)
                : string.Join("\t", HeaderLine.Concat(new[] { "FORMAT" }).Concat(groups)));
        }
        #endregion Public Methods

        private static readonly List<string> HeaderLine = new List<string>
        {
            "#CHROM",
            "POS",
            "ID",
            "REF",
            "ALT",
            "QUAL",
            "FILTER",
            "INFO"
        };
    }
}
