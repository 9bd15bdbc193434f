/*
 * Builds an equality and hash key for an ETD fragment mass list from the peptide index, series
 * type, charge flag, fixed-mass residues, terminal modifications and a packed form of the variable
 * modifications. The constructor packs the modifications once. Equals and GetHashCode use the same
 * fields. The hash is cached until Dispose clears it.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Fragment;

namespace MsLib.Search
{
	/// <summary>
	/// Key of an ETD fragment mass list of one series type; unlike the CID key it has no
	/// neutral-loss options.
	/// </summary>
	internal class MassListKeyEtd : MassListKey
	{
		private readonly EtdSeriesType type;

		internal MassListKeyEtd(long peptideIndex, PeptideModificationState varMods, bool higherCharges, char[] fixedMassesAas, EtdSeriesType type)
		{
			this.peptideIndex = peptideIndex;
			this.type = type;
			this.higherCharges = higherCharges;
			this.fixedMassesAas = fixedMassesAas;
			nTermModification = varMods.NTermModification;
			cTermModification = varMods.CTermModification;
			List<ushort> mods = new List<ushort>();
			List<ushort> positions = new List<ushort>();
			for (int j = 0; j < varMods.Modifications.Length; j++)
			{
				// A slot equal to ushort.MaxValue holds no modification and is skipped.
				if (varMods.Modifications[j] == ushort.MaxValue)
				{
					continue;
				}
				positions.Add((ushort)j);
				mods.Add(varMods.Modifications[j]);
			}
			// Ids come first, then their positions, in one array. For example, slots {MaxValue, 7,
			// MaxValue, 3} give {7, 3, 1, 3}. With no modifications, encodedMods is not assigned
			// here.
			if (mods.Count > 0)
			{
				mods.AddRange(positions);
				encodedMods = mods.ToArray();
			}
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// The exact type test keeps a derived key from ever equalling this one.
			return obj is MassListKeyEtd other && other.GetType() == typeof(MassListKeyEtd) &&
				other.peptideIndex == peptideIndex && other.higherCharges == higherCharges && other.type == type &&
				ArrayUtils.EqualArrays(other.encodedMods, encodedMods) &&
				ArrayUtils.EqualArrays(other.fixedMassesAas, fixedMassesAas) &&
				other.nTermModification == nTermModification && other.cTermModification == cTermModification;
		}

		public override int GetHashCode()
		{
			// Zero means not yet computed, so a key whose hash works out to zero is recomputed on
			// every call.
			if (hash == 0)
			{
				unchecked
				{
					int h = peptideIndex.GetHashCode();
					if (encodedMods != null)
					{
						foreach (ushort m in encodedMods)
						{
							h = (h * 397) ^ m;
						}
					}
					h = (h * 397) ^ higherCharges.GetHashCode();
					h = (h * 397) ^ (int)type;
					h = (h * 397) ^ nTermModification;
					h = (h * 397) ^ cTermModification;
					if (fixedMassesAas != null)
					{
						foreach (char c in fixedMassesAas)
						{
							h = (h * 397) ^ c;
						}
					}
					hash = h;
				}
			}
			return hash;
		}

		public override void Dispose()
		{
			// After this, the next GetHashCode is computed from the cleared arrays, so the key no
			// longer matches an entry it was stored under.
			hash = 0;
			fixedMassesAas = null;
			encodedMods = null;
		}
	}
}
