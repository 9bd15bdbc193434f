/*
 * Holds the settings for a whole calling run and moves them to and from a CallingParams XML
 * element. AnnotateParams, ExtractParams and MergeParams also accept this element and derive their
 * own values from it, so its element names and order are shared input for them. ReadXml expects a
 * filePaths list first and then the scalar settings in a fixed order. WriteXml emits that same
 * order and puts each path in an element named "string".
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Globalization;

namespace Utils.Ngs.Calling
{
	public class CallingParams : IXmlSerializable
	{
		public const string XmlName = "CallingParams";

		public string[] Files { get; private set; }
		public string GenomeFasta { get; private set; }
		public string GenomeAnnotation { get; private set; }
		public string VariantsAnnotation { get; private set; }
		public string TmpFolder { get; private set; }
		public string FinalFolder { get; private set; }
		public int Threads { get; private set; }
		public int MinTotalDepth { get; private set; }
		public int MinAltDepth { get; private set; }
		public double MinAltFrequency { get; private set; }
		public byte MinBaseQuality { get; private set; }
		public byte MinAlignmentQuality { get; private set; }
		public bool ParseAsSingleEndReads { get; private set; }


		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public CallingParams()
		{ }

		public CallingParams(
			string[] files,
			string genomeFasta,
			string genomeAnnotation,
			string variantsAnnotation,
			string tmpFolder,
			string finalFolder,
			int threads,
			int minTotalDepth,
			int minAltDepth,
			double minAltFrequency,
			byte minBaseQuality,
			byte minAlignmentQuality,
			bool parseAsSingleEndReads
		)
		{
			Files = files;
			GenomeFasta = genomeFasta;
			GenomeAnnotation = genomeAnnotation;
			VariantsAnnotation = variantsAnnotation;
			TmpFolder = tmpFolder;
			FinalFolder = finalFolder;
			Threads = threads;
			MinTotalDepth = minTotalDepth;
			MinAltDepth = minAltDepth;
			MinAltFrequency = minAltFrequency;
			MinBaseQuality = minBaseQuality;
			MinAlignmentQuality = minAlignmentQuality;
			ParseAsSingleEndReads = parseAsSingleEndReads;
		}

		public void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();

			// Unlike the sibling classes, this method has no fallback: any root other than
			// CallingParams makes ReadStartElement throw.
			reader.ReadStartElement(XmlName);

			// After the root start tag is read, the reader is on filePaths. A self-closing
			// filePaths element has no end tag, so only ReadStartElement is called for it; calling
			// ReadEndElement as well would throw.
			if (reader.IsEmptyElement)
			{
				reader.ReadStartElement("filePaths");
				Files = new string[0];
			}
			else
			{
				reader.ReadStartElement("filePaths");
				var files = new List<string>();
				// The loop takes the text of each consecutive child element whatever its name, and
				// stops at the first node that is not an element, which is normally the filePaths
				// end tag.
				while (reader.NodeType == XmlNodeType.Element)
					files.Add(reader.ReadElementContentAsString());
				reader.ReadEndElement();

				Files = files.ToArray();
			}
			GenomeFasta = reader.ReadElementContentAsString("genomeFasta", "");
			GenomeAnnotation = reader.ReadElementContentAsString("genomeAnnotation", "");
			VariantsAnnotation = reader.ReadElementContentAsString("variantsAnnotation", "");
			TmpFolder = reader.ReadElementContentAsString("tmpFolder", "");
			FinalFolder = reader.ReadElementContentAsString("finalFolder", "");
			// The remaining reads require these exact element names in this order; the thread
			// count is stored under "numThreads".
			Threads = reader.ReadElementContentAsInt("numThreads", "");
			MinTotalDepth = reader.ReadElementContentAsInt("minTotalDepth", "");
			MinAltDepth = reader.ReadElementContentAsInt("minAltDepth", "");
			MinAltFrequency = reader.ReadElementContentAsDouble("minAltFrequency", "");
			// In an unchecked context the byte cast keeps only the low 8 bits, so a stored 300
			// reads as 44 and -1 reads as 255.
			MinBaseQuality = (byte) reader.ReadElementContentAsInt("minBaseQuality", "");
			MinAlignmentQuality = (byte) reader.ReadElementContentAsInt("minAlignmentQuality", "");
			// The text must be an xs:boolean value: "true", "false", "1" or "0".
			ParseAsSingleEndReads = reader.ReadElementContentAsBoolean("parseAsSingleEndReads", "");

			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);

			writer.WriteStartElement("filePaths");
			foreach (string file in Files)
				writer.WriteElementString("string", file);
			writer.WriteEndElement();

			writer.WriteElementString("genomeFasta", GenomeFasta);
			writer.WriteElementString("genomeAnnotation", GenomeAnnotation);
			writer.WriteElementString("variantsAnnotation", VariantsAnnotation);
			writer.WriteElementString("tmpFolder", TmpFolder);
			writer.WriteElementString("finalFolder", FinalFolder);
			writer.WriteElementString("numThreads", Threads.ToString());
			writer.WriteElementString("minTotalDepth", MinTotalDepth.ToString());
			writer.WriteElementString("minAltDepth", MinAltDepth.ToString());
			writer.WriteElementString("minAltFrequency", MinAltFrequency.ToString(CultureInfo.InvariantCulture));
			writer.WriteElementString("minBaseQuality", MinBaseQuality.ToString());
			writer.WriteElementString("minAlignmentQuality", MinAlignmentQuality.ToString());
			// bool.ToString gives "True" or "False", so it is lowercased to produce the xs:boolean
			// form that ReadElementContentAsBoolean accepts.
			writer.WriteElementString("parseAsSingleEndReads", ParseAsSingleEndReads.ToString().ToLower());

			writer.WriteEndElement();
		}

		#endregion
	}
} // end of namespace Utils.Ngs.Calling
