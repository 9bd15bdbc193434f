using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Data.ModPep;
using MsLib.Search;

namespace MsLib.Data.Peptide
{
	/// <summary>
	/// A peptide of the sequence database with the proteins it occurs in (parallel lists of
	/// protein index, mutation flag and, for mutated peptides, the base peptide) and its mass
	/// with fixed modifications.
	/// </summary>
	public class DatabasePeptide
	{
		private const ushort unmodified = ushort.MaxValue;

		public string Sequence { get; private set; }
		public double MonoisotopicMass { get; private set; }
		public List<int> ProteinIndices { get; private set; } = new List<int>();
		public List<byte> IsMutated { get; private set; } = new List<byte>();
		public List<string> BasePeptides { get; private set; }
		/// <summary>
		/// The base peptides parallel to the protein indices (null entries where not mutated).
		/// </summary>
		public string[] BasePeptideArray => BasePeptides?.ToArray() ?? new string[ProteinIndices.Count];
		public bool IsProteinNterm { get; private set; }
		public bool IsProteinCterm { get; private set; }
		public bool Proteogenomic { get; private set; }
		public bool Contaminant { get; set; }

		private DatabasePeptide() { }

		public DatabasePeptide(string sequence, int proteinIndex, bool isNterm, bool isCterm, byte isMutated,
			string baseSequence, bool proteogenomic)
		{
			Sequence = sequence;
			MonoisotopicMass = AminoAcids.CalcMonoisotopicMass(sequence);
			AddProtein(proteinIndex, isNterm, isCterm, isMutated, baseSequence, proteogenomic);
		}

		public int Length => Sequence.Length;

		/// <summary>
		/// Records one more protein the peptide occurs in. The terminus and proteogenomic flags
		/// hold if they hold for any of the proteins.
		/// </summary>
		public void AddProtein(int proteinIndex, bool isNterm, bool isCterm, byte isMutated, string baseSequence,
			bool proteogenomic)
		{
			ProteinIndices.Add(proteinIndex);
			IsMutated.Add(isMutated);
			if (baseSequence != null && BasePeptides == null)
			{
				BasePeptides = Enumerable.Repeat<string>(null, ProteinIndices.Count - 1).ToList();
			}
			BasePeptides?.Add(baseSequence);
			IsProteinNterm |= isNterm;
			IsProteinCterm |= isCterm;
			Proteogenomic |= proteogenomic;
		}

		public bool ContainsProteinIndex(int proteinIndex) => ProteinIndices.Contains(proteinIndex);

		/// <summary>
		/// Sorts the protein indices ascending, keeping the parallel lists aligned.
		/// </summary>
		public void SortProteinIndices()
		{
			int[] order = Enumerable.Range(0, ProteinIndices.Count).OrderBy(i => ProteinIndices[i]).ToArray();
			ProteinIndices = order.Select(i => ProteinIndices[i]).ToList();
			IsMutated = order.Select(i => IsMutated[i]).ToList();
			if (BasePeptides != null)
			{
				BasePeptides = order.Select(i => BasePeptides[i]).ToList();
			}
		}

		/// <summary>
		/// Sets the mass to that of the sequence with the fixed terminal masses and the fixed
		/// residue mass shifts.
		/// </summary>
		public void ApplyFixedModifications(double nterm, double cterm, Dictionary<char, double> masses, string sequence)
		{
			double m = AminoAcids.CalcMonoisotopicMass(sequence) + nterm + cterm;
			if (masses != null)
			{
				foreach (char c in sequence)
				{
					if (masses.TryGetValue(c, out double d))
					{
						m += d;
					}
				}
			}
			MonoisotopicMass = m;
		}

