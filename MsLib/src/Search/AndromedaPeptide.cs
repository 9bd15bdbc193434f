using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.Protein;
using MsLib.Util;

namespace MsLib.Search
{
	/// <summary>
	/// A candidate of a search result file: one peptide, or two for cross-linked candidates,
	/// with Andromeda score, theoretical mass, precursor mass deviation, charge and, after
	/// FDR estimation, its posterior error probability.
	/// </summary>
	public class AndromedaPeptide : IDisposable
	{
		public AndromedaMonoPeptide Peptide1 { get; private set; }
		public AndromedaMonoPeptide Peptide2 { get; private set; }
		public float Score { get; set; }
		public double Mass { get; }
		/// <summary>
		/// Precursor mass minus theoretical mass in Da.
		/// </summary>
		public double DeltaMass { get; }
		public int Charge { get; }
		public double Pep { get; set; } = double.NaN;
		/// <summary>
		/// The cross-link pattern of a cross-link search candidate (null for other searches).
		/// </summary>
		public LinkPatternData LinkPatternData { get; set; }

		/// <summary>
		/// Parses a line of a search result file (columns: sequence, score, theoretical mass,
		/// mass deviation in Da, modifications, proteins, charge, proteogenomic flag, then for a
		/// second peptide sequence, modifications, proteins and proteogenomic flag, empty for a
		/// cross-link candidate without one, then for cross-link candidates matches and partial
		/// score of peptide 1 and of peptide 2 and the five link pattern fields).
		/// </summary>
		public AndromedaPeptide(string line, ProteinSet proteinSet)
		{
			string[] w = line.Split('\t');
			Score = float.Parse(w[1], CultureInfo.InvariantCulture);
			Mass = double.Parse(w[2], CultureInfo.InvariantCulture);
			DeltaMass = double.Parse(w[3], CultureInfo.InvariantCulture);
			Charge = int.Parse(w[6], CultureInfo.InvariantCulture);
			Peptide1 = AndromedaMonoPeptide.Parse(w[0], w[4], w[5], w[7], proteinSet);
			if (w.Length > 11 && w[8].Length > 0)
			{
				Peptide2 = AndromedaMonoPeptide.Parse(w[8], w[9], w[10], w[11], proteinSet);
			}
			// Cross-link candidates: matches and partial score of each peptide, then the link pattern.
			if (w.Length > 16)
			{
				Peptide1.Nmatches = int.Parse(w[12], CultureInfo.InvariantCulture);
				Peptide1.PartialScore = double.Parse(w[13], CultureInfo.InvariantCulture);
				if (Peptide2 != null)
				{
					Peptide2.Nmatches = int.Parse(w[14], CultureInfo.InvariantCulture);
					Peptide2.PartialScore = double.Parse(w[15], CultureInfo.InvariantCulture);
				}
				LinkPatternData = LinkPatternData.Parse(string.Join("\t", w, 16, w.Length - 16));
			}
		}

		public AndromedaPeptide(BinaryReader reader)
		{
			Peptide1 = new AndromedaMonoPeptide(reader);
			if (reader.ReadBoolean())
			{
				Peptide2 = new AndromedaMonoPeptide(reader);
			}
			Score = reader.ReadSingle();
			Mass = reader.ReadDouble();
			DeltaMass = reader.ReadDouble();
			Charge = reader.ReadInt32();
			Pep = reader.ReadDouble();
			if (reader.ReadBoolean())
			{
				LinkPatternData = LinkPatternData.Read(reader);
			}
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
			writer.Write(LinkPatternData != null);
			LinkPatternData?.Write(writer);
		}

