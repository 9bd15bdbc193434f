using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Search
{
	/// <summary>
	/// The cross-link pattern of an identified candidate in text form, as written to the cross-link
	/// tables: links between the peptides ("i:j;" per link, i on peptide 1, j on peptide 2), links
	/// within peptide 1 and within peptide 2 ("i:j;" per link) and dead-end (unsaturated) links on
	/// peptide 1 and peptide 2 ("i;" per site). Positions are 1-based residue positions, 0 the
	/// N-terminus (which the cross-link table puts on residue 1); a field without links is "-".
	/// ToString joins the five fields with tabs in that order.
	/// </summary>
	public class LinkPatternData
	{
		public const string none = "-";
		public string InterLinks { get; }
		public string IntraLinks1 { get; }
		public string IntraLinks2 { get; }
		public string DeadEnds1 { get; }
		public string DeadEnds2 { get; }

		public LinkPatternData(string interLinks, string intraLinks1, string intraLinks2, string deadEnds1, string deadEnds2)
		{
			InterLinks = Norm(interLinks);
			IntraLinks1 = Norm(intraLinks1);
			IntraLinks2 = Norm(intraLinks2);
			DeadEnds1 = Norm(deadEnds1);
			DeadEnds2 = Norm(deadEnds2);
		}

		/// <summary>
		/// The text form of a link pattern. Its sites (0 = N-terminus, residue i = i + 1, length + 1 =
		/// C-terminus) are the positions, the C-terminus lying on the last residue.
		/// </summary>
		public LinkPatternData(LinkPatternResult pattern, int length1, int length2) : this(
			Links(pattern.interLinks, length1, length2), Links(pattern.intraLinks1, length1, length1),
			Links(pattern.intraLinks2, length2, length2), Sites(pattern.deadEnds1, length1), Sites(pattern.deadEnds2, length2))
		{
		}

		public bool HasInterLinks => InterLinks != none;
		public bool HasIntraLinks => IntraLinks1 != none || IntraLinks2 != none;
		public bool HasDeadEnds => DeadEnds1 != none || DeadEnds2 != none;

		private static string Norm(string s) => string.IsNullOrEmpty(s) ? none : s;

		private static int Position(int site, int length) => Math.Min(length, site);

		private static string Links(IEnumerable<Tuple<int, int>> links, int length1, int length2)
		{
			string s = string.Concat(links.Select(t => Position(t.Item1, length1) + ":" + Position(t.Item2, length2) + ";"));
			return Norm(s);
		}

		private static string Sites(IEnumerable<int> sites, int length)
		{
			return Norm(string.Concat(sites.Select(s => Position(s, length) + ";")));
		}

		public override string ToString()
		{
			return InterLinks + "\t" + IntraLinks1 + "\t" + IntraLinks2 + "\t" + DeadEnds1 + "\t" + DeadEnds2;
		}

		/// <summary>
		/// Reads the five tab-separated fields of ToString; null for an empty text.
		/// </summary>
		public static LinkPatternData Parse(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			string[] w = text.Split('\t');
			string Field(int i) => i < w.Length ? w[i] : none;
			return new LinkPatternData(Field(0), Field(1), Field(2), Field(3), Field(4));
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(ToString());
		}

		public static LinkPatternData Read(BinaryReader reader)
		{
			return Parse(reader.ReadString());
		}
	}
}
