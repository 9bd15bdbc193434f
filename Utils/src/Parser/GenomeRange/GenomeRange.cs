/*
 * Reads and writes a genome-range file: header lines, then typed records. ReadHeader takes the
 * leading comment ('#'), track and browser lines from a text stream. It hands back the first line
 * that is none of these, so the caller can parse records from it. _read restores the same header
 * from a binary stream. Write emits either plain text or a gzip-compressed binary layout.
 * TrackLine and BrowserLine share HeadLine's attribute parser, which stores each attribute as a
 * ValueAttributePair keyed by its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using static Utils.Parser.RegexSet;

namespace Utils.Parser.GenomeRange {
	public class GenomeRange<T> : GenomeRangeHead where T : IGenomeRangeRecord {
		public T[] Records;
#region Read Methods
		/// <summary>
		/// Reading stops at the first line that IsAdditionalLine rejects, and that line (or null at
		/// the end of the stream) comes back through the out parameter. Only the last track line is
		/// kept. Browser lines are merged into Browser: an entry already there is kept, and
		/// otherwise the first value seen for an attribute wins.
		/// </summary>
		internal void ReadHeader(StreamReader stream, out string line) {
			var browserLines = new List<BrowserLine>();
			while ((line = stream.ReadLine()) != null) {
				int lineNum;
				if ((lineNum = IsAdditionalLine(line)) == -1) {
					break;
				}
				switch (lineNum) {
					case 0: GeneralComments.Add(line); break;
					case 1: Track = new TrackLine(line); break;
					case 2: browserLines.Add(new BrowserLine(line)); break;
					default: break;
				}
			}
			if (browserLines.Count == 0) { return; }
			foreach (var bl in browserLines) {
				foreach (var kvp in bl.Records) {
					if (!Browser.Records.ContainsKey(kvp.Key)) {
						Browser.Records.Add(kvp.Key, kvp.Value);
					}
				}
			}
		}

		/// <summary>
		/// Reads the binary header in the order the compressed Write produces it: the comment
		/// count, the comments, then a presence flag before each of the track and browser blocks.
		/// An absent block leaves the existing empty instance in place.
		/// </summary>
		internal void _read(BinaryReader stream) {
			int count = stream.ReadInt32();
			while (--count >= 0) {
				GeneralComments.Add(stream.ReadString());
			}
			if (stream.ReadBoolean()) Track = new TrackLine(stream);
			if (stream.ReadBoolean()) Browser = new BrowserLine(stream);
		}
#endregion
		/// <summary>
		/// Disposing the writer also closes the given FileStream, so the stream cannot be reused
		/// after this call. In the gzip branch, disposal is also what completes the compressed
		/// output.
		/// </summary>
		public void Write(FileStream stream, bool compressOutput = false) {
			if (compressOutput) {
				using (var writer = new BinaryWriter(new GZipStream(stream, CompressionMode.Compress))) {
					writer.Write(GeneralComments.Count);
					foreach (var comment in GeneralComments) {
						writer.Write(comment);
					}
					// A flag precedes each head block so _read knows whether a block follows; an
					// empty block is written as false alone.
					if (Track.Records.Count == 0) { writer.Write(false); } else { writer.Write(true); Track.Write(writer); }
					if (Browser.Records.Count == 0) { writer.Write(false); } else { writer.Write(true); Browser.Write(writer); }

					writer.Write(Records.Length);
					for (int i = 0; i < Records.Length; i++) {
						Records[i].Write(writer);
					}
				}
			} else {
				using (var writer = new StreamWriter(stream)) {
					foreach (var comment in GeneralComments) {
						writer.Write(comment + "\n");
					}
					if (Track.Records.Count != 0) {
						Track.Write(writer);
					}
					if (Browser.Records.Count != 0) {
						Browser.Write(writer);
					}
					for (int i = 0; i < Records.Length; i++) {
						Records[i].Write(writer);
					}
				}
			}
		}

		/// <summary>
		/// Classifies a line by its first word: 0 for a comment starting with '#', 1 when the text
		/// before the first space equals the track keyword, 2 for the browser keyword, and -1
		/// otherwise, including a line with no space. For example, 'track name=x' gives 1 and 'chr1
		/// 100 200' gives -1.
		/// </summary>
		private int IsAdditionalLine(string line) {
			if (line[0] == '#') {
				return 0;
			} else {
				var indexOf = line.IndexOf(' ');
				if (indexOf == -1) { return -1; } else if (line.Substring(0, indexOf) == Track.KeyWord) {
					return 1;
				} else if (line.Substring(0, indexOf) == Browser.KeyWord) {
					return 2;
				} else { return -1; }
			}
		}
	}

	public class GenomeRangeHead {
		public List<string> GeneralComments = new List<string>();
		public TrackLine Track = new TrackLine();
		public BrowserLine Browser = new BrowserLine();
	}

	public class BrowserLine : HeadLine {
		public string KeyWord = "browser";
		public string[] Attributes = { "position", "hide", "dense", "pack", "squish", "full" };
		public char Connector = ' ';
		/// <summary>
		/// Attribute and value are separated by a space here, and any attribute outside Attributes
		/// throws.
		/// </summary>
		public BrowserLine(string line) : base(line, ' ') {
			foreach (var record in Records.Keys) {
				if (!Attributes.Contains(record)) throw new Exception("There are no such attribute '" + record + "' in " + KeyWord + " line '" + line + "'.");
			}
		}
		public BrowserLine() { }
		public BrowserLine(BinaryReader s) : base(s) { }

		/// <summary>
		/// Writes one browser line per attribute, for example 'browser position chr1:1-100'.
		/// </summary>
		public override void Write(StreamWriter stream) {
			foreach (var valueAttributePair in Records.Values) {
				stream.Write($"{KeyWord} {valueAttributePair.Write(Connector)}\n");
			}
		}
	}
	public class TrackLine : HeadLine {
		public string KeyWord = "track";
		public string[] Attributes = { "name", "description","type", "visibility", "color", "itemRgb", "colorByStrand", "useScore", "group", "priority", "db", "offset", "maxItems", "url", "htmlUrl", "bigDataUrl" };
		public char Connector = '=';

		public TrackLine() { }

		public TrackLine(string line) : base(line, '=') {
			foreach (var record in Records.Keys) {
				if(!Attributes.Contains(record))throw new Exception("There are no such attribute '" + record + "' in " + KeyWord + " line '" + line + "'.");
			}
		}

		public TrackLine(BinaryReader s) : base(s) { }
		/// <summary>
		/// All attributes go on one space-separated line after the keyword, for example track
		/// name=x description="a b".
		/// </summary>
		public override void Write(StreamWriter stream) {
			var fda = new List<string>() { KeyWord };
			foreach (var valueAttributePair in Records.Values){
				fda.Add(valueAttributePair.Write(Connector));
			}
			stream.Write($"{string.Join(" ", fda)}\n");
		}
	}
	public abstract class HeadLine {
		public string KeyWord;
		internal string[] Attributes;
		public abstract void Write(StreamWriter stream);
		internal char Connector = char.MaxValue;
		public Dictionary<string, ValueAttributePair> Records = new Dictionary<string, ValueAttributePair>();

		/// <summary>
		/// Walks the text after the first space. Each attribute runs up to the next connector, and
		/// its value runs either to the next space or, when it opens with a quote, to the closing
		/// quote, which is stripped. Example with '=': for track name=foo description="a b", attr
		/// starts at 5, 'name' ends at the '=' at 10 and 'foo' at the space at 14. Then
		/// 'description' ends at 26, the quote at 27 is skipped, and the closing quote at 31 sets
		/// prev to 32, the line length, so the loop ends with the value 'a b'.
		/// </summary>
		public HeadLine(string line, char connector) {
			Connector = connector;
			int prev = 0, attr = line.IndexOf(' ');
			// A line with no space yields no records.
			if (attr == -1) return;
			while (attr != line.Length) {
				int value = line.IndexOf(Connector, attr + 1);
				string attribute = line.Substring(attr + 1, value - attr-1);
				string realValue;
				if (line[value + 1] == '"') {
					value++;
					prev = line.IndexOf('"', value + 2) + 1;
					// IndexOf returns -1 when there is no closing quote, which turns prev into 0.
					if (prev == 0) throw new Exception("Non paired quotes of value '" + line.Substring(value) + "' in " + KeyWord + " line '" + line + "'.");
					realValue = line.Substring(value + 1, prev - value - 2);
				} else {
					prev = line.IndexOf(' ', value + 1);
					if (prev == -1) prev = line.Length;
					realValue = line.Substring(value + 1, prev - value - 1);
				}
				attr = prev;
				// A repeated attribute keeps its first value.
				if(!Records.ContainsKey(attribute))Records.Add(attribute, new ValueAttributePair(attribute, realValue));
			}
		}

		/// <summary>
		/// Dictionary.Add throws if the same attribute appears twice in the binary data.
		/// </summary>
		public HeadLine(BinaryReader stream) {
			var a = stream.ReadInt32();
			ValueAttributePair kvp;
			for (int i = 0; i < a; i++) {
				kvp = new ValueAttributePair(stream);
				Records.Add(kvp.Attribute, kvp);
			}
		}

		public HeadLine() {}

		public void Write(BinaryWriter stream) {
			stream.Write(Records.Count);
			foreach (var item in Records.Values) {
				item.Write(stream);
			}
		}
	}

	public class ValueAttributePair {
		public string Value { get; private set; }
		public string Attribute { get; private set; }

		public ValueAttributePair(string attribute, string value) {
			Attribute = attribute;
			Value = value;
		}

		/// <summary>
		/// Splits at the first connector, so 'a=b=c' gives attribute 'a' and value 'b=c'. The
		/// connector must be present, because a missing one makes Substring throw.
		/// </summary>
		public ValueAttributePair(string line, char connection) {
			var con = line.IndexOf(connection);
			Attribute = line.Substring(0, con);
			Value = line.Substring(con + 1);
		}

		public ValueAttributePair(BinaryReader stream) {
			Attribute = stream.ReadString();
			Value = stream.ReadString();
		}

		public void Write(BinaryWriter stream) {
			stream.Write(Attribute);
			stream.Write(Value);
		}

		public void Write(StreamWriter stream, char connection) {
			stream.Write(Write(connection) +"\n");
		}

		/// <summary>
		/// A value containing a space is quoted so that HeadLine's parser reads it back whole; for
		/// example, name and 'a b' with '=' give name="a b".
		/// </summary>
		public string Write(char connection) {
			if (Value.IndexOf(' ') != -1) {
				return $"{Attribute}{connection}\"{Value}\"";
			}
			return $"{Attribute}{connection}{Value}";
		}
	}
	
}