		public DatabasePeptide Clone()
		{
			return new DatabasePeptide
			{
				Sequence = Sequence, MonoisotopicMass = MonoisotopicMass, ProteinIndices = new List<int>(ProteinIndices),
				IsMutated = new List<byte>(IsMutated), BasePeptides = BasePeptides == null ? null : new List<string>(BasePeptides),
				IsProteinNterm = IsProteinNterm, IsProteinCterm = IsProteinCterm, Proteogenomic = Proteogenomic,
				Contaminant = Contaminant
			};
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(Sequence);
			writer.Write(MonoisotopicMass);
			writer.Write(IsProteinNterm);
			writer.Write(IsProteinCterm);
			writer.Write(Proteogenomic);
			writer.Write(Contaminant);
			writer.Write(ProteinIndices.Count);
			for (int i = 0; i < ProteinIndices.Count; i++)
			{
				writer.Write(ProteinIndices[i]);
				writer.Write(IsMutated[i]);
			}
			writer.Write(BasePeptides != null);
			if (BasePeptides != null)
			{
				foreach (string s in BasePeptides)
				{
					writer.Write(s ?? "");
				}
			}
		}

		public static DatabasePeptide Read(BinaryReader reader)
		{
			DatabasePeptide p = new DatabasePeptide
			{
				Sequence = reader.ReadString(), MonoisotopicMass = reader.ReadDouble(), IsProteinNterm = reader.ReadBoolean(),
				IsProteinCterm = reader.ReadBoolean(), Proteogenomic = reader.ReadBoolean(), Contaminant = reader.ReadBoolean()
			};
			int n = reader.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				p.ProteinIndices.Add(reader.ReadInt32());
				p.IsMutated.Add(reader.ReadByte());
			}
			if (reader.ReadBoolean())
			{
				p.BasePeptides = new List<string>();
				for (int i = 0; i < n; i++)
				{
					string s = reader.ReadString();
					p.BasePeptides.Add(s.Length == 0 ? null : s);
				}
			}
			return p;
		}

