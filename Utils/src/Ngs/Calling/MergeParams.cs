/*
 * Holds the list of files to merge and a thread count, and moves them to and from XML. ReadXml
 * accepts its own MergeParams element or a CallingParams element. For CallingParams input, the
 * files are derived as the TmpFolder .pos paths that ExtractParams produces from the same input.
 */
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Utils.Ngs.Calling
{
	public class MergeParams : IXmlSerializable
	{
		public const string XmlName = "MergeParams";

		public string[] Files { get; private set; }
		public int Threads { get; private set; }

		public MergeParams()
		{}

		public MergeParams(string[] files, int threads)
		{
			Files = files;
			Threads = threads;
		}

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();

			switch (reader.Name)
			{
				case XmlName:
					reader.ReadStartElement(XmlName);

					reader.ReadStartElement("filePaths");
					var files = new List<string>();
					// Every child element of filePaths is read as a path, whatever its name.
					while (reader.NodeType == XmlNodeType.Element)
						files.Add(reader.ReadElementContentAsString());
					Files = files.ToArray();
					// This closes filePaths; the later ReadEndElement closes MergeParams.
					reader.ReadEndElement();

					Threads = reader.ReadElementContentAsInt("numThreads", "");

					reader.ReadEndElement();
					break;
				case CallingParams.XmlName:
					var callingParams = new CallingParams();
					callingParams.ReadXml(reader);
					Files = new string[callingParams.Files.Length];
					for (int i = 0; i < Files.Length; i++)
						Files[i] = Path.Combine(callingParams.TmpFolder, Path.GetFileNameWithoutExtension(callingParams.Files[i]) + ".pos");
					Threads = callingParams.Threads;
					break;
				default:
					throw new XmlException("Unexpected element: " + reader.Name);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);

			writer.WriteStartElement("filePaths");
			foreach (string file in Files)
				writer.WriteElementString("string", file);
			writer.WriteEndElement();

			writer.WriteElementString("numThreads", Threads.ToString());

			writer.WriteEndElement();
		}

		#endregion
	}
} // end of namespace Utils.Ngs.Calling
