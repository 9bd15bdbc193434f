using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.Protein;

namespace MsLib.Search
{
	/// <summary>
	/// A candidate of a search result file: one peptide, or two for cross-linked candidates,
	/// with Andromeda score, theoretical mass, precursor mass deviation, charge and, after
	/// FDR estimation, its posterior error probability.
	/// </summary>
	public class AndromedaPeptide : IDisposable
	{
		public AndromedaSinglePeptide Peptide1 { get; private set; }
		public AndromedaSinglePeptide Peptide2 { get; private set; }
		public float Score { get; set; }
		public double Mass { get; }
		/// <summary>
		/// Precursor mass minus theoretical mass in Da.
		/// </summary>
		public double DeltaMass { get; }
		public int Charge { get; }
		public double Pep { get; set; } = double.NaN;

		/// <summary>
		/// Parses a line of a search result file (columns: sequence, score, theoretical mass,
		/// mass deviation in Da, modifications, proteins, charge, proteogenomic flag, then for a
		/// second peptide sequence, modifications, proteins and proteogenomic flag).
		/// </summary>
		public AndromedaPeptide(string line, ProteinSet proteinSet)
		{
			string[] w = line.Split('\t');
			Score = float.Parse(w[1], CultureInfo.InvariantCulture);
			Mass = double.Parse(w[2], CultureInfo.InvariantCulture);
			DeltaMass = double.Parse(w[3], CultureInfo.InvariantCulture);
			Charge = int.Parse(w[6], CultureInfo.InvariantCulture);
			Peptide1 = AndromedaSinglePeptide.Parse(w[0], w[4], w[5], w[7], proteinSet);
			if (w.Length > 11)
			{
				Peptide2 = AndromedaSinglePeptide.Parse(w[8], w[9], w[10], w[11], proteinSet);
			}
		}

		public AndromedaPeptide(BinaryReader reader)
		{
			Peptide1 = new AndromedaSinglePeptide(reader);
			if (reader.ReadBoolean())
			{
				Peptide2 = new AndromedaSinglePeptide(reader);
			}
			Score = reader.ReadSingle();
			Mass = reader.ReadDouble();
			DeltaMass = reader.ReadDouble();
			Charge = reader.ReadInt32();
			Pep = reader.ReadDouble();
		}

		public void Write(BinaryWriter writer)
		{
			Peptide1.Write(writer);
			writer.Write(Peptide2 != null);
			Peptide2?.Write(writer);
			writer.Write(Score);
			writer.Write(Mass);
			writer.Write(DeltaMass);
			writer.Write(Charge);
			writer.Write(Pep);
		}

		public double MassErrorPpm => Mass == 0 ? double.NaN : DeltaMass / Mass * 1e6;
		public bool IsDipeptide => Peptide2 != null;
		public bool Proteogenomic => Peptide1.Proteogenomic || (Peptide2?.Proteogenomic ?? false);

		/// <summary>
		/// The mutation flag shared by all proteins of the peptide: non-zero only when the peptide
		/// is mutated in every protein it occurs in.
		/// </summary>
		public byte IsAlwaysMutated => Peptide1.IsMutated.Length > 0 && Peptide1.IsMutated.All(m => m > 0) ? Peptide1.IsMutated.Min() : (byte)0;

		/// <summary>
		/// True when the peptide occurs in a target (non-decoy) protein.
		/// </summary>
		public bool IsForward(ProteinSet proteinSet)
		{
			return Peptide1.ProteinIndex.Any(i => !proteinSet.GetIsDecoy(i));
		}

		/// <summary>
		/// The accessions of the proteins, ';'-separated.
		/// </summary>
		public string GetProteinIds(ProteinSet proteinSet)
		{
			return string.Join(";", Peptide1.ProteinIndex.Select(proteinSet.GetName));
		}

		public void Dispose()
		{
			Peptide1 = null;
			Peptide2 = null;
		}
	}
}