		/// <summary>
		/// The modified forms of the peptide (as index, mass and hash of the modification layout):
		/// the unmodified form, its label forms, and, starting from each of these, the forms with
		/// the variable modifications applied in list order, each modification to the first 1..n
		/// free sites of each of its residues and to the allowed termini. Additional variable
		/// modifications apply when the peptide occurs in one of their proteins. Forms with more
		/// than maxMods variable modifications are left out; equal forms are listed once.
		/// </summary>
		public IList<DatabaseModifiedPeptidePair> ApplyVarMods(Modification[] vvMods, bool hasAddtlVarMods,
			Modification[][] addlVmods, int[][] additionalProteinIndices, Modification[] vMods, Modification[] mMods,
			Modification2[][] lMods, long index, bool hasDependentMods, Modification2[][][] dependentMods, int maxMods,
			Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
		{
			List<Modification> mods = new List<Modification>(vMods ?? new Modification[0]);
			if (hasAddtlVarMods && addlVmods != null && additionalProteinIndices != null)
			{
				for (int k = 0; k < addlVmods.Length && k < additionalProteinIndices.Length; k++)
				{
					if (additionalProteinIndices[k].Any(ContainsProteinIndex))
					{
						mods.AddRange(addlVmods[k].Where(m => !mods.Contains(m)));
					}
				}
			}
			IEnumerable<ModifiedPeptide> starts = new[] {new ModifiedPeptide(this)};
			if (lMods != null && lMods.Length > 0)
			{
				starts = starts.Concat(AndromedaScore.ApplyLabelModifications(starts.ToArray(), lMods, hasDependentMods, dependentMods, this));
			}
			List<ModifiedPeptide> all = new List<ModifiedPeptide>();
			foreach (ModifiedPeptide start in starts)
			{
				all.Add(start);
				AddVariants(start, mods, 0, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod, all);
			}
			List<DatabaseModifiedPeptidePair> result = new List<DatabaseModifiedPeptidePair>();
			HashSet<Tuple<double, int>> seen = new HashSet<Tuple<double, int>>();
			foreach (ModifiedPeptide mp in all)
			{
				int hash = mp.modifications.GetHashCode();
				if (seen.Add(Tuple.Create(mp.mass, hash)))
				{
					result.Add(new DatabaseModifiedPeptidePair(index, mp.mass, hash));
				}
			}
			return result;
		}

		private void AddVariants(ModifiedPeptide mp, IList<Modification> mods, int depth, int maxMods,
			Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod,
			List<ModifiedPeptide> all)
		{
			if (depth >= mods.Count)
			{
				return;
			}
			foreach (ModifiedPeptide v in ApplyModification(mp, mods[depth], fixedMasses, fixedNtermMod, fixedCtermMod))
			{
				if (v != mp)
				{
					if (CountVarMods(v) > maxMods)
					{
						continue;
					}
					all.Add(v);
				}
				AddVariants(v, mods, depth + 1, maxMods, fixedMasses, fixedNtermMod, fixedCtermMod, all);
			}
		}

		private static int CountVarMods(ModifiedPeptide mp)
		{
			int n = mp.modifications.Modifications.Count(m => m != unmodified && m < Tables.ModificationList.Length && !Tables.ModificationList[m].IsLabel);
			if (mp.modifications.NTermModification != unmodified) n++;
			if (mp.modifications.CTermModification != unmodified) n++;
			return n;
		}

		/// <summary>
		/// The input and its forms with one more modification type applied (see ApplyVarMods).
		/// A modification on a residue with a fixed mass shift replaces that shift unless it is
		/// isotopic; a terminal modification replaces the fixed terminal one.
		/// </summary>
		private List<ModifiedPeptide> ApplyModification(ModifiedPeptide peptide, Modification mod,
			Dictionary<char, double> fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod)
		{
			string seq = Sequence;
			ModificationPosition position = mod.Position;
			List<ModifiedPeptide> result = new List<ModifiedPeptide> {peptide};
			if (mod.IsInternal)
			{
				for (int i = 0; i < mod.AaCount; i++)
				{
					char aa = mod.GetAaAt(i);
					double c = !mod.IsIsotopicMod && fixedMasses != null && fixedMasses.TryGetValue(aa, out double f) ? f : 0;
					List<ModifiedPeptide> added = new List<ModifiedPeptide>();
					foreach (ModifiedPeptide vmp in result)
					{
						List<int> positions = new List<int>();
						for (int j = 0; j < seq.Length; j++)
						{
							if ((position == ModificationPosition.notNterm || position == ModificationPosition.notTerm) && j == 0) continue;
							if ((position == ModificationPosition.notCterm || position == ModificationPosition.notTerm) && j == seq.Length - 1) break;
							if (seq[j] == aa && vmp.modifications.GetModificationAt(j) == unmodified) positions.Add(j);
						}
						for (int j = 1; j <= positions.Count; j++)
						{
							ModifiedPeptide v = vmp.Copy();
							v.mass += j * (mod.DeltaMass - c);
							for (int l = 0; l < j; l++)
							{
								v.modifications.SetModificationAt(positions[l], mod.Index);
							}
							added.Add(v);
						}
					}
					result.AddRange(added);
				}
			}
			if (position == ModificationPosition.anyNterm || position == ModificationPosition.proteinNterm && IsProteinNterm)
			{
				List<ModifiedPeptide> added = new List<ModifiedPeptide>();
				foreach (ModifiedPeptide fmp in result)
				{
					if (fmp.modifications.NTermModification == unmodified && FitsTerm(mod, seq[0]))
					{
						ModifiedPeptide v = fmp.Copy();
						v.mass += mod.DeltaMass - (fixedNtermMod?.DeltaMass ?? 0);
						v.modifications.NTermModification = mod.Index;
						added.Add(v);
					}
				}
				result.AddRange(added);
			}
			if (position == ModificationPosition.anyCterm || position == ModificationPosition.proteinCterm && IsProteinCterm)
			{
				List<ModifiedPeptide> added = new List<ModifiedPeptide>();
				foreach (ModifiedPeptide fmp in result)
				{
					if (fmp.modifications.CTermModification == unmodified && FitsTerm(mod, seq[seq.Length - 1]))
					{
						ModifiedPeptide v = fmp.Copy();
						v.mass += mod.DeltaMass - (fixedCtermMod?.DeltaMass ?? 0);
						v.modifications.CTermModification = mod.Index;
						added.Add(v);
					}
				}
				result.AddRange(added);
			}
			return result;
		}

		private static bool FitsTerm(Modification modification, char c)
		{
			return modification.Sites.Any(s => s.Aa == '-' || s.Aa == c);
		}
	}
}
