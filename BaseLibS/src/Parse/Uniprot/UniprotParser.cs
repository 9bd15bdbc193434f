using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace BaseLibS.Parse.Uniprot {
	/// <summary>
	/// Reads UniProt XML files (plain or .gz) entry by entry and hands each entry to a handler. The
	/// constructor does the parsing: first the Swiss-Prot file, then the TrEMBL file; a file name that
	/// is empty is skipped.
	/// </summary>
	public class UniprotParser {
		public UniprotParser(string swissprotFile, string tremblFile, bool readFeatures, Action<UniprotEntry> handle,
			bool readSequence) {
			foreach (string file in new[] {swissprotFile, tremblFile}) {
				if (!string.IsNullOrEmpty(file)) {
					Parse(file, readFeatures, handle, readSequence);
				}
			}
		}

		public UniprotParser(string file, Action<UniprotEntry> handle) {
			Parse(file, true, handle, true);
		}

		public static void Parse(string file, bool readFeatures, Action<UniprotEntry> handle, bool readSequence) {
			Stream stream = File.OpenRead(file);
			if (file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) {
				stream = new GZipStream(stream, CompressionMode.Decompress);
			}
			XmlReaderSettings settings = new XmlReaderSettings {
				IgnoreWhitespace = true,
				IgnoreComments = true,
				DtdProcessing = DtdProcessing.Ignore
			};
			using (stream)
			using (XmlReader reader = XmlReader.Create(stream, settings)) {
				reader.MoveToContent();
				while (!reader.EOF) {
					if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "entry") {
						XElement entry = (XElement) XNode.ReadFrom(reader);
						handle(UniprotEntry.FromXml(entry, readFeatures, readSequence));
					} else {
						reader.Read();
					}
				}
			}
		}
	}
}
