using System.IO;
using System.Text;

namespace Utils.Parser.Ngs.Sam
{
    public partial class Head
    {
        /// <summary>
        /// Writes the binary BAM header that follows the "BAM\1" magic, the part that
        /// Head(BgzfStream) reads: the header text with its length, then the reference count and
        /// each reference's NUL-terminated name and length.
        /// </summary>
        public void Write(BinaryWriter bw)
        {
            var text = new StringBuilder();
            foreach (var hr in RecordFields)
            {
                text.Append('@').Append(hr.Typecode);
                foreach (var tag in hr.Tags) text.Append('\t').Append(tag.Tag).Append(':').Append(tag.Value);
                text.Append('\n');
            }
            foreach (var comment in Comments) text.Append("@CO\t").Append(comment).Append('\n');
            var textBytes = Encoding.UTF8.GetBytes(text.ToString());
            bw.Write(textBytes.Length);
            bw.Write(textBytes);
            bw.Write(ReferenceSequences.Count);
            foreach (var rs in ReferenceSequences)
            {
                var name = Encoding.UTF8.GetBytes(rs.Name);
                bw.Write(name.Length + 1);
                bw.Write(name);
                bw.Write((byte)0);
                bw.Write((int)rs.Length);
            }
        }
    }
}
