using System.IO;
using MsLib.Data.Evidence;

namespace MsLib.Data.Psm
{
	/// <summary>
	/// An MS/MS hit of the dependent-peptide search: a spectrum of an unidentified feature
	/// explained by a known peptide with an unknown mass shift.
	/// </summary>
	public class MsmsHitDependent : MsmsHit
	{
		/// <summary>
		/// The mass difference to the base peptide in Da.
		/// </summary>
		public double DeltaMass { get; set; }
		/// <summary>
		/// Position of the mass shift in the base peptide's sequence (-1 if not localized).
		/// </summary>
		public int Position { get; set; } = -1;

		public MsmsHitDependent(int rawFileIndex, int scanNumber, int charge, double mz, string sequence, double deltaMass)
			: base(rawFileIndex, scanNumber, charge, mz, sequence, null)
		{
			DeltaMass = deltaMass;
		}

		public MsmsHitDependent(BinaryReader reader) : base(reader)
		{
			DeltaMass = reader.ReadDouble();
			Position = reader.ReadInt32();
		}

		public override void Write(BinaryWriter writer)
		{
			base.Write(writer);
			writer.Write(DeltaMass);
			writer.Write(Position);
		}

		public ReporterResult GetReporterResult() => ReporterResult;
	}
}
