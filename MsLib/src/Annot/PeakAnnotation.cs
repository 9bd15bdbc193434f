using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Util;

namespace MsLib.Annot
{
	/// <summary>
	/// Label of a theoretical fragment peak: the ion series (e.g. "y", "b", "c"), the number of
	/// residues the fragment covers, its charge and the terminus it contains.
	/// </summary>
	public class PeakAnnotation
	{
		public string Series { get; }
		public int Index { get; }
		public int Charge { get; }
		public bool IsNTerminal { get; }
		public double Mz { get; set; }
		public int PeakId { get; set; } = -1;
		public double Deviation { get; set; }
		public Unit DeviationUnit { get; set; }

		public PeakAnnotation(string series, int index, int charge, bool isNTerminal)
		{
			Series = series;
			Index = index;
			Charge = charge;
			IsNTerminal = isNTerminal;
		}

		/// <summary>
		/// E.g. "y7", "b3(2+)".
		/// </summary>
		public override string ToString()
		{
			return Series + Index + (Charge > 1 ? "(" + Charge + "+)" : "");
		}

		/// <summary>
		/// Writes series, index, charge and terminus; <see cref="Read"/> reads them back.
		/// </summary>
		public virtual void Write(BinaryWriter writer)
		{
			writer.Write(Series ?? "");
			writer.Write(Index);
			writer.Write(Charge);
			writer.Write(IsNTerminal);
		}

		/// <summary>
		/// The kind code stored before an annotation: 0 plain, 1 neutral loss, 2 diagnostic.
		/// </summary>
		public static int GetAnnotType(PeakAnnotation annotation)
		{
			return annotation is LossPeakAnnotation ? 1 : annotation is DiagnosticPeakAnnotation ? 2 : 0;
		}

		/// <summary>
		/// Reads an annotation of the given kind code (see <see cref="GetAnnotType"/>).
		/// </summary>
		public static PeakAnnotation Read(int type, BinaryReader reader)
		{
			switch (type)
			{
				case 1:
					PeakAnnotation parent = Read(0, reader);
					return new LossPeakAnnotation(parent, reader.ReadString());
				case 2:
					return new DiagnosticPeakAnnotation(reader.ReadString(), reader.ReadUInt16(), reader.ReadChar());
				default:
					return new PeakAnnotation(reader.ReadString(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadBoolean());
			}
		}

		public static string[] ToStrings(IEnumerable<PeakAnnotation> annotations)
		{
			return annotations == null ? new string[0] : annotations.Select(a => a?.ToString() ?? "").ToArray();
		}
	}
}
