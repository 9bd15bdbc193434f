using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.Protein;

namespace MsLib.Search
{
	/// <summary>
	/// One peptide of a search result: sequence, variable modifications and the proteins it
	/// occurs in, with per protein a mutation flag and, for mutated occurrences, the base peptide.
	/// </summary>
	public class AndromedaMonoPeptide
	{
		public string Sequence { get; }
		public PeptideModificationState Modifications { get; }
		public int[] ProteinIndex { get; }
		public byte[] IsMutated { get; }
		public string[] BasePeptides { get; }
		public bool Proteogenomic { get; }
		/// <summary>
		/// Number of fragment ions of this peptide matched in the spectrum (cross-link search).
		/// </summary>
		public int Nmatches { get; set; }
		/// <summary>
		/// The part of the candidate's score that the fragments of this peptide give (cross-link search).
		/// </summary>
		public double PartialScore { get; set; }

		public AndromedaMonoPeptide(string sequence, PeptideModificationState modifications, int[] proteinIndex,
			byte[] isMutated, string[] basePeptides, bool proteogenomic)
		{
			Sequence = sequence;
			Modifications = modifications;
			ProteinIndex = proteinIndex;
			IsMutated = isMutated;
			BasePeptides = basePeptides;
			Proteogenomic = proteogenomic;
		}

		/// <summary>
		/// Parses the columns of a result line: sequence, modifications, the protein list
		/// ("name:N" or "name:M&lt;flag&gt;!&lt;base peptide&gt;", quoted, ';'-separated) and the
		/// proteogenomic flag. Proteins not in the protein set are left out.
		/// </summary>
		public static AndromedaMonoPeptide Parse(string sequence, string mods, string proteins, string proteogenomic,
			ProteinSet proteinSet)
		{
			List<int> inds = new List<int>();
			List<byte> mutated = new List<byte>();
			List<string> bases = new List<string>();
			foreach (string p in proteins.Split(';'))
			{
				string s = p.Trim().Trim('"');
				int colon = s.LastIndexOf(':');
				if (colon < 0)
				{
					continue;
				}
				int ind = proteinSet?.GetIndex(s.Substring(0, colon)) ?? -1;
				if (ind < 0)
				{
					continue;
				}
				string flag = s.Substring(colon + 1);
				byte m = 0;
				string basePeptide = null;
				if (flag.StartsWith("M"))
				{
					int bang = flag.IndexOf('!');
					byte.TryParse(bang < 0 ? flag.Substring(1) : flag.Substring(1, bang - 1), out m);
					basePeptide = bang < 0 ? null : flag.Substring(bang + 1);
				}
				inds.Add(ind);
				mutated.Add(m);
				bases.Add(basePeptide);
			}
			return new AndromedaMonoPeptide(sequence, ParseModifications(mods, sequence.Length), inds.ToArray(),
				mutated.ToArray(), bases.ToArray(), bool.TryParse(proteogenomic, out bool pg) && pg);
		}

		/// <summary>
		/// Reads modifications written as "nterm;m0,m1,...;cterm" (modification indices, empty
		/// for none); an empty or unreadable text gives the unmodified peptide.
		/// </summary>
		public static PeptideModificationState ParseModifications(string text, int length)
		{
			PeptideModificationState state = new PeptideModificationState(length);
			string[] parts = (text ?? "").Split(';');
			if (parts.Length != 3)
			{
				return state;
			}
			if (ushort.TryParse(parts[0], out ushort n))
			{
				state.NTermModification = n;
			}
			if (ushort.TryParse(parts[2], out ushort c))
			{
				state.CTermModification = c;
			}
			string[] w = parts[1].Split(',');
			for (int i = 0; i < w.Length && i < length; i++)
			{
				if (ushort.TryParse(w[i], out ushort m))
				{
					state.SetModificationAt(i, m);
				}
			}
			return state;
		}

		public AndromedaMonoPeptide(BinaryReader reader)
		{
			Sequence = reader.ReadString();
			Modifications = PeptideModificationState.Read(reader);
			ProteinIndex = FileUtils.ReadInt32Array(reader);
			IsMutated = reader.ReadBytes(reader.ReadInt32());
			BasePeptides = FileUtils.ReadStringArray(reader);
			Proteogenomic = reader.ReadBoolean();
			Nmatches = reader.ReadInt32();
			PartialScore = reader.ReadDouble();
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(Sequence);
			Modifications.Write(writer);
			FileUtils.Write(ProteinIndex, writer);
			writer.Write(IsMutated.Length);
			writer.Write(IsMutated);
			FileUtils.Write(BasePeptides.Select(b => b ?? "").ToArray(), writer);
			writer.Write(Proteogenomic);
			writer.Write(Nmatches);
			writer.Write(PartialScore);
		}
	}
}
