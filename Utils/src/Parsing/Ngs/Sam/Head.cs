/*
 * Builds an in-memory SAM/BAM header from text lines, from a text stream, or from the binary
 * header at the start of a BGZF-compressed BAM stream. Text lines are split into typed records
 * with tags, plus comments. The result is then validated, and the @SQ records become the reference
 * list and the id/name lookup maps. On the binary path, a non-empty binary reference dictionary
 * then replaces that list and those maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Utils.Parsing.Bgzf;
using Utils.Parsing.FastA;
using BaseLibS.Util;

namespace Utils.Parsing.Ngs.Sam
{
    public class Head : IHead {

        public IList<ReferenceSequenceInfo> ReferenceSequences { get; private set; }
        public IList<string> Comments { get; } 
        public IList<RecordField> RecordFields { get; }
        public Dictionary<int, String> Id2RefName { get; }
        public Dictionary<string, int> RefName2Id { get; }
        /// <summary>
        /// Index of the last reference whose name looks mitochondrial, or -1 if none; only the
        /// binary constructor and GetReferenceSequencesInfoFromBAM set it.
        /// </summary>
        public int MitoId = -1;

        Head() {
            ReferenceSequences = new List<ReferenceSequenceInfo>();
            Comments = new List<String>();
            RecordFields = new List<RecordField>();
            Id2RefName = new Dictionary<int, String>();
            RefName2Id = new Dictionary<string, int>();
        }

        public Head(IEnumerable<String> headLines)  : this(){
            Read(headLines);
        }

        public Head(StreamReader streamReader) : this() {
            String line;
            List<String> tokens = new List<String>();
            // Stops at the first line that does not start with '@', which leaves the stream at the
            // first alignment line.
            while (streamReader.Peek() == '@' && (line = streamReader.ReadLine())!=null)
                tokens.Add(line);
            Read(tokens);
        }

        public Head(BgzfStream bs) : this() {
            byte[] buffer = new byte[4];
            // BAM layout: a 4-byte text length, the header text, a 4-byte reference count, then
            // for each reference a 4-byte name length, the NUL-terminated name and a 4-byte
            // sequence length.
            bs.Read(buffer, 0, 4);
            int count = BitConverter.ToInt32(buffer, 0);

            if (count > 0) {
                byte[] samHeader = new byte[count];
                bs.Read(samHeader, 0, count);
                Read(Encoding.UTF8.GetString(samHeader).Split('\n'));
            }

            bs.Read(buffer, 0, 4);
            count = BitConverter.ToInt32(buffer, 0);
            // Fails only when the text header gave no references and the binary dictionary is also
            // empty.
            if (RefName2Id.Count == 0 && count == 0)
                throw new Exception(String.Format("BAM: there is no header in File."));

            if (count == 0) return;

            // The binary dictionary takes precedence: references parsed from @SQ lines are
            // discarded and rebuilt here, so ids match the BAM reference indices.
            ReferenceSequences = new List<ReferenceSequenceInfo>();
            Id2RefName = new Dictionary<int, String>();
            RefName2Id = new Dictionary<string, int>();
            
            for (int i = 0; i < count; ++i) {
                bs.Read(buffer, 0, 4);
                int nameLength = BitConverter.ToInt32(buffer, 0);
                if (nameLength <= 0)
                    throw new InvalidDataException(String.Format("BAM: invalid reference name length {0}.", nameLength));
                byte[] s = new byte[nameLength];
                bs.Read(s, 0, s.Length);
                string name = Encoding.UTF8.GetString(s);
                // Drops the trailing NUL that nameLength counts.
                name = name.Substring(0, name.Length - 1);
                bs.Read(buffer, 0, 4);
                uint length = (uint)BitConverter.ToInt32(buffer, 0);
                ReferenceSequences.Add(new ReferenceSequenceInfo(name, length));
                // ReferenceSequences keeps the raw name, while the maps and the MitoId check use
                // the parsed form.
                name = global::Utils.Parsing.FastA.Utils.ParseName(name);
                if (name.Contains("MT") || name.Contains("MITO") || name == "M")
                    MitoId = i;
                Id2RefName.Add(i, name);
                RefName2Id.Add(name, i);
            }
        }

        /// <summary>
        /// Lines are split on tabs with empty fields removed. The first field minus its '@' is the
        /// type code, and each later field splits into a two-character tag and the text after the
        /// colon, e.g. "SN:chr1" gives tag "SN" and value "chr1".
        /// </summary>
        void Read(IEnumerable<String> headLines) {
            String[] caller = headLines as String[] ?? headLines.ToArray();
            foreach (var x in caller) {
                if (x == "") continue;
                var comps = x.Split(TabDelim, StringSplitOptions.RemoveEmptyEntries);
                var head = comps[0].Substring(1);
               if (String.Compare(head, "CO",StringComparison.OrdinalIgnoreCase) != 0) {
                    var curRecord = new RecordField(head);
                    for (var i = 1; i < comps.Length; i++) 
                        curRecord.Tags.Add(new RecordFieldTag(comps[i].Substring(0, 2), comps[i].Substring(3)));
                    RecordFields.Add(curRecord);
                }
                else {
                    // Keeps the comment text that follows "@CO" and its separator.
                    Comments.Add(x.Substring(4));
                }
            }

            string valid;

            if (!string.IsNullOrEmpty(valid = IsValid()))
                throw new Exception(valid);

            if (caller.Count() != 0)
                GetReferenceSequencesInfoFromSAMHeader();   
        }

        /// <summary>
        /// Writes all records first and all comments after them, so comments always follow the
        /// records wherever they appeared in the input.
        /// </summary>
        public void Write(StreamWriter streamWriter) {
            foreach (var x in RecordFields) {
                StringBuilder sb = new StringBuilder(String.Format("@{0}", x.Typecode));
                foreach (var y in x.Tags) {
                    sb.Append(String.Format("\t{0}:{1}", y.Tag, y.Value));
                }
                streamWriter.WriteLine(sb.ToString());
            }
            foreach (var y in Comments) {
                streamWriter.WriteLine("@CO\t{0}", y);
            }
        }

        public void Write(BgzfStream stream) {
            
        }

        /// <summary>
        /// Returns the first problem found as a message. It returns an empty string when there are
        /// records, none is null, and each record whose type is listed in
        /// DictionarySet.RequiredTagsForFieldTypes carries every required tag of that type,
        /// compared case-insensitively.
        /// </summary>
        public String IsValid() {
            if (RecordFields.Count == 0)
                return ("Header doesn'T contain any records");
            if (RecordFields.Count(rf => rf == null) > 0)
                return ("Header contains null value");
            var hdrRecords = RecordFields.Where(f => DictionarySet.RequiredTagsForFieldTypes.Keys.Contains(f.Typecode, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var hdrRec in hdrRecords) {
                foreach (var tag in DictionarySet.RequiredTagsForFieldTypes[hdrRec.Typecode]) {
                    if (hdrRec.Tags.FirstOrDefault(T => string.Compare(T.Tag, tag, StringComparison.OrdinalIgnoreCase) == 0) == null)
                        return string.Format("Mandatory tag not found {0} {1}", tag, hdrRec.Typecode);
                }
            }
            return string.Empty;
        }

        void GetReferenceSequencesInfoFromSAMHeader() {
            List<ReferenceSequenceInfo> tmp = new List<ReferenceSequenceInfo>();

            int i = 0;

            foreach (var rField in RecordFields.Where(r => String.Compare(r.Typecode, "SQ", StringComparison.OrdinalIgnoreCase) == 0).ToList()) {
                var s = rField.Tags.FirstOrDefault(f => string.Compare(f.Tag, "SN", StringComparison.OrdinalIgnoreCase) == 0);
                if (s != null) {
                    string name = s.Value;
                    if (name.Length > 3) {
                        var n = name.ToUpper();
                        if ((n[0] == 'C') && (n[1] == 'H') && (n[2] == 'R'))
                            name = name.Substring(3);
                    }
                    s = rField.Tags.FirstOrDefault(f => string.Compare(f.Tag, "LN", StringComparison.OrdinalIgnoreCase) == 0);
                    uint ln;
                    if (s != null && Parser.TryUint(s.Value, out ln)) {
                        Id2RefName.Add(i, name);
                        RefName2Id.Add(name, i);
                        ++i;
                        tmp.Add(new ReferenceSequenceInfo(name, ln));
                    }
                }
            }
            ReferenceSequences = tmp;
        }

        /// <summary>
        /// Rebuilds the references from the parallel arrays. ReferenceSequences keeps the original
        /// names, while the maps get names with a leading "chr" stripped, and those stripped names
        /// are written back into the caller's names array.
        /// </summary>
        public void GetReferenceSequencesInfoFromBAM(string[] names, uint[] lengths) {
            Id2RefName.Clear();
            RefName2Id.Clear();
            ReferenceSequences.Clear();

            for (int i = 0; i < names.Length; ++i) {
                ReferenceSequences.Add(new ReferenceSequenceInfo(names[i], lengths[i]));

                if(names[i].Length > 3) {
                    var x = names[i].ToUpper();
                    if ((x[0] == 'C') && (x[1] == 'H') && (x[2] == 'R'))
                        names[i] = names[i].Substring(3);
                }

                if (names[i].Contains("MT") || names[i].Contains("MITO") || names[i] == "M")
                    MitoId = i;
                Id2RefName.Add(i, names[i]);
                RefName2Id.Add(names[i], i);
            }
        }

        private static readonly char[] TabDelim = new[] { '\t' };
    }
}
