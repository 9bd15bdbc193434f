using System.Xml;

namespace Utils.Ngs.Calling
{
    /// <summary>
    /// The summaries of one extraction run, one per input file in input order.
    /// </summary>
    public class ExtractSummaries
    {
        public ExtractSummary[] Summaries { get; set; }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("ExtractSummaries");
            foreach (var s in Summaries) s.WriteXml(writer);
            writer.WriteEndElement();
        }
    }
}