		/// <summary>
		/// An independent copy (through the binary form), for holders that outlive the
		/// identifications the candidate was read with.
		/// </summary>
		public AndromedaPeptide Copy()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				BinaryWriter writer = new BinaryWriter(stream);
				Write(writer);
				writer.Flush();
				stream.Position = 0;
				return new AndromedaPeptide(new BinaryReader(stream));
			}
		}

		public double MassErrorPpm => Mass == 0 ? double.NaN : DeltaMass / Mass * 1e6;
		public bool IsDipeptide => Peptide2 != null;
		/// <summary>
		/// A candidate of the cross-link search: two linked peptides, or a single peptide with its
		/// link pattern (mono-linked, loop-linked, or without any link: the "single" type).
		/// </summary>
		public bool IsDipeptide2 => IsDipeptide || LinkPatternData != null;
		/// <summary>
		/// A single peptide carrying a dead-end (unsaturated) cross-linker.
		/// </summary>
		public bool IsMonolinkedPeptide => Peptide2 == null && LinkPatternData != null && LinkPatternData.DeadEnds1 != LinkPatternData.none;
		/// <summary>
		/// A single peptide whose cross-linker links two of its own residues.
		/// </summary>
		public bool IsLooplinkedPeptide => Peptide2 == null && LinkPatternData != null && LinkPatternData.IntraLinks1 != LinkPatternData.none;
		/// <summary>
		/// The smaller of the numbers of matched fragment ions of the peptides (of peptide 1 alone
		/// for a single peptide); cross-link hits need at least the minimum number on each peptide.
		/// </summary>
		public int MinCountCross => Peptide2 == null ? Peptide1.Nmatches : Math.Min(Peptide1.Nmatches, Peptide2.Nmatches);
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
		/// The accessions of the proteins of the (first) peptide.
		/// </summary>
		public string[] GetProteinIds(ProteinSet proteinSet)
		{
			return Peptide1.ProteinIndex.Select(proteinSet.GetName).ToArray();
		}

		/// <summary>
		/// The modifications of the (first) peptide without the label modifications.
		/// </summary>
		public PeptideModificationState GetTrueModifications() => Peptide1.Modifications.GetTrueModifications();

		/// <summary>
		/// For two peptides: one comes from a target protein and the other only from decoys.
		/// </summary>
		public bool IsHalfDecoy(ProteinSet proteinSet)
		{
			if (Peptide2 == null)
			{
				return false;
			}
			bool forward1 = Peptide1.ProteinIndex.Any(i => !proteinSet.GetIsDecoy(i));
			bool forward2 = Peptide2.ProteinIndex.Any(i => !proteinSet.GetIsDecoy(i));
			return forward1 != forward2;
		}

		/// <summary>
		/// The second dimension of the score model for posterior error probabilities: the
		/// natural logarithm of the number of residues (of both peptides).
		/// </summary>
		public double GetSecondDimension() => Math.Log(Peptide1.Sequence.Length + (Peptide2?.Sequence.Length ?? 0));

		/// <summary>
		/// True when every modification of the table is placed where it may sit: residue
		/// modifications on a residue of their sites, terminal ones at the terminus.
		/// </summary>
		public bool ValidModifications() => ValidModifications(Peptide1) && (Peptide2 == null || ValidModifications(Peptide2));

		private static bool ValidModifications(AndromedaMonoPeptide p)
		{
			PeptideModificationState mods = p.Modifications;
			for (int i = 0; i < mods.Length && i < p.Sequence.Length; i++)
			{
				ushort m = mods.GetModificationAt(i);
				if (m == PeptideModificationState.unmodified)
				{
					continue;
				}
				if (m >= Tables.ModificationList.Length)
				{
					// A label past the table (a NeuCode group's mass label, GroupParams.GetSpecialMods).
					continue;
				}
				Modification mod = Tables.ModificationList[m];
				if (!mod.HasAa(p.Sequence[i]) ||
				    (mod.Position == ModificationPosition.notNterm || mod.Position == ModificationPosition.notTerm) && i == 0 ||
				    (mod.Position == ModificationPosition.notCterm || mod.Position == ModificationPosition.notTerm) && i == p.Sequence.Length - 1)
				{
					return false;
				}
			}
			return ValidTerminal(mods.NTermModification, true) && ValidTerminal(mods.CTermModification, false);
		}

		private static bool ValidTerminal(ushort m, bool nterm)
		{
			if (m == PeptideModificationState.unmodified)
			{
				return true;
			}
			return m < Tables.ModificationList.Length &&
			       (nterm ? Tables.ModificationList[m].IsNterminal : Tables.ModificationList[m].IsCterminal);
		}

		/// <summary>
		/// Whether the residue counts fit the counts of labelled residues that the isotope
		/// pattern pair gave: aaCounts[i] is the count of singleLetters[i] (negative: unknown).
		/// Residues in conflicts (labels of equal mass shift) are compared by their summed count.
		/// </summary>
		public bool FitsAaCounts(char[] singleLetters, int[] aaCounts, char[] conflicts)
		{
			if (aaCounts == null || singleLetters == null)
			{
				return true;
			}
			string seq = Peptide1.Sequence + (Peptide2?.Sequence ?? "");
			HashSet<char> conflicting = new HashSet<char>(conflicts ?? new char[0]);
			int expectedConflict = 0, foundConflict = 0;
			bool anyConflict = false;
			for (int i = 0; i < singleLetters.Length && i < aaCounts.Length; i++)
			{
				if (aaCounts[i] < 0)
				{
					continue;
				}
				int count = MolUtil.CountAas(seq, singleLetters[i]);
				if (conflicting.Contains(singleLetters[i]))
				{
					anyConflict = true;
					expectedConflict += aaCounts[i];
					foundConflict += count;
				}
				else if (count != aaCounts[i])
				{
					return false;
				}
			}
			return !anyConflict || expectedConflict == foundConflict;
		}

		/// <summary>
		/// The elemental composition of the peptide(s): residues and water, the fixed
		/// modifications on the residues (and termini) they apply to and the modifications of the
		/// modification state.
		/// </summary>
		public Molecule CalcComposition(IList<Modification> fixedModifications)
		{
			Molecule result = CalcComposition(Peptide1, fixedModifications);
			return Peptide2 == null ? result : Molecule.Sum(result, CalcComposition(Peptide2, fixedModifications));
		}

		private static Molecule CalcComposition(AndromedaMonoPeptide p, IList<Modification> fixedModifications)
		{
			Molecule result = MolUtil.GetPeptideMolecule(p.Sequence);
			foreach (Modification mod in fixedModifications ?? new Modification[0])
			{
				int n = mod.IsInternal ? p.Sequence.Count(mod.HasAa) : mod.IsNterminal || mod.IsCterminal ? 1 : 0;
				for (int k = 0; k < n; k++)
				{
					result = Molecule.Sum(result, mod.GetMolecule());
				}
			}
			foreach (ushort m in AllModifications(p.Modifications))
			{
				if (m < Tables.ModificationList.Length)
				{
					result = Molecule.Sum(result, Tables.ModificationList[m].GetMolecule());
				}
			}
			return result;
		}

		private static IEnumerable<ushort> AllModifications(PeptideModificationState mods)
		{
			yield return mods.NTermModification;
			foreach (ushort m in mods.Modifications)
			{
				yield return m;
			}
			yield return mods.CTermModification;
		}

		/// <summary>
		/// The label state (index into labels, labels[state] = the label modification names of
		/// the state) whose labels the peptide carries on all its residues of aas, or -1. Labels
		/// among fixedMods (those a heavy query was searched with) sit on every residue they name.
		/// </summary>
		public int CalcLabelIndex(char[] aas, byte multiplicity, string[][] labels, IEnumerable<Modification> fixedMods = null)
		{
			string seq = Peptide1.Sequence;
			PeptideModificationState mods = Peptide1.Modifications;
			Dictionary<char, string> LabelOfAa(IEnumerable<Modification> labelMods)
			{
				Dictionary<char, string> result = new Dictionary<char, string>();
				foreach (Modification mod in labelMods)
				{
					for (int k = 0; k < mod.AaCount; k++)
					{
						result[mod.GetAaAt(k)] = mod.Name;
					}
				}
				return result;
			}
			Dictionary<char, string> fixedLabelOfAa = LabelOfAa((fixedMods ?? new Modification[0]).Where(m => m.IsLabel));
			for (int s = 0; s < multiplicity && s < labels.Length; s++)
			{
				Dictionary<char, string> labelOfAa = LabelOfAa(Tables.FromStrings((labels[s] ?? new string[0])
					.Where(name => name != null && Tables.Modifications.ContainsKey(name))));
				bool fits = true;
				for (int i = 0; i < seq.Length && i < mods.Length && fits; i++)
				{
					if (Array.IndexOf(aas, seq[i]) < 0)
					{
						continue;
					}
					ushort m = mods.GetModificationAt(i);
					string found = m < Tables.ModificationList.Length && Tables.ModificationList[m].IsLabel
						? Tables.ModificationList[m].Name
						: fixedLabelOfAa.TryGetValue(seq[i], out string fixedLabel) ? fixedLabel : null;
					labelOfAa.TryGetValue(seq[i], out string expected);
					fits = found == expected;
				}
				if (fits)
				{
					return s;
				}
			}
			return -1;
		}

		public void Dispose()
		{
			Peptide1 = null;
			Peptide2 = null;
		}
	}
}
