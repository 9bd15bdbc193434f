/*
 * Holds the settings for an annotation step and moves them to and from XML through
 * IXmlSerializable. ReadXml accepts two root elements. Its own AnnotateParams element is read
 * field by field in a fixed order. A CallingParams element is parsed by CallingParams, and this
 * class then derives its input and output paths from it and copies the genome, annotation and
 * threshold values. WriteXml always writes the AnnotateParams form, so a file written after
 * reading CallingParams input reads back through the first branch. The parameterless constructor
 * leaves every property at its default until ReadXml fills it in.
 */
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;

namespace Utils.Ngs.Calling
{
	public class AnnotateParams : IXmlSerializable
	{
		public const string XmlName = "AnnotateParams";

		public string File { get; private set; }
		public string TmpFolder { get; private set; }
		public string GenomeFasta { get; private set; }
		public string GenomeAnnotation { get; private set; }
		public string VariantsAnnotation { get; private set; }
		public string ProteinsOut { get; private set; }
		public string VariantsOut { get; private set; }
		public string TranscriptsOut { get; private set; }
		public int MinTotalDepth { get; private set; }
		public int MinAltDepth { get; private set; }
		public double MinAltFrequency { get; private set; }

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			// No schema is supplied, so the element layout is defined only by the read and write
			// code below.
			return null;
		}

		public AnnotateParams()
		{ }

		public AnnotateParams(
			string file,
			string tmpFolder,
			string genomeFasta,
			string genomeAnnotation,
			string variantsAnnotation,
			string proteinFastaOut,
			string variantsOut,
			string transcriptsFileOut,
			int minTotalDepth,
			int minAltDepth,
			double minAltFrequency
		)
		{
			File = file;
			TmpFolder = tmpFolder;
			GenomeFasta = genomeFasta;
			GenomeAnnotation = genomeAnnotation;
			VariantsAnnotation = variantsAnnotation;
			ProteinsOut = proteinFastaOut;
			VariantsOut = variantsOut;
			TranscriptsOut = transcriptsFileOut;
			MinTotalDepth = minTotalDepth;
			MinAltDepth = minAltDepth;
			MinAltFrequency = minAltFrequency;
		}

		public void ReadXml(XmlReader reader)
		{
			// MoveToContent skips the XML declaration, whitespace and comments, so reader.Name
			// holds the root element's name when the switch runs.
			reader.MoveToContent();

			switch (reader.Name)
			{
				case XmlName:
					reader.ReadStartElement(XmlName);
					// Each ReadElementContentAsString call checks the element name in the empty
					// namespace, so the children must appear in exactly this order; a missing or
					// reordered element throws XmlException.
					File = reader.ReadElementContentAsString("filePath", "");
					TmpFolder = reader.ReadElementContentAsString("tmpFolder", "");
					GenomeFasta = reader.ReadElementContentAsString("genomeFasta", "");
					GenomeAnnotation = reader.ReadElementContentAsString("genomeAnnotation", "");
					VariantsAnnotation = reader.ReadElementContentAsString("variantsAnnotation", "");
					ProteinsOut = reader.ReadElementContentAsString("proteinsOut", "");
					VariantsOut = reader.ReadElementContentAsString("variantsOut", "");
					TranscriptsOut = reader.ReadElementContentAsString("transcriptsOut", "");
					// The integer and double reads throw if the element text cannot be parsed as
					// that type.
					MinTotalDepth = reader.ReadElementContentAsInt("minTotalDepth", "");
					MinAltDepth = reader.ReadElementContentAsInt("minAltDepth", "");
					MinAltFrequency = reader.ReadElementContentAsDouble("minAltFrequency", "");
					reader.ReadEndElement();
					break;
				// CallingParams.ReadXml consumes the whole element, including its end tag, so this
				// branch does not call ReadEndElement.
				case CallingParams.XmlName:
					var callingParams = new CallingParams();
					callingParams.ReadXml(reader);
					// The input path comes from the first listed file: Files[0] "/data/s1.bam"
					// with TmpFolder "/tmp/run" gives "/tmp/run/s1.pos". An empty file list makes
					// this index throw IndexOutOfRangeException.
					File = Path.Combine(callingParams.TmpFolder, Path.GetFileNameWithoutExtension(callingParams.Files[0]) + ".pos");
					TmpFolder = callingParams.TmpFolder;
					GenomeFasta = callingParams.GenomeFasta;
					GenomeAnnotation = callingParams.GenomeAnnotation;
					VariantsAnnotation = callingParams.VariantsAnnotation;
					// The three output files get fixed names inside FinalFolder.
					ProteinsOut = Path.Combine(callingParams.FinalFolder, "proteins.fa");
					VariantsOut = Path.Combine(callingParams.FinalFolder, "variants.txt");
					TranscriptsOut = Path.Combine(callingParams.FinalFolder, "transcripts.txt");
					MinTotalDepth = callingParams.MinTotalDepth;
					MinAltDepth = callingParams.MinAltDepth;
					MinAltFrequency = callingParams.MinAltFrequency;
					break;
				default:
					throw new XmlException("Unexpected element: " + reader.Name);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);

			writer.WriteElementString("filePath", File);
			writer.WriteElementString("tmpFolder", TmpFolder);
			writer.WriteElementString("genomeFasta", GenomeFasta);
			writer.WriteElementString("genomeAnnotation", GenomeAnnotation);
			writer.WriteElementString("variantsAnnotation", VariantsAnnotation);
			writer.WriteElementString("proteinsOut", ProteinsOut);
			writer.WriteElementString("variantsOut", VariantsOut);
			writer.WriteElementString("transcriptsOut", TranscriptsOut);
			writer.WriteElementString("minTotalDepth", MinTotalDepth.ToString());
			writer.WriteElementString("minAltDepth", MinAltDepth.ToString());
			// The invariant culture writes 0.2 as "0.2" rather than "0,2", which is the form
			// ReadElementContentAsDouble expects when the file is read back.
			writer.WriteElementString("minAltFrequency", MinAltFrequency.ToString(CultureInfo.InvariantCulture));

			writer.WriteEndElement();
		}

		#endregion
	}
} // end of namespace Utils.Ngs.Calling
