/*
 * Holds settings for an extraction step that pairs each input file with an output file by index
 * and also names a summary output. ReadXml accepts either its own ExtractParams element, which
 * lists both file sets explicitly, or a CallingParams element. For CallingParams input, each
 * output is derived as a .pos file in TmpFolder, which is the same naming AnnotateParams and
 * MergeParams use for their inputs. WriteXml always writes the ExtractParams form.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Utils.Ngs.Calling
{
	public class ExtractParams : IXmlSerializable
	{
		public const string XmlName = "ExtractParams";

		public string[] FilesIn { get; private set; }
		public string[] FilesOut { get; private set; }
		public string SummaryOut { get; private set; }
		public int Threads { get; private set; }
		public byte MinBaseQuality { get; private set; }
		public byte MinAlignmentQuality { get; private set; }
		public bool ParseAsSingleEndReads { get; private set; }

		#region IXmlSerializable Members

		public ExtractParams()
		{}

		public ExtractParams(
			string[] filesIn,
			string[] filesOut,
			string summaryOut,
			int threads,
			byte minBaseQuality,
			byte minAlignmentQuality,
			bool parseAsSingleEndReads
		) {
			FilesIn = filesIn;
			FilesOut = filesOut;
			SummaryOut = summaryOut;
			Threads = threads;
			MinBaseQuality = minBaseQuality;
			MinAlignmentQuality = minAlignmentQuality;
			ParseAsSingleEndReads = parseAsSingleEndReads;
		}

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

					// The list children are read by position, not by name, which matches the
					// "string" items that WriteXml emits.
					reader.ReadStartElement("filePaths");
					var files = new List<string>();
					while (reader.NodeType == XmlNodeType.Element)
						files.Add(reader.ReadElementContentAsString());
					reader.ReadEndElement();
					FilesIn = files.ToArray();
					// ToArray has already copied the input paths, so clearing the list lets it be
					// reused for the output paths without changing FilesIn.
					files.Clear();

					reader.ReadStartElement("fileOutputPaths");
					while (reader.NodeType == XmlNodeType.Element)
						files.Add(reader.ReadElementContentAsString());
					reader.ReadEndElement();
					FilesOut = files.ToArray();

					// Inputs and outputs are paired by index, so unequal counts are rejected
					// before the remaining fields are read.
					if (FilesIn.Length != FilesOut.Length) throw new XmlException("Not equal amount of input and output files");

					SummaryOut = reader.ReadElementContentAsString("summaryOut", "");
					Threads = reader.ReadElementContentAsInt("numThreads", "");
					MinBaseQuality = (byte) reader.ReadElementContentAsInt("minBaseQuality", "");
					MinAlignmentQuality = (byte) reader.ReadElementContentAsInt("minAlignmentQuality", "");
					ParseAsSingleEndReads = reader.ReadElementContentAsBoolean("parseAsSingleEndReads", "");

					reader.ReadEndElement();
					break;
				case CallingParams.XmlName:
					var callingParams = new CallingParams();
					callingParams.ReadXml(reader);
					FilesIn = callingParams.Files;
					FilesOut = new string[FilesIn.Length];
					// Example: Files ["/d/a.bam", "/d/b.bam"] with TmpFolder "/t" gives FilesOut
					// ["/t/a.pos", "/t/b.pos"].
					for (int i = 0; i < FilesOut.Length; i++)
						FilesOut[i] = Path.Combine(callingParams.TmpFolder, Path.GetFileNameWithoutExtension(FilesIn[i]) + ".pos");

					// The summary gets a fixed name inside FinalFolder.
					SummaryOut = Path.Combine(callingParams.FinalFolder, "extractionSummary.xml");
					Threads = callingParams.Threads;
					MinBaseQuality = callingParams.MinBaseQuality;
					MinAlignmentQuality = callingParams.MinAlignmentQuality;
					ParseAsSingleEndReads = callingParams.ParseAsSingleEndReads;
					break;
				default:
					throw new XmlException("Unexpected element: " + reader.Name);
			}
		}

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(XmlName);

			writer.WriteStartElement("filePaths");
			foreach (string file in FilesIn)
				writer.WriteElementString("string", file);
			writer.WriteEndElement();

			writer.WriteStartElement("fileOutputPaths");
			foreach (string file in FilesOut)
				writer.WriteElementString("string", file);
			writer.WriteEndElement();

			writer.WriteElementString("summaryOut", SummaryOut);
			writer.WriteElementString("numThreads", Threads.ToString());
			writer.WriteElementString("minBaseQuality", MinBaseQuality.ToString());
			writer.WriteElementString("minAlignmentQuality", MinAlignmentQuality.ToString());
			// The boolean is lowercased so it reads back as a valid xs:boolean.
			writer.WriteElementString("parseAsSingleEndReads", ParseAsSingleEndReads.ToString().ToLower());

			writer.WriteEndElement();
		}

		#endregion
	}
} // end of namespace Utils.Ngs.Calling
