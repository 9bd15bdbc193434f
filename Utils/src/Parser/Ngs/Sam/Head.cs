/*
 * Builds an in-memory SAM header from text lines, a StreamReader or a BAM stream. It holds the
 * record lines, the comments, and the reference sequence list with maps between reference index
 * and name. Text input goes through Read, which splits each line into a typecode and tags, checks
 * required tags with IsValid, and then derives references from @SQ records. The BAM constructor
 * first feeds the embedded header text through Read, then reads the binary reference list, which
 * replaces the references taken from the text when present. MitoId records the index of a
 * reference whose name looks mitochondrial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utils.Parser.Bgzf;
using Utils.Parser.FastA;

namespace Utils.Parser.Ngs.Sam
{
    public partial class Head : IHead
    {
        #region Fields

        private static readonly char[] TabDelim = {'\t'};

        public int MitoId = -1;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Creates all collections so that Read and the reference builders can add to them.
        /// </summary>
        private Head()
        {
            ReferenceSequences = new List<ReferenceSequenceInfo>();
            Comments = new List<string>();
            RecordFields = new List<RecordField>();
            Id2RefName = new Dictionary<int, string>();
            RefName2Id = new Dictionary<string, int>();
        }

        public Head(IEnumerable<string> headLines)
            : this()
        {
            Read(headLines);
        }

        public Head(StreamReader streamReader)
            : this()
        {
            string line;
            List<string> headList = new List<string>();

            // Peek stops at the first line not starting with '@', leaving the reader on the first
            // alignment line; at end of stream Peek returns -1 and the loop ends.
            while (streamReader.Peek() == '@' && (line = streamReader.ReadLine()) != null)
            {
                headList.Add(line);
            }

            Read(headList);
        }

        public Head(BgzfStream bs)
            : this()
        {
            byte[] buf = new byte[4];

            // Get header.
            bs.Read(buf, 0, 4);
            // The first four bytes read give the length of the header text.
            int blockLength = BitConverter.ToInt32(buf, 0);

            if (blockLength < 0)
            {
                throw new InvalidDataException("BAM: invalid header text length.");
            }

            if (blockLength > 0)
            {
                var samText = ReadBytes(bs, blockLength);
                // The text is split on '\n'; the empty string after a trailing newline is skipped
                // by Read.
                Read(Encoding.UTF8.GetString(samText).Split('\n'));
            }

            bs.Read(buf, 0, 4);
            // The next four bytes give the number of binary reference entries.
            blockLength = BitConverter.ToInt32(buf, 0);

            // A file must define references either through @SQ text or through the binary list.
            if (RefName2Id.Count == 0 && blockLength == 0)
            {
                throw new Exception("BAM: there is no header in File.");
            }

            // Reference Sequences.
            if (blockLength == 0)
            {
                // With no binary references, the tables already built from @SQ text are kept.
                return;
            }

            // Binary references replace whatever the text produced, so ids follow the binary
            // order.
            ReferenceSequences = new List<ReferenceSequenceInfo>();
            Id2RefName = new Dictionary<int, string>();
            RefName2Id = new Dictionary<string, int>();

            for (int i = 0; i < blockLength; i++)
            {
                bs.Read(buf, 0, 4);

                int nameLength = BitConverter.ToInt32(buf, 0);
                if (nameLength < 1)
                {
                    throw new InvalidDataException("BAM: invalid reference name length.");
                }

                var refName = ReadBytes(bs, nameLength);
                string rName = Encoding.UTF8.GetString(refName);
                // The stored name length includes a terminating NUL, which is dropped here; a
                // length of one gives an empty name.
                rName = rName.Substring(0, rName.Length - 1);

                bs.Read(buf, 0, 4);
                // The four length bytes are reinterpreted as unsigned.
                var refLength = (uint)BitConverter.ToInt32(buf, 0);

                // ReferenceSequences keeps the raw name, while the maps below use the ParseName
                // form.
                ReferenceSequences.Add(new ReferenceSequenceInfo(rName, refLength));
                rName = global::Utils.Parser.FastA.Utils.ParseName(rName);
                if (rName.Contains("MT") || rName.Contains("MITO") || rName == "M")
                {
                    MitoId = i;
                }

                Id2RefName.Add(i, rName);
                // Add throws if two references reduce to the same parsed name.
                RefName2Id.Add(rName, i);
            }
        }
        #endregion

        #region Public Properties

        public Dictionary<int, string> Id2RefName { get; private set; }

        public Dictionary<string, int> RefName2Id { get; private set; }

        public IList<ReferenceSequenceInfo> ReferenceSequences { get; private set; }

        public IList<string> Comments { get; private set; }

        public IList<RecordField> RecordFields { get; private set; }

        #endregion

        #region Public Methods

        public void Write(StreamWriter streamWriter)
        {
            foreach (var hr in RecordFields)
            {
                var sb = new StringBuilder(string.Format("@{0}", hr.Typecode));
                foreach (var rct in hr.Tags)
                {
                    sb.Append(string.Format("\t{0}:{1}", rct.Tag, rct.Value));
                }

                streamWriter.WriteLine(sb.ToString());
            }

            foreach (string comment in Comments)
            {
                streamWriter.WriteLine("@CO\t{0}", comment);
            }
        }

        public void Write(BgzfStream stream)
        {
        }

        public string IsValid()
        {
            string res;

            if (RecordFields.Count == 0)
            {
                res = "Header doesn'T contain any records";
            }
            else if (RecordFields.Count(rf => rf == null) > 0)
            {
                res = "Header contains null value";
            }
            else
            {
                List<RecordField> tags =
                    RecordFields.Where(f => DictionarySet.RequiredTagsForFieldTypes.Keys.Contains(f.Typecode, StringComparer.OrdinalIgnoreCase))
                                .ToList();

                foreach (var tag in tags)
                {
                    foreach (string s in DictionarySet.RequiredTagsForFieldTypes[tag.Typecode])
                    {
                        string tag1 = s;
                        if (tag.Tags.FirstOrDefault(T => string.Compare(T.Tag, tag1, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        {
                            // Returns at the first missing tag, so later records are not checked.
                            return string.Format("Mandatory tag not found {0} {1}", tag1, tag.Typecode);
                        }
                    }
                }
                res = string.Empty;
            }

            return res;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reads exactly count bytes, looping because one Read may return fewer. The chunk is
        /// capped at 64 KiB, e.g. 100000 bytes arrive as at most 65536 then 34464. A Read returning
        /// 0 before count is reached throws EndOfStreamException.
        /// </summary>
        private static byte[] ReadBytes(BgzfStream bs, int count)
        {
            var ms = new MemoryStream();
            var chunk = new byte[Math.Min(count, 65536)];
            int remaining = count;
            while (remaining > 0)
            {
                int n = bs.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                if (n <= 0)
                {
                    throw new EndOfStreamException("BAM: unexpected end of header.");
                }

                ms.Write(chunk, 0, n);
                remaining -= n;
            }

            return ms.ToArray();
        }

        private void GetReferenceSequencesInfoFromSAMHeader()
        {
            var result = new List<ReferenceSequenceInfo>();
            int i = 0;

            foreach (
                RecordField sq in RecordFields.Where(r => string.Compare(r.Typecode, "SQ", StringComparison.OrdinalIgnoreCase) == 0).ToList())
            {
                RecordFieldTag rct =
                    sq.Tags.FirstOrDefault(f => string.Compare(f.Tag, "SN", StringComparison.OrdinalIgnoreCase) == 0);

                if (rct != null)
                {
                    string name = rct.Value;

                    // remove chr.
                    if (name.Length > 3)
                    {
                        string temp = name.ToUpper();
                        if (temp[0] == 'C' && temp[1] == 'H' && temp[2] == 'R')
                        {
                            name = name.Substring(3);
                        }
                    }

                    RecordFieldTag ln = sq.Tags.FirstOrDefault(f => string.Compare(f.Tag, "LN", StringComparison.OrdinalIgnoreCase) == 0);

                    if (ln != null)
                    {
                        uint value;
                        if (uint.TryParse(ln.Value, out value))
                        {
                            Id2RefName.Add(i, name);
                            RefName2Id.Add(name, i);
                            i++;
                            result.Add(new ReferenceSequenceInfo(name, value));
                        }
                    }
                }
            }

            ReferenceSequences = result;
        }

        /// <summary>
        /// Rebuilds references from parallel arrays; lengths needs at least as many entries as
        /// names. ReferenceSequences receives each raw name. The stripped name is written back into
        /// the caller's names array and used in the maps and the mitochondrial check.
        /// </summary>
        public void GetReferenceSequencesInfoFromBAM(string[] names, uint[] lengths)
        {
            Id2RefName.Clear();
            RefName2Id.Clear();

            ReferenceSequences.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                ReferenceSequences.Add(new ReferenceSequenceInfo(names[i], lengths[i]));

                if (names[i].Length > 3)
                {
                    string temp = names[i].ToUpper();
                    if (temp[0] == 'C' && temp[1] == 'H' && temp[2] == 'R')
                    {
                        names[i] = names[i].Substring(3);
                    }
                }

                if (names[i].Contains("MT") || names[i].Contains("MITO") || names[i] == "M")
                {
                    MitoId = i;
                }

                Id2RefName.Add(i, names[i]);
                RefName2Id.Add(names[i], i);
            }
        }

        private void Read(IEnumerable<string> headLines)
        {
            // Materialized once because the lines are enumerated again by Count() further down.
            var lines = headLines as string[] ?? headLines.ToArray();

            foreach (string line in lines)
            {
                if (line == "")
                {
                    continue;
                }
                
                string[] fields = line.Split(TabDelim, StringSplitOptions.RemoveEmptyEntries);
                // The typecode is the first field minus its leading character, e.g. "@SQ" gives
                // "SQ".
                string recordTypecode = fields[0].Substring(1);
                if (string.Compare(recordTypecode, "CO", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    var header = new RecordField(recordTypecode);
                    for (int i = 1; i < fields.Length; i++)
                        header.Tags.Add(new RecordFieldTag(fields[i].Substring(0, 2), fields[i].Substring(3)));

                    RecordFields.Add(header);
                }
                else
                {
                    // Keeps the comment text after the four-character "@CO\t" prefix, including
                    // any tabs inside it.
                    Comments.Add(line.Substring(4));
                }
            }

            // Validation runs before references are derived, so an invalid header throws before
            // the maps are filled. An empty line set also fails here because it has no records.
            string result = IsValid();
            if (!string.IsNullOrEmpty(result))
            {
                throw new Exception(result);
            }

            // parsing Reference sequences from Head section.
            if (lines.Count() != 0)
            {
                GetReferenceSequencesInfoFromSAMHeader();
            }
        }

        #endregion

    }

    /// <summary>
    /// One header line: its typecode and its tags in input order.
    /// </summary>
    public class RecordField
    {
        #region Constructors and Destructors

        public RecordField(string tag)
        {
            Typecode = tag;
            Tags = new List<RecordFieldTag>();
        }

        #endregion

        #region Public Properties

        public string Typecode { get; private set; }

        public IList<RecordFieldTag> Tags { get; set; }

        #endregion
    }

    public class RecordFieldTag
    {
        #region Constructors and Destructors

        public RecordFieldTag(string tag, string value)
        {
            Tag = tag;
            Value = value;
        }

        #endregion

        #region Public Properties

        public string Tag { get; private set; }

        public string Value { get; private set; }

        #endregion
    }

    /// <summary>
    /// Name and length of one reference; as a struct, copies taken from ReferenceSequences do not
    /// share later changes.
    /// </summary>
    public struct ReferenceSequenceInfo
    {
        public string Name;
        public uint Length;

        public ReferenceSequenceInfo(string name, uint length)
        {
            Name = name;
            Length = length;
        }
    }
}
