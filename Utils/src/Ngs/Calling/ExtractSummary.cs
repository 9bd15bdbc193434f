using System.Xml;

namespace Utils.Ngs.Calling
{
    /// <summary>
    /// Read counts of one extracted alignment file: all reads on a reference, and those that
    /// passed the mapping-quality filter.
    /// </summary>
    public class ExtractSummary
    {
        public string File { get; set; }
        public long AllReads { get; set; }
        public long AcceptedReads { get; set; }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("ExtractSummary");
            writer.WriteElementString("file", File);
            writer.WriteElementString("allReads", AllReads.ToString());
            writer.WriteElementString("acceptedReads", AcceptedReads.ToString());
            writer.WriteEndElement();
        }
    }
}
